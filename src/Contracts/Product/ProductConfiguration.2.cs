using Newtonsoft.Json;

namespace WelriFen.Extension.Contracts.Product
{
    /// <summary>
    /// Feature switches read from the server's product configuration. Every flag is a plain bool,
    /// so a key missing from the JSON leaves it false and the feature stays off.
    /// </summary>
    internal class ProductFeaturesConfiguration
    {
        /// <summary>基础功能 - Chat 会话开关</summary>
        [JsonProperty("chat")]
        public bool Chat { get; set; }

        /// <summary>基础功能 - Chat 会话历史开关</summary>
        [JsonProperty("chatHistory")]
        public bool ChatHistory { get; set; }

        /// <summary>基础功能 - Chat 变量开关</summary>
        [JsonProperty("chatVariable")]
        public bool ChatVariable { get; set; }

        /// <summary>
        /// Each JSON name must match the server key exactly; renaming the property is safe,
        /// changing the attribute string silently turns the flag off.
        /// </summary>
        [JsonProperty("chatSlashCommand")]
        public bool ChatSlashCommand { get; set; }

        [JsonProperty("chatFollowup")]
        public bool ChatFollowup { get; set; }

        [JsonProperty("webviewContentSecurity")]
        public bool WebviewContentSecurity { get; set; }

        /// <summary>反馈视图开关</summary>
        [JsonProperty("feedbackView")]
        public bool FeedbackView { get; set; }

        /// <summary>开发者指南开关</summary>
        [JsonProperty("userGuide")]
        public bool UserGuide { get; set; }

        /// <summary>补全体反馈评分开关</summary>
        [JsonProperty("completionFeedbackEnabled")]
        public bool CompletionFeedbackEnabled { get; set; }

        /// <summary>隐私声明开关</summary>
        [JsonProperty("privacyEnable")]
        public bool PrivacyEnable { get; set; }

        /// <summary>
        /// Lives alongside the other chat command switches; a missing key disables it like any
        /// other flag here.
        /// </summary>
        [JsonProperty("chatCheckVulnCommandEnabled")]
        public bool ChatCheckVulnCommandEnabled { get; set; }

        /// <summary>实验配置开关</summary>
        [JsonProperty("tabExpConfig")]
        public bool TabExpConfig { get; set; }

        /// <summary>Chat 代码优化功能开关</summary>
        [JsonProperty("chatOptimizeCode")]
        public bool ChatOptimizeCode { get; set; }

        /// <summary>Chat Webview 水印开关</summary>
        [JsonProperty("chatWebviewWatermark")]
        public bool ChatWebviewWatermark { get; set; }

        /// <summary>联系小助手功能开关</summary>
        [JsonProperty("contactTelralioHelper")]
        public bool ContactTelralioHelper { get; set; }

        /// <summary>知识库功能开关</summary>
        [JsonProperty("knowledgeBase")]
        public bool KnowledgeBase { get; set; }

        /// <summary>Chat 变量元素开关</summary>
        [JsonProperty("chatVariables")]
        public bool ChatVariables { get; set; }

        /// <summary>是否展示 chat/fuw</summary>
        [JsonProperty("followupEnabled")]
        public bool FollowupEnabled { get; set; }

        /// <summary>生成单测功能开关</summary>
        [JsonProperty("unitTestGenerateEnabled")]
        public bool UnitTestGenerateEnabled { get; set; }

        /// <summary>CodeLens 功能开关</summary>
        [JsonProperty("codeLensEnable")]
        public bool CodeLensEnable { get; set; }

        /// <summary>是否启用插件 Workspace 级别的能力判定</summary>
        [JsonProperty("enableExtensionAtWorkspaceLevel")]
        public bool EnableExtensionAtWorkspaceLevel { get; set; }

        /// <summary>是否启用自定义 Copilot 端点</summary>
        [JsonProperty("customEndpointEnabled")]
        public bool CustomEndpointEnabled { get; set; }

        /// <summary>AI 提交信息功能开关</summary>
        [JsonProperty("sourceCodeCommitMessage")]
        public bool SourceCodeCommitMessage { get; set; }
    }

