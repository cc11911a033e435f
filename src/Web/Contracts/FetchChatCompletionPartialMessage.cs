using System.Collections.Generic;
using WelriFen.Extension.Web.Models;
using Newtonsoft.Json;

namespace WelriFen.Extension.Web.Contracts
{
    /// <summary>
    /// One streamed part of a chat reply: text, a status message, or a code reference.
    /// </summary>
    internal class FetchChatCompletionPartialMessage : IDEWebMessage<FetchChatCompletionPartialMessage.FetchChatCompletionPartialParams>
    {
        public static readonly string CMD = "telralio/fetch-chat-completion$partial";

        public FetchChatCompletionPartialMessage()
        {
            Command = CMD;
        }

        internal class FetchChatCompletionPartialParams
        {
            [JsonProperty("content")]
            public string Content { get; set; }

            [JsonProperty("message")]
            public string Message { get; set; }

            [JsonProperty("uri")]
            public WebUri Uri { get; set; }

            [JsonProperty("range")]
            public List<FetchChatCompletionMessage.CodeActionChatRequestRangePosition> Range { get; set; }

            [JsonProperty("isRequestStage")]
            public bool IsRequestStage { get; set; }

            [JsonProperty("isSourceFile")]
            public bool IsSourceFile { get; set; }

            [JsonProperty("hidden")]
            public bool Hidden { get; set; }
        }
    }

    /// <summary>
    /// Tells the page that a knowledge base search has started.
    /// </summary>
    internal class FetchChatSearchKnowledgeBasePendingMessage : IDEWebMessage<object>
    {
        public static readonly string CMD = "telralio/fetch-chat-completion$knowledge-pending";

        public FetchChatSearchKnowledgeBasePendingMessage()
        {
            Command = CMD;
        }
    }

    /// <summary>
    /// The passages that the knowledge base search found.
    /// </summary>
    internal class FetchChatSearchKnowledgeBaseResultMessage : IDEWebMessage<FetchChatSearchKnowledgeBaseResultMessage.SearchKnowledgeBaseResultParams>
    {
        public static readonly string CMD = "telralio/fetch-chat-completion$knowledge-result";

        public FetchChatSearchKnowledgeBaseResultMessage()
        {
            Command = CMD;
        }

        internal class SearchKnowledgeBaseResultParams
        {
            [JsonProperty("list")]
            public List<CurrentChatSessionMessage.KnowledgeReference> List { get; set; }
        }
    }
}
