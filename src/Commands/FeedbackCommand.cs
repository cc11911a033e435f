/*
 * Registers the menu command that opens the issue feedback link from the product links
 * configuration in the default browser. RegisterAsync switches to the UI thread, creates the
 * command and keeps it in m_command, which both handlers use to confirm the sender's ID. The query
 * handler enables the command only when product configuration exists and the language server is
 * running. The execute handler reads the link and opens it, writing any exception to the output
 * window.
 */
using System;
using System.ComponentModel.Design;
using System.Threading.Tasks;
using WelriFen.Extension.Auth;
using WelriFen.Extension.Logging;
using WelriFen.Extension.ProductConfig;
using WelriFen.Extension.Utilities;
using WelriFen.Extension.Web;
using Microsoft.VisualStudio.Shell;
using Task = System.Threading.Tasks.Task;

namespace WelriFen.Extension.Commands
{
    /// <summary>
    /// 问题反馈命令
    /// </summary>
    internal class FeedbackCommand
    {
        private readonly OleMenuCommandService CommandService;
        private readonly ICopilotChatManager CopilotChatManager;
        private readonly IProductionConfigurationManager ProductConfigManager;
        private readonly IAuthenticationManager AuthManager;
        private readonly ICopilotOutputWindow OutputWindow;

        /// <summary>
        /// Command ID 68 within the shared command set; both handlers match senders against it.
        /// </summary>
        private readonly CommandID CommandID = new CommandID(CommandManager.CommandSet, 68);
        /// <summary>
        /// Assigned in RegisterAsync before the handlers are attached, so it is already set
        /// whenever either handler runs.
        /// </summary>
        private OleMenuCommand m_command;

        public FeedbackCommand(OleMenuCommandService commandService, ICopilotChatManager copilotChatManager, IProductionConfigurationManager productConfigManager,
            IAuthenticationManager authManager, ICopilotOutputWindow outputWindow)
        {
            CommandService = commandService;
            CopilotChatManager = copilotChatManager;
            ProductConfigManager = productConfigManager;
            AuthManager = authManager;
            OutputWindow = outputWindow;
        }

        public async Task RegisterAsync()
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

            if (CommandService == null)
            {
                return;
            }

            // The change handler is null, so only invocation and the before-query-status callback
            // are wired.
            m_command = new OleMenuCommand(OnExecuteCommand, null, OnQueryCommandStatus, CommandID);
            CommandService.AddCommand(m_command);
        }

        private void OnExecuteCommand(object sender, EventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(OnExecuteCommand));

            var command = sender as OleMenuCommand;
            if (command == null)
            {
                return;
            }

            if (m_command.CommandID.ID != command.CommandID.ID)
            {
                return;
            }

            // Starts the async body from this synchronous event handler without awaiting it, so
            // failures are caught inside the body rather than here.
            ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
            {
                try
                {
                    var linksConfig = ProductConfigManager.GetLinksConfig();
                    // A missing links config or an empty IssueFeedback value means nothing opens
                    // and nothing is logged.
                    if (!string.IsNullOrEmpty(linksConfig?.IssueFeedback))
                    {
                        CommonUtilities.OpenUrl(linksConfig.IssueFeedback);
                    }
                }
                catch (Exception ex)
                {
                    await OutputWindow.LogMessageAsync($"OpenDefautltBrowser error: {ExceptionUtilities.GetExceptionMessageSimple(ex)}", true, nameof(CommandManager));
                }
            });
        }

        private void OnQueryCommandStatus(object sender, EventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(OnExecuteCommand));

            var command = sender as OleMenuCommand;
            if (command == null)
            {
                return;
            }

            // Checked before the ID match, so without product configuration the sender is disabled
            // whatever its ID.
            if (ProductConfigManager.GetProductConfig() == null)
            {
                command.Enabled = false;
                return;
            }

            if (m_command.CommandID.ID != command.CommandID.ID)
            {
                return;
            }

            command.Enabled = CopilotChatManager.IsLanguageServerRunning();
        }
    }
}
