using Newtonsoft.Json;

namespace WelriFen.Extension.Web.Contracts
{
    /// <summary>
    /// X 和 Web 通知 -> Web 通知打开授权链接
    /// </summary>
    internal class WebviewAuthMessage : IDEWebMessage<WebviewAuthMessage.WebviewAuthParams>
    {
        /// <summary>
        /// Command string for the sign-in handoff; must match the web side exactly.
        /// </summary>
        public readonly static string CMD = "telralio/webview-auth";

        public WebviewAuthMessage()
        {
            Command = WebviewAuthMessage.CMD;
        }

        /// <summary>
        /// 请求参数
        /// </summary>
        internal class WebviewAuthParams
        {
            /// <summary>
            /// 授权账户
            /// </summary>
            [JsonProperty("user")]
            public string User { get; set; }

            /// <summary>
            /// 授权Token
            /// </summary>
            [JsonProperty("token")]
            public string Token { get; set; }

            /// <summary>
            /// Permissions are serialized as a JSON array of strings; a null array is written as
            /// null.
            /// </summary>
            [JsonProperty("permissions")]
            public string[] Permissions { get; set; }
        }
    }
}
