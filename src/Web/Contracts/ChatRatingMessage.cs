/*
 * Defines the chat rating message. The constructor copies CMD into Command, and ChatRatingParams
 * is the JSON payload, with each property bound to a camelCase name by JsonProperty.
 */
using WelriFen.Extension.Contracts;
using WelriFen.Extension.Conversation.Model;
using WelriFen.Extension.Languages.Contracts.Extend;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace WelriFen.Extension.Web.Contracts
{
    internal class ChatRatingMessage : IDEWebMessage<ChatRatingMessage.ChatRatingParams>
    {
        public static readonly string CMD = "telralio/chat-rating";
        public ChatRatingMessage()
        {
            this.Command = CMD;
        }

        internal class ChatRatingParams
        {
            [JsonProperty("messageId")]
            public string MessageId { get; set; } = null;
            /// <summary>
            /// Score is a non-nullable float, so it serializes as 0 when never set, unlike the
            /// reference-typed fields, which default to null.
            /// </summary>
            [JsonProperty("score")]
            public float Score { get; set; }
            [JsonProperty("content")]
            public string Content { get; set; } = null;
            [JsonProperty("conversationId")]
            public string ConversationId { get; set; } = null;
            /// <summary>
            /// Labels and Messages stay null until set, because no empty lists are created.
            /// </summary>
            [JsonProperty("labels")]
            public List<string> Labels { get; set; } = null;
            [JsonProperty("feedback")]
            public string Feedback { get; set; } = null;
            [JsonProperty("topic")]
            public string Topic { get; set; } = null;
            [JsonProperty("instruction")]
            public string Instruction { get; set; } = null;
            [JsonProperty("messages")]
            public List<ChatItem> Messages { get; set; } = null;
        }
    }
}
