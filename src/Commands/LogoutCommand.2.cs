#nullable enable
using System;
using System.ComponentModel.Design;
using System.Threading.Tasks;
using WelriFen.Extension.Auth;
using WelriFen.Extension.ProductConfig;
using WelriFen.Extension.Web;
using Microsoft.VisualStudio.Shell;

namespace WelriFen.Extension.Commands
{
    /// <summary>
    /// Menu command that signs out. It is enabled only while the language server runs and a user is
    /// signed in.
    /// </summary>
    internal class LogoutCommand
    {
        private readonly OleMenuCommandService? CommandService;
        private readonly ICopilotChatManager CopilotChatManager;
        private readonly IProductionConfigurationManager ProductConfigManager;
        private readonly IAuthenticationManager AuthManager;
        private OleMenuCommand? m_command;

        private readonly CommandID CommandID = new(CommandManager.CommandSet, (int)CommandManager.CommandIDs.LogoutCommand);
        public LogoutCommand(
            OleMenuCommandService commandService,
            ICopilotChatManager copilotChatManager,
            IProductionConfigurationManager productConfigManager,
            IAuthenticationManager authManager)
        {
            CommandService = commandService;
            CopilotChatManager = copilotChatManager;
            ProductConfigManager = productConfigManager;
            AuthManager = authManager;
        }

        public async Task RegisteAsync()
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            if (CommandService == null) return;

            m_command = new OleMenuCommand(OnExecuteCommand, null, OnQueryCommandStatus, CommandID);
            CommandService.AddCommand(m_command);
        }

        private void OnExecuteCommand(object sender, EventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            if (sender is not OleMenuCommand oleMenu) return;
            if (m_command!.CommandID.ID != oleMenu.CommandID.ID) return;

            // Runs without being awaited, so the menu handler returns before logout finishes.
            ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
            {
                // Clears the organisation-switching flag that SwitchUserCommand sets. After logout
                // completes, the sign-in info bar is shown.
                CopilotChatManager.SetSwitchingEnterprise(false);
                await AuthManager.DoLogoutAsync();
                await AuthManager.ShowSignInInfoBarAsync();
            });
        }

        private void OnQueryCommandStatus(object sender, EventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread("OnExecuteCommand");
            if (sender is not OleMenuCommand oleMenu) return;

            if (ProductConfigManager.GetProductConfig() is null)
            {
                oleMenu.Enabled = false;
                return;
            }

            if (m_command!.CommandID.ID != oleMenu.CommandID.ID) return;

            // Requires both a running language server and a signed-in user.
            oleMenu.Enabled = CopilotChatManager.IsLanguageServerRunning() && AuthManager.IsAuthenticated;
        }
    }
}
