/*
 * JSON payload describing an accepted code completion: the completion id, the accepted snippet
 * text, the document uri, and two line and character positions, all null until the caller sets
 * them.
 */
using Newtonsoft.Json;

namespace WelriFen.Extension.Languages.Contracts.Extend
{
    internal class AcceptCompletionNotification
    {
        [JsonProperty("completionId")]
        public string CompletionId { get; set; } = null;

        [JsonProperty("snippet")]
        public string Snippet { get; set; } = null;

        [JsonProperty("uri")]
        public string Uri { get; set; } = null;

        [JsonProperty("position")]
        public Position Position { get; set; } = null;

        [JsonProperty("insertPosition")]
        public Position InsertPosition { get; set; } = null;
    }
}
