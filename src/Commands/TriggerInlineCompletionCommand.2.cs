#nullable enable
using System;
using System.ComponentModel.Design;
using System.Threading.Tasks;
using WelriFen.Extension.Auth;
using WelriFen.Extension.Contracts;
using WelriFen.Extension.Logging;
using WelriFen.Extension.ProductConfig;
using WelriFen.Extension.TextView;
using WelriFen.Extension.Utilities;
using WelriFen.Extension.Web;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Editor.Commanding;

namespace WelriFen.Extension.Commands
{
    /// <summary>
    /// Menu command that asks the editor for an inline code suggestion in the active text view.
    /// </summary>
    internal class TriggerInlineCompletionCommand
    {
        private readonly OleMenuCommandService? CommandService;
        private readonly ICopilotChatManager CopilotChatManager;
        private readonly IProductionConfigurationManager ProductConfigManager;
        private readonly IAuthenticationManager AuthManager;
        private readonly ITextViewManager TextViewManager;
        private readonly IEditorCommandHandlerServiceFactory CommandHandlerServiceFactory;
        private OleMenuCommand? m_command;

        private readonly CommandID CommandID = new(CommandManager.CommandSet, (int)CommandManager.CommandIDs.TriggerInlineCompletion);
        public TriggerInlineCompletionCommand(
            OleMenuCommandService commandService,
            ICopilotChatManager copilotChatManager,
            IProductionConfigurationManager productConfigManager,
            IAuthenticationManager authManager,
            ITextViewManager textViewManager,
            IEditorCommandHandlerServiceFactory commandHandlerServiceFactory)
        {
            CommandService = commandService;
            CopilotChatManager = copilotChatManager;
            ProductConfigManager = productConfigManager;
            AuthManager = authManager;
            TextViewManager = textViewManager;
            CommandHandlerServiceFactory = commandHandlerServiceFactory;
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

            // With no active text view, nothing happens.
            var textView = TextViewManager.GetActiveTextView();
            if (textView is null) return;

            // The view gets focus first, so the suggestion is raised in the view that will receive
            // the user's next keystrokes.
            if (!textView.HasAggregateFocus)
            {
                textView.VisualElement.Focus();
            }

            ExecuteEditorCommand(textView, (view, buffer) => new TriggerInlineCompletionArgs(view, buffer));
        }

        /// <summary>
        /// Runs an editor command on the view only if some handler reports it available. The
        /// factory builds the command arguments from the view and its buffer.
        /// </summary>
        private void ExecuteEditorCommand<T>(ITextView textView, Func<ITextView, ITextBuffer, T> argsFactory)
            where T : EditorCommandArgs
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            var commandHandlerService = CommandHandlerServiceFactory.GetService(textView);
            if (commandHandlerService is null) return;
            // Unspecified is returned when no handler answers, and it is not available, so the
            // command is then skipped silently.
            var commandState = commandHandlerService.GetCommandState(argsFactory, () => Microsoft.VisualStudio.Commanding.CommandState.Unspecified);
            if (!commandState.IsAvailable)
            {
                return;
            }

            // The empty fallback means nothing happens if no handler takes the command.
            commandHandlerService.Execute(argsFactory, () => { });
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
