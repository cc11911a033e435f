/*
 * Registers the menu command that installs a newer extension version reported by the status
 * manager. RegisterAsync adds the command on the UI thread and keeps it in m_command for the ID
 * checks. OnQueryCommandStatus shows and enables it only while the language server runs and
 * StatusManager holds a new version, and puts the version pair in the menu text. OnExecuteCommand
 * marks the status as loading, awaits the install for the version read at that moment, then clears
 * the loading state.
 */
using System;
using System.ComponentModel.Design;
using System.Threading.Tasks;
using WelriFen.Extension.Auth;
using WelriFen.Extension.Languages.Contracts.Extend;
using WelriFen.Extension.Logging;
using WelriFen.Extension.ProductConfig;
using WelriFen.Extension.Status;
using WelriFen.Extension.Utilities;
using WelriFen.Extension.Web;
using Microsoft.VisualStudio.Shell;
using Task = System.Threading.Tasks.Task;

namespace WelriFen.Extension.Commands
{
    /// <summary>
    /// 更新插件命令
    /// </summary>
    internal class UpdateCommand
    {
        private readonly OleMenuCommandService CommandService;
        private readonly ICopilotChatManager CopilotChatManager;
        private readonly IProductionConfigurationManager ProductConfigManager;
        private readonly IAuthenticationManager AuthManager;
        private readonly IStatusManager StatusManager;
        private readonly ICopilotOutputWindow OutputWindow;

        /// <summary>
        /// Command ID 66 within the shared command set.
        /// </summary>
        private readonly CommandID CommandID = new CommandID(CommandManager.CommandSet, 66);
        private OleMenuCommand m_command;

        public UpdateCommand(OleMenuCommandService commandService, ICopilotChatManager copilotChatManager, IProductionConfigurationManager productConfigManager,
            IAuthenticationManager authManager, IStatusManager statusManager, ICopilotOutputWindow outputWindow)
        {
            CommandService = commandService;
            CopilotChatManager = copilotChatManager;
            ProductConfigManager = productConfigManager;
            AuthManager = authManager;
            StatusManager = statusManager;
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

            ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
            {
                // Loading is set before the install and cleared after it returns, bracketing the
                // update in the status display.
                StatusManager.Loading(true);

                // GetNewVersion is read again at execution time rather than reusing the value from
                // the last status query.
                await UpdateUtilities.InstallUpdateAsync(StatusManager.GetNewVersion(), OutputWindow);

                StatusManager.Loading(false);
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

            NewVersion newVersion = StatusManager.GetNewVersion();

            // A null version means no update is known, which hides the command as well as
            // disabling it.
            bool isEnabled = CopilotChatManager.IsLanguageServerRunning() && newVersion != null;

            command.Enabled = isEnabled;
            command.Visible = isEnabled;

            // Text changes only when a non-blank version exists; otherwise the previous text
            // stays. For example, with package version 1.2.0 and newVersion.Version 1.3.0 the text
            // ends with （1.2.0 -> 1.3.0）.
            if (newVersion != null && !string.IsNullOrWhiteSpace(newVersion.Version))
            {
                command.Text = $"立即更新（{ThisAssembly.PackageVersion} -> {newVersion.Version}）";
            }
        }
    }
}
