/*
 * Holds feature switches read from JSON with Json.NET, one nullable bool per switch, each bound by
 * an explicit key. Because every switch is bool?, one missing from the JSON stays null, so callers
 * can tell "not configured" from an explicit false; how null is treated is left to code that reads
 * this class. There is no logic and no default value; adding a switch means adding a property with
 * a matching JsonProperty key.
 */
using Newtonsoft.Json;

namespace WelriFen.Extension.Contracts.Product
{
    /// <summary>
    /// 功能开关
    /// </summary>
    internal class FeatureTogglesConfiguration
    {
        /// <summary>
        /// As with most switches here, the C# name is the key in PascalCase; Json.NET also matches
        /// keys case-insensitively on deserialization, but the attribute fixes the exact spelling
        /// written on serialization.
        /// </summary>
        [JsonProperty("enableCodelensForComments")]
        public bool? EnableCodelensForComments { get; set; }

        /// <summary>
        /// Null when "localDiffHistoryEnabled" is absent, not false.
        /// </summary>
        [JsonProperty("localDiffHistoryEnabled")]
        public bool? LocalDiffHistoryEnabled { get; set; }

        /// <summary>
        /// This switch is unrelated to the Model strings in the chat configuration as far as this
        /// class goes; no link between them is expressed here.
        /// </summary>
        [JsonProperty("chatModelSelectionEnabled")]
        public bool? ChatModelSelectionEnabled { get; set; }

        /// <summary>
        /// The key is matched literally, version suffix included; renaming the property leaves the
        /// JSON key unchanged while the attribute stays.
        /// </summary>
        [JsonProperty("chatDeepseekV3Enabled")]
        public bool? ChatDeepseekV3Enabled { get; set; }

        /// <summary>
        /// 替代消息
        /// </summary>
        [JsonProperty("alternateMessage")]
        public bool? AlternateMessage { get; set; }

        /// <summary>
        /// 将请求由系统转化为用户提问后处理器
        /// </summary>
        [JsonProperty("systemToUserRequestPostProcessor")]
        public bool? SystemToUserRequestPostProcessor { get; set; }

        /// <summary>
        /// 生成对话标题
        /// </summary>
        [JsonProperty("generateConversationTitle")]
        public bool? GenerateConversationTitle { get; set; }

        /// <summary>
        /// 代码补全缩进修复
        /// </summary>
        [JsonProperty("completionIndentFixEnabled")]
        public bool? CompletionIndentFixEnabled { get; set; }

        /// <summary>
        /// 行内交互式编辑器会话意图识别
        /// </summary>
        [JsonProperty("interactiveEditorSessionIntentRecognition")]
        public bool? InteractiveEditorSessionIntentRecognition { get; set; }

        /// <summary>
        /// 接受建议后继续触发补全
        /// </summary>
        [JsonProperty("triggerCompletionAfterAccept")]
        public bool? TriggerCompletionAfterAccept { get; set; }

        /// <summary>
        /// 补全触发模型v2
        /// </summary>
        [JsonProperty("completionTriggerModelV2Enabled")]
        public bool? CompletionTriggerModelV2Enabled { get; set; }

        /// <summary>
        /// 短内容补全优化
        /// </summary>
        [JsonProperty("shortContentRestrictionEnabled")]
        public bool? ShortContentRestrictionEnabled { get; set; }

        /// <summary>
        /// 动态停止续写
        /// </summary>
        [JsonProperty("dynamicStopEnabled")]
        public bool? DynamicStopEnabled { get; set; }

        /// <summary>
        /// 相似代码片段检索
        /// </summary>
        [JsonProperty("similarSnippetEnabled")]
        public bool? SimilarSnippetEnabled { get; set; }

        /// <summary>
        /// 近域代码符号分析
        /// </summary>
        [JsonProperty("nearbySymbolAnalysisEnabled")]
        public bool? NearbySymbolAnalysisEnabled { get; set; }

        /// <summary>
        /// 字典树索引
        /// </summary>
        [JsonProperty("trieIndexEnabled")]
        public bool? TrieIndexEnabled { get; set; }

        /// <summary>
        /// 代码补全特征库
        /// </summary>
        [JsonProperty("codeIndexV2Enabled")]
        public bool? CodeIndexV2Enabled { get; set; }

        /// <summary>
        /// 基于上下文的内容过滤
        /// </summary>
        [JsonProperty("contextualFilterEnabled")]
        public bool? ContextualFilterEnabled { get; set; }

