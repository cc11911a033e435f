using Newtonsoft.Json;
using OpenTelemetry.Resources;

namespace WelriFen.Extension.Web.Contracts
{
    /// <summary>
    /// Web 就绪通知
    /// </summary>
    internal class ReadyMessage : IDEWebMessage<ReadyMessage.ReadyParams>
    {
        /// <summary>
        /// Sent once the web side is ready; its payload is empty.
        /// </summary>
        public readonly static string CMD = "$/ready";

        public ReadyMessage()
        {
            Command = ReadyMessage.CMD;
        }

        /// <summary>
        /// 请求 参数
        /// </summary>
        internal class ReadyParams
        {
        }
    }
}
