/*
 * Holds an available version string and its distribution url.
 */
using Newtonsoft.Json;

namespace WelriFen.Extension.Languages.Contracts.Extend
{
    internal class NewVersion
    {
        /// <summary>
        /// As the only constructor, Newtonsoft uses it when deserializing and matches the JSON keys
        /// to its parameter names.
        /// </summary>
        public NewVersion(string version, string distUrl)
        {
            Version = version;
            DistUrl = distUrl;
        }

        [JsonProperty("version")]
        public string Version { get; set; } = null;

        [JsonProperty("distUrl")]
        public string DistUrl { get; set; } = null;
    }
}
