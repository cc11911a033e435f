/*
 * Defines the request that asks the web view to open a new chat. It also defines the code-action
 * type names carried in CodeActionType and the argument shape describing the code an action
 * targets.
 */
using WelriFen.Extension.Utilities;
using System;
using Newtonsoft.Json;

namespace WelriFen.Extension.Web.Contracts
{
    internal class CreateNewChatRequestMessage : IDEWebMessage<CreateNewChatRequestMessage.CreateNewChatRequestParam>
    {
        public readonly static string CMD = "telralio/create-new-chat-request";
        public CreateNewChatRequestMessage()
        {
            Command = CMD;
        }

        internal class CreateNewChatRequestParam
        {
            [JsonProperty("prompt")]
            public string Prompt { get; set; }
            [JsonProperty("actionId")]
            public string ActionId { get; set; }
            /// <summary>
            /// The JSON key is "Uri" with a capital U, unlike the camelCase keys around it, so the
            /// other side must use exactly that key.
            /// </summary>
            [JsonProperty("Uri")]
            public string Uri { get; set; }
            [JsonProperty("codeActionType")]
            public string CodeActionType { get; set; }
            /// <summary>
            /// Range reuses FetchChatCompletionMessage's range type, the same type ChatCommandArgs
            /// uses.
            /// </summary>
            [JsonProperty("range")]
            public FetchChatCompletionMessage.CodeActionChatRequestRange Range { get; set; }
            [JsonProperty("args")]
            public ChatCommandArgs Args { get; set; } // codeAction的参数
            /// <summary>
            /// Being nullable, this can stay unset, which is different from an explicit false.
            /// </summary>
            [JsonProperty("immediately")]
            public bool? Immediately { get; set; } // 是否立即发送不使用输入框
            [JsonProperty("requestSource")]
            public string RequestSource { get; set; }
            
        }
    }

    /// <summary>
    /// These are the string values placed in CreateNewChatRequestParam.CodeActionType.
    /// NAME_VARIABLE is hyphenated, while the others are camelCase.
    /// </summary>
    internal class CodeActionType
    {
        public const string EXPLAIN_CODE = "explainCode"; 
        public const string CODE_SUMMARY = "codeSummary";
        public const string UNIT_TEST = "unitTest";
        public const string SPOT_BUG = "spotBug";
        public const string CHECK_VULNERABILITIES = "checkVulnerabilities";
        public const string EXPLAIN_TERMINAL_SELECTION = "explainTerminalSelection";
        public const string CODE_REVIEW = "codeReview";
        public const string NAME_VARIABLE = "name-var";
    }

    /// <summary>
    /// Describes the code a code action works on: its language id, its text, its range within the
    /// document and the document's uri.
    /// </summary>
    internal class ChatCommandArgs
    {
        [JsonProperty("languageId")]
        public string LanguageId { get; set; }
        [JsonProperty("text")]
        public string Text { get; set; }
        [JsonProperty("range")]
        public FetchChatCompletionMessage.CodeActionChatRequestRange Range { get; set; }
        [JsonProperty("uri")]
        public string Uri { get; set; }
    }

}
