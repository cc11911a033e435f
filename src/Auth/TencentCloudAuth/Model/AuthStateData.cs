/*
 * JSON pair of a state string and an auth URL, mapped through Newtonsoft.Json.
 */
using Newtonsoft.Json;

namespace WelriFen.Extension.Auth.TencentCloudAuth.Model
{
    internal class AuthStateData
    {
        [JsonProperty("state")]
        public string State { get; set; }
        [JsonProperty("authUrl")]
        public string AuthUrl { get; set; }
    }
}
