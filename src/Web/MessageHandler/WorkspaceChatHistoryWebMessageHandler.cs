/*
 * Stores and loads the workspace's chat history list through LocalStorageSession, in the same way
 * the current-session handler works. A "save" request writes the whole list to the history file
 * and echoes it back to the web view. A "get" request returns the stored list, or an empty list.
 * Other Type values and a null payload get no reply.
 */
using WelriFen.Extension.SettingsStorage;
using WelriFen.Extension.Utilities;
using WelriFen.Extension.Web.Contracts;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading.Tasks;
using static WelriFen.Extension.Web.Contracts.WorkspaceChatHistoryMessage;

namespace WelriFen.Extension.Web.MessageHandler
{
    [Export("telralio/workspace-chat-history", typeof(IWebMessageHandler))]
    internal class WorkspaceChatHistoryWebMessageHandler : AbstractWebMessageHandler<WorkspaceChatHistoryMessage>
    {
        [Import]
        internal readonly ICopilotChatManager CopilotChatManager = default;

        LocalStorageSession m_localStorageSession = new LocalStorageSession();

        public override async Task InternalMessageAsync(WorkspaceChatHistoryMessage message)
        {
            var chatSessionParams = message.Payload;
            if (chatSessionParams == null) return;

            if (chatSessionParams.Type == "save") // save history sessions to file
            {
                var sessions = chatSessionParams.Data;
                // The list replaces the file, so sessions left out of it are dropped from storage.
                m_localStorageSession.StoreHistorySession(sessions);
                
                // send session to web
                var sessionMessage = new WorkspaceChatHistoryMessage()
                {
                    Payload = new WorkspaceChatHistoryParams()
                    {
                        Type = "save",
                        Data = sessions
                    }
                };
                // The echo is sent even when no solution or project folder was found and nothing
                // was written.
                await CopilotChatManager.SendMessageToWebAsync(sessionMessage);
            }
            else if (chatSessionParams.Type == "get") // get history sessions from file
            {
                // A missing folder, a missing file or empty content gives null, which is replaced
                // here by an empty list.
                List<CurrentChatSessionMessage.ChatSession> sessions = m_localStorageSession.GetHistoryChatSessions() ?? new List<CurrentChatSessionMessage.ChatSession>();
                var sessionMessage = new WorkspaceChatHistoryMessage()
                {
                    Payload = new WorkspaceChatHistoryParams()
                    {
                        Type = "get",
                        Data = sessions
                    }
                };
                await CopilotChatManager.SendMessageToWebAsync(sessionMessage);
            }
        }
    }
}
