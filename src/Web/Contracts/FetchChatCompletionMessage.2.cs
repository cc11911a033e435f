using WelriFen.Extension.Conversation.Model;
using WelriFen.Extension.Languages.Contracts.Extend;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Newtonsoft.Json;

namespace WelriFen.Extension.Web.Contracts
{
    /// <summary>
    /// X 端请求 Copilot Chat
    /// </summary>
    internal class FetchChatCompletionMessage : IDEWebMessage<FetchChatCompletionMessage.FetchChatCompletionParams>
    {
        /// <summary>
        /// Command string for a chat request; the done and fail messages reuse it as their prefix.
        /// </summary>
        public readonly static string CMD = "telralio/fetch-chat-completion";

        public FetchChatCompletionMessage()
        {
            Command = FetchChatCompletionMessage.CMD;
        }

        /// <summary>
        /// 请求参数
        /// </summary>
        internal class FetchChatCompletionParams
        {
            [JsonProperty("messageId")]
            public string MessageId { get; set; }

            [JsonProperty("persistenceId")]
            public string PersistenceId { get; set; }

            [JsonProperty("conversationId")]
            public string ConversationId { get; set; }

            [JsonProperty("taskId")]
            public int TaskId { get; set; }

            /// <summary>
            /// Defaults to "user" when a sender leaves it unset.
            /// </summary>
            [JsonProperty("chatSource")]
            public string ChatSource { get; set; } = "user";

            [JsonProperty("prompt")]
            public string Prompt { get; set; }

            [JsonProperty("msgs")]
            public List<ChatConfigMsg> Msgs { get; set; }

            /// <summary>
            /// Prior turns of the conversation; their Role values come from ChatMessageRoleType.
            /// </summary>
            [JsonProperty("messages")]
            public List<ChatMessage> Messages { get; set; }

            [JsonProperty("topic")]
            public string Topic { get; set; }

            [JsonProperty("instruction")]
            public string Instruction { get; set; }

            [JsonProperty("knowledge")]
            public List<CurrentChatSessionMessage.KnowledgeBase> Knowledge { get; set; }

            [JsonProperty("variables")]
            public List<FetchChatCompletionVariable> Variables { get; set; }

            [JsonProperty("range")]
            public CodeActionChatRequestRange Range { get; set; }

            [JsonProperty("uri")]
            public string Uri { get; set; }

            /// <summary>
            /// Typed as object, so any JSON shape passes through without a fixed schema.
            /// </summary>
            [JsonProperty("selectedRange")]
            public object SelectedRange { get; set; }

            [JsonProperty("chatExtra")]
            public ChatExtra ChatExtra { get; set; }

            //用户输入的原始内容
            [JsonProperty("rawInput")]
            public string RawInput { get; set; }

            /// <summary>
            /// 消息生成时间
            /// </summary>
            [JsonProperty("createdAt")]
            public long? CreatedAt { get; set; }

            /// <summary>
            /// Opaque trace string that is passed through unchanged.
            /// </summary>
            [JsonProperty("trace")]
            public string Trace { get; set; }
        }

        /// <summary>
        /// Extra request metadata; its JSON names use snake_case, unlike the camelCase of the outer
        /// params.
        /// </summary>
        internal class ChatExtra
        {
            [JsonProperty("plugin_version")]
            public string PluginVersion { get; set; }

            [JsonProperty("ide_version")]
            public string IdeVersion { get; set; }

            [JsonProperty("user_input")]
            public string UserInput { get; set; }

            [JsonProperty("language")]
            public string Language { get; set; }

            [JsonProperty("workspace_structure")]
            public string WorkspaceStructure { get; set; }

            [JsonProperty("active_selections")]
            public List<ActiveSelection> ActiveSelections { get; set; }

            /// <summary>
            /// 用户偏好语言
            /// </summary>
            [JsonProperty("model_output_language")]
            public string ModelOutputLanguage { get; set; }

            /// <summary>
            /// 请求来源：menu-shortcut  code-len-shortcut  float-shortcut follow-up-shortcut chat
            /// </summary>
            [JsonProperty("request_source")]
            public string RequestSource { get; set; }

