#nullable enable
using System;
using System.ComponentModel.Design;
using System.Threading.Tasks;
using WelriFen.Extension.Auth;
using WelriFen.Extension.Logging;
using WelriFen.Extension.ProductConfig;
using WelriFen.Extension.Utilities;
using WelriFen.Extension.Web;
using Microsoft.VisualStudio.Shell;

namespace WelriFen.Extension.Commands
{
    /// <summary>
    /// Menu command that switches the signed-in organisation by showing the tool window and
    /// navigating it.
    /// </summary>
    internal class SwitchUserCommand
    {
        private readonly OleMenuCommandService? CommandService;
        private readonly ICopilotChatManager CopilotChatManager;
        private readonly IProductionConfigurationManager ProductConfigManager;
        private readonly IAuthenticationManager AuthManager;
        private readonly ICopilotOutputWindow OutputWindow;
        private OleMenuCommand? m_command;

        private readonly CommandID CommandID = new(CommandManager.CommandSet, (int)CommandManager.CommandIDs.SwitchEnterpriseCommand);
        public SwitchUserCommand(OleMenuCommandService commandService,
            ICopilotChatManager copilotChatManager,
            IProductionConfigurationManager productConfigManager,
            IAuthenticationManager authManager,
            ICopilotOutputWindow outputWindow)
        {
            CommandService = commandService;
            CopilotChatManager = copilotChatManager;
            ProductConfigManager = productConfigManager;
            AuthManager = authManager;
            OutputWindow = outputWindow;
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

            // When IsGFAuth is true, executing does nothing; the status handler also hides the
            // command then.
            if (ProductConfigManager.IsGFAuth()) return;

            // The switching flag is set before the window is shown. LogoutCommand clears it again
            // before logging out.
            CopilotChatManager.SetSwitchingEnterprise(true);
            try
            {
                CopilotToolWindowCommand.ShowWindow();
                CopilotChatManager.Navigate();
            }
            catch(Exception ex)
            {
                // Failures while showing the window or navigating are logged rather than thrown
                // out of the menu handler.
                OutputWindow.LogMessageAsync(ExceptionUtilities.GetExceptionMessageSimple(ex), true, "");
            }
        }

        private void OnQueryCommandStatus(object sender, EventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            if (sender is not OleMenuCommand oleMenu) return;

            if (ProductConfigManager.GetProductConfig() is null)
            {
                oleMenu.Enabled = false;
                return;
            }

            if (m_command!.CommandID.ID != oleMenu.CommandID.ID) return;

            // Needs three conditions: IsGFAuth false, a running language server and a signed-in
            // user.
            var enabled = !ProductConfigManager.IsGFAuth()
                && CopilotChatManager.IsLanguageServerRunning()
                && AuthManager.IsAuthenticated;

            oleMenu.Enabled = enabled;
            // Visibility follows Enabled, so the command is hidden rather than greyed out when
            // unavailable.
            oleMenu.Visible = enabled;
        }
    }
}
