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
    /// Menu command that starts sign-in. While signed in, its text shows the user and organisation
    /// instead.
    /// </summary>
    internal class LoginCommand
    {
        private readonly OleMenuCommandService? CommandService;
        private readonly ICopilotChatManager CopilotChatManager;
        private readonly IProductionConfigurationManager ProductConfigManager;
        private readonly IAuthenticationManager AuthManager;
        private OleMenuCommand? m_command;

        private readonly CommandID CommandID = new(CommandManager.CommandSet, (int)CommandManager.CommandIDs.LoginCommand);
        public LoginCommand(OleMenuCommandService commandService,
            ICopilotChatManager copilotChatManager,
            IProductionConfigurationManager productConfigManager,
            IAuthenticationManager authManager)
        {
            CommandService = commandService;
            CopilotChatManager = copilotChatManager;
            ProductConfigManager = productConfigManager;
            AuthManager = authManager;
        }

        /// <summary>
        /// Registration runs on the main thread. If there is no command service, the command is
        /// never added and its handlers never run.
        /// </summary>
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
            // m_command is assigned in RegisteAsync before AddCommand, so it is set whenever a
            // handler can fire.
            if (m_command!.CommandID.ID != oleMenu.CommandID.ID) return;

            AuthManager.DoLogin();
        }

        private void OnQueryCommandStatus(object sender, EventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread("OnExecuteCommand");
            if (sender is not OleMenuCommand oleMenu) return;

            // Without a product configuration, the command is disabled before the ID check, so the
            // early return skips title and state updates.
            if (ProductConfigManager.GetProductConfig() is null)
            {
                oleMenu.Enabled = false;
                return;
            }

            if (m_command!.CommandID.ID != oleMenu.CommandID.ID) return;

            string title = "立即登录";
            if (AuthManager.IsAuthenticated)
            {
                // Example: user "u1" with organisation "E" gives "u1[E]". With no organisation it
                // gives "u1". With no authentication data it gives an empty string.
                var userName = ThisAssembly.Authentication?.UserName ?? "";
                var enterpriseName = string.IsNullOrEmpty(ThisAssembly.Authentication?.EnterpriseName) ? "" : $"[{ThisAssembly.Authentication?.EnterpriseName}]";
                title = $"{userName}{enterpriseName}";
            }

            // When signed in, the command stays disabled but still shows the user and organisation
            // as its text.
            oleMenu.Enabled = CopilotChatManager.IsLanguageServerRunning() && !AuthManager.IsAuthenticated;
            oleMenu.Text = title;
        }
    }
}
