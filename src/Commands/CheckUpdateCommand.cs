/*
 * Provides the menu command that asks the language client whether a newer version exists and tells
 * the user when none does. RegisterAsync creates the OleMenuCommand with both callbacks and must
 * run first, because the callbacks compare the raising command with m_command. A click starts a
 * background joinable task so the UI thread isn't held while the update request runs, and message
 * boxes are shown only after switching back to the main thread. The status query shows the item,
 * and lets it run, only while the language server is running and the user is signed in.
 */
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
    internal class CheckUpdateCommand
    {
        private readonly OleMenuCommandService CommandService;
        private readonly ICopilotChatManager CopilotChatManager;
        private readonly IProductionConfigurationManager ProductConfigManager;
        private readonly IAuthenticationManager AuthManager;
        private readonly ILanguageClientManager ClientManager;
        private readonly ICopilotOutputWindow OutputWindow;
        /// <summary>
        /// Numeric ID inside the shared command set; the callbacks compare only this value.
        /// </summary>
        private readonly CommandID CommandID = new CommandID(CommandManager.CommandSet, 65);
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
        /// <summary>
        /// Register command handler
        /// </summary>
        public async Task RegisterAsync()
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            // With no command service, nothing is added and m_command stays null, so neither
            // callback is ever raised.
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
            // The joinable task is discarded, so OnExecuteCommand returns at once and the outcome
            // reaches the user only through a message box or the output window.
            _ = ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
            {
                // When the product configuration disables updates, the same informational box is
                // shown straight away and no request reaches the language client.
                if (ProductConfigManager.IsDisableUpDate())
                {
                    await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                    VsShellUtilities.ShowMessageBox(serviceProvider: Microsoft.VisualStudio.Shell.ServiceProvider.GlobalProvider, message: "当前已经是最新版本，无需更新。", title: "检查更新", icon: OLEMSGICON.OLEMSGICON_INFO,
                        msgButton: OLEMSGBUTTON.OLEMSGBUTTON_OK, defaultButton: OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST);
                    return;
                }
                try
                {
                    // Any exception thrown by this request is caught below and logged rather than
                    // shown to the user.
                    CheckUpdateResponse? updateResponse = await ClientManager.CheckUpdateAsync(new CheckUpdateParams()
                    {
                        RejectOnError = true
                    });
                    // A box appears only for a non-null response whose Result is false; a null
                    // response, or Result true, shows nothing from here.
                    if (updateResponse is not null && !updateResponse.Result)
                    {
                        await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                        VsShellUtilities.ShowMessageBox(serviceProvider: Microsoft.VisualStudio.Shell.ServiceProvider.GlobalProvider, message: "当前已经是最新版本，无需更新。", title: "检查更新", icon: OLEMSGICON.OLEMSGICON_INFO,
                            msgButton: OLEMSGBUTTON.OLEMSGBUTTON_OK, defaultButton: OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST);
                    }
                }
                catch (Exception ex)
                {
                    // Failures are written to the output window with the class name as the source,
                    // and no message box is shown in this case.
                    await OutputWindow.LogMessageAsync($"check update error: {ExceptionUtilities.GetExceptionMessageSimple(ex)}", true, nameof(CheckUpdateCommand));
                }
            });
        }
        /// <summary>
        /// This function is the callback used to update the status of the menu item.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event args.</param>
        private void OnQueryCommandStatus(object sender, EventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(OnExecuteCommand));
            if (sender is not OleMenuCommand oleMenuCommand)
            {
                return;
            }
            // This test comes before the ID comparison, so any query made without a product
            // configuration disables the item.
            if (ProductConfigManager.GetProductConfig() is null)
            {
                oleMenuCommand.Enabled = false;
                return;
            }
            if (m_command.CommandID.ID != oleMenuCommand.CommandID.ID)
            {
                return;
            }
            var isEnabled = CopilotChatManager.IsLanguageServerRunning() && AuthManager.IsAuthenticated;
            oleMenuCommand.Enabled = isEnabled;
            // Visible follows Enabled, so the item is hidden entirely, not greyed out, while the
            // server is down or the user is signed out.
            oleMenuCommand.Visible = isEnabled;
        }
    }
}