            /// <summary>
            /// Builds a map holding only set fields, so absent values are left out instead of sent
            /// as null or empty. Strings count as set when non-empty; ActiveSelections counts as
            /// set whenever it is non-null, even if empty. The keys repeat the JsonProperty names
            /// and must be kept in step with them by hand.
            /// </summary>
            public Dictionary<string, object> ToDictionary()
            {
                var result = new Dictionary<string, object>();
                if (!string.IsNullOrEmpty(this.PluginVersion))
                {
                    result.Add("plugin_version", this.PluginVersion);
                }

                if (!string.IsNullOrEmpty(this.IdeVersion))
                {
                    result.Add("ide_version", this.IdeVersion);
                }

                if (!string.IsNullOrEmpty(this.UserInput))
                {
                    result.Add("user_input", this.UserInput);
                }

                if (!string.IsNullOrEmpty(this.Language))
                {
                    result.Add("language", this.Language);
                }

                if (!string.IsNullOrEmpty(this.WorkspaceStructure))
                {
                    result.Add("workspace_structure", this.WorkspaceStructure);
                }

                if (this.ActiveSelections != null)
                {
                    result.Add("active_selections", this.ActiveSelections);
                }

                if (!string.IsNullOrEmpty(this.ModelOutputLanguage))
                {
                    result.Add("model_output_language", this.ModelOutputLanguage);
                }

                if (!string.IsNullOrEmpty(this.RequestSource))
                {
                    result.Add("request_source", this.RequestSource);
                }

                return result;
            }
        }

        internal class ActiveSelection
        {
            [JsonProperty("filename")]
            public string Filename { get; set; }

            [JsonProperty("language")]
            public string Language { get; set; }

            [JsonProperty("text")]
            public string Text { get; set; }

            [JsonProperty("range")]
            public ActiveSelectionRange Range { get; set; }

            /// <summary>
            /// Nullable, so a missing cursor is told apart from position 0.
            /// </summary>
            [JsonProperty("cursor")]
            public int? Cursor { get; set; }
        }

        internal class ActiveSelectionRange
        {
            [JsonProperty("start")]
            public int? Start { get; set; }

            [JsonProperty("end")]
            public int? End { get; set; }
        }

        /// <summary>
        /// Known values for RequestSource; the strings must match the web side exactly.
        /// </summary>
        internal class ChatExtraRequestSourceType
        {
            public const string Chat = "chat"; //chat问答面板
            public const string Float = "float-shortcut"; //悬浮菜单发起
            public const string Menu = "menu-shortcut"; //文件编辑器右键菜单发起
            public const string Followup = "follow-up-shortcut"; //Followup上点击发起
            public const string Codelen = "code-len-shortcut"; //代码片段上方的codelen
        }

        internal class ChatMessage
        {
            [JsonProperty("role")]
            public string Role { get; set; }

            [JsonProperty("content")]
            public string Content { get; set; }

            [JsonProperty("createdAt")]
            public long? CreatedAt { get; set; }

            [JsonProperty("model")]
            public string Model { get; set; }

            [JsonProperty("knowledgeReferences")]
            public List<CurrentChatSessionMessage.KnowledgeReference> KnowledgeReferences { get; set; }

            [JsonProperty("id")]
            public string Id { get; set; }
        }

        /// <summary>
        /// Role strings in the common system/user/assistant chat form.
        /// </summary>
        internal class ChatMessageRoleType
        {
            public const string SYSTEM = "system";
            public const string USER = "user";
            public const string ASSISTANT = "assistant";
        }

        internal class CodeActionChatRequestRange
        {
            [JsonProperty("start")]
            public CodeActionChatRequestRangePosition Start { get; set; }

            [JsonProperty("end")]
            public CodeActionChatRequestRangePosition End { get; set; }
        }

        /// <summary>
        /// Both fields are nullable, so a missing position is told apart from line or column 0.
        /// </summary>
        internal class CodeActionChatRequestRangePosition
        {
            [JsonProperty("character")]
            public int? Character { get; set; }

            [JsonProperty("line")]
            public int? Line { get; set; }
        }

        internal class FetchChatCompletionVariable
        {
            [JsonProperty("name")]
            public string Name { get; set; }

            /// <summary>
            /// Plain int array; its length and meaning are not checked here.
            /// </summary>
            [JsonProperty("range")]
            public int[] Range { get; set; }

            [JsonProperty("values")]
            public List<ChatVariableValue> Values { get; set; }
        }

        internal class ChatVariableValue
        {
            /// <summary>
            /// A missing "level" yields 3 because of the initializer. DefaultValue tells the
            /// serializer that 3 is the default, so with default-value handling turned on a level
            /// of 3 may be left out of the output.
            /// </summary>
            [JsonProperty("level")]
            [DefaultValue(3)]
            public int Level { get; set; } = 3;

            [JsonProperty("value")]
            public string Value { get; set; }

            [JsonProperty("description")]
            public string Description { get; set; }
        }
    }
}
