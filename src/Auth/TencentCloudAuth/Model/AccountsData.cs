/*
 * JSON body of the accounts lookup; WeChatService treats a null or empty Accounts list as no
 * accounts.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace WelriFen.Extension.Auth.TencentCloudAuth.Model
{
    internal class AccountsData
    {
        [JsonProperty("uid")]
        public string Uid { get; set; }
        [JsonProperty("nickname")]
        public string Nickname { get; set; }
        [JsonProperty("accounts")]
        public List<AccountInfo> Accounts { get; set; }
    }
}
