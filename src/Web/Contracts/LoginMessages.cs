using System.Collections.Generic;
using WelriFen.Extension.Auth.TencentCloudAuth.Model;
using Newtonsoft.Json;

namespace WelriFen.Extension.Web.Contracts
{
    /// <summary>
    /// The QR code to sign in with, as a data URL the login page shows.
    /// </summary>
    internal class LoginFetchQrCodeCompleteMessage : IDEWebMessage<LoginFetchQrCodeCompleteMessage.LoginFetchQrCodeCompleteParams>
    {
        public static readonly string CMD = "telralio/login-fetch-qrcode-complete";

        public LoginFetchQrCodeCompleteMessage()
        {
            Command = CMD;
        }

        internal class LoginFetchQrCodeCompleteParams
        {
            [JsonProperty("qrCode")]
            public string QrCode { get; set; }
        }
    }

    /// <summary>
    /// Where the QR sign-in stands: initializing, initialized, scanned, timeout or failed.
    /// </summary>
    internal class WechatScanQrCodeStatusMessage : IDEWebMessage<WechatScanQrCodeStatusMessage.WechatScanQrCodeStatusParams>
    {
        public static readonly string CMD = "telralio/wechat-scan-qrcode-status";

        public WechatScanQrCodeStatusMessage()
        {
            Command = CMD;
        }

        internal class WechatScanQrCodeStatusParams
        {
            [JsonProperty("status")]
            public string Status { get; set; }
        }
    }

    /// <summary>
    /// The outcome of a sign-in: successful or failed.
    /// </summary>
    internal class LoginUpdateStatusMessage : IDEWebMessage<LoginUpdateStatusMessage.LoginUpdateStatusParams>
    {
        public static readonly string CMD = "telralio/login-update-status";

        public LoginUpdateStatusMessage()
        {
            Command = CMD;
        }

        internal class LoginUpdateStatusParams
        {
            [JsonProperty("status")]
            public string Status { get; set; }
        }
    }

    /// <summary>
    /// The accounts (enterprises) the signed-in user may choose from.
    /// </summary>
    internal class LoginUpdateAccountListMessage : IDEWebMessage<LoginUpdateAccountListMessage.LoginUpdateAccountListParams>
    {
        public static readonly string CMD = "telralio/login-update-account-list";

        public LoginUpdateAccountListMessage()
        {
            Command = CMD;
        }

        internal class LoginUpdateAccountListParams
        {
            [JsonProperty("accounts")]
            public List<AccountInfo> Accounts { get; set; }

            [JsonProperty("token")]
            public string Token { get; set; }
        }
    }

    /// <summary>
    /// Tells the login page that the user is switching enterprise, not signing in afresh.
    /// </summary>
    internal class SwitchEnterpriseMessage : IDEWebMessage<object>
    {
        public static readonly string CMD = "telralio/switch-enterprise";

        public SwitchEnterpriseMessage()
        {
            Command = CMD;
        }
    }

    /// <summary>
    /// The texts the chat page shows, in the IDE's language; injected as window.translations.
    /// </summary>
    internal class InjectTranslations
    {
        [JsonProperty("assistantName")]
        public string AssistantName { get; set; }

        [JsonProperty("publisher")]
        public string Publisher { get; set; }

        [JsonProperty("welcomeMessage")]
        public string WelcomeMessage { get; set; }

        [JsonProperty("welcome")]
        public string Welcome { get; set; }

        [JsonProperty("context")]
        public string Context { get; set; }

        [JsonProperty("login")]
        public string Login { get; set; }

        [JsonProperty("feedback")]
        public string Feedback { get; set; }

        [JsonProperty("telraliohelper")]
        public string Telraliohelper { get; set; }

        [JsonProperty("helpDocument")]
        public string HelpDocument { get; set; }

        [JsonProperty("chatInputPlaceholder")]
        public string ChatInputPlaceholder { get; set; }
    }
}
