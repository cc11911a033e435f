/*
 * Registers a menu command that asks the editor to show an inline completion in the active text
 * view. OnExecuteCommand takes the active view from TextViewManager, focuses it when it lacks
 * focus, and passes an args factory to ExecuteEditorCommand. That method routes a
 * TriggerInlineCompletionArgs through the view's editor command handler service, which reaches
 * handlers such as TriggerInlineCompletionCommandHandler, whose state check decides whether the
 * request runs. The menu command is enabled only with product configuration, a running language
 * server and an authenticated user.
 */
using System;
using System.ComponentModel.Design;
using System.Threading.Tasks;
using WelriFen.Extension.Auth;
using WelriFen.Extension.Contracts;
using WelriFen.Extension.ProductConfig;
using WelriFen.Extension.TextView;
using WelriFen.Extension.Utilities;
using WelriFen.Extension.Web;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Editor.Commanding;
using Task = System.Threading.Tasks.Task;

namespace WelriFen.Extension.Commands
{
    /// <summary>
    /// 触发补全
    /// </summary>
    internal class TriggerInlineCompletionCommand
    {
        private readonly OleMenuCommandService CommandService;
        private readonly ICopilotChatManager CopilotChatManager;
        private readonly IProductionConfigurationManager ProductConfigManager;
        private readonly IAuthenticationManager AuthManager;
        private readonly ITextViewManager TextViewManager;
        private readonly IEditorCommandHandlerServiceFactory CommandHandlerServiceFactory;

        /// <summary>
        /// Command ID 33 within the shared command set.
        /// </summary>
        private readonly CommandID CommandID = new CommandID(CommandManager.CommandSet, 33);
        private OleMenuCommand m_command;

        public TriggerInlineCompletionCommand(OleMenuCommandService commandService, ICopilotChatManager copilotChatManager,
            IProductionConfigurationManager productConfigManager, IAuthenticationManager authManager, ITextViewManager textViewManager,
            IEditorCommandHandlerServiceFactory commandHandlerServiceFactory)
        {
            CommandService = commandService;
            CopilotChatManager = copilotChatManager;
            ProductConfigManager = productConfigManager;
            AuthManager = authManager;
            TextViewManager = textViewManager;
            CommandHandlerServiceFactory = commandHandlerServiceFactory;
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

            var textView = TextViewManager.GetActiveTextView();
            // With no active text view there is nothing to complete, so the command does nothing.
            if (textView == null)
            {
                return;
            }

            if (!textView.HasAggregateFocus)
            {
                textView.VisualElement.Focus();
            }

            // 触发补全
            ExecuteEditorCommand(textView, (view, buffer) => new TriggerInlineCompletionArgs(view, buffer));
        }

        /// <summary>
        /// Generic router for editor commands: it builds args from the view and its buffer through
        /// argsFactory, asks the handler chain for a state, and executes only when that state
        /// reports IsAvailable. If the view has no command handler service it returns without
        /// effect.
        /// </summary>
        private void ExecuteEditorCommand<T>(ITextView textView, Func<ITextView, Microsoft.VisualStudio.Text.ITextBuffer, T> argsFactory) where T : EditorCommandArgs
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(ExecuteEditorCommand));

            var commandHandlerService = CommandHandlerServiceFactory.GetService(textView);
            if (commandHandlerService == null)
            {
                return;
            }

            // The fallback state Unspecified is used when no handler answers for these args;
            // execution below depends only on the IsAvailable flag of whatever state comes back.
            var commandState = commandHandlerService.GetCommandState(argsFactory, () => Microsoft.VisualStudio.Commanding.CommandState.Unspecified);
            if (commandState.IsAvailable)
            {
                // The empty fallback action means nothing happens if every handler declines the
                // args.
                commandHandlerService.Execute(argsFactory, () => { });
            }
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

            // Recomputed on every query, so the command follows changes in language server and
            // sign-in state.
            command.Enabled = CopilotChatManager.IsLanguageServerRunning() && AuthManager.IsAuthenticated;
        }
    }
}