        /// <summary>
        /// 选择下拉补全时触发内联补全
        /// </summary>
        [JsonProperty("triggerInlineCompletionWhenSelectingDropdownCompletion")]
        public bool? TriggerInlineCompletionWhenSelectingDropdownCompletion { get; set; }

        /// <summary>
        /// 注释生成函数实现
        /// </summary>
        [JsonProperty("commentToFunctionEnabled")]
        public bool? CommentToFunctionEnabled { get; set; }

        /// <summary>
        /// 单条回答评分
        /// </summary>
        [JsonProperty("rateAssistantEnabled")]
        public bool? RateAssistantEnabled { get; set; }

        /// <summary>
        /// 代码审查
        /// </summary>
        [JsonProperty("codeReviewEnabled")]
        public bool? CodeReviewEnabled { get; set; }

        /// <summary>
        /// 个性化生成报告
        /// </summary>
        [JsonProperty("codeReviewReportEnabled")]
        public bool? CodeReviewReportEnabled { get; set; }

        /// <summary>
        /// 个性化调优
        /// </summary>
        [JsonProperty("codeReviewFeedbackEnabled")]
        public bool? CodeReviewFeedbackEnabled { get; set; }

        /// <summary>
        /// Commit Mesasge : 反馈
        /// </summary>
        [JsonProperty("commitMessageFeedbackEnabled")]
        public bool? CommitMessageFeedbackEnabled { get; set; }

        /// <summary>
        /// Commit Mesasge : 个性化生成报告
        /// </summary>
        [JsonProperty("commitMessageReportEnabled")]
        public bool? CommitMessageReportEnabled { get; set; }

        /// <summary>
        /// commit message by chat
        /// </summary>
        [JsonProperty("commitMessageChatProcessor")]
        public bool? CommitMessageChatProcessor { get; set; }


        /// <summary>
        /// 智研指标上报：全量
        /// </summary>
        [JsonProperty("zhiyanTraceEnabled")]
        public bool? ZhiyanTraceEnabled { get; set; }

        /// <summary>
        /// 智研指标上报：精简
        /// </summary>
        [JsonProperty("zhiyanReportEnabled")]
        public bool? ZhiyanReportEnabled { get; set; }

        /// <summary>
        /// 增量构建语法树
        /// </summary>
        [JsonProperty("treeSitterIncrementalParsingEnabled")]
        public bool? TreeSitterIncrementalParsingEnabled { get; set; }

        /// <summary>
        /// 抽奖活动
        /// </summary>
        [JsonProperty("raffleEnabled")]
        public bool? RaffleEnabled { get; set; }

        /// <summary>
        /// 对话中可出现登录
        /// </summary>
        [JsonProperty("enableLoginInChat")]
        public bool? EnableLoginInChat { get; set; }

        /// <summary>
        /// JS/TS类Import语句特殊处理
        /// </summary>
        [JsonProperty("jsImportStatementCompletionOptEnabled")]
        public bool? JsImportStatementCompletionOptEnabled { get; set; }

        /// <summary>
        /// The digits are part of the key name and are matched literally, not read as a value.
        /// </summary>
        [JsonProperty("techDay1024Enabled")]
        public bool? TechDay1024Enabled { get; set; }

        /// <summary>
        /// The only key here starting with an uppercase letter; serialization writes it that way,
        /// while deserialization still accepts other casings through Json.NET's case-insensitive
        /// fallback.
        /// </summary>
        [JsonProperty("LocaleAfterPrompt")]
        public bool? LocaleAfterPrompt { get; set; }

        /// <summary>
        /// Unlike most switches its name lacks the Enabled suffix, but it is bound and read the
        /// same way.
        /// </summary>
        [JsonProperty("chatHistoryDeletable")]
        public bool? ChatHistoryDeletable { get; set; }
        /// <summary>
        /// Separate key from "enableLoginInChat"; both are read independently, and nothing here
        /// makes one override the other.
        /// </summary>
        [JsonProperty("enableLoginInChatV2")]
        public bool? EnableLoginInChatV2 { get; set; }
        /// <summary>
        /// Nullable like every switch here; an absent key leaves it null.
        /// </summary>
        [JsonProperty("showTraceInfoWhenError")]
        public bool? ShowTraceInfoWhenError { get; set; }
    }
}
