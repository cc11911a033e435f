/*
 * Newtonsoft.Json shapes for chat traffic with the language server. ChatParams is the request
 * body: it holds the message history as ChatItem entries, and under "messagesV3" it holds
 * ChatConfigMsg entries whose ChatConfigExtra adds per-message settings. It also carries code
 * references, routing ids and free-form extras. ChatResponse reads back the choices as ChatItem
 * entries. The constant classes define role and source string values.
 */
using WelriFen.Extension.Contracts.Product;
using static WelriFen.Extension.Web.Contracts.CurrentChatSessionMessage;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace WelriFen.Extension.Languages.Contracts.Extend
{
    // 群聊知识库相关
    // 对话
    internal class ChatResponse
    {
        [JsonProperty("choices")]
        public List<ChatItem> Choices { get; set; }
    }

    /// <summary>
    /// Each property maps to the key in its JsonProperty attribute, so snake_case and camelCase
    /// keys appear in one payload. Value-type members such as MaxTokens, Seed and Stream are 0 or
    /// false when not set.
    /// </summary>
    internal class ChatParams
    {
        [JsonProperty("max_tokens")]
        public int MaxTokens { get; set; }

        [JsonProperty("messages")]
        public List<ChatItem> Messages { get; set; }

        [JsonProperty("seed")]
        public long Seed { get; set; }

        [JsonProperty("messageId")]
        public string MessageId { get; set; }

        [JsonProperty("chat_message_id")]
        public string ChatMessageId { get; set; }

        [JsonProperty("conversationId")]
        public string ConversationId { get; set; }

        [JsonProperty("engine")]
        public string Engine { get; set; }

        [JsonProperty("references")]
        public List<CodeReferences> References { get; set; }

        [JsonProperty("topic")]
        public string Topic { get; set; }

        [JsonProperty("instruction")]
        public string Instruction { get; set; }

        [JsonProperty("workspaceUri")]
        public string WorkspaceUri { get; set; }

        [JsonProperty("chatSource")]
        public string ChatSource { get; set; }

        [JsonProperty("source")]
        public string Source { get; set; }

        [JsonProperty("partialResultToken")]
        public string PartialResultToken { get; set; }

        [JsonProperty("codeActionType")]
        public string CodeActionType { get; set; }

        [JsonProperty("extra")]
        public Dictionary<string, object> Extra { get; set; }

        [JsonProperty("chatExtra")]
        public Dictionary<string, object> ChatExtra { get; set; }

        [JsonProperty("headers")]
        public Dictionary<string, string> Headers { get; set; }

        [JsonProperty("stream")]
        public bool Stream { get; set; }

        [JsonProperty("uri")]
        public string Uri { get; set; }

        /// <summary>
        /// The C# name Msgs differs from its JSON key "messagesV3". This list is separate from
        /// Messages and holds the fuller ChatConfigMsg shape with its Extra block.
        /// </summary>
        [JsonProperty("messagesV3")]
        public List<ChatConfigMsg> Msgs { get; set; }
    }

    internal class ChatConfigMsg
    {
        [JsonProperty("role")]
        public string Role { get; set; }

        [JsonProperty("content")]
        public string Content { get; set; }

        /// <summary>
        /// This is nullable, so an unset flag stays null instead of becoming false.
        /// </summary>
        [JsonProperty("deletable")]
        public bool? Deletable { get; set; }

        [JsonProperty("extra")]
        public ChatConfigExtra Extra { get; set; }
    }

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

        /// <summary>
        /// RelatedFile and Context map strings to strings, unlike the object-valued Extra and
        /// ChatExtra dictionaries on ChatParams.
        /// </summary>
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
    /// ChatRoleV2 has a config role but no system role, while ChatItemRoleType has a system role
    /// but no config role. The user and assistant strings are the same in both.
    /// </summary>
    internal class ChatRoleV2
    {
        public const string USER = "user";
        public const string ASSISTANT = "assistant";
        public const string CONFIG = "config";
    }

    /// <summary>
    /// USER has the same value as ChatRoleV2.USER, although this class lists message sources and
    /// not roles.
    /// </summary>
    internal class ChatMessageSource
    {
        public const string USER = "user";
        public const string CODE_ACTION = "codeAction";
        public const string TTW_EVENT = "event/2023-tech-week";
    }

    internal class ChatItem
    {
        [JsonProperty("role")]
        public string Role { get; set; }

        [JsonProperty("content")]
        public string Content { get; set; }

        /// <summary>
        /// This is the same nullable flag as ChatConfigMsg.Deletable. ChatItem has the same shape
        /// as ChatConfigMsg without the Extra block.
        /// </summary>
        [JsonProperty("deletable")]
        public bool? Deletable { get; set; }
    }

    internal class ChatItemRoleType
    {
        public const string System = "system";
        public const string User = "user";
        public const string Assistant = "assistant";
    }

    /// <summary>
    /// StartLine and EndLine are plain ints that default to 0. Range holds the position as a
    /// separate object type from the web contracts namespace.
    /// </summary>
    internal class CodeReferences
    {
        [JsonProperty("fileName")]
        public string FileName { get; set; }

        [JsonProperty("startLine")]
        public int StartLine { get; set; }

        [JsonProperty("endLine")]
        public int EndLine { get; set; }

        [JsonProperty("content")]
        public string Content { get; set; }

        [JsonProperty("language")]
        public string Language { get; set; }

        [JsonProperty("url")]
        public string Url { get; set; }

        [JsonProperty("range")]
        public Web.Contracts.FetchChatCompletionMessage.CodeActionChatRequestRange Range { get; set; }
    }

    // 知识库引用
}
