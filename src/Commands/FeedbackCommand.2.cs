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
    /// Menu command that opens the issue-feedback link from the product's link configuration in the
    /// browser.
    /// </summary>
    internal class FeedbackCommand
    {
        private readonly OleMenuCommandService? CommandService;
        private readonly ICopilotChatManager CopilotChatManager;
        private readonly IProductionConfigurationManager ProductConfigManager;
        private readonly IAuthenticationManager AuthManager;
        private readonly ICopilotOutputWindow OutputWindow;
        private OleMenuCommand? m_command;

        private readonly CommandID CommandID = new(CommandManager.CommandSet, (int)CommandManager.CommandIDs.FeedbackCommand);
        public FeedbackCommand(OleMenuCommandService commandService,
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

            // Runs without being awaited. Any exception from reading the configuration or opening
            // the browser is logged to the output window instead of reaching the menu handler.
            ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
            {
                try
                {
                    var linkConfig = ProductConfigManager.GetLinksConfig();
                    // A missing link configuration or an empty link does nothing and writes no
                    // message.
                    if (!string.IsNullOrEmpty(linkConfig?.IssueFeedback))
                    {
                        VsShellUtilities.OpenBrowser(linkConfig.IssueFeedback);
                    }
                }
                catch (Exception ex)
                {
                    await OutputWindow.LogMessageAsync(@$"OpenDefautltBrowser error: {ExceptionUtilities.GetExceptionMessageSimple(ex)}", true, "CommandManager");
                }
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

            // Does not depend on sign-in; only the language server has to be running.
            oleMenu.Enabled = CopilotChatManager.IsLanguageServerRunning();
        }
    }
}
