/*
 * JSON shapes for a PKCE OAuth exchange. The parameters carry user, nickname, token and refresh
 * token, and the response returns username, token and refresh token, all null by default.
 */
using Newtonsoft.Json;

namespace WelriFen.Extension.Languages.Contracts.Extend
{
    public class PkceOAuthParams
    {
        [JsonProperty("user")]
        public string User { get; set; } = null;

        [JsonProperty("nickname")]
        public string NickName { get; set; } = null;

        [JsonProperty("token")]
        public string Token { get; set; } = null;

        [JsonProperty("refreshToken")]
        public string RefreshToken { get; set; } = null;
    }

    public class PkceOAuthResponse
    {
        /// <summary>
        /// Serialized as username, while the request uses the key user.
        /// </summary>
        [JsonProperty("username")]
        public string UserName { get; set; } = null;

        [JsonProperty("token")]
        public string Token { get; set; } = null;

        [JsonProperty("refreshToken")]
        public string RefreshToken { get; set; } = null;
    }
}
