using Newtonsoft.Json;
using System.Collections.Generic;

namespace WelriFen.Extension.Languages.Contracts.Extend
{
    /// <summary>
    /// A chat reply; each choice is one candidate message.
    /// </summary>
    internal class ChatResponse
    {
        [JsonProperty("choices")]
        public List<ChatItem> Choices { get; set; } = null;
    }

    /// <summary>
    /// Chat request sent to the server.
    /// </summary>
    internal class ChatParams
    {
        /// <summary>
        /// Zero is sent as it is, not left out.
        /// </summary>
        [JsonProperty("max_tokens")]
        public int MaxTokens { get; set; } = 0;

        [JsonProperty("messages")]
        public List<ChatItem> Messages { get; set; } = null;


        /// <summary>
        /// Zero is sent as it is when no seed is set.
        /// </summary>
        [JsonProperty("seed")]
        public long Seed { get; set; } = 0;

        /// <summary>
        /// 消息ID
        /// </summary>
        [JsonProperty("messageId")]
        public string MessageId { get; set; }

        /// <summary>
        /// 会话消息ID，用于提供给webchat
        /// </summary>
        [JsonProperty("chat_message_id")]
        public string ChatMessageId { get; set; }

        /// <summary>
        /// 会话ID，用于关联会话上下文
        /// </summary>
        [JsonProperty("conversationId")]
        public string ConversationId { get; set; }

        /// <summary>
        /// 模型引擎
        /// </summary>
        [JsonProperty("engine")]
        public string Engine { get; set; }

        /// <summary>
        /// Code snippets attached to the question.
        /// </summary>
        [JsonProperty("references")]
        public List<CodeReferences> References { get; set; }

        /// <summary>
        /// 话题内容
        /// </summary>
        [JsonProperty("topic")]
        public string Topic { get; set; }

        /// <summary>
        /// 用户输入指令
        /// </summary>
        [JsonProperty("instruction")]
        public string Instruction { get; set; }

        /// <summary>
        /// Lets the server scope the answer to the open workspace.
        /// </summary>
        [JsonProperty("workspaceUri")]
        public string WorkspaceUri { get; set; }

        [JsonProperty("chatSource")]
        public string ChatSource { get; set; }

        /// <summary>
        /// 消息的来源
        /// </summary>
        [JsonProperty("source")]
        public string Source { get; set; }

        /// <summary>
        /// 结果标识
        /// </summary>
        [JsonProperty("partialResultToken")]
        public string PartialResultToken { get; set; }

        /// <summary>
        /// Set when the chat comes from a code action.
        /// </summary>
        [JsonProperty("codeActionType")]
        public string CodeActionType { get; set; }

        /// <summary>
        /// Free-form extra data; it is serialized as a plain JSON object.
        /// </summary>
        [JsonProperty("extra")]
        public Dictionary<string, object> Extra { get; set; }

        [JsonProperty("chatExtra")]
        public Dictionary<string, object> ChatExtra { get; set; }

        // 功能特性设置
        [JsonProperty("headers")]
        public Dictionary<string, string> Headers { get; set; }

        /// <summary>
        /// True asks for the reply to come back in streamed parts.
        /// </summary>
        [JsonProperty("stream")]
        public bool Stream { get; set; }

        /// <summary>
        /// v2版问答需要的uri
        /// </summary>
        [JsonProperty("uri")]
        public string Uri { get; set; }

        /// <summary>
        /// Messages used by v2 chat; their roles come from ChatRoleV2.
        /// </summary>
        [JsonProperty("msgs")]
        public List<ChatConfigMsg> Msgs { get; set; }
    }

    /// <summary>
    /// One message in a v2 chat, which can also carry the config role.
    /// </summary>
    internal class ChatConfigMsg
    {
        /// <summary>
        /// 角色<br/>
        /// system\user\assistant\config
        /// </summary>
        [JsonProperty("role")]
        public string Role { get; set; }

