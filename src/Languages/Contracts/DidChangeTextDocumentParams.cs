/*
 * JSON payload for a document change notification, holding the versioned document identifier and
 * the array of content changes made to it.
 */
using Newtonsoft.Json;

namespace WelriFen.Extension.Languages.Contracts
{
    internal class DidChangeTextDocumentParams
    {
        [JsonProperty("textDocument")]
        public VersionedTextDocumentIdentifier TextDocument { get; set; } = null;

        [JsonProperty("contentChanges")]
        public TextDocumentContentChangeEvent[] ContentChanges { get; set; } = null;
    }
}
