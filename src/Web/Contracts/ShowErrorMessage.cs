/*
 * Error-display notification from the IDE to the web side: the constructor stamps the
 * "$/show-error-message" command, and the params carry the text under the key "message".
 */
using Newtonsoft.Json;

namespace WelriFen.Extension.Web.Contracts
{
    /// <summary>
    /// IDE 通知 Web 显示错误信息
    /// </summary>
    internal class ShowErrorMessage : IDEWebMessage<ShowErrorMessage.ShowErrorParams>
    {
        public readonly static string CMD = "$/show-error-message";

        public ShowErrorMessage()
        {
            Command = ShowErrorMessage.CMD;
        }

        /// <summary>
        /// 请求参数
        /// </summary>
        internal class ShowErrorParams
        {
            [JsonProperty("message")]
            public string Message { get; set; }
        }
    }
}
