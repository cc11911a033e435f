using WelriFen.Extension.Auth;
using WelriFen.Extension.ProductConfig;
using WelriFen.Extension.Status;
using WelriFen.Extension.Web;
using Microsoft.VisualStudio.Shell;
using System;
using System.ComponentModel.Design;
using System.Threading.Tasks;

namespace WelriFen.Extension.Commands
{
    /// <summary>
    /// Menu toggle that switches inline completion on and off through the status manager, shown
    /// checked while it is active.
    /// </summary>
    internal class AutoCompletionCommand
    {
        private readonly OleMenuCommandService CommandService;
        private readonly ICopilotChatManager CopilotChatManager;
        private readonly IProductionConfigurationManager ProductConfigManager;
        private readonly IStatusManager StatusManager;
        private readonly IAuthenticationManager AuthManager;

        /// <summary>
        /// Command ID 34 in the shared command set; it must match the ID declared for this button
        /// in the menu definition.
        /// </summary>
        private readonly CommandID CommandID = new CommandID(CommandManager.CommandSet, 34);
        private OleMenuCommand m_command;

        public AutoCompletionCommand(OleMenuCommandService commandService, ICopilotChatManager copilotChatManager, IProductionConfigurationManager productConfigManager, IAuthenticationManager authManager, IStatusManager statusManager)
        {
            CommandService = commandService;
            CopilotChatManager = copilotChatManager;
            ProductConfigManager = productConfigManager;
            AuthManager = authManager;
            StatusManager = statusManager;
        }

        public async Task RegisteAsync()
        {
            // OleMenuCommandService must be used from the UI thread, so registration switches
            // there first.
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

            // Without a command service nothing is registered, and m_command stays null.
            if (CommandService == null) return;

            m_command = new OleMenuCommand(OnExecuteCommand, null, OnQueryCommandStatus, CommandID);
            CommandService.AddCommand(m_command);
        }

        private void OnExecuteCommand(object sender, EventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread("OnExecuteCommand");

            if (sender is not OleMenuCommand command) return;
            // Handlers are attached only to m_command, so this guard is defensive.
            if (m_command.CommandID.ID != command.CommandID.ID) return;

            if (StatusManager.IsActivated())
            {
                StatusManager.SetActivated(false);
            }
            else
            {
                StatusManager.SetActivated(true);
            }
        }

        private void OnQueryCommandStatus(object sender, EventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread("OnExecuteCommand");

            if (sender is not OleMenuCommand command) return;

            // 隐藏产品入口
            if (ProductConfigManager.GetProductConfig() == null)
            {
                command.Enabled = false;
                return;
            }
            if (m_command.CommandID.ID != command.CommandID.ID) return;

            // Available only when the language server runs and the user is signed in; otherwise it
            // stays greyed out.
            command.Enabled = CopilotChatManager.IsLanguageServerRunning() && AuthManager.IsAuthenticated;
            command.Checked = StatusManager.IsActivated();
        }
    }
}
