using Newtonsoft.Json;
using System.Collections.Generic;

namespace WelriFen.Extension.Languages.Contracts.Extend
{
    /// <summary>
    /// Sent to the server to sign in; the setters are internal, so only this assembly fills them.
    /// </summary>
    internal class AuthenticationParams
    {
        [JsonProperty("token")]
        public string Token { get; internal set; } = null;

        [JsonProperty("user")]
        public string User { get; internal set; } = null;

        [JsonProperty("nickname")]
        public string Nickname { get; internal set; } = null;

        [JsonProperty("username")]
        public string Username { get; internal set; } = null;

        [JsonProperty("enterpriseId")]
        public string EnterpriseId { get; internal set; }

        [JsonProperty("refreshToken")]
        public string RefreshToken { get; internal set; } = null;

        [JsonProperty("domain")]
        public string Domain { get; internal set; } = null;
    }

    /// <summary>
    /// Permissions can be null when the server does not send any.
    /// </summary>
    internal class AuthenticationResponse
    {
        [JsonProperty("authenticated")]
        public bool Authenticated { get; set; } = false;

        [JsonProperty("permissions")]
        public string[] Permissions { get; set; } = null;
    }

    /// <summary>
    /// A single completion suggestion; Range is the text that the insert replaces.
    /// </summary>
    internal class CompletionItem
    {
        [JsonProperty("id")]
        public string Id { get; set; } = null;

        [JsonProperty("insertText")]
        public string InsertText { get; set; } = null;

        [JsonProperty("range")]
        public Range Range { get; set; } = null;
    }

    /// <summary>
    /// Device flow step one: the user enters UserCode at VerificationUri.
    /// </summary>
    internal class OAuthDeviceCodeResponse
    {
        [JsonProperty("deviceCode")]
        public string DeviceCode { get; set; } = null;

        [JsonProperty("userCode")]
        public string UserCode { get; set; } = null;

        [JsonProperty("verificationUri")]
        public string VerificationUri { get; set; } = null;

        /// <summary>
        /// IntervalMs is the wait in milliseconds between token polls.
        /// </summary>
        [JsonProperty("expiresAt")]
        public ulong ExpiresAt { get; set; } = 0;

        [JsonProperty("intervalMs")]
        public uint IntervalMs { get; set; } = 0;
    }

    /// <summary>
    /// Sends back the values from the device code response to poll for a token.
    /// </summary>
    internal class OAuthDeviceTokenParams
    {
        [JsonProperty("deviceCode")]
        public string DeviceCode { get; set; } = null;

        [JsonProperty("userCode")]
        public string UserCode { get; set; } = null;

        [JsonProperty("expiresAt")]
        public ulong ExpiresAt { get; set; } = 0;

        [JsonProperty("intervalMs")]
        public uint IntervalMs { get; set; } = 0;
    }

    /// <summary>
    /// Force is sent to the server as it is.
    /// </summary>
    internal class OAuthDeviceCodeParams
    {
        [JsonProperty("force")]
        public bool Force { get; set; } = false;
    }

    internal class OAuthDeviceTokenResponse
    {
        [JsonProperty("accessToken")]
        public string AccessToken { get; set; } = null;

        [JsonProperty("username")]
        public string Username { get; set; } = null;
    }

    /// <summary>
    /// Requests completions at a position; the indent settings match how the editor inserts text.
    /// </summary>
    internal class StreamCompletionsParams
    {
        [JsonProperty("uri")]
        public string Uri { get; set; } = null;

        [JsonProperty("position")]
        public Position Position { get; set; } = null;

        [JsonProperty("insertSpaces")]
        public bool InsertSpaces { get; set; } = false;

        [JsonProperty("indentSize")]
        public uint IndentSize { get; set; } = 0;

        /// <summary>
        /// An enum with no converter, so it is serialized as its number.
        /// </summary>
        [JsonProperty("eol")]
        public EndOfLine Eol { get; set; }

        [JsonProperty("prompt")]
        public string Prompt { get; set; } = null;

        [JsonProperty("trace")]
        public string Trace { get; set; } = null;

        [JsonProperty("triggerSource")]
        public string TriggerSource { get; set; } = null;

        /// <summary>
        /// Counts virtual-space columns past the end of the line.
        /// </summary>
        [JsonProperty("virtualSpaces")]
        public uint VirtualSpaces { get; set; } = 0;
    }

    internal class StreamCompletionsResponse
    {
        [JsonProperty("prompt")]
        public string Prompt { get; set; } = null;

        [JsonProperty("completions")]
        public List<CompletionItem> Completions { get; set; } = null;

        [JsonProperty("trace")]
        public string Trace { get; set; } = null;
    }
}
