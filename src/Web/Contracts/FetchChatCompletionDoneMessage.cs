/*
 * Defines the completion-done message. Its constructor fills Command, and its payload carries a
 * long cost value plus message, follow-up and raw V3 lists.
 */
using WelriFen.Extension.Contracts;
using WelriFen.Extension.Conversation.Model;
using WelriFen.Extension.Languages.Contracts.Extend;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace WelriFen.Extension.Web.Contracts
{
    internal class FetchChatCompletionDoneMessage : IDEWebMessage<FetchChatCompletionDoneMessage.FetchChatCompletionDoneParams>
    {
        public static readonly string CMD = "telralio/fetch-chat-completion$done";
        public FetchChatCompletionDoneMessage()
        {
            this.Command = CMD;
        }

        internal class FetchChatCompletionDoneParams
        {
            [JsonProperty("cost")]
            public long Cost { get; set; } = 0;
            [JsonProperty("msgs")]
            public List<ChatConfigMsg> Msgs { get; set; } = null;
            [JsonProperty("followup")]
            public List<ChatAgentFollowup> Followup { get; set; } = null;
            /// <summary>
            /// dynamic elements accept any JSON shape; Newtonsoft leaves them as JToken objects
            /// rather than typed models.
            /// </summary>
            [JsonProperty("messagesV3")]
            public List<dynamic> MessagesV3 { get; set; } = null;
        }
    }
}
