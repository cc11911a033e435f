/*
 * JSON request for product configuration, scoped by a workspace uri that defaults to null.
 */
using Newtonsoft.Json;

namespace WelriFen.Extension.Languages.Contracts.Extend
{
    internal class ProductConfigurationParams
    {
        [JsonProperty("workspaceUri")]
        public string WorkspaceUri { get; set; } = null;
    }
}
