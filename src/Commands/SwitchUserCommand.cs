/*
 * Registers the menu command that starts switching enterprise by showing the Copilot tool window
 * and navigating the chat manager. After RegisterAsync stores the command in m_command on the UI
 * thread, OnQueryCommandStatus shows and enables it only when IsGFAuth is false, the language
 * server is running and the user is authenticated, and hides it otherwise. OnExecuteCommand
 * repeats the IsGFAuth check, sets the switching-enterprise flag that LogoutCommand later clears,
 * then opens the window and navigates, logging any exception.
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
    /// 切换企业命令
    /// </summary>
    internal class SwitchUserCommand
    {
        private readonly OleMenuCommandService CommandService;
        private readonly ICopilotChatManager CopilotChatManager;
        private readonly IProductionConfigurationManager ProductConfigManager;
        private readonly IAuthenticationManager AuthManager;
        private readonly ICopilotOutputWindow OutputWindow;

        /// <summary>
        /// Command ID 3 within the shared command set.
        /// </summary>
        private readonly CommandID CommandID = new CommandID(CommandManager.CommandSet, 3);
        private OleMenuCommand m_command;

        public SwitchUserCommand(OleMenuCommandService commandService, ICopilotChatManager copilotChatManager, IProductionConfigurationManager productConfigManager,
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

            // Re-checked at execution, so under IsGFAuth nothing happens and the switching flag
            // below stays unset.
            if (ProductConfigManager.IsGFAuth())
            {
                return;
            }

            // Set before the window opens, so the flag is already true when Navigate runs; it
            // stays set even if showing or navigating throws.
            CopilotChatManager.SetSwitchingEnterprise(true);

            try
            {
                // Both steps run synchronously on the UI thread; an exception from either is
                // written to the output window with an empty source name.
                CopilotToolWindowCommand.ShowWindow();
                CopilotChatManager.Navigate();
            }
            catch (Exception ex)
            {
                OutputWindow.LogMessageAsync(ExceptionUtilities.GetExceptionMessageSimple(ex), true, "");
            }
        }

        private void OnQueryCommandStatus(object sender, EventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(OnQueryCommandStatus));

            var command = sender as OleMenuCommand;
            if (command == null)
            {
                return;
            }

            if (ProductConfigManager.GetProductConfig() == null)
            {
                command.Enabled = false;
                return;
            }

            if (m_command.CommandID.ID != command.CommandID.ID)
            {
                return;
            }

            // With product configuration present, the command is shown only when all three
            // conditions hold; when configuration is missing, Enabled goes false but Visible keeps
            // its previous value.
            bool isEnabled = !ProductConfigManager.IsGFAuth() && CopilotChatManager.IsLanguageServerRunning() && AuthManager.IsAuthenticated;
            command.Enabled = isEnabled;
            command.Visible = isEnabled;
        }
    }
}
