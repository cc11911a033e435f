using WelriFen.Extension.Languages.Contracts.Extend;
using System.Collections.Generic;
using Newtonsoft.Json;
using WelriFen.Extension.Conversation.Model;

namespace WelriFen.Extension.Web.Contracts
{
    /// <summary>
    /// X 端请求 Copilot Chat 执行结束通知
    /// </summary>
    internal class FetchChatCompletionDoneMessage : IDEWebMessage<FetchChatCompletionDoneMessage.FetchChatCompletionDoneParams>
    {
        /// <summary>
        /// The "$done" suffix sets this apart from the request command; matching must use the full
        /// string.
        /// </summary>
        public readonly static string CMD = "telralio/fetch-chat-completion$done";

        public FetchChatCompletionDoneMessage()
        {
            Command = FetchChatCompletionDoneMessage.CMD;
        }

        /// <summary>
        ///  请求参数
        /// </summary>
        internal class FetchChatCompletionDoneParams
        {
            /// <summary>
            /// Cost is a long here but an int in the fail message, so the two may not carry the
            /// same range.
            /// </summary>
            [JsonProperty("cost")]
            public long Cost { get; set; }

            [JsonProperty("msgs")]
            public List<ChatConfigMsg> Msgs { get; set; }

            /// <summary>
            /// Followup suggestions sent with the finished answer; the list may be null.
            /// </summary>
            [JsonProperty("followup")]
            public List<ChatAgentFollowup> Followup { get; set; }
        }
    }
}
