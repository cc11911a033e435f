/*
 * Uses Tab in editable document views to scroll a prediction margin's span into view, but only
 * when running on an IDE older than 17.13. Returning false leaves Tab unhandled so later handlers,
 * such as completion, receive it.
 */
using System;
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Commanding;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text.Editor.Commanding.Commands;
using Microsoft.VisualStudio.Utilities;
using WelriFen.Extension.Suggestion.Prediction;
using Microsoft.VisualStudio.Text.Editor;

namespace WelriFen.Extension.Suggestion.CommandHandler
{
    [Export(typeof(ICommandHandler))]
    [Name(nameof(TabCommandHandler))]
    [ContentType("any")]
    [Order(Before = "CompletionCommandHandler")]
    [TextViewRole(PredefinedTextViewRoles.Document)]
    [TextViewRole(PredefinedTextViewRoles.Editable)]
    public class TabCommandHandler : ICommandHandler<TabKeyCommandArgs>
    {
        public string DisplayName => nameof(TabCommandHandler);

        /// <summary>
        /// The version is parsed once and then cached. An unparsable version string counts as
        /// unsupported. For example, 17.12 gives true and 17.13 gives false.
        /// </summary>
        private static readonly Lazy<bool> IsSupported = new Lazy<bool>(() =>
            Version.TryParse(ThisAssembly.IdeVersion, out var version) && version < new Version(17, 13));

        public bool ExecuteCommand(TabKeyCommandArgs args, CommandExecutionContext executionContext)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            var textView = args.TextView;
            var predictionButtonMargin = PredictionButtonMargin.Get(textView);
            // The checks short-circuit in order. With no margin for the view, or an unsupported
            // IDE, EnsureSpanVisible is never called and Tab is reported as not handled.
            return predictionButtonMargin != null && IsSupported.Value && predictionButtonMargin.EnsureSpanVisible();
        }

        public CommandState GetCommandState(TabKeyCommandArgs args)
        {
            // The command is always reported as available, even in cases where ExecuteCommand will
            // decline it.
            return new CommandState(isAvailable: true);
        }
    }
}
