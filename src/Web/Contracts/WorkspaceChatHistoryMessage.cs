using System.Collections.Generic;
using Newtonsoft.Json;

namespace WelriFen.Extension.Web.Contracts
{
    /// <summary>
    /// Saves or reads the list of earlier chat sessions of the open workspace.
    /// </summary>
    internal class WorkspaceChatHistoryMessage : IDEWebMessage<WorkspaceChatHistoryMessage.WorkspaceChatHistoryParams>
    {
        public static readonly string CMD = "telralio/workspace-chat-history";

        public WorkspaceChatHistoryMessage()
        {
            Command = CMD;
        }

        internal class WorkspaceChatHistoryParams
        {
            /// <summary>
            /// "save" or "get".
            /// </summary>
            [JsonProperty("type")]
            public string Type { get; set; }

            [JsonProperty("data")]
            public List<CurrentChatSessionMessage.ChatSession> Data { get; set; }
        }
    }
}
