/*
 * Adds a version number, zero by default, to the uri-based identifier.
 */
using Newtonsoft.Json;

namespace WelriFen.Extension.Languages.Contracts
{
    internal class VersionedTextDocumentIdentifier : TextDocumentIdentifier
    {
        [JsonProperty("version")]
        public long Version { get; set; } = 0;
    }
}
