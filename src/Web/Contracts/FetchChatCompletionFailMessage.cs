/*
 * Defines the completion-failure message. The constructor sets Command, and the payload holds
 * error text, a tip, a cost value, a cancel flag and an optional button whose emit parameters
 * carry a model name.
 */
using WelriFen.Extension.Contracts;
using Newtonsoft.Json;

namespace WelriFen.Extension.Web.Contracts
{
    internal class FetchChatCompletionFailMessage: IDEWebMessage<FetchChatCompletionFailMessage.FetchChatCompletionFailParams>
    {
        public static readonly string CMD = "telralio/fetch-chat-completion-fail";
        public FetchChatCompletionFailMessage()
        {
            this.Command = CMD;
        }

        internal class FetchChatCompletionFailParams
        {
            [JsonProperty("error")]
            public string Error { get; set; } = null;
            [JsonProperty("errorTip")]
            public string ErrorTip { get; set; } = null;
            /// <summary>
            /// Cost is an int here, while the done message uses a long for the same JSON key.
            /// </summary>
            [JsonProperty("cost")]
            public int Cost { get; set; } = 0;
            [JsonProperty("isCanceled")]
            public bool IsCanceled { get; set; } = false;
            [JsonProperty("button")]
            public FetchChatCompletionFailButton Button { get; set; } = null;
        }

        /// <summary>
        /// Every button field defaults to null, so a button can set just text and a link, or an
        /// emit name with its parameters.
        /// </summary>
        internal class FetchChatCompletionFailButton
        {
            [JsonProperty("text")]
            public string Text { get; set; } = null;
            [JsonProperty("link")]
            public string Link { get; set; } = null;
            [JsonProperty("emit")]
            public string Emit { get; set; } = null;
            [JsonProperty("emitParams")]
            public FetchChatCompletionFailButtonEmitParams EmitParams { get; set; } = null;
        }

        internal class FetchChatCompletionFailButtonEmitParams
        {
            [JsonProperty("model")]
            public string Model { get; set; } = null;
        }
    }
}
