/*
 * Drives inline completions for one text view, and is stored once per view in the view's
 * properties. The constructor registers the instance with the suggestion service on a background
 * thread. Until that finishes, the suggestion manager is null. Typed characters, Return and
 * explicit requests all go through EnqueueProposal. It first applies a synchronous gate for caret
 * position and end of line, then runs generation on the shared joinable task factory. Each new
 * request cancels the previous one through a swapped token source, so only the newest result is
 * shown. The current session is shared with InlineCompletionSuggestion: it is set when a
 * suggestion is first displayed, and cleared when the manager reports a dismiss or an accept.
 */
using WelriFen.Extension.Options;
using WelriFen.Extension.Suggestion.Model;
using WelriFen.Extension.Suggestion.Provider;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Language.Proposals;
using Microsoft.VisualStudio.Language.Suggestions;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.BraceCompletion;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Editor.Commanding;
using Microsoft.VisualStudio.Text.Editor.Commanding.Commands;
using Microsoft.VisualStudio.Threading;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace WelriFen.Extension.Suggestion
{
    internal class InlineCompletionsInstance : SuggestionProviderBase
    {
        internal readonly IWpfTextView View;

        /// <summary>
        /// Null when no suggestion is showing. InlineCompletionSuggestion reads it to cycle
        /// proposals, and DisplayProposalAsync needs it to be non-null.
        /// </summary>
        internal SuggestionSessionBase m_session;

        /// <summary>
        /// Null when the factory returns no manager, or one that does not implement the internal
        /// interface, because of the as cast.
        /// </summary>
        internal readonly IBraceCompletionManagerInternal BraceCompletionManager;

        internal readonly InlineCompletionsListener Factory;

        internal readonly IInlineCompletionItemProvider InlineCompletionProvider;

        /// <summary>
        /// Key for an Action&lt;CompletionScenario&gt; stored on the view, so code holding only the
        /// view can request a proposal at the current caret.
        /// </summary>
        internal static string s_explicitInvocationPropertyKey = "ExplicitInvocation.EnqueueProposal";

        /// <summary>
        /// Set only when background registration finishes, so requests made before then see null.
        /// </summary>
        private SuggestionManagerBase m_suggestionManager;

        private const string ProviderName = "WelriFen.InlineCompletionsInstance";

        /// <summary>
        /// Source for the request now running. It is replaced atomically by
        /// UpdateCancellationTokenSource.
        /// </summary>
        private CancellationTokenSource m_proposalTokenSource;

        private ITextDocument m_document;

        /// <summary>
        /// Private so that callers go through Create, which keeps one instance per view.
        /// </summary>
        private InlineCompletionsInstance(IWpfTextView view, ITextDocument document, InlineCompletionsListener factory)
        {
            m_document = document;
            View = view;
            Factory = factory;
            BraceCompletionManager = factory.BraceCompletionManagerFactory.TryGetBraceCompletionManager(view) as IBraceCompletionManagerInternal;

            // Stored as a singleton, so only the first instance for a view installs the action.
            // Calls made before the suggestion manager exists are ignored.
            view.Properties.GetOrCreateSingletonProperty(s_explicitInvocationPropertyKey, () =>
            {
                return new Action<CompletionScenario>((scenario) =>
                {
                    if (this.m_suggestionManager != null)
                    {
                        CaretPosition caret = this.View.Caret.Position;
                        // Unlike the typing paths, this passes the manager's current completion
                        // state, so the end-of-line check can use the completion list's span.
                        this.EnqueueProposal(caret.VirtualBufferPosition, this.m_suggestionManager.CompletionState, scenario);
                    }
                });
            });
            InlineCompletionProvider = InlineCompletionItemProvider.GetOrCreate(view, document, factory);
            // Started without being awaited, so the constructor returns before registration. The
            // task belongs to the listener's joinable task collection, so disposing the listener
            // waits for it.
            factory.JoinableTaskFactory.RunAsync(async () =>
            {
                // Run the rest of this method in a background thread pool thread so that we do not
                // gate our caller.
                await TaskScheduler.Default;


                // below is a slow operation because it blocks briefly until the VS Completion APIs are ready
                var suggestionManager = await factory.SuggestionService.TryRegisterProviderAsync(this, view, ProviderName, VsShellUtilities.ShutdownToken);
                this.m_suggestionManager = suggestionManager;

                _ = Package.GetGlobalService(typeof(SComponentModel));
            });
        }

        /// <summary>
        /// Returns null when no instance was created for the view, for example when its document
        /// had no absolute path.
        /// </summary>
        public static InlineCompletionsInstance Get(ITextView view) => view.Properties.TryGetProperty<InlineCompletionsInstance>(typeof(InlineCompletionsInstance), out InlineCompletionsInstance instance) ? instance : null;

        /// <summary>
        /// Returns null when the command targets a buffer other than the view's own text buffer, so
        /// such commands get no proposals.
        /// </summary>
        public static InlineCompletionsInstance GetByEditorCommandArgs(EditorCommandArgs args)
        {
            ITextView view = args.TextView;
            if (args.SubjectBuffer != view.TextBuffer)
            {
                return null;
            }

            return Get(view);
        }

        /// <summary>
        /// Keyed by the type, so repeated calls for one view return the same instance and build it
        /// only once.
        /// </summary>
        public static InlineCompletionsInstance Create(IWpfTextView view, ITextDocument document, InlineCompletionsListener factory) => view.Properties.GetOrCreateSingletonProperty(typeof(InlineCompletionsInstance), () => new InlineCompletionsInstance(view, document, factory));


        /// <summary>
        /// Must run on the UI thread because it reads the caret. The typed character becomes the
        /// trigger, and no completion state is passed.
        /// </summary>
        internal void ExecuteTypeCharCommand(TypeCharCommandArgs args)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(ExecuteTypeCharCommand));

            CaretPosition caret = this.View.Caret.Position;
            this.EnqueueProposal(caret.VirtualBufferPosition, null, CompletionScenario.TypeChar, args.TypedChar);
        }

        internal void ExecuteReturnCommand()
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(ExecuteReturnCommand));

            CaretPosition caret = this.View.Caret.Position;
            this.EnqueueProposal(caret.VirtualBufferPosition, null, CompletionScenario.Return);
        }

        /// <summary>
        /// The gate runs synchronously with the caret captured now. Generation then runs without
        /// being awaited. The dismiss reason matters only when generation finds no items.
        /// </summary>
        internal void EnqueueProposal(VirtualSnapshotPoint caret, CompletionState completionState, CompletionScenario scenario, char triggerCharacter = '\0', ReasonForDismiss? dismissReason = null)
        {
            if (!this.ShouldGenerateCompletion(caret, completionState, scenario, triggerCharacter))
            {
                return;
            }
            this.Factory.JoinableTaskFactory.RunAsync(() => this.GenerateAndDisplayProposalAsync(caret, completionState, scenario, triggerCharacter, dismissReason));
        }

        /// <summary>
        /// Interlocked.Exchange makes sure exactly one caller receives each old source to cancel
        /// and dispose. The new source is installed before the old one is cancelled.
        /// </summary>
        private void UpdateCancellationTokenSource(CancellationTokenSource newSource)
        {
            CancellationTokenSource tokenSource = Interlocked.Exchange(ref m_proposalTokenSource, newSource);
            if (tokenSource != null)
            {
                tokenSource.Cancel();
                tokenSource.Dispose();
            }
        }


        /// <summary>
        /// Returns true only when a proposal was displayed, whether in a new session or an existing
        /// one.
        /// </summary>
        private async Task<bool> GenerateAndDisplayProposalAsync(VirtualSnapshotPoint caret, CompletionState completionState, CompletionScenario scenario, char triggerCharacter = '\0', ReasonForDismiss? dismissReason = null)
        {
            var tokenSource = CancellationTokenSource.CreateLinkedTokenSource(VsShellUtilities.ShutdownToken);
            var cancellationToken = tokenSource.Token;
            // Installing this source cancels any request still in progress, so the older request
            // stops at its next cancellation check.
            UpdateCancellationTokenSource(tokenSource);
            // Throws OperationCanceledException if a newer request has already replaced this one.
            await this.Factory.JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);
            IReadOnlyList<InlineCompletionItem> generateResult = await this.InlineCompletionProvider.ProvideInlineCompletionItemsAsync(caret, completionState, scenario, triggerCharacter, cancellationToken);
            // An answer that comes after a newer request cancelled this one is for older text: it is not shown.
            cancellationToken.ThrowIfCancellationRequested();

            // A snapshot is taken because dismiss and accept callbacks can clear the field while
            // this method awaits.
            SuggestionSessionBase session = this.m_session;
            if (generateResult != null && generateResult.Count > 0)
            {
                // No session yet, start one
                if (session == null)
                {
                    var suggestion = new InlineCompletionSuggestion(this, generateResult, generateResult[0].TipStyle, generateResult[0].EditStyle);
                    var newSession = await this.m_suggestionManager.TryDisplaySuggestionAsync(suggestion, cancellationToken);
                    // If the manager refuses the suggestion, the field becomes null and the method
                    // falls through to return false.
                    if ((this.m_session = newSession) != null)
                    {
                        await this.DisplayProposalAsync(generateResult[0], cancellationToken);
                        return true;
                    }
                }
                else if (session.Suggestion is InlineCompletionSuggestion)
                {
                    // Session is ready, simply update text
                    await this.DisplayProposalAsync(generateResult[0], cancellationToken);
                    return true;
                }
            }
            else if (session != null && dismissReason != null)
            {
                // no completions but we did have a session, dismiss it
                await session.DismissAsync(dismissReason.Value, VsShellUtilities.ShutdownToken);
            }

            return false;
        }

        /// <summary>
        /// Explicit invocation and comment-to-code always pass. Other scenarios pass whenever the
        /// NextEditSuggestions option is on. Otherwise the caret must be unchanged and at the end
        /// of the line, with only whitespace and matching auto-closed braces after it.
        /// </summary>
        private bool ShouldGenerateCompletion(VirtualSnapshotPoint caret, CompletionState completionState, CompletionScenario scenario, char triggerCharacter)
        {
            // enable next edit suggestions
            switch (scenario)
            {
                case CompletionScenario.ExplicitInvocation:
                case CompletionScenario.CommentToCode:
                    return true;
                default:
                    if (CopilotOptions.Instance.NextEditSuggestions)
                    {
                        return true;
                    }
                    break;
            }

            // Otherwise, we only want to show the completions at end of line
            if (caret == View.Caret.Position.VirtualBufferPosition
                && AreCaretAndCompletionStatesCompatible(caret, completionState, View.Caret.Position.VirtualBufferPosition, m_suggestionManager?.CompletionState))
            {
                // With a completion list open, the check starts at the end of its applicable span
                // instead of at the caret.
                SnapshotPoint snapshotPoint = completionState?.ApplicableToSpan.End ?? caret.Position;

                // On the event of [enter], we will need to check if the rest of the line is all closing braces in right order
                if (BraceCompletionManager != null && BraceCompletionManager.TopSession != null)
                {
                    using IEnumerator<IBraceCompletionSession> braceCompletionSessionEnumerator = BraceCompletionManager.ActiveSessions.GetEnumerator();
                    // we will need to check if the rest of the line is all closing braces
                    var end = snapshotPoint.GetContainingLine().End.Position;
                    for (var i = snapshotPoint.Position; i < end; i++)
                    {
                        var c = snapshotPoint.Snapshot[i];
                        if (!char.IsWhiteSpace(c))
                        {
                            if (!braceCompletionSessionEnumerator.MoveNext() || braceCompletionSessionEnumerator.Current.ClosingBrace != c)
                            {
                                return false;
                            }
                        }
                    }
                    // Reached when the rest of the line is empty, all whitespace, or fully matched
                    // by brace sessions.
                    return true;
                }
                else
                {
                    // Without brace sessions the point must sit exactly at line end. In "abcd"
                    // position 4 passes, but "abcd " at position 4 fails because of the trailing
                    // space.
                    return snapshotPoint.Position == snapshotPoint.GetContainingLine().End.Position;
                }
            }
            return false;
        }

        /// <summary>
        /// Carets must be equal. A caret in virtual space is accepted only on an empty line. When
        /// both completion states exist, their selected items must be the same; if either state is
        /// null, they count as compatible.
        /// </summary>
        private static bool AreCaretAndCompletionStatesCompatible(VirtualSnapshotPoint oldCaret, CompletionState oldState, VirtualSnapshotPoint newCaret, CompletionState newState)
        {
            if (oldCaret != newCaret)
            {
                return false;
            }
            else if (newCaret.IsInVirtualSpace)
            {
                if (newCaret.Position.GetContainingLine().Length != 0)
                {
                    return false;
                }
            }
            return (oldState == null || newState == null) ? true : oldState.SelectedItem == newState.SelectedItem;
        }

        /// <summary>
        /// The provider is notified before the session displays the item. It is also called by
        /// InlineCompletionSuggestion when it cycles.
        /// </summary>
        internal async Task DisplayProposalAsync(InlineCompletionItem content, CancellationToken cancel)
        {
            this.InlineCompletionProvider.HandleDidShowCompletionItem(content, cancel);
            await this.m_session.DisplayProposalAsync(content, cancel);
        }

        /// <summary>
        /// Clearing the session makes the next non-empty result start a new suggestion instead of
        /// updating this one.
        /// </summary>
        public override Task SuggestionDismissedAsync(CancellationToken cancel)
        {
            this.m_session = null;
            return Task.CompletedTask;
        }

        /// <summary>
        /// As with a dismiss, the session is cleared so the next result opens a fresh one.
        /// </summary>
        public override Task OnCompletionItemAcceptedAsync(SuggestionManagerBase manager, CancellationToken cancel)
        {
            this.m_session = null;
            return Task.CompletedTask;
        }
    }
}
