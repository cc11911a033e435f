/*
 * After the editor has handled Return in an editable document view, lets that view's inline
 * completion instance react to the new line.
 */
using System;
using System.ComponentModel.Composition;

using Microsoft.VisualStudio.Commanding;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Editor.Commanding.Commands;
using Microsoft.VisualStudio.Utilities;

namespace WelriFen.Extension.Suggestion.CommandHandler
{
    [Export(typeof(ICommandHandler))]
    [Name("InlineReturnHandler")]
    [ContentType("any")]
    [Order(Before = "IntelliCodeReturnCommandHandler")]
    [TextViewRole(PredefinedTextViewRoles.Document)]
    [TextViewRole(PredefinedTextViewRoles.Editable)]
    public class InlineReturnHandler : IChainedCommandHandler<ReturnKeyCommandArgs>
    {
        public string DisplayName => "InlineReturnHandler";

        public CommandState GetCommandState(ReturnKeyCommandArgs args, Func<CommandState> nextCommandHandler)
        {
            return nextCommandHandler();
        }

        public void ExecuteCommand(ReturnKeyCommandArgs args, Action nextCommandHandler, CommandExecutionContext executionContext)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            // The newline is inserted first, so ExecuteReturnCommand sees the buffer and caret as
            // they are after Return. Views without an inline completion instance are skipped by
            // the null-conditional call.
            nextCommandHandler();
            InlineCompletionsInstance.GetByEditorCommandArgs(args)?.ExecuteReturnCommand();
        }
    }
}