    /// <summary>
    /// Prompt texts supplied by the server. Any of them may be null when the key is absent, so
    /// readers must handle a null string.
    /// </summary>
    internal class PromptMessagesConfiguration
    {
        [JsonProperty("systemMessageForCommit")]
        public string SystemMessageForCommit { get; set; }

        [JsonProperty("messageForAutoCommit")]
        public string MessageForAutoCommit { get; set; }

        [JsonProperty("messageForDefaultCommit")]
        public string MessageForDefaultCommit { get; set; }

        [JsonProperty("messageForConventionalCommit")]
        public string MessageForConventionalCommit { get; set; }

        [JsonProperty("messageForKnowledgeBase")]
        public string MessageForKnowledgeBase { get; set; }

        [JsonProperty("messageForCodebaseKeyword")]
        public string MessageForCodebaseKeyword { get; set; }

        [JsonProperty("messageForCodebaseKeywordPrompt")]
        public string MessageForCodebaseKeywordPrompt { get; set; }

        [JsonProperty("messageForCodebaseSystemMessage")]
        public string MessageForCodebaseSystemMessage { get; set; }

        [JsonProperty("inlineChatDefaultSystemMessage")]
        public string InlineChatDefaultSystemMessage { get; set; }

        /// <summary>
        /// Fallback system message; still null if the server omits it.
        /// </summary>
        [JsonProperty("defaultSystemMessage")]
        public string DefaultSystemMessage { get; set; }
    }

    /// <summary>
    /// One telemetry sink as described by the server. Type is compared against the constants in
    /// TelemetryType.
    /// </summary>
    internal class TelemetryConfiguration
    {
        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>
        /// A missing "disabled" key deserializes to false, so a sink is on unless the server turns
        /// it off.
        /// </summary>
        [JsonProperty("disabled")]
        public bool IsDisabled { get; set; }

        [JsonProperty("url")]
        public string Url { get; set; }

        /// <summary>
        /// Null when the server sends no attributes object.
        /// </summary>
        [JsonProperty("attributes")]
        public TelemetryAttributes Attributes { get; set; }
    }

    /// <summary>
    /// Known values for TelemetryConfiguration.Type; the string must match the server's value
    /// exactly.
    /// </summary>
    internal class TelemetryType
    {
        // otel 上报
        public const string TraceOpenTelemetry = "trace-open-telemetry";
    }

    /// <summary>
    /// Reporting attributes passed through from the server; every field may be null.
    /// </summary>
    internal class TelemetryAttributes
    {
        [JsonProperty("appKey")]
        public string AppKey { get; set; }

        [JsonProperty("topic")]
        public string Topic { get; set; }

        [JsonProperty("tpsTenantId")]
        public string TpsTenantId { get; set; }

        [JsonProperty("platform")]
        public string Platform { get; set; }

        [JsonProperty("serviceName")]
        public string ServiceName { get; set; }

        [JsonProperty("tracerName")]
        public string TracerName { get; set; }

        [JsonProperty("tracerVersion")]
        public string TracerVersion { get; set; }
    }

    /// <summary>
    /// Update endpoints. Either nested object is null when its key is absent from the JSON.
    /// </summary>
    internal class UpdatesConfiguration
    {
        [JsonProperty("download")]
        public DownloadConfiguration Download { get; set; }

        [JsonProperty("checkVersion")]
        public CheckVersionConfiguration CheckVersion { get; set; }
    }

    internal class DownloadConfiguration
    {
        [JsonProperty("url")]
        public string Url { get; set; }
    }

    internal class CheckVersionConfiguration
    {
        [JsonProperty("url")]
        public string Url { get; set; }
    }

    /// <summary>
    /// Origins used by the webview; each may be null if not configured.
    /// </summary>
    internal class WebviewConfiguration
    {
        [JsonProperty("proxyCspOrigin")]
        public string ProxyCspOrigin { get; set; }

        [JsonProperty("cdnOrigin")]
        public string CdnOrigin { get; set; }
    }
}
