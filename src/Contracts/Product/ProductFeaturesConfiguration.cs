using Newtonsoft.Json;

namespace WelriFen.Extension.Contracts.Product
{
    /// <summary>
    /// 定义应用程序产品功能的配置属性
    /// </summary>
    internal class ProductFeaturesConfiguration
    {
        /// <summary>
        /// 是否启用聊天功能
        /// </summary>
        [JsonProperty("chat")]
        public bool Chat { get; set; }

        /// <summary>
        /// 是否启用聊天历史记录
        /// </summary>
        [JsonProperty("chatHistory")]
        public bool ChatHistory { get; set; }

        /// <summary>
        ///  是否启用聊天变量
        /// </summary>
        [JsonProperty("chatVariable")]
        public bool ChatVariable { get; set; }

        /// <summary>
        /// 是否启用聊天斜杠命令
        /// </summary>
        [JsonProperty("chatSlashCommand")]
        public bool ChatSlashCommand { get; set; }

        /// <summary>
        /// 是否启用聊天后续问题
        /// </summary>
        [JsonProperty("chatFollowup")]
        public bool ChatFollowup { get; set; }

        /// <summary>
        /// 是否启用WebView内容安全
        /// </summary>
        [JsonProperty("webviewContentSecurity")]
        public bool WebviewContentSecurity { get; set; }

        /// <summary>
        /// 是否启用意见反馈
        /// </summary>
        [JsonProperty("feedbackView")]
        public bool FeedbackView { get; set; }

        /// <summary>
        /// 是否启用帮助手册
        /// </summary>
        [JsonProperty("userGuide")]
        public bool UserGuide { get; set; }

        /// <summary>
        /// 是否启用内联建议反馈
        /// </summary>
        [JsonProperty("completionFeedbackEnabled")]
        public bool CompletionFeedbackEnabled { get; set; }

        /// <summary>
        /// 是否启用共享数据
        /// </summary>
        [JsonProperty("privacyEnable")]
        public bool PrivacyEnable { get; set; }

        /// <summary>
        /// 是否开启代码安全检查
        /// </summary>
        [JsonProperty("chatCheckVulnCommandEnabled")]
        public bool ChatCheckVulnCommandEnabled { get; set; }

        /// <summary>
        /// 是否开启全局配置
        /// </summary>
        [JsonProperty("tabExpConfig")]
        public bool TabExpConfig { get; set; }

        /// <summary>
        /// 是否开启代码优化/code-opt
        /// </summary>
        [JsonProperty("chatOptimizeCode")]
        public bool ChatOptimizeCode { get; set; }

        /// <summary>
        /// 是否开启视图水印
        /// </summary>
        [JsonProperty("chatWebviewWatermark")]
        public bool ChatWebviewWatermark { get; set; }

        /// <summary>
        /// 是否开启 应用顾问
        /// </summary>
        [JsonProperty("contactTelralioHelper")]
        public bool ContactTelralioHelper { get; set; }

        /// <summary>
        /// 知识库
        /// </summary>
        [JsonProperty("knowledgeBase")]
        public bool KnowledgeBase { get; set; }

        /// <summary>
        /// 变量
        /// </summary>
        [JsonProperty("chatVariables")]
        public bool ChatVariables { get; set; }

        /// <summary>
        /// 推荐问题
        /// </summary>
        [JsonProperty("followupEnabled")]
        public bool FollowupEnabled { get; set; }

        /// <summary>
        /// 是否开启生成单测
        /// </summary>
        [JsonProperty("unitTestGenerateEnabled")]
        public bool UnitTestGenerateEnabled { get; set; }

        /// <summary>
        /// 是否开启代码引用功能
        /// </summary>
        [JsonProperty("codeLensEnable")]
        public bool CodeLensEnable { get; set; }

        /// <summary>
        /// 是否在IDE范围内使用插件
        /// </summary>
        [JsonProperty("enableExtensionAtWorkspaceLevel")]
        public bool EnableExtensionAtWorkspaceLevel { get; set; }

        /// <summary>
        /// 是否启用自定义端点
        /// </summary>
        [JsonProperty("customEndpointEnabled")]
        public bool CustomEndpointEnabled { get; set; }

        /// <summary>
        /// 生成commit message功能
        /// </summary>
        [JsonProperty("sourceCodeCommitMessage")]
        public bool SourceCodeCommitMessage { get; set; }

        /// <summary>
        /// 自动创建对话：#conversation_name=新对话
        /// </summary>
        [JsonProperty("chatNameVariable")]
        public bool ChatNameVariable { get; set; }

        /// <summary>
        /// 是否禁用vs快捷键提示
        /// </summary>
        [JsonProperty("vsSuggestedActionsDisabled")]
        public bool VsSuggestedActionsDisabled { get; set; }

        /// <summary>
        /// 禁用更新（是否禁用更新提示）
        /// </summary>
        [JsonProperty("isDisableUpDate")]
        public bool IsDisableUpDate { get; set; }

        /// <summary>
        /// 是否开启切换聊天模型功能
        /// </summary>
        [JsonProperty("switchChatModel")]
        public bool SwitchChatModel { get; set; }
    }
}
