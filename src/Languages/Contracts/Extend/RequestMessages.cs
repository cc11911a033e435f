/*
 * JSON shapes for the language server's authentication, OAuth device-code sign-in and
 * inline-completion requests. For the device flow, OAuthDeviceCodeParams asks for a code.
 * OAuthDeviceCodeResponse returns the device code, user code, verification URI, expiry and polling
 * interval. OAuthDeviceTokenParams carries the same fields apart from the URI, and
 * OAuthDeviceTokenResponse returns an access token and username. StreamCompletionsParams describes
 * a completion request at a document position, and CompletionItem describes one returned
 * suggestion.
 */
using Newtonsoft.Json;

namespace WelriFen.Extension.Languages.Contracts.Extend
{
    /// <summary>
    /// Parameters for the authenticate request.
    /// </summary>
    internal class AuthenticationParams
    {
        /// <summary>
        /// The setters are internal, so code outside this assembly can read these values but cannot
        /// assign them.
        /// </summary>
        [JsonProperty("token")]
        public string Token { get; internal set; }

        [JsonProperty("user")]
        public string User { get; internal set; }

        [JsonProperty("nickname")]
        public string Nickname { get; internal set; }

        [JsonProperty("username")]
        public string Username { get; internal set; }

        [JsonProperty("enterpriseId")]
        public string EnterpriseId { get; internal set; }

        [JsonProperty("refreshToken")]
        public string RefreshToken { get; internal set; }

        [JsonProperty("domain")]
        public string Domain { get; internal set; }
    }

    /// <summary>
    /// Response for the authenticate request.
    /// </summary>
    internal class AuthenticationResponse
    {
        [JsonProperty("authenticated")]
        public bool Authenticated { get; set; }

        [JsonProperty("permissions")]
        public string[] Permissions { get; set; }
    }

    /// <summary>
    /// A single completion item.
    /// </summary>
    internal class CompletionItem
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("insertText")]
        public string InsertText { get; set; }

        /// <summary>
        /// Range and PredictionRange are two separate Range values on one item, each under its own
        /// JSON key.
        /// </summary>
        [JsonProperty("range")]
        public Range Range { get; set; }

        [JsonProperty("predictionRange")]
        public Range PredictionRange { get; set; }

        [JsonProperty("filePath")]
        public string FilePath { get; set; }
    }

    // 获取OAuth设备码信息
    // RPC Method = telralio/oauth-device-code
    internal class OAuthDeviceCodeResponse
    {
        [JsonProperty("deviceCode")]
        public string DeviceCode { get; set; }

        [JsonProperty("userCode")]
        public string UserCode { get; set; }

        [JsonProperty("verificationUri")]
        public string VerificationUri { get; set; }

        /// <summary>
        /// ExpiresAt is an unsigned 64-bit number and IntervalMs an unsigned 32-bit millisecond
        /// count, so neither can hold a negative value from the JSON.
        /// </summary>
        [JsonProperty("expiresAt")]
        public ulong ExpiresAt { get; set; }

        [JsonProperty("intervalMs")]
        public uint IntervalMs { get; set; }
    }

    // 获取token
    // RPC Method = telralio/oauth-device-token
    internal class OAuthDeviceTokenParams
    {
        /// <summary>
        /// The field names and types match OAuthDeviceCodeResponse, except that this type has no
        /// VerificationUri.
        /// </summary>
        [JsonProperty("deviceCode")]
        public string DeviceCode { get; set; }

        [JsonProperty("userCode")]
        public string UserCode { get; set; }

        [JsonProperty("expiresAt")]
        public ulong ExpiresAt { get; set; }

        [JsonProperty("intervalMs")]
        public uint IntervalMs { get; set; }
    }

    /// <summary>
    /// Request params for RequestOAuthDeviceCodeAsync request.
    /// </summary>
    internal class OAuthDeviceCodeParams
    {
        [JsonProperty("force")]
        public bool Force { get; set; }
    }

    internal class OAuthDeviceTokenResponse
    {
        [JsonProperty("accessToken")]
        public string AccessToken { get; set; }

        [JsonProperty("username")]
        public string Username { get; set; }
    }

    /// <summary>
    /// Request params for "StreamCompletions" request.
    /// </summary>
    internal class StreamCompletionsParams
    {
        /// <summary>
        /// Current document URI.
        /// </summary>
        [JsonProperty("uri")]
        public string Uri { get; set; }

        /// <summary>
        /// Position of the document where the request was made.
        /// </summary>
        [JsonProperty("position")]
        public Position Position { get; set; }

        /// <summary>
        /// Whether to insert spaces to the request results.
        /// </summary>
        [JsonProperty("insertSpaces")]
        public bool InsertSpaces { get; set; }

        /// <summary>
        /// If insert spaces, how many spaces do we want to use for one indent level.
        /// </summary>
        [JsonProperty("indentSize")]
        public uint IndentSize { get; set; }

        /// <summary>
        /// 行尾序列
        /// </summary>
        [JsonProperty("eol")]
        public EndOfLine Eol { get; set; }

        [JsonProperty("prompt")]
        public string Prompt { get; set; }

        [JsonProperty("trace")]
        public string Trace { get; set; }

        [JsonProperty("triggerSource")]
        public string TriggerSource { get; set; }

        /// <summary>
        /// Like IndentSize, this is unsigned, so it defaults to 0 and cannot hold a negative count.
        /// </summary>
        [JsonProperty("virtualSpaces")]
        public uint VirtualSpaces { get; set; }

        /// <summary>
        /// Extra flags for the request go in a nested object serialized under "extOptions".
        /// </summary>
        [JsonProperty("extOptions")]
        public CompletionExtOptions ExtOptions { get; set; }
    }

    internal class CompletionExtOptions
    {
        // comment to code 场景
        [JsonProperty("triggerCommentToCode")]
        public bool TriggerCommentToCode { get; set; }

        // 上个补全建议被拒绝
        [JsonProperty("lastPredictionRejected")]
        public bool LastPredictionReject { get; set; }

        // 是否开启了下一个编辑点能力
        [JsonProperty("nextEditSuggestionEnable")]
        public bool NextEditSuggestionEnable { get; set; }

        /// <summary>
        /// This is a plain string. GetTriggerScene below turns a TriggerSceneType value into this
        /// text form.
        /// </summary>
        [JsonProperty("triggerScene")]
        public string TriggerScene { get; set; }

        /// <summary>
        /// This is a second Range, kept apart from the Position in the parent request.
        /// </summary>
        [JsonProperty("visualRange")]
        public Range VisualRange { get; set; }

        /// <summary>
        /// It takes the enum member's name and lowercases all of it with no separator added, so a
        /// two-word PascalCase name becomes one run-together lowercase word. ToLower uses the
        /// current culture, and a value with no named member gives its digits.
        /// </summary>
        internal static string GetTriggerScene(TriggerSceneType type)
        {
            return type.ToString().ToLower();
        }
    }
}
