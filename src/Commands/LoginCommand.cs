/*
 * Provides the login menu item, whose caption shows either a login prompt or the signed-in user.
 * RegisterAsync creates m_command with both callbacks and has to run first, since the callbacks
 * compare the raising command's numeric ID with it. A click starts the login through the
 * authentication manager. The status query rewrites the label and enables the item only while the
 * language server runs and no user is signed in.
 */
using WelriFen.Extension.Auth;
using WelriFen.Extension.ProductConfig;
using WelriFen.Extension.Web;
using Microsoft.VisualStudio.Shell;
using System;
using System.ComponentModel.Design;
using System.Threading.Tasks;

namespace WelriFen.Extension.Commands
{
    /// <summary>
    /// Command handler
    /// </summary>
    internal class LoginCommand
    {
        private readonly OleMenuCommandService CommandService;
        private readonly ICopilotChatManager CopilotChatManager;
        private readonly IProductionConfigurationManager ProductConfigManager;
        private readonly IAuthenticationManager AuthManager;
        private readonly CommandID CommandID = new CommandID(CommandManager.CommandSet, 1);
        private OleMenuCommand m_command;
        public LoginCommand(OleMenuCommandService commandService, ICopilotChatManager copilotChatManager, IProductionConfigurationManager productConfigManager, IAuthenticationManager authManager)
        {
            CommandService = commandService;
            CopilotChatManager = copilotChatManager;
            ProductConfigManager = productConfigManager;
            AuthManager = authManager;
        }
        /// <summary>
        /// Register command handler
        /// </summary>
        public async Task RegisterAsync()
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            // With no command service, nothing is registered and m_command stays null, so neither
            // callback fires.
            if (CommandService is null)
            {
                return;
            }
            m_command = new OleMenuCommand(OnExecuteCommand, null, OnQueryCommandStatus, CommandID);
            CommandService.AddCommand(m_command);
        }
        /// <summary>
        /// This function is the callback used to execute the command when the menu item is clicked.
        /// See RegisterAsync to see how the menu item is associated with this function using
        /// OleMenuCommandService service and MenuCommand class.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event args.</param>
        private void OnExecuteCommand(object sender, EventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(OnExecuteCommand));
            if (sender is not OleMenuCommand oleMenuCommand)
            {
                return;
            }
            if (m_command.CommandID.ID != oleMenuCommand.CommandID.ID)
            {
                return;
            }
            AuthManager.DoLogin();
        }
        private void OnQueryCommandStatus(object sender, EventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(OnExecuteCommand));
            if (sender is not OleMenuCommand oleMenuCommand)
            {
                return;
            }
            // This test comes before the ID test, so without a product configuration the item is
            // disabled for any sender.
            if (ProductConfigManager.GetProductConfig() is null)
            {
                oleMenuCommand.Enabled = false;
                return;
            }
            if (m_command.CommandID.ID != oleMenuCommand.CommandID.ID)
            {
                return;
            }
            // Default caption for the signed-out state; it is replaced below once AuthManager
            // reports a signed-in user.
            string label = "立即登录";
            if (AuthManager.IsAuthenticated)
            {
                string userName = ThisAssembly.Authentication?.UserName ?? "";
                // The suffix is added only for a non-empty enterprise name: user "dev" in
                // enterprise "Team" gives "dev[Team]", and with no enterprise just "dev". If
                // ThisAssembly.Authentication is null, both parts are empty and the label becomes
                // "".
                string enterpriseSuffix = string.IsNullOrEmpty(ThisAssembly.Authentication?.EnterpriseName) ? "" : "[" + ThisAssembly.Authentication.EnterpriseName + "]";
                label = userName + enterpriseSuffix;
            }
            // Once signed in, the item stays visible with the user label but is disabled, so it
            // can't start a second login.
            oleMenuCommand.Enabled = CopilotChatManager.IsLanguageServerRunning() && !AuthManager.IsAuthenticated;
            oleMenuCommand.Text = label;
        }
    }
}
