/*
 * Identifies a document by its uri string, which is null until set.
 */
using Newtonsoft.Json;

namespace WelriFen.Extension.Languages.Contracts
{
    internal class TextDocumentIdentifier
    {
        [JsonProperty("uri")]
        public string Uri { get; set; } = null;
    }
}
