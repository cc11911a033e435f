/*
 * Registers a Visual Studio menu command that starts comment-to-code generation in the active
 * editor. RegisterAsync switches to the UI thread and adds an OleMenuCommand. Its status callback
 * enables the command only when a product configuration exists, the comments CodeLens option is
 * on, the language server is running and the user is signed in. When run, the command focuses the
 * active text view if needed and hands it to the CommentManager.
 */
using Microsoft.VisualStudio.Shell;
using System;
using System.ComponentModel.Design;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Text.Editor;
using WelriFen.Extension.Auth;
using WelriFen.Extension.ProductConfig;
using Microsoft.VisualStudio.ComponentModelHost;
using WelriFen.Extension.Web;
using WelriFen.Extension.Suggestion.CommentToCode.Core;
using Microsoft.VisualStudio.Text.Editor.Commanding;
using WelriFen.Extension.TextView;

namespace WelriFen.Extension.Commands
{
    class TriggerCommentToCodeCommand
    {
        /// <summary>
        /// Command ID 35 in the CommandManager.CommandSet group; both callbacks compare the
        /// sender's ID with it so they act only for this command.
        /// </summary>
        readonly CommandID CommandID = new CommandID(CommandManager.CommandSet, 35);
        readonly OleMenuCommandService CommandService;
        readonly ICopilotChatManager CopilotChatManager;
        readonly IProductionConfigurationManager ProductConfigManager;
        readonly IAuthenticationManager AuthManager;
        readonly ITextViewManager TextViewManager;
        readonly IEditorCommandHandlerServiceFactory CommandHandlerServiceFactory;
        OleMenuCommand m_command;
        CommentManager m_commentManager;

        public TriggerCommentToCodeCommand(OleMenuCommandService commandService, ICopilotChatManager copilotChatManager,
            IProductionConfigurationManager productConfigManager, IAuthenticationManager authManager, ITextViewManager textViewManager, IEditorCommandHandlerServiceFactory commandHandlerServiceFactory,
            CommentManager commentManager)
        {
            CommandService = commandService;
            CopilotChatManager = copilotChatManager;
            ProductConfigManager = productConfigManager;
            AuthManager = authManager;
            TextViewManager = textViewManager;
            CommandHandlerServiceFactory = commandHandlerServiceFactory;
            m_commentManager = commentManager;
        }

        public async Task RegisterAsync()
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            // Without a command service nothing is registered and m_command stays null; the
            // callbacks are only reached through the registered command.
            if (CommandService == null) { return; }
            m_command = new OleMenuCommand(OnExecuteCommand, null, OnQueryCommandStatus, CommandID);
            CommandService.AddCommand(m_command);
        }

        private void OnExecuteCommand(object sender, EventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(OnExecuteCommand));
            OleMenuCommand menuCommand = sender as OleMenuCommand;
            if (menuCommand == null) { return; }
            if (m_command.CommandID.ID != menuCommand.CommandID.ID) { return; }

            var textView = TextViewManager.GetActiveTextView();
            if (textView == null) { return; }
            // If focus is elsewhere, the view is focused before CommentManager acts on it.
            if (!textView.HasAggregateFocus)
            {
                textView.VisualElement.Focus();
            }
            m_commentManager.OnCodeGeneration(textView);
        }

        private void OnQueryCommandStatus(object sender, EventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(OnExecuteCommand));
            OleMenuCommand menuCommand = sender as OleMenuCommand;
            if (menuCommand == null) { return; }

            // This step runs before the ID check, so a missing product config or the comments
            // CodeLens option being off disables any sender routed here.
            if (ProductConfigManager.GetProductConfig() == null || !Options.CopilotOptions.Instance.CodelensForComments)
            {
                menuCommand.Enabled = false;
                return;
            }

            if (m_command.CommandID.ID != menuCommand.CommandID.ID) { return; }

            // Both conditions must hold: for example, a running server with a signed-out user
            // leaves the command disabled.
            menuCommand.Enabled = CopilotChatManager.IsLanguageServerRunning() && AuthManager.IsAuthenticated;
        }
    }
}
