using Newtonsoft.Json;

namespace WelriFen.Extension.Auth.TencentCloudAuth.Model
{
    /// <summary>
    /// Device authorization response. Only DeviceCode and VerificationUriComplete are read by
    /// WeChatService.
    /// </summary>
    public class DeviceAuth
    {
        [JsonProperty("deviceCode")]
        public string DeviceCode { get; set; }
        [JsonProperty("userCode")]
        public string UserCode { get; set; }
        [JsonProperty("verificationUri")]
        public string VerificationUri { get; set; }
        /// <summary>
        /// This JSON key starts with a capital V, unlike the other keys, so renaming it changes the
        /// field that is read.
        /// </summary>
        [JsonProperty("VerificationUriComplete")]
        public string VerificationUriComplete { get; set; }
        [JsonProperty("expiresIn")]
        public long ExpiresIn { get; set; }
        /// <summary>
        /// The polling interval comes from the service's own 2000 ms constant, not from this value.
        /// </summary>
        [JsonProperty("interval")]
        public long Interval { get; set; }
    }
}
