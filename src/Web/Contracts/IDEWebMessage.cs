/*
 * A message envelope: IDEWebCommand carries the command name and a nullable type
 * (IDEWebMessageType defines 0 and 1). IDEWebMessage<T> adds a typed payload, a nullable reqId and
 * an untyped result.
 */
using Newtonsoft.Json;

namespace WelriFen.Extension.Web.Contracts
{
    internal class IDEWebCommand
    {
        [JsonProperty("command")]
        public string Command { get; set; }
        [JsonProperty("type")]
        public int? Type { get; set; }
    }

    internal class IDEWebMessageType
    {
        public const int Request = 0;
        public const int Response = 1;
    }

    internal class IDEWebMessage<T> : IDEWebCommand
    {
        [JsonProperty("payload")]
        public T Payload { get; set; }

        [JsonProperty("reqId")]
        public int? ReqId { get; set; }

        [JsonProperty("result")]
        public dynamic Result { get; set; }
    }
}
