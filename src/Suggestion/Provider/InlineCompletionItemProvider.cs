/*
 * Supplies inline completion proposals, shown as gray text or as a diff, for one editor text view
 * by asking the language client for streamed completions at the caret and turning each result into
 * proposed edits. One instance is cached per view. Its constructor registers the document and
 * hooks the view's focus and close events so the text view manager knows which view is active.
 * Each completion request cancels the one before it. The update, dismiss and accept handlers
 * record whether the last proposal was rejected, and the next request sends that flag to the
 * server. Accepted proposals are reported back to the client.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WelriFen.Extension.Contracts;
using WelriFen.Extension.Languages;
using WelriFen.Extension.Languages.Contracts;
using WelriFen.Extension.Languages.Contracts.Extend;
using WelriFen.Extension.Logging;
using WelriFen.Extension.Options;
using WelriFen.Extension.Status;
using WelriFen.Extension.Suggestion.Model;
using WelriFen.Extension.Suggestion.Prediction;
using WelriFen.Extension.Telemetry;
using WelriFen.Extension.Utilities;
using Microsoft.VisualStudio.Language.Proposals;
using Microsoft.VisualStudio.Language.Suggestions;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;
using OpenTelemetry.Trace;
using Range = WelriFen.Extension.Languages.Contracts.Range;
using VirtualSnapshotPoint = Microsoft.VisualStudio.Text.VirtualSnapshotPoint;

namespace WelriFen.Extension.Suggestion.Provider;

internal class InlineCompletionItemProvider : IInlineCompletionItemProvider
{
    internal InlineCompletionItemProvider(
        IWpfTextView view,
        ITextDocument document,
        InlineCompletionsListener factory,
        IStatusManager statusManager)
    {
        CopilotPackage.EnsurePackageLoaded();
        StatusManager = statusManager;
        StatusManager.RefreshDocumentDidOpen();
        View = view;
        Document = document;
        Factory = factory;
        factory.ClientManager.RegisterTextDocument(document);
        // GotAggregateFocus only fires on a later change of focus, so a view that already has
        // focus when the provider is built is made active here directly.
        if (view.HasAggregateFocus) OnAggregateFocus(this, null);
        view.GotAggregateFocus += OnAggregateFocus;
        view.Closed += OnClosed;
    }

    private readonly IWpfTextView View;
    private readonly InlineCompletionsListener Factory;
    private readonly ITextDocument Document;
    private readonly IStatusManager StatusManager;
    /// <summary>
    /// Token for the completion request in flight. It is replaced on every call and linked to the
    /// editor's token, so either this provider or the editor can cancel the stream.
    /// </summary>
    private CancellationTokenSource m_requestProposalToken;
    /// <summary>
    /// Starts true, so the first request reports a rejected prior prediction. Only an accept sets
    /// it false, and any update or dismiss sets it back to true.
    /// </summary>
    private bool m_lastPredictionReject = true;

    internal static IInlineCompletionItemProvider GetOrCreate(IWpfTextView view, ITextDocument document,
        InlineCompletionsListener factory)
    {
        // Keyed on the view's property bag, so later calls for the same view return the first
        // instance. The registration and event hooks in the constructor therefore happen once per
        // view, and the document and factory passed on later calls are ignored.
        return view.Properties.GetOrCreateSingletonProperty("InlineCompletionItemProvider",
            () => new InlineCompletionItemProvider(view, document, factory, factory.StatusManager));
    }

    /// <summary>
    /// When the caret is in virtual space past the line's end, leading whitespace is dropped from
    /// the suggestion. For example, 4 virtual spaces and "    foo()" gives "foo()". With no virtual
    /// spaces the text comes back unchanged.
    /// </summary>
    private string TrimStartIfInVirtualSpaces(VirtualSnapshotPoint caret, string originText)
    {
        var removeCount = originText.TakeWhile(char.IsWhiteSpace).Count();
        if (caret.VirtualSpaces <= 0) return originText;

        return originText.Substring(removeCount);
    }

    private void OnAggregateFocus(object sender, EventArgs args)
    {
        // The client is told about focus only once it is initialized, but the active view is
        // updated either way.
        if (Factory.ClientManager.IsInitialized) Factory.ClientManager.FocusTextDocument(Document);
        Factory.TextViewManager.SetActiveTextView(View);
    }

    private void OnClosed(object sender, EventArgs e)
    {
        // Only the close handler is detached here. The view is also removed from active-view
        // tracking.
        View.Closed -= OnClosed;
        Factory.TextViewManager.UnsetActiveTextView(View);
    }

    private Range GetVisibleArea()
    {
        var firstLine = View.TextViewLines.FirstVisibleLine;
        var lastLine = View.TextViewLines.LastVisibleLine;
        var start = firstLine.Start.GetContainingLine();
        var end = lastLine.End.GetContainingLine();
        return Range.Create(Position.Create((uint)start.LineNumber, 0),
            Position.Create((uint)end.LineNumber, (uint)end.Length));
    }

    public async Task<IReadOnlyList<InlineCompletionItem>> ProvideInlineCompletionItemsAsync(VirtualSnapshotPoint caret,
        CompletionState completionState, CompletionScenario scenario, char triggeringCharacter,
        CancellationToken cancel)
    {
        // No proposals, and nothing cancelled, while the client is uninitialized or the user is
        // not authenticated.
        if (!Factory.ClientManager.IsInitialized) return null;
        if (!StatusManager.GetAuthenticationManager().IsAuthenticated) return null;
        // The previous request is cancelled before the scenario check, so even a caret move or a
        // dismissal stops a pending stream.
        m_requestProposalToken?.Cancel();
        m_requestProposalToken = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        switch (scenario)
        {
            case CompletionScenario.CaretMove:
                return null;
            case CompletionScenario.DivergedProposal:
                return null;
            case CompletionScenario.UserDismissed:
                return null;
        }

        // When the status is not activated, only an explicit invocation goes on to request
        // completions.
        if (!StatusManager.IsActivated() && scenario != CompletionScenario.ExplicitInvocation) return null;

        TelemetrySpan span = null;
        try
        {
            span = TelemetryHelper.Instance?.StartRootSpan("stream completion");
            StatusManager.Loading(true);
            var caretPosition = View.Caret.Position;
            var virtualPoint = caretPosition.VirtualBufferPosition;
            var position = caretPosition.BufferPosition;
            var insertSpan = new SnapshotSpan(position, 0);
            var point = insertSpan.Start;
            var caretLine = point.GetContainingLine();
            var characterIndex = (uint)(insertSpan.Start.Position - caretLine.Start.Position);
            var cursorPosition = Position.Create((uint)caretLine.LineNumber, characterIndex);
            // NewCode is chosen only after a completed proposal with next-edit suggestions
            // enabled. Every other case uses Code.
            var triggerSceneType = scenario == CompletionScenario.CompletedProposal &&
                        CopilotOptions.Instance.NextEditSuggestions
                ? TriggerSceneType.NewCode
                : TriggerSceneType.Code;
            // With next-edit suggestions off, LastPredictionReject is always sent as true,
            // whatever the handlers recorded.
            var extOptions = new CompletionExtOptions
            {
                TriggerCommentToCode = scenario == CompletionScenario.CommentToCode,
                LastPredictionReject = !CopilotOptions.Instance.NextEditSuggestions || m_lastPredictionReject,
                NextEditSuggestionEnable = CopilotOptions.Instance.NextEditSuggestions,
                TriggerScene = CompletionExtOptions.GetTriggerScene(triggerSceneType),
                VisualRange = GetVisibleArea()
            };

            // The span's trace id is sent so that server and client traces match. When it is the
            // default value, or there is no span (telemetry off), a fresh UUID is sent instead.
            var response = await Factory.ClientManager.StreamCompletionsAsync(
                Document,
                cursorPosition,
                scenario,
                new EditorContext
                {
                    Eol = View.Options.GetOptionValue<string>(DefaultOptions.NewLineCharacterOptionId) == "\r\n"
                        ? EndOfLine.CRLF
                        : EndOfLine.LF,
                    InsertSpaces = View.Options.GetOptionValue<bool>(DefaultOptions.ConvertTabsToSpacesOptionId),
                    IndentSize = (uint)View.Options.GetOptionValue<int>(DefaultOptions.TabSizeOptionId),
                    VirtualSpaces = (uint)virtualPoint.VirtualSpaces
                },
                span == null || span.Context.TraceId.Equals(default)
                    ? CommonUtilities.GenerateUuid()
                    : span.Context.TraceId.ToString(),
                extOptions,
                m_requestProposalToken.Token
            );
            if (response?.Completions == null || response.Completions.Count == 0)
            {
                span?.AddEvent("have no completions");
                return null;
            }

            // Items with empty text or failing edit validation are skipped. The result may
            // therefore be an empty list rather than null.
            var items = new List<InlineCompletionItem>(response.Completions.Count);
            foreach (var completionItem in response.Completions)
            {
                if (string.IsNullOrEmpty(completionItem.InsertText)) continue;

                var edits = new List<ProposedEdit>();
                var insertPoint = virtualPoint;
                // A prediction replaces whole lines and is anchored at the start of the first
                // predicted line. Without a range, the text is inserted at the caret as a
                // zero-length edit.
                if (completionItem.PredictionRange != null)
                {
                    var predictionSpan = GetPredictionSnapshotSpan(completionItem.PredictionRange);
                    insertPoint = new VirtualSnapshotPoint(predictionSpan.Start);
                    edits.Add(new ProposedEdit(predictionSpan, completionItem.InsertText));
                }
                else
                {
                    var insertText = TrimStartIfInVirtualSpaces(insertPoint, completionItem.InsertText);
                    edits.Add(new ProposedEdit(insertSpan, insertText));
                }

                // Filter invalid proposal
                if (!Microsoft.VisualStudio.Language.Proposals.Proposal.ValidateEdits(edits, insertPoint, completionState)) continue;

                // Every proposal gets the same base flags. The queue-on-commit flag is added only
                // when next-edit suggestions are enabled.
                var flags = ProposalFlags.SingleTabToAccept | ProposalFlags.ShowCommitHighlight | ProposalFlags.SimulateBraceCompletion | ProposalFlags.DisableInIntelliSense
                            | (CopilotOptions.Instance.NextEditSuggestions ? ProposalFlags.QueueProposalRequestOnCommit : 0);
                var displayStyle = completionItem.PredictionRange != null
                    ? EditDisplayStyle.DiffView
                    : EditDisplayStyle.GrayText;
                // The prediction flag set here decides later whether the prediction margin is
                // shown.
                var inlineCompletionItem = new InlineCompletionItem(completionItem.Id, insertPoint, edits,
                    flags, completionState, completionItem.PredictionRange != null, displayStyle,
                    TipStyle.ShowTipOnHover);

                items.Add(inlineCompletionItem);
            }

            TelemetryHelper.Instance?.EndSpan(span, TraceSpanStatus.OK);
            return items;
        }
        catch (Exception e)
        {
            // Any failure is logged with the trace id and the span is ended as an error. Execution
            // then falls through to return null.
            await Factory.OutputWindow.LogMessageAsync(
                $"Failed to get proposals: {e.GetExceptionMessageSimple()}.[TraceID: {span?.Context.TraceId}",
                true, "InlineCompletionItemProvider");
            span?.AddEvent(e.Message);
            TelemetryHelper.Instance?.EndSpan(span, TraceSpanStatus.ERROR);
        }
        finally
        {
            // Runs on every exit from the try, so the loading indicator is cleared after success,
            // an empty response or an exception.
            StatusManager.Loading(false);
        }

        return null;
    }

    private SnapshotSpan GetPredictionSnapshotSpan(Range predictionRange)
    {
        var snapshot = Document.TextBuffer.CurrentSnapshot;
        var startLine = snapshot.GetLineFromLineNumber((int)predictionRange.Start.Line);
        var endLine = snapshot.GetLineFromLineNumber((int)predictionRange.End.Line);
        var start = new SnapshotPoint(snapshot, startLine.Start);
        var end = new SnapshotPoint(snapshot, endLine.End);
        return new SnapshotSpan(start, end);
    }

    public void HandleDidShowCompletionItem(InlineCompletionItem inlineCompletionItem, CancellationToken cancel)
    {
        // The margin is placed at the caret only for predictions, and plain gray-text items leave
        // it as it is.
        if (inlineCompletionItem.IsPrediction)
            PredictionButtonMargin.Get(View).Update(inlineCompletionItem.Caret.Position);
    }

    public void HandleDidUpdatedCompletionItem(InlineCompletionItem inlineCompletionItem, ReasonForUpdate reason,
        CancellationToken cancel)
    {
        // Any update to a shown item counts as a rejection for the next request, and the margin is
        // cleared.
        m_lastPredictionReject = true;
        PredictionButtonMargin.Get(View).Update(null);
    }

    public void HandleDidDismissCompletionItem(InlineCompletionItem inlineCompletionItem, ReasonForDismiss reason,
        CancellationToken cancel)
    {
        m_lastPredictionReject = true;
        PredictionButtonMargin.Get(View).Update(null);
    }

    public void HandleDidAcceptCompletionItem(InlineCompletionItem inlineCompletionItem, ReasonForAccept reason,
        CancellationToken cancel)
    {
        m_lastPredictionReject = false;
        PredictionButtonMargin.Get(View).Update(null);
        // Only the first edit's text is reported, and every item built in
        // ProvideInlineCompletionItemsAsync has exactly one edit.
        var snippetText = inlineCompletionItem.Edits[0].ReplacementText;
        Uri.TryCreate(Document.FilePath, UriKind.Absolute, out var uri);
        var snapshot = inlineCompletionItem.Caret.Position.Snapshot;
        // The caret is read in the item's own snapshot, so the column is relative to the line as
        // it was when the proposal was made.
        var insertPoint = new SnapshotPoint(snapshot, (int)inlineCompletionItem.Caret.Position);
        // The line and column are derived in the same way as the request's cursor position, and
        // Position and InsertPosition carry the same value.
        var position = Position.Create((uint)insertPoint.GetContainingLineNumber(), (uint)(insertPoint.Position -
                                                                                           insertPoint
                                                                                               .GetContainingLine()
                                                                                               .Start.Position));
        Factory.ClientManager.NotifyAcceptCompletion(new AcceptCompletionNotification
        {
            CompletionId = inlineCompletionItem.Id,
            Snippet = snippetText,
            Uri = uri.ToString(),
            Position = position,
            InsertPosition = position
        });
    }
}
