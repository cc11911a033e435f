/*
 * Editor command handler, exported through MEF for document views of any content type, that turns
 * a TriggerInlineCompletionArgs into an explicit inline completion request. It reports the command
 * available only while no ghost text is shown, and on execution calls the completion trigger that
 * the view stores in its property bag.
 */
using System.ComponentModel.Composition;
using WelriFen.Extension.Contracts;
using WelriFen.Extension.Suggestion;
using WelriFen.Extension.Suggestion.Model;
using Microsoft.VisualStudio.Commanding;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;

namespace WelriFen.Extension.Commands
{
    [Export(typeof(ICommandHandler))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    [Name("WelriFenTriggerInlineCompletion")]
    [ContentType(StandardContentTypeNames.Any)]
    [TextViewRole(Microsoft.VisualStudio.Text.Editor.PredefinedTextViewRoles.Document)]
    internal partial class TriggerInlineCompletionCommandHandler : ICommandHandler<TriggerInlineCompletionArgs>
    {
        public string DisplayName => nameof(TriggerInlineCompletionCommandHandler);

        public bool ExecuteCommand(TriggerInlineCompletionArgs args, CommandExecutionContext executionContext)
        {
            var view = args.TextView;
            // Acts only when the args target the view's own top buffer and the view carries the
            // explicit-invocation callback; otherwise returning false lets the command pass on to
            // other handlers.
            if (view.TextBuffer == args.SubjectBuffer
                && view.Properties.TryGetProperty(InlineCompletionsInstance.s_explicitInvocationPropertyKey, out System.Action<CompletionScenario> triggerExplicitCompletion))
            {
                triggerExplicitCompletion(CompletionScenario.ExplicitInvocation);
                return true;
            }

            return false;
        }

        public CommandState GetCommandState(TriggerInlineCompletionArgs args)
        {
            if (!IsGhostTextShown(args.TextView))
            {
                // Available only while no session exists, so a trigger while ghost text is visible
                // is refused.
                return CommandState.Available;
            }

            return CommandState.Unavailable;
        }

        /// <summary>
        /// Ghost text is shown while the view's inline completion instance holds a session; the
        /// session is cleared on accept and dismiss.
        /// </summary>
        private static bool IsGhostTextShown(ITextView view)
        {
            return InlineCompletionsInstance.Get(view)?.m_session != null;
        }
    }
}
