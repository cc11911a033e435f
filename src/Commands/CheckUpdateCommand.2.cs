using WelriFen.Extension.Auth;
using WelriFen.Extension.Languages;
using WelriFen.Extension.Languages.Contracts.Extend;
using WelriFen.Extension.Logging;
using WelriFen.Extension.ProductConfig;
using WelriFen.Extension.Utilities;
using WelriFen.Extension.Web;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using System;
using System.ComponentModel.Design;
using System.Threading.Tasks;

namespace WelriFen.Extension.Commands
{
    /// <summary>
    /// Menu command that asks the language client whether a newer version exists.
    /// </summary>
    internal class CheckUpdateCommand
    {
        private readonly OleMenuCommandService CommandService;
        private readonly ICopilotChatManager CopilotChatManager;
        private readonly IProductionConfigurationManager ProductConfigManager;
        private readonly IAuthenticationManager AuthManager;
        private readonly ILanguageClientManager ClientManager;
        private readonly ICopilotOutputWindow OutputWindow;

        /// <summary>
        /// Command ID 0x41 in the shared set; it must match the menu definition.
        /// </summary>
        private readonly CommandID CommandID = new CommandID(CommandManager.CommandSet, 0x41);
        private OleMenuCommand m_command;

        public CheckUpdateCommand(OleMenuCommandService commandService, ICopilotChatManager copilotChatManager, IProductionConfigurationManager productConfigManager, IAuthenticationManager authManager, ILanguageClientManager clientManager, ICopilotOutputWindow outputWindow)
        {
            CommandService = commandService;
            CopilotChatManager = copilotChatManager;
            ProductConfigManager = productConfigManager;
            AuthManager = authManager;
            ClientManager = clientManager;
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
            ThreadHelper.ThrowIfNotOnUIThread("OnExecuteCommand");

            if (sender is not OleMenuCommand command) return;
            if (m_command.CommandID.ID != command.CommandID.ID) return;

            // Runs in the background so the UI thread never blocks on the update request; the task
            // is not awaited.
            _ = ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
            {
                try
                {
                    // RejectOnError makes failures throw so they reach the catch below instead of
                    // coming back as a result.
                    CheckUpdateResponse response = await ClientManager.CheckUpdateAsync(new CheckUpdateParams { RejectOnError = true });
                    // Only an explicit false result shows the "already up to date" box; a null
                    // response or true shows nothing here.
                    if (response is {Result: false })
                    {
                        // The message box must be shown on the UI thread, and the await above may
                        // have resumed elsewhere.
                        await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                        VsShellUtilities.ShowMessageBox(
                            ServiceProvider.GlobalProvider,
                            "当前已经是最新版本，无需更新。",
                            "检查更新",
                            OLEMSGICON.OLEMSGICON_INFO,
                            OLEMSGBUTTON.OLEMSGBUTTON_OK,
                            OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST);
                    }
                }
                catch (Exception ex)
                {
                    // Errors only go to the trace log, so a failed check gives the user no
                    // feedback.
                    await OutputWindow.LogMessageAsync($"check update error: {ExceptionUtilities.GetExceptionMessageSimple(ex)}", traceOnly: true, logMethod: nameof(CheckUpdateCommand));
                }
            });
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

            bool enabled = CopilotChatManager.IsLanguageServerRunning() && AuthManager.IsAuthenticated;
            command.Enabled = enabled;
            // Unlike the other commands, this one is hidden rather than greyed out when
            // unavailable.
            command.Visible = enabled;
        }
    }
}
