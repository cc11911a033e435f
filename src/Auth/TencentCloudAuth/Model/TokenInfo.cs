/*
 * Token reply from the auth service, mapped from JSON by Newtonsoft.Json. WeChatService keeps it
 * after a QR login or a refresh, and passes AccessToken, RefreshToken and Domain on to the
 * authentication manager.
 */
using Newtonsoft.Json;

namespace WelriFen.Extension.Auth.TencentCloudAuth.Model
{
    public class TokenInfo
    {
        [JsonProperty("accessToken")]
        public string AccessToken { get; set; }
        [JsonProperty("expiresIn")]
        public long ExpiresIn { get; set; }
        [JsonProperty("refreshExpiresIn")]
        public long RefreshExpiresIn { get; set; }
        /// <summary>
        /// LoginToEnterpriseAsync sends this to the refresh call after a 403 reply.
        /// </summary>
        [JsonProperty("refreshToken")]
        public string RefreshToken { get; set; }
        [JsonProperty("tokenType")]
        public string TokenType { get; set; }
        [JsonProperty("sessionState")]
        public string SessionState { get; set; }
        [JsonProperty("notBeforePolicy")]
        public string NotBeforePolicy { get; set; }
        [JsonProperty("scope")]
        public string Scope { get; set; }
        [JsonProperty("expireAt")]
        public long ExpireAt { get; set; }
        [JsonProperty("domain")]
        public string Domain { get; set; }
    }
}
