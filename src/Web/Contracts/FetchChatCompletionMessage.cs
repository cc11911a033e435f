/*
 * Defines the chat completion request message and the models nested in its payload. The
 * constructor copies CMD into Command. FetchChatCompletionParams collects identifiers, prompt
 * text, history, knowledge, resolved variables, editor ranges and a ChatExtra block, each bound to
 * a JSON name by JsonProperty. ChatExtra can also flatten itself into a dictionary that keeps only
 * the fields that are filled in. The const-only classes name values for the RequestSource, Role,
 * Level and Type fields.
 */
using WelriFen.Extension.Contracts;
using WelriFen.Extension.Conversation.Model;
using WelriFen.Extension.Languages.Contracts.Extend;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace WelriFen.Extension.Web.Contracts
{
    internal class FetchChatCompletionMessage : IDEWebMessage<FetchChatCompletionMessage.FetchChatCompletionParams>
    {
        public static readonly string CMD = "telralio/fetch-chat-completion";
        public FetchChatCompletionMessage()
        {
            this.Command = CMD;
        }

        /// <summary>
        /// Most fields default to null, but TaskId starts at 0 and ChatSource at "user", so those
        /// two carry a value unless a caller overwrites them.
        /// </summary>
        internal class FetchChatCompletionParams
        {
            [JsonProperty("messageId")]
            public string MessageId { get; set; } = null;
            [JsonProperty("persistenceId")]
            public string PersistenceId { get; set; } = null;
            [JsonProperty("conversationId")]
            public string ConversationId { get; set; } = null;
            [JsonProperty("taskId")]
            public int TaskId { get; set; } = 0;
            [JsonProperty("prompt")]
            public string Prompt { get; set; } = null;
            [JsonProperty("msgs")]
            public List<ChatConfigMsg> Msgs { get; set; } = null;
            /// <summary>
            /// Typed history entries, kept apart from the Msgs list of ChatConfigMsg; both can be
            /// sent together.
            /// </summary>
            [JsonProperty("messages")]
            public List<ChatMessage> Messages { get; set; } = null;
            [JsonProperty("topic")]
            public string Topic { get; set; } = null;
            [JsonProperty("instruction")]
            public string Instruction { get; set; } = null;
            /// <summary>
            /// Reuses nested types from CurrentChatSessionMessage for knowledge entries.
            /// </summary>
            [JsonProperty("knowledge")]
            public List<CurrentChatSessionMessage.KnowledgeBase> Knowledge { get; set; } = null;
            [JsonProperty("variables")]
            public List<ChatResolvedVariable> Variables { get; set; } = null;
            /// <summary>
            /// Range uses line and character positions, while ActiveSelection ranges use plain
            /// start and end integers, so the two shapes are not interchangeable.
            /// </summary>
            [JsonProperty("range")]
            public CodeActionChatRequestRange Range { get; set; } = null;
            [JsonProperty("uri")]
            public string Uri { get; set; } = null;
            /// <summary>
            /// dynamic accepts any JSON shape. After deserialization it holds a JToken, so members
            /// are resolved by name at runtime.
            /// </summary>
            [JsonProperty("selectedRange")]
            public dynamic SelectedRange { get; set; } = null;
            [JsonProperty("chatExtra")]
            public ChatExtra ChatExtra { get; set; } = null;
            [JsonProperty("rawInput")]
            public string RawInput { get; set; } = null;
            /// <summary>
            /// Nullable, so an unset time stays distinct from 0.
            /// </summary>
            [JsonProperty("createdAt")]
            public long? CreatedAt { get; set; } = null;
            [JsonProperty("trace")]
            public string Trace { get; set; } = null;
            [JsonProperty("selectedChatModel")]
            public string SelectedChatModel { get; set; } = null;
            [JsonProperty("chatSource")]
            public string ChatSource { get; set; } = "user";
        }

        /// <summary>
        /// JSON names here are snake_case, unlike the camelCase names of the payload fields.
        /// </summary>
        internal class ChatExtra
        {
            [JsonProperty("plugin_version")] 
            public string PluginVersion { get; set; } = null;
            [JsonProperty("ide_version")]
            public string IdeVersion { get; set; } = null;
            [JsonProperty("user_input")] 
            public string UserInput { get; set; } = null;
            [JsonProperty("language")] 
            public string Language { get; set; } = null;
            [JsonProperty("workspace_structure")] 
            public string WorkspaceStructure { get; set; } = null;
            [JsonProperty("active_selections")] 
            public List<ActiveSelection> ActiveSelections { get; set; } = null;
            [JsonProperty("model_output_language")] 
            public string ModelOutputLanguage { get; set; } = null;
            [JsonProperty("request_source")]
            public string RequestSource { get; set; } = null;
            [JsonProperty("model")]
            public string Model { get; set; } = null;

            /// <summary>
            /// Builds a sparse map keyed by the same snake_case names as the JsonProperty
            /// attributes. Strings count only when non-empty, and ActiveSelections only when not
            /// null, so an empty list is still included. For example, PluginVersion "x", Language
            /// "" and Model "m" give {plugin_version: "x", model: "m"}. Each key is added at most
            /// once, so Add never sees a duplicate.
            /// </summary>
            public Dictionary<string, object> ToDictionary()
            {
                Dictionary<string, object> dictionary = new Dictionary<string, object>();

                if (!string.IsNullOrEmpty(this.PluginVersion))
                {
                    dictionary.Add("plugin_version", this.PluginVersion);
                }
                if (!string.IsNullOrEmpty(this.IdeVersion))
                {
                    dictionary.Add("ide_version", this.IdeVersion);
                }
                if (!string.IsNullOrEmpty(this.UserInput))
                {
                    dictionary.Add("user_input", this.UserInput);
                }
                if (!string.IsNullOrEmpty(this.Language))
                {
                    dictionary.Add("language", this.Language);
                }
                if (!string.IsNullOrEmpty(this.WorkspaceStructure))
                {
                    dictionary.Add("workspace_structure", this.WorkspaceStructure);
                }
                if (this.ActiveSelections != null)
                {
                    // The list reference itself is stored, so later changes to ActiveSelections
                    // show through the dictionary.
                    dictionary.Add("active_selections", this.ActiveSelections);
                }
                if (!string.IsNullOrEmpty(this.ModelOutputLanguage))
                {
                    dictionary.Add("model_output_language", this.ModelOutputLanguage);
                }
                if (!string.IsNullOrEmpty(this.RequestSource))
                {
                    dictionary.Add("request_source", this.RequestSource);
                }
                if (!string.IsNullOrEmpty(this.Model))
                {
                    dictionary.Add("model", this.Model);
                }
                return dictionary;
            }
        }

        /// <summary>
        /// A selected code span: file name, language and text, plus an optional range and an
        /// optional integer cursor.
        /// </summary>
        internal class ActiveSelection
        {
            [JsonProperty("filename")] 
            public string Filename { get; set; } = null;
            [JsonProperty("language")] 
            public string Language { get; set; } = null;
            [JsonProperty("text")] 
            public string Text { get; set; } = null;
            [JsonProperty("range")] 
            public ActiveSelectionRange Range { get; set; } = null;
            [JsonProperty("cursor")] 
            public int? Cursor { get; set; } = null;
        }

        /// <summary>
        /// Both ends are nullable, so a range can give one end or neither.
        /// </summary>
        internal class ActiveSelectionRange
        {
            [JsonProperty("start")] 
            public int? Start { get; set; } = null;
            [JsonProperty("end")] 
            public int? End { get; set; } = null;
        }

        /// <summary>
        /// Plain string constants rather than an enum, so RequestSource can still hold any other
        /// string.
        /// </summary>
        internal class ChatExtraRequestSourceType
        {
            public const string Chat = "chat";
            public const string Float = "float-shortcut";
            public const string Menu = "menu-shortcut";
            public const string Followup = "follow-up-shortcut";
            public const string Codelen = "code-len-shortcut";
        }

        /// <summary>
        /// There are no defaults, so every property is null until set; Role pairs with the
        /// ChatMessageRoleType constants.
        /// </summary>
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

        internal class ChatMessageRoleType
        {
            public const string SYSTEM = "system";
            public const string USER = "user";
            public const string ASSISTANT = "assistant";
        }

        /// <summary>
        /// Nothing here checks that positions are present or that start comes before end.
        /// </summary>
        internal class CodeActionChatRequestRange
        {
            [JsonProperty("start")]
            public CodeActionChatRequestRangePosition Start { get; set; } = null;
            [JsonProperty("end")]
            public CodeActionChatRequestRangePosition End { get; set; } = null;
        }

        internal class CodeActionChatRequestRangePosition
        {
            [JsonProperty("character")]
            public int? Character { get; set; } = null;
            [JsonProperty("line")]
            public int? Line { get; set; } = null;
        }

        /// <summary>
        /// Level pairs with the ChatVariableLevel numbers 1 to 3, and Type with the
        /// ChatVariableType strings. Both are nullable and unchecked, so other values pass through.
        /// </summary>
        internal class ChatResolvedVariable
        {
            [JsonProperty("level")]
            public int? Level { get; set; } = null;
            [JsonProperty("type")]
            public string Type { get; set; } = null;
            [JsonProperty("value")]
            public ChatVariableValue Value { get; set; } = null;
        }

        /// <summary>
        /// Label and Value are both plain strings, whatever the variable type.
        /// </summary>
        internal class ChatVariableValue
        {
            [JsonProperty("label")]
            public string Label { get; set; } = null;
            [JsonProperty("value")]
            public string Value { get; set; } = null;
        }
        /// <summary>
        /// Ordered numerically as Short &lt; Medium &lt; Full, so levels can be compared as
        /// integers.
        /// </summary>
        internal class ChatVariableLevel
        {
            public const int Short = 1;
            public const int Medium = 2;
            public const int Full = 3;
        }

        /// <summary>
        /// Ten type strings for ChatResolvedVariable.Type. As plain constants, they put no check on
        /// that field.
        /// </summary>
        internal class ChatVariableType
        {
            public const string File = "file";
            public const string Diff = "diff";
            public const string Commit = "commit";
            public const string Normal = "normal";
            public const string TerminalSelection = "terminalSelection";
            public const string TerminalLastCommand = "terminalLastCommand";
            public const string TerminalShellType = "terminalShellType";
            public const string Editor = "editor";
            public const string Git = "git";
            public const string Codebase = "codebase";
        }
    }
}
