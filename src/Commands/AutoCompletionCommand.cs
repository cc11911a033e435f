/*
 * Provides the menu command that turns automatic code completion on or off and keeps its check
 * mark in step with the status manager. The constructor subscribes to the shared options object,
 * so a change to the AutoCodeCompletion option also pushes the new value into the status manager.
 * RegisterAsync must run before any callback can fire, because it creates m_command, which both
 * callbacks compare against. Clicking the item flips the status manager's activated flag, and the
 * status query reads that flag back to draw the check mark.
 */
using WelriFen.Extension.Auth;
using WelriFen.Extension.Options;
using WelriFen.Extension.ProductConfig;
using WelriFen.Extension.Status;
using WelriFen.Extension.Web;
using Microsoft.VisualStudio.Shell;
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Threading.Tasks;

namespace WelriFen.Extension.Commands
{
    /// <summary>
    /// Command handler
    /// </summary>
    internal class AutoCompletionCommand
    {
        private readonly OleMenuCommandService CommandService;
        private readonly ICopilotChatManager CopilotChatManager;
        private readonly IProductionConfigurationManager ProductConfigManager;
        private readonly IStatusManager StatusManager;
        private readonly IAuthenticationManager AuthManager;
        /// <summary>
        /// Numeric ID within the shared command set; the callbacks compare only this number, not
        /// the GUID.
        /// </summary>
        private readonly CommandID CommandID = new CommandID(CommandManager.CommandSet, 34);
        private OleMenuCommand m_command;
        public AutoCompletionCommand(OleMenuCommandService commandService, ICopilotChatManager copilotChatManager, IProductionConfigurationManager productConfigManager, IAuthenticationManager authManager, IStatusManager statusManager)
        {
            CommandService = commandService;
            CopilotChatManager = copilotChatManager;
            ProductConfigManager = productConfigManager;
            AuthManager = authManager;
            StatusManager = statusManager;
            CopilotOptions.Instance.PropertyChanged += OptionsPropertyChanged;
        }
        private void OptionsPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Changes to other options are ignored; only AutoCodeCompletion is mirrored, so
            // setting it to false deactivates the status manager even if the menu had switched it
            // on.
            if (e.PropertyName == nameof(CopilotOptions.AutoCodeCompletion))
            {
                StatusManager.SetActivated(CopilotOptions.Instance.AutoCodeCompletion);
            }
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
            // Toggles the state: active becomes inactive and inactive becomes active. Only the
            // status manager changes here; CopilotOptions.AutoCodeCompletion is left as it is.
            if (StatusManager.IsActivated())
            {
                StatusManager.SetActivated(false);
                return;
            }
            StatusManager.SetActivated(true);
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
            // This test comes before the ID test, so without a product configuration the item is
            // disabled whichever command raised the query.
            if (ProductConfigManager.GetProductConfig() is null)
            {
                oleMenuCommand.Enabled = false;
                return;
            }
            if (m_command.CommandID.ID != oleMenuCommand.CommandID.ID)
            {
                return;
            }
            // Enabled needs both a running language server and a signed-in user; Checked mirrors
            // the activation even while the item is disabled.
            oleMenuCommand.Enabled = CopilotChatManager.IsLanguageServerRunning() && AuthManager.IsAuthenticated;
            oleMenuCommand.Checked = StatusManager.IsActivated();
        }
    }
}
