using WelriFen.Extension.Contracts;
using Microsoft.VisualStudio.Commanding;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;
using System.ComponentModel.Composition;

namespace WelriFen.Extension.Commands
{
    [Export(typeof(ICommandHandler))]
    [PartCreationPolicy(System.ComponentModel.Composition.CreationPolicy.Shared)]
    [Name("WelriFenTriggerInlineCompletion")]
    [ContentType("any")]
    [TextViewRole(Microsoft.VisualStudio.Text.Editor.PredefinedTextViewRoles.Document)]
    internal partial class TriggerInlineCompletionCommandHandler : ICommandHandler<TriggerInlineCompletionArgs>
    {
        public string DisplayName => "TriggerInlineCompletionCommandHandler";

        /// <summary>
        /// Only handles the view's own top-level buffer; projected or embedded buffers fall through
        /// to other handlers.
        /// </summary>
        public bool ExecuteCommand(TriggerInlineCompletionArgs args, CommandExecutionContext executionContext)
        {
            if (args.TextView.TextBuffer != args.SubjectBuffer)
                return false;

            // The suggestion source must have stored an Action under "ExplicitQueueProposal" on
            // the view; if it is absent, false lets the command pass on.
            if (args.TextView.Properties.TryGetProperty("ExplicitQueueProposal", out System.Action queueProposal))
            {
                queueProposal.Invoke();
                return true;
            }

            return false;
        }

        public CommandState GetCommandState(TriggerInlineCompletionArgs args)
        {
            // The command is offered only while no ghost text is on screen, so a second trigger
            // cannot stack on a shown suggestion.
            return IsGhostTextShown(args.TextView) is false
                ? CommandState.Available
                : CommandState.Unavailable;
        }
    }
}
