using WelriFen.Extension.Languages.Contracts.Extend;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace WelriFen.Extension.Web.Contracts
{
    /// <summary>
    /// X 端上报 Copilot Chat 问答调优的反馈
    /// </summary>
    internal class ChatRatingMessage : IDEWebMessage<ChatRatingMessage.ChatRatingParams>
    {
        /// <summary>
        /// Command string for answer feedback; must match the web side exactly.
        /// </summary>
        public readonly static string CMD = "telralio/chat-rating";

        public ChatRatingMessage()
        {
            Command = ChatRatingMessage.CMD;
        }

        /// <summary>
        /// 请求参数
        /// </summary>
        internal class ChatRatingParams
        {
            [JsonProperty("messageId")]
            public string MessageId { get; set; }

            /// <summary>
            /// Score is a float, so fractional ratings pass through.
            /// </summary>
            [JsonProperty("score")]
            public float Score { get; set; }

            [JsonProperty("content")]
            public string Content { get; set; }

            [JsonProperty("conversationId")]
            public string ConversationId { get; set; }

            [JsonProperty("labels")]
            public List<string> Labels { get; set; }

            [JsonProperty("feedback")]
            public string Feedback { get; set; }

            [JsonProperty("topic")]
            public string Topic { get; set; }

            [JsonProperty("instruction")]
            public string Instruction { get; set; }

            /// <summary>
            /// Conversation items sent with the rating so the feedback has its context.
            /// </summary>
            [JsonProperty("messages")]
            public List<ChatItem> Messages { get; set; }
        }
    }

    /// <summary>
    /// IDE Web 间可以发送的命令
    /// </summary>
    internal class IDEWebCommand
    {
        /// <summary>
        /// 命令
        /// </summary>
        [JsonProperty("command")]
        public string Command { get; set; }
    }

    /// <summary>
    /// IDE Web 间消息
    /// </summary>
    internal class IDEWebMessage<T> : IDEWebCommand
    {
        /// <summary>
        /// 命令的参数
        /// </summary>
        [JsonProperty("payload")]
        public T Payload { get; set; }
    }
}
