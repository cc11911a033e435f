/*
 * Defines the webview auth message. The constructor sets Command, and the payload carries a user
 * string, a token string and a permissions array, each null until set.
 */
using WelriFen.Extension.Contracts;
using Newtonsoft.Json;

namespace WelriFen.Extension.Web.Contracts
{
    internal class WebviewAuthMessage: IDEWebMessage<WebviewAuthMessage.WebviewAuthParams>
    {
        public static readonly string CMD = "telralio/webview-auth";
        public WebviewAuthMessage()
        {
            this.Command = CMD;
        }

        internal class WebviewAuthParams
        {
            [JsonProperty("user")]
            public string User { get; set; } = null;
            
            [JsonProperty("token")]
            public string Token { get; set; } = null;

            [JsonProperty("permissions")]
            public string[] Permissions { get; set; } = null;
        }

    }
}
