/*
 * Holds a URI split into scheme, authority, path, query and fragment, plus an fsPath field, each
 * mapped to a camelCase JSON key of the same name.
 */
using Newtonsoft.Json;

namespace WelriFen.Extension.Web.Models
{
    internal class WebUri
    {
        [JsonProperty("path")]
        public string Path { get; set; }
        [JsonProperty("scheme")]
        public string Scheme { get; set; }
        [JsonProperty("authority")]
        public string Authority { get; set; }
        [JsonProperty("query")]
        public string Query { get; set; }
        [JsonProperty("fragment")]
        public string Fragment { get; set; }
        [JsonProperty("fsPath")]
        public string FsPath { get; set; }
    }
}
