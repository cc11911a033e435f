/*
 * Shape for a status reply holding a numeric code with a short and a detailed message, mapped by
 * Newtonsoft.Json.
 */
using Newtonsoft.Json;

namespace WelriFen.Extension.Auth.TencentCloudAuth.Model
{
    public class DeployStatus
    {
        [JsonProperty("statusCode")]
        public int StatusCode { get; set; }
        [JsonProperty("statusMsg")]
        public string StatusMsg { get; set; }
        [JsonProperty("detailMsg")]
        public string DetailMsg { get; set; }
    }
}
