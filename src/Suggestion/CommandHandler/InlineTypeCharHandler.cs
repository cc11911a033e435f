/*
 * After a typed character has been handled in an editable document view, passes the keystroke on
 * to that view's inline completion instance.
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
    [Name(nameof(InlineTypeCharHandler))]
    [ContentType("any")]
    [Order(Before = "BraceCompletionCommandHandler")]
    [TextViewRole(PredefinedTextViewRoles.Document)]
    [TextViewRole(PredefinedTextViewRoles.Editable)]
    public class InlineTypeCharHandler : IChainedCommandHandler<TypeCharCommandArgs>
    {
        public string DisplayName => nameof(InlineTypeCharHandler);

        public CommandState GetCommandState(TypeCharCommandArgs args, Func<CommandState> nextCommandHandler)
        {
            return nextCommandHandler();
        }

        public void ExecuteCommand(TypeCharCommandArgs args, Action nextCommandHandler, CommandExecutionContext executionContext)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            // The character is inserted before the completion instance is told about it. The args
            // are passed on so the instance can see which character was typed.
            nextCommandHandler();
            InlineCompletionsInstance.GetByEditorCommandArgs(args)?.ExecuteTypeCharCommand(args);
        }
    }

}
