/*
 * Registers the menu command that signs the user out and then prompts sign-in again through an
 * info bar. RegisterAsync switches to the UI thread, creates the command and keeps it in
 * m_command, which both handlers use to confirm the sender's ID. The query handler enables it only
 * when product configuration exists, the language server is running and the user is authenticated.
 * The execute handler clears the switching-enterprise flag, awaits logout, then shows the sign-in
 * info bar.
 */
using System;
using System.ComponentModel.Design;
using System.Threading.Tasks;
using WelriFen.Extension.Auth;
using WelriFen.Extension.ProductConfig;
using WelriFen.Extension.Web;
using Microsoft.VisualStudio.Shell;
using Task = System.Threading.Tasks.Task;

namespace WelriFen.Extension.Commands
{
    /// <summary>
    /// 退出登录命令
    /// </summary>
    internal class LogoutCommand
    {
        private readonly OleMenuCommandService CommandService;
        private readonly ICopilotChatManager CopilotChatManager;
        private readonly IProductionConfigurationManager ProductConfigManager;
        private readonly IAuthenticationManager AuthManager;

        /// <summary>
        /// Command ID 81 within the shared command set.
        /// </summary>
        private readonly CommandID CommandID = new CommandID(CommandManager.CommandSet, 81);
        private OleMenuCommand m_command;

        public LogoutCommand(OleMenuCommandService commandService, ICopilotChatManager copilotChatManager, IProductionConfigurationManager productConfigManager,
            IAuthenticationManager authManager)
        {
            CommandService = commandService;
            CopilotChatManager = copilotChatManager;
            ProductConfigManager = productConfigManager;
            AuthManager = authManager;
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

            ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
            {
                // SwitchUserCommand sets this same flag to true before navigating; logout resets
                // it to false first.
                CopilotChatManager.SetSwitchingEnterprise(false);

                await AuthManager.DoLogoutAsync();

                // Awaited after logout completes, so the info bar appears only once the sign-out
                // call has returned.
                await AuthManager.ShowSignInInfoBarAsync();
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

            if (ProductConfigManager.GetProductConfig() == null)
            {
                command.Enabled = false;
                return;
            }

            if (m_command.CommandID.ID != command.CommandID.ID)
            {
                return;
            }

            // Both conditions are re-read on each query, so the command turns off once
            // authentication is lost or the server stops.
            command.Enabled = CopilotChatManager.IsLanguageServerRunning() && AuthManager.IsAuthenticated;
        }
    }
}
