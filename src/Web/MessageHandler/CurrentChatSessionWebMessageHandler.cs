/*
 * Keeps the current chat session in a file through LocalStorageSession. A "save" request wraps the
 * session with version "v1", writes it, and echoes the session back to the web view. A "get"
 * request reads the stored session, falling back to an empty ChatSession, and sends it back. Any
 * other Type, or a null payload, is ignored and gets no reply.
 */
using WelriFen.Extension.Utilities;
using WelriFen.Extension.Web.Contracts;
using System;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading.Tasks;
using static WelriFen.Extension.Web.Contracts.CurrentChatSessionMessage;

namespace WelriFen.Extension.Web.MessageHandler
{
    [Export("telralio/current-chat-session", typeof(IWebMessageHandler))]
    internal class CurrentChatSessionWebMessageHandler : AbstractWebMessageHandler<CurrentChatSessionMessage>
    {
        [Import]
        internal readonly ICopilotChatManager CopilotChatManager = default;

        /// <summary>
        /// Each handler creates its own instance. It holds only file names, so the storage folder
        /// is looked up again on every call.
        /// </summary>
        LocalStorageSession m_localStorageSession = new LocalStorageSession();

        public override async Task InternalMessageAsync(CurrentChatSessionMessage message)
        {
            var chatSessionParams = message.Payload;
            if (chatSessionParams == null) return;

            if (chatSessionParams.Type == "save") // save current session to file
            {
                ChatSession session = chatSessionParams.Data;
                // Only the wrapper is stored with the version tag. Readers unwrap .Data, and the
                // web view gets back the bare session.
                var versionedSession = new CurrentChatSessionWithVersion()
                {
                    Version = "v1",
                    Data = session,
                };
                // save session
                m_localStorageSession.StoreCurrentChatSession(versionedSession);
                // send session to web
                var sessionMessage = new CurrentChatSessionMessage()
                {
                    Payload = new CurrentChatSessionParams()
                    {
                        Type = "save",
                        Data = session
                    }
                };
                // The echo is sent even when no solution or project folder was found and Store
                // wrote nothing.
                await CopilotChatManager.SendMessageToWebAsync(sessionMessage);
            }
            else if (chatSessionParams.Type == "get") // get current session from file
            {
                // A missing folder, a missing file or empty content makes GetCurrentSession return
                // null, and in that case the web view receives a new empty session instead of
                // null.
                ChatSession session = m_localStorageSession.GetCurrentSession()?.Data ?? new ChatSession();
                var sessionMessage = new CurrentChatSessionMessage()
                {
                    Payload = new CurrentChatSessionParams()
                    {
                        Type = "get",
                        Data = session
                    }
                };
                await CopilotChatManager.SendMessageToWebAsync(sessionMessage);
            }


        }
    }
}