        [JsonProperty("content")]
        public string Content { get; set; }

        /// <summary>
        /// Null leaves the deletable setting unset on the server side.
        /// </summary>
        [JsonProperty("deletable")]
        public bool? Deletable { get; set; }

        [JsonProperty("extra")]
        public ChatConfigExtra Extra { get; set; }
    }

    /// <summary>
    /// Options for a config message; all are optional and can be null.
    /// </summary>
    internal class ChatConfigExtra
    {
        [JsonProperty("comment_lang")]
        public string CommentLang { get; set; }

        [JsonProperty("response_lang")]
        public string ResponseLang { get; set; }

        [JsonProperty("agent")]
        public string Agent { get; set; }

        [JsonProperty("cmd")]
        public string Cmd { get; set; }

        [JsonProperty("user_instruction")]
        public string UserInstruction { get; set; }

        [JsonProperty("language")]
        public string Language { get; set; }

        [JsonProperty("code")]
        public string Code { get; set; }

        [JsonProperty("related_file")]
        public Dictionary<string, string> RelatedFile { get; set; }

        [JsonProperty("path")]
        public string Path { get; set; }

        [JsonProperty("bug")]
        public string Bug { get; set; }

        [JsonProperty("example")]
        public string Example { get; set; }

        [JsonProperty("context")]
        public Dictionary<string, string> Context { get; set; }
    }

    /// <summary>
    /// v2版问答消息角色类型
    /// </summary>
    internal class ChatRoleV2
    {
        // 用户消息
        public const string USER = "user";

        // 助手消息
        public const string ASSISTANT = "assistant";

        // 配置消息
        public const string CONFIG = "config";
    }

    /// <summary>
    /// 会话消息来源
    /// </summary>
    internal class ChatMessageSource
    {
        // 用户发送的
        public const string USER = "user";

        // 状态栏快捷子菜单发送的
        public const string CODE_ACTION = "codeAction";

        /// <summary>
        /// This value is a full path, not a single word like the other sources.
        /// </summary>
        public const string TTW_EVENT = "event/2023-tech-week";
    }

    /// <summary>
    /// One chat message in the v1 format; its role comes from ChatItemRoleType.
    /// </summary>
    internal class ChatItem
    {
        [JsonProperty("role")]
        public string Role { get; set; } = null;

        [JsonProperty("content")]
        public string Content { get; set; } = null;

        [JsonProperty("deletable")]
        public bool? Deletable { get; set; } = null;
    }

    /// <summary>
    /// Roles for ChatItem; unlike ChatRoleV2, there is no config role.
    /// </summary>
    internal class ChatItemRoleType
    {
        public const string System = "system";
        public const string User = "user";
        public const string Assistant = "assistant";
    }

    /// <summary>
    /// A code snippet cited in a chat.
    /// </summary>
    internal class CodeReferences
    {
        /// <summary>
        /// 文件名
        /// </summary>
        [JsonProperty("fileName")]
        public string FileName { get; set; } = null;

        /// <summary>
        /// 开始行（1开始，闭区间）
        /// </summary>
        [JsonProperty("startLine")]
        public int StartLine { get; set; }

        /// <summary>
        /// 结束行（1开始，闭区间）
        /// </summary>
        [JsonProperty("endLine")]
        public int EndLine { get; set; }

        /// <summary>
        /// 内容
        /// </summary>
        [JsonProperty("content")]
        public string Content { get; set; } = null;

        /// <summary>
        /// 代码块所属编程语言
        /// 示例：
        /// - java
        /// - python
        /// - javascript
        /// - ...
        /// </summary>
        [JsonProperty("language")]
        public string Language { get; set; } = null;

        [JsonProperty("url")]
        public string Url { get; set; } = null;

        [JsonProperty("range")]
        public Web.Contracts.FetchChatCompletionMessage.CodeActionChatRequestRange Range { get; set; } = null;
    }
}
