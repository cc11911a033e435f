using Newtonsoft.Json;

namespace WelriFen.Extension.Web.Contracts
{
    /// <summary>
    /// X 端请求 Copilot Chat 执行失败通知
    /// </summary>
    internal class FetchChatCompletionFailMessage : IDEWebMessage<FetchChatCompletionFailMessage.FetchChatCompletionFailParams>
    {
        /// <summary>
        /// Command string for a failed completion; must match the web side exactly.
        /// </summary>
        public readonly static string CMD = "telralio/fetch-chat-completion-fail";

        public FetchChatCompletionFailMessage()
        {
            Command = FetchChatCompletionFailMessage.CMD;
        }

        /// <summary>
        /// 请求参数
        /// </summary>
        internal class FetchChatCompletionFailParams
        {
            [JsonProperty("error")]
            public string Error { get; set; }

            [JsonProperty("errorTip")]
            public string ErrorTip { get; set; }

            /// <summary>
            /// Cost is an int here but a long in the done message; values past int range do not fit
            /// this field.
            /// </summary>
            [JsonProperty("cost")]
            public int Cost { get; set; }

            /// <summary>
            /// Lets the receiver tell a user cancel apart from a real failure.
            /// </summary>
            [JsonProperty("isCanceled")]
            public bool IsCanceled { get; set; }
        }
    }
}
