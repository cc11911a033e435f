/*
 * Defines the Json.NET-bound model of chat settings. ChatConfiguration holds agents, custom
 * variables and two timeouts; each AgentConfig holds its slash commands; each ChatSlashCommand
 * nests a content reference (with snippet context and snippet messages), follow-ups, progress
 * messages and templates. Every class is a plain property bag with no logic, so the whole tree is
 * read in one deserialization. Flags and counts are nullable, so a missing key stays null rather
 * than becoming false or zero. The DefaultValue(30000) attributes only act under a Json.NET
 * DefaultValueHandling setting; otherwise a missing timeout stays null.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Newtonsoft.Json;

namespace WelriFen.Extension.Contracts.Product
{
    /// <summary>
    /// 对话配置
    /// </summary>
    internal class ChatConfiguration
    {
        /// <summary>
        /// agent列表
        /// </summary>
        [JsonProperty("agents")]
        public List<AgentConfig> Agents { get; set; }

        /// <summary>
        /// 自定义变量
        /// </summary>
        [JsonProperty("variables")]
        public List<ChatVariable> Variables { get; set; }

        /// <summary>
        /// 对话请求超时时间
        /// </summary>
        [JsonProperty("requestTimeoutMs")]
        [DefaultValue(30000)]
        public int? RequestTimeoutMs { get; set; }

        /// <summary>
        /// 对话分块响应超时时间
        /// </summary>
        [JsonProperty("chunkTimeoutMs")]
        [DefaultValue(30000)]
        public int? ChunkTimeoutMs { get; set; }
    }

    /// <summary>
    /// Entry of ChatConfiguration.Agents; every member may be omitted in the JSON, and nothing here
    /// requires Name or Id to be set or unique across the list.
    /// </summary>
    internal class AgentConfig
    {
        /// <summary>
        /// agent名称
        /// </summary>
        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>
        /// Nullable, so an absent "isDefault" key yields null, which stays distinguishable from an
        /// explicit false.
        /// </summary>
        [JsonProperty("isDefault")]
        public bool? IsDefault { get; set; }
        /// <summary>
        /// 是否是虚拟的
        /// </summary>
        [JsonProperty("virtual")]
        public bool? IsVirtual { get; set; }

        /// <summary>
        /// 是否禁用
        /// </summary>
        [JsonProperty("disabled")]
        public bool? IsDisabled { get; set; }

        /// <summary>
        /// 斜杠命令
        /// </summary>
        [JsonProperty("slashCommands")]
        public List<ChatSlashCommand> SlashCommands { get; set; }

        /// <summary>
        /// Bound to "id" and kept apart from Name; this class ties the two together by no rule.
        /// </summary>
        [JsonProperty("id")]
        public string Id { get; set; }
        /// <summary>
        /// Free text taken from the JSON as is; there are no locale variants at agent level, unlike
        /// ChatSlashCommand.
        /// </summary>
        [JsonProperty("description")]
        public string Description { get; set; }
        /// <summary>
        /// ChatSlashCommand maps the same "model" key to its own Model, so an agent and each of its
        /// commands can name different values.
        /// </summary>
        [JsonProperty("model")]
        public string Model { get; set; }
    }

    /// <summary>
    /// 斜杠命令
    /// </summary>
    internal class ChatSlashCommand
    {
        /// <summary>
        /// 名称
        /// </summary>
        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>
        /// 描述
        /// </summary>
        [JsonProperty("description")]
        public string Description { get; set; }
        /// <summary>
        /// Counterpart of Description under a key with an EN suffix; nothing in this class chooses
        /// between the variants.
        /// </summary>
        [JsonProperty("descriptionEN")]
        public string DescriptionEN { get; set; }
        /// <summary>
        /// Counterpart of Description under a key with a ZHCN suffix; any of the three may be null
        /// independently.
        /// </summary>
        [JsonProperty("descriptionZHCN")]
        public string DescriptionZHCN { get; set; }

        /// <summary>
        /// Stored as given; this class does not merge it with AdditionalSystemPrompt.
        /// </summary>
        [JsonProperty("systemPrompt")]
        public string SystemPrompt { get; set; }

        /// <summary>
        /// Separate key from "systemPrompt", so either can be present without the other.
        /// </summary>
        [JsonProperty("additionalSystemPrompt")]
        public string AdditionalSystemPrompt { get; set; }

        /// <summary>
        /// 提示词
        /// </summary>
        [JsonProperty("prompt")]
        public string Prompt { get; set; }

        /// <summary>
        /// 内容参考
        /// </summary>
        [JsonProperty("contentReference")]
        public ChatContentReference ContentReference { get; set; }

        /// <summary>
        /// Null when "followup" is absent, not an empty list, so readers iterating it must allow
        /// for null.
        /// </summary>
        [JsonProperty("followup")]
        public List<ChatSlashCommandFollowup> Followup { get; set; }

        /// <summary>
        /// 显示主语言
        /// </summary>
        [JsonProperty("showMainLanguage")]
        public bool? ShouldShowMainLanguage { get; set; }
        /// <summary>
        /// 添加部分文件路径
        /// </summary>
        [JsonProperty("partialWorkspaceStructure")]
        public bool? ShouldAddPartialWorkspaceStructure { get; set; }

        /// <summary>
        /// 添加诊断信息
        /// </summary>
        [JsonProperty("diagnostics")]
        public bool? ShouldAddDiagnostics { get; set; }

        /// <summary>
        /// 添加聊天历史
        /// </summary>
        [JsonProperty("history")]
        public bool? ShouldAddHistory { get; set; }
        /// <summary>
        /// Plain string; like Description it has EN and ZHCN variants under separate keys.
        /// </summary>
        [JsonProperty("sampleQuestion")]
        public string SampleQuestion { get; set; }
        /// <summary>
        /// Variant of SampleQuestion under the EN-suffixed key.
        /// </summary>
        [JsonProperty("sampleQuestionEN")]
        public string SampleQuestionEN { get; set; }
        /// <summary>
        /// Variant of SampleQuestion under the ZHCN-suffixed key.
        /// </summary>
        [JsonProperty("sampleQuestionZHCN")]
        public string SampleQuestionZHCN { get; set; }
        /// <summary>
        /// Nullable flag; null when "shouldRepopulate" is missing.
        /// </summary>
        [JsonProperty("shouldRepopulate")]
        public bool? ShouldRepopulate { get; set; }
        /// <summary>
        /// Text stored verbatim; no placeholder substitution happens here.
        /// </summary>
        [JsonProperty("followupPlaceholder")]
        public string FollowupPlaceholder { get; set; }
        /// <summary>
        /// Same "isDefault" key as AgentConfig.IsDefault, but read per command, so agent and
        /// command flags are independent.
        /// </summary>
        [JsonProperty("isDefault")]
        public bool? IsDefault { get; set; }
        /// <summary>
        /// Bound to "disabled", the same key AgentConfig maps to IsDisabled; only the C# names
        /// differ.
        /// </summary>
        [JsonProperty("disabled")]
        public bool? Disabled { get; set; }
        /// <summary>
        /// Nullable; it coexists with Model, and nothing here decides which wins when both are set.
        /// </summary>
        [JsonProperty("useTinyModel")]
        public bool? UseTinyModel { get; set; }
        /// <summary>
        /// Command-level value for the "model" key, separate from the owning agent's Model.
        /// </summary>
        [JsonProperty("model")]
        public string Model { get; set; }

        /// <summary>
        /// 禁用本地化指令
        /// </summary>
        [JsonProperty("disableLocaleInstruction")]
        public bool? ShouldDisableLocaleInstruction { get; set; }

        /// <summary>
        /// 禁用问题推荐
        /// </summary>
        [JsonProperty("disableQuestionRecommendation")]
        public bool? DisableQuestionRecommendation { get; set; }

        /// <summary>
        /// 添加问题选择建议
        /// </summary>
        [JsonProperty("autoSuggestSelector")]
        public bool? AutoSuggestSelector { get; set; }

        /// <summary>
        /// 是本地响应
        /// </summary>
        [JsonProperty("isLocalResponse")]
        public bool? IsLocalResponse { get; set; }

        /// <summary>
        /// 聊天历史上限数
        /// </summary>
        [JsonProperty("maxHistoryMessageCount")]
        public int? MaxHistoryMessageCount { get; set; }

        /// <summary>
        /// 禁用流式输出内容
        /// </summary>
        [JsonProperty("disableStreamingContent")]
        public bool? DisableStreamingContent { get; set; }

        /// <summary>
        /// 禁用流式输出代码块
        /// </summary>
        [JsonProperty("disableStreamingCode")]
        public bool? DisableStreamingCode { get; set; }

        /// <summary>
        /// 进度消息集合
        /// </summary>
        [JsonProperty("progressMessages")]
        public List<ProgressMessage> ProgressMessages { get; set; }
        /// <summary>
        /// 代码片段获取模板
        /// </summary>
        [JsonProperty("templates")]
        public Templates Templates { get; set; }
    }
    /// <summary>
    /// 代码片段获取模板
    /// </summary>
    internal class Templates
    {
        /// <summary>
        /// The only template kind this class holds; null when "diagnosticsTemplate" is missing.
        /// </summary>
        [JsonProperty("diagnosticsTemplate")]
        public DiagnosticsTemplate DiagnosticsTemplate { get; set; }
    }
    /// <summary>
    /// 诊断模板
    /// </summary>
    internal class DiagnosticsTemplate
    {
        /// <summary>
        /// Template text exactly as given in the JSON; this class does no formatting on it.
        /// </summary>
        [JsonProperty("content")]
        public string Content { get; set; }
        /// <summary>
        /// Nullable flag; null and false stay distinct after deserialization.
        /// </summary>
        [JsonProperty("replacePrompt")]
        public bool? ReplacePrompt { get; set; }
    }

    /// <summary>
    /// 命令类型
    /// </summary>
    internal class ChatSlashCommandType
    {
        /// <summary>
        /// 检查
        /// </summary>
        public const string Check = "check-vulnerabilities";

        /// <summary>
        /// 生成注释
        /// </summary>
        public const string Comments = "comments";

        /// <summary>
        /// 解释
        /// </summary>
        public const string Explain = "explain";

        /// <summary>
        /// 修复
        /// </summary>
        public const string Fix = "fix";

        /// <summary>
        /// 生成单元测试
        /// </summary>
        public const string Tests = "tests";

        /// <summary>
        /// 代码审查
        /// </summary>
        public const string CodeReview = "cr";
    }

    /// <summary>
    /// 对话内容参考
    /// </summary>
    internal class ChatContentReference
    {
        /// <summary>
        /// The C# name differs from the key "show"; the JsonProperty attribute, not the property
        /// name, fixes the JSON spelling.
        /// </summary>
        [JsonProperty("show")]
        public bool? ShouldShow { get; set; }

        /// <summary>
        /// 代码块加上文件路径
        /// </summary>
        [JsonProperty("filepathRequiredInResponseCodeBlock")]
        public bool? FilepathRequiredInResponseCodeBlock { get; set; }

        /// <summary>
        /// 默认做为输入模板
        /// </summary>
        [JsonProperty("defaultTemplate")]
        public string DefaultTemplate { get; set; }

        /// <summary>
        /// 选择代码模板
        /// </summary>
        [JsonProperty("selectionTemplate")]
        public string SelectionTemplate { get; set; }
        /// <summary>
        /// Free-form string; no allowed values are declared here, unlike the constants in
        /// ChatSlashCommandType.
        /// </summary>
        [JsonProperty("emptySelectionStrategy")]
        public string EmptySelectionStrategy { get; set; }
        /// <summary>
        /// Template string kept separate from CodeAboveTemplate; both are optional.
        /// </summary>
        [JsonProperty("codeBelowTemplate")]
        public string CodeBelowTemplate { get; set; }
        /// <summary>
        /// Optional template string; null when "codeAboveTemplate" is absent.
        /// </summary>
        [JsonProperty("codeAboveTemplate")]
        public string CodeAboveTemplate { get; set; }

        /// <summary>
        /// 展开选择
        /// </summary>
        [JsonProperty("expandSelection")]
        public bool? ExpandSelection { get; set; }
        /// <summary>
        /// Nullable flag; an absent key leaves it null rather than false.
        /// </summary>
        [JsonProperty("appendToMessage")]
        public bool? AppendToMessage { get; set; }

        /// <summary>
        /// 引用要求:true，某个命令必须提供选择代码; false 选择代码可为空
        /// </summary>
        [JsonProperty("referencesRequired")]
        public bool? ReferencesRequired { get; set; }

        /// <summary>
        /// 代码片段上下文
        /// </summary>
        [JsonProperty("snippetContext")]
        public SnippetContext SnippetContext { get; set; }

        /// <summary>
        /// 代码片段获取映射
        /// </summary>
        [JsonProperty("snippetMessages")]
        public List<SnippetMessage> SnippetMessages { get; set; }
    }
    /// <summary>
    /// 建议后续提问
    /// </summary>
    internal class ChatSlashCommandFollowup
    {
        /// <summary>
        /// Default title text; TitleEN and TitleZHCN are separate optional variants.
        /// </summary>
        [JsonProperty("title")]
        public string Title { get; set; }
        /// <summary>
        /// Variant of Title under the EN-suffixed key.
        /// </summary>
        [JsonProperty("titleEN")]
        public string TitleEN { get; set; }
        /// <summary>
        /// Variant of Title under the ZHCN-suffixed key.
        /// </summary>
        [JsonProperty("titleZHCN")]
        public string TitleZHCN { get; set; }
        /// <summary>
        /// Plain string; it is not checked against ChatSlashCommandType or any command list here.
        /// </summary>
        [JsonProperty("command")]
        public string Command { get; set; }
        /// <summary>
        /// Nested object whose Start and End are strings, not TextPosition values.
        /// </summary>
        [JsonProperty("range")]
        public ChatFollowupRange Range { get; set; }
        /// <summary>
        /// Nested object carrying a single Match string.
        /// </summary>
        [JsonProperty("args")]
        public ChatFollowupArgs Args { get; set; }
        /// <summary>
        /// Nullable flag; null when "showProgress" is missing.
        /// </summary>
        [JsonProperty("showProgress")]
        public bool? ShowProgress { get; set; }
        /// <summary>
        /// String content stored as given, with no processing here.
        /// </summary>
        [JsonProperty("replaceContent")]
        public string ReplaceContent { get; set; }
        /// <summary>
        /// Plain string; how it is interpreted is not defined in this class.
        /// </summary>
        [JsonProperty("resolve")]
        public string Resolve { get; set; }
    }
    /// <summary>
    /// 后续提问范围
    /// </summary>
    internal class ChatFollowupRange
    {
        /// <summary>
        /// Held as a string, unlike TextPosition's numeric line and character, and not parsed here.
        /// </summary>
        [JsonProperty("start")]
        public string Start { get; set; }
        /// <summary>
        /// String counterpart of Start; nothing here checks that End follows Start.
        /// </summary>
        [JsonProperty("end")]
        public string End { get; set; }
    }
    /// <summary>
    /// 后续提问参数
    /// </summary>
    internal class ChatFollowupArgs
    {
        /// <summary>
        /// Only member of the follow-up arguments; stored as a raw string.
        /// </summary>
        [JsonProperty("match")]
        public string Match { get; set; }
    }

    /// <summary>
    /// Entry of ChatConfiguration.Variables; Commands holds plain strings that nothing in this file
    /// links to ChatSlashCommand entries.
    /// </summary>
    internal class ChatVariable
    {
        /// <summary>
        /// Bound to "id"; uniqueness across Variables is not enforced here.
        /// </summary>
        [JsonProperty("id")]
        public string Id { get; set; }
        /// <summary>
        /// Display-independent name string taken from "name".
        /// </summary>
        [JsonProperty("name")]
        public string Name { get; set; }
        /// <summary>
        /// Free text from "description"; this type has no locale variants.
        /// </summary>
        [JsonProperty("description")]
        public string Description { get; set; }
        /// <summary>
        /// Free-form string; no set of kinds is declared in this file.
        /// </summary>
        [JsonProperty("kind")]
        public string Kind { get; set; }
        /// <summary>
        /// Null when the key is absent, not an empty list.
        /// </summary>
        [JsonProperty("commands")]
        public List<string> Commands { get; set; }
    }

    /// <summary>
    /// 命令进度消息
    /// </summary>
    internal class ProgressMessage
    {
        /// <summary>
        /// String identifier pairing this message with a task; no format is enforced.
        /// </summary>
        [JsonProperty("taskId")]
        public string TaskId { get; set; }
        /// <summary>
        /// Message text stored verbatim.
        /// </summary>
        [JsonProperty("message")]
        public string Message { get; set; }
    }

    /// <summary>
    /// 代码片段上下文
    /// </summary>
    internal class SnippetContext
    {
        /// <summary>
        /// 收集路径信息
        /// </summary>
        [JsonProperty("isCollectPathInfo")]
        public bool? IsCollectPathInfo { get; set; }

        /// <summary>
        /// 收集测试文件
        /// </summary>
        [JsonProperty("isCollectTestFiles")]
        public bool? IsCollectTestFiles { get; set; }

        /// <summary>
        /// 收集依赖文件
        /// </summary>
        [JsonProperty("isCollectDependenceFiles")]
        public bool? IsCollectDependenceFiles { get; set; }

        /// <summary>
        /// 根据相关性裁切文件
        /// </summary>
        [JsonProperty("isCropFilesByRelated")]
        public bool? IsCropFilesByRelated { get; set; }
    }

    /// <summary>
    /// Entry of ChatContentReference.SnippetMessages pairing a snippet type with a template; its
    /// Template is a string, not the Template class below.
    /// </summary>
    internal class SnippetMessage
    {
        /// <summary>
        /// Free-form string; no snippet types are enumerated in this file.
        /// </summary>
        [JsonProperty("snippetType")]
        public string SnippetType { get; set; }

        /// <summary>
        /// 模板
        /// </summary>
        [JsonProperty("template")]
        public string Template { get; set; }
    }

    /// <summary>
    /// 模板
    /// </summary>
    internal class Template
    {
        /// <summary>
        /// 默认 
        /// </summary>
        [JsonProperty("default")]
        public string Default { get; set; }

        /// <summary>
        /// 从仓库获取
        /// </summary>
        [JsonProperty("repository")]
        public string Repository { get; set; }

        /// <summary>
        /// 从执行命令行获取
        /// </summary>
        [JsonProperty("conmandLine")]
        public string CommandLine { get; set; }

        /// <summary>
        /// 命令执行路径
        /// </summary>
        [JsonProperty("cwd")]
        public string Cwd { get; set; }

        /// <summary>
        /// 输出内容
        /// </summary>
        [JsonProperty("output")]
        public string Output { get; set; }
    }
}
