/*
 * Answers a confirmation-box request from the web view. It shows a modal OK/Cancel query asking
 * whether to delete a conversation, then sends back a Response carrying the request's ReqId and a
 * bool that records whether the user confirmed.
 */
using System.ComponentModel.Composition;
using WelriFen.Extension.Languages;
using WelriFen.Extension.Notifications;
using WelriFen.Extension.ProductConfig;
using WelriFen.Extension.Utilities;
using WelriFen.Extension.Web.Contracts;
using WelriFen.Extension.Web.Models;
using System;
using System.Threading.Tasks;

namespace WelriFen.Extension.Web.MessageHandler
{
    [Export("telralio/confirmation-box", typeof(IWebMessageHandler))]
    internal class ConfirmationBoxMessageHandler : AbstractWebMessageHandler<ConfirmationBoxMessage>
    {
        [Import]
        internal readonly ICopilotChatManager CopilotChatManager = default;

        [Import]
        internal readonly INotificationManager NotificationManager = default;

        public override async Task InternalMessageAsync(ConfirmationBoxMessage message)
        {
            // Cancel, the second button, is the default, so pressing Enter at once does not
            // confirm the deletion.
            var result = await NotificationManager.ShowMessageBoxAsync("删除对话", "确定要删除对话吗？", Microsoft.VisualStudio.Shell.Interop.OLEMSGICON.OLEMSGICON_QUERY, Microsoft.VisualStudio.Shell.Interop.OLEMSGBUTTON.OLEMSGBUTTON_OKCANCEL, Microsoft.VisualStudio.Shell.Interop.OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_SECOND);

            // Result is true only for a return value of 1, which is IDOK in the Win32 message box
            // convention. Cancel or closing the box gives false. Echoing ReqId lets the web side
            // match this reply to its request.
            await CopilotChatManager.SendMessageToWebAsync(new ConfirmationBoxMessage() { Type = IDEWebMessageType.Response, ReqId = message.ReqId, Result = result == 1 }, true);
        }
    }
}
