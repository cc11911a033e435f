/*
 * Holds one account entry from the auth service's JSON, mapped by Newtonsoft.Json attributes.
 * WeChatService takes the first entry with LastLogin set as the current account, and passes its
 * Uid, names and enterprise fields on at sign-in.
 */
using Newtonsoft.Json;

namespace WelriFen.Extension.Auth.TencentCloudAuth.Model
{
    public class AccountInfo
    {        
        [JsonProperty("uid")]
        public string Uid { get; set; }
        [JsonProperty("nickname")]
        public string Nickname { get; set; }
        [JsonProperty("type")]
        public string Type { get; set; }        
        [JsonProperty("enterpriseId")]
        public string EnterpriseId { get; set; }
        [JsonProperty("enterpriseName")]
        public string EnterpriseName { get; set; }
        [JsonProperty("enterpriseLogo")]
        public string EnterpriseLogo { get; set; }
        /// <summary>
        /// Preferred display name; when blank, the name falls back to Nickname and then to an empty
        /// string.
        /// </summary>
        [JsonProperty("enterpriseUserName")]
        public string EnterpriseUserName { get; set; }
        [JsonProperty("pluginEnabled")]
        public bool PluginEnabled { get; set; }
        [JsonProperty("lastLogin")]
        public bool LastLogin { get; set; }
        [JsonProperty("expireAt")]
        public long ExpireAt { get; set; }
    }
}
