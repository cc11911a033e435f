using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace WelriFen.Extension.Web.Contracts
{
    /// <summary>
    /// Saves or reads the chat page's current session. The session is the page's own object and is
    /// kept as the page sent it.
    /// </summary>
    internal class CurrentChatSessionMessage : IDEWebMessage<CurrentChatSessionMessage.CurrentChatSessionParams>
    {
        public static readonly string CMD = "telralio/current-chat-session";

        public CurrentChatSessionMessage()
        {
            Command = CMD;
        }

        internal class CurrentChatSessionParams
        {
            /// <summary>
            /// "save" or "get".
            /// </summary>
            [JsonProperty("type")]
            public string Type { get; set; }

            [JsonProperty("data")]
            public ChatSession Data { get; set; }
        }

        internal class ChatSession
        {
            [JsonExtensionData]
            public IDictionary<string, JToken> Fields { get; set; } = new Dictionary<string, JToken>();
        }

        /// <summary>
        /// The form in which the current session is stored on disk.
        /// </summary>
        internal class CurrentChatSessionWithVersion
        {
            [JsonProperty("version")]
            public string Version { get; set; }

            [JsonProperty("data")]
            public ChatSession Data { get; set; }
        }

        /// <summary>
        /// A knowledge base the user picked on the page; sent back to the server to search it.
        /// </summary>
        internal class KnowledgeBase
        {
            [JsonProperty("id")]
            public string Id { get; set; }

            [JsonProperty("name")]
            public string Name { get; set; }
        }

        /// <summary>
        /// One passage found in a knowledge base for the prompt.
        /// </summary>
        internal class KnowledgeReference
        {
            [JsonProperty("knowledgeBaseId")]
            public string KnowledgeBaseId { get; set; }

            [JsonProperty("title")]
            public string Title { get; set; }

            [JsonProperty("chunk")]
            public string Chunk { get; set; }
        }

        /// <summary>
        /// A range as the page sends it for a reference: start and end position.
        /// </summary>
        internal class RefRange : List<FetchChatCompletionMessage.CodeActionChatRequestRangePosition>
        {
        }
    }
}
