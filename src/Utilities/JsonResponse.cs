/*
 * Generic reply envelope that Newtonsoft.Json maps to the keys code, msg, requestId and data; T is
 * restricted to reference types, so Data can be null when absent.
 */
using WelriFen.Extension.Contracts;
using WelriFen.Extension.Logging;
using WelriFen.Extension.Telemetry;
using WelriFen.Resources;
using Newtonsoft.Json;

namespace WelriFen.Extension.Utilities
{
    public class JsonResponse<T> where T : class
    {
        [JsonProperty("code")]
        public int Code { get; set; }

        [JsonProperty("msg")]
        public string Msg { get; set; }

        [JsonProperty("requestId")]
        public string RequestId { get; set; }

        [JsonProperty("data")]
        public T Data { get; set; }
    }
}
