/*
 * Request to start a new chat session: each instance carries the
 * "telralio/create-new-chat-session" command, and its params bundle the prompt with the code
 * action's source document, range, extra arguments and a send-now flag.
 */
using WelriFen.Extension.Conversation.Model;
using System;
using Newtonsoft.Json;

namespace WelriFen.Extension.Web.Contracts
{
    /// <summary>
    /// X 端请求创建新发起会话
    /// </summary>
    internal class CreateNewSessionMessage : IDEWebMessage<CreateNewSessionMessage.CreateNewSessionParams>
    {
        /// <summary>
        /// Static and shared by all instances; the constructor copies it into Command.
        /// </summary>
        public readonly static string CMD = "telralio/create-new-chat-session";

        public CreateNewSessionMessage()
        {
            Command = CreateNewSessionMessage.CMD;
        }

        /// <summary>
        /// 请求参数
        /// </summary>
        internal class CreateNewSessionParams
        {
            [JsonProperty("prompt")]
            public string Prompt { get; set; }

            [JsonProperty("actionId")]
            public string ActionId { get; set; }

            /// <summary>
            /// Unlike the other camelCase keys, this property serializes under the capitalized name
            /// "Uri".
            /// </summary>
            [JsonProperty("Uri")]
            public string Uri { get; set; }

            [JsonProperty("codeActionType")]
            public string CodeActionType { get; set; }

            /// <summary>
            /// Reuses the range type nested in FetchChatCompletionMessage, so both messages share
            /// one range shape in JSON.
            /// </summary>
            [JsonProperty("range")]
            public FetchChatCompletionMessage.CodeActionChatRequestRange Range { get; set; }

            /// <summary>
            /// 额外参数
            /// </summary>
            [JsonProperty("args")]
            public ChatCommandArgs Args { get; set; }

            /// <summary>
            /// 是否直接发送
            /// </summary>
            [JsonProperty("immediately")]
            public bool Immediately { get; set; }

            [JsonProperty("requestSource")]
            public string RequestSource { get; set; }
        }
    }
}
