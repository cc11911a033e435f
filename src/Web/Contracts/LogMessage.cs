using Newtonsoft.Json;
using OpenTelemetry.Resources;

namespace WelriFen.Extension.Web.Contracts
{
    /// <summary>
    /// IDE 打印 X 端日志信息
    /// </summary>
    internal class LogMessage : IDEWebMessage<LogMessage.LogParams>
    {
        /// <summary>
        /// Unlike the "$/" commands, this one uses the "telralio/" prefix; the string must match
        /// the sender exactly.
        /// </summary>
        public readonly static string CMD = "telralio/log";

        public LogMessage()
        {
            Command = LogMessage.CMD;
        }

        /// <summary>
        /// 请求参数
        /// </summary>
        internal class LogParams
        {
            /// <summary>
            /// Carries the log text as one string under "content".
            /// </summary>
            [JsonProperty("content")]
            public string Content { get; set; }
        }
    }
}
