/*
 * Cancel notification from the IDE to the web side: every instance is stamped with the "$/cancel"
 * command, and its params name the task by integer id and string key.
 */
using Newtonsoft.Json;

namespace WelriFen.Extension.Web.Contracts
{
    /// <summary>
    /// IDE 通知 Web 取消
    /// </summary>
    internal class CancelMessage : IDEWebMessage<CancelMessage.CancelParams>
    {
        public readonly static string CMD = "$/cancel";

        public CancelMessage()
        {
            Command = CancelMessage.CMD;
        }

        /// <summary>
        /// 请求参数
        /// </summary>
        internal class CancelParams
        {
            [JsonProperty("taskId")]
            public int TaskId { get; set; }

            [JsonProperty("key")]
            public string Key { get; set; }
        }
    }
}
