/*
 * Supplies inline completion proposals for one editable text view by asking the language client
 * for streamed completions at the caret and wrapping each usable item as an editor proposal. The
 * constructor registers the document with the client and keeps the shared active-view tracker in
 * step with focus and closing, and DisposeAsync removes those handlers. Each request cancels the
 * previous one through a linked token source kept in a field. Loading status is switched on for
 * each request that passes the early checks and switched off in the finally block whatever the
 * outcome.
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
using WelriFen.Extension.Telemetry;
using WelriFen.Extension.Utilities;
using Microsoft.VisualStudio.Language.Proposals;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using OpenTelemetry.Trace;

namespace WelriFen.Extension.Proposal;

internal class ProposalSource : ProposalSourceBase
{
    private readonly IWpfTextView View;
    private readonly ProposalSourceProvider Factory;
    private readonly ITextDocument Document;
    private readonly Status.IStatusManager StatusManager;

    /// <summary>
    /// Token source of the most recent request, linked to the editor's token so either the editor
    /// or a newer request can cancel the stream.
    /// </summary>
    private CancellationTokenSource m_requestProposalToken;

    internal ProposalSource(IWpfTextView view, ITextDocument document, ProposalSourceProvider factory,
        Status.IStatusManager statusManager)
    {
        CopilotPackage.EnsurePackageLoaded();

        StatusManager = statusManager;
        StatusManager.RefreshDocumentDidOpen();

        View = view;
        Document = document;
        Factory = factory;

        // TryCreate keeps one source per view as a singleton property, so this registration runs
        // once per view.
        factory.ClientManager.RegisterTextDocument(document);

        // A view that already has focus when the source is built raises no GotAggregateFocus for
        // it, so the handler is run directly to mark this view active.
        if (view.HasAggregateFocus)
        {
            OnAggregateFocus(this, null);
        }

        view.GotAggregateFocus += OnAggregateFocus;

        view.Closed += OnClosed;
    }

    public override async Task<ProposalCollectionBase> RequestProposalsAsync(VirtualSnapshotPoint caret,
        CompletionState completionState, ProposalScenario scenario, char triggeringCharacter,
        CancellationToken cancel)
    {
        // These checks come before the previous request is cancelled, so an early return here
        // leaves any earlier request running.
        if (!Factory.ClientManager.IsInitialized ||
            !StatusManager.GetAuthenticationManager().IsAuthenticated)
        {
            return null;
        }

        // Cancel the previous request before replacing its source, so only the newest request
        // keeps a live token.
        m_requestProposalToken?.Cancel();
        m_requestProposalToken = CancellationTokenSource.CreateLinkedTokenSource(cancel);

        // When not activated, only ExplicitInvocation may still go ahead; every other scenario
        // returns no proposals.
        if (!StatusManager.IsActivated() && scenario != ProposalScenario.ExplicitInvocation)
        {
            return null;
        }

        TelemetrySpan span = null;

        try
        {
            // With telemetry off the span is null: a fresh UUID is sent as the trace id.
            span = TelemetryHelper.Instance?.StartRootSpan("stream completion");
            StatusManager.Loading(true);

            // VirtualSpaces is how far the caret sits past the real end of its line, e.g. 4 when
            // an empty line is indented by 4 without characters; it is sent to the server and
            // decides whether leading whitespace is trimmed.
            var virtualCaret = View.Caret.Position.VirtualBufferPosition;

            // Formatting settings for the server: spaces-or-tabs, tab size as indent size, and
            // line ending, where any newline setting other than CRLF is treated as LF.
            var context = new EditorContext
            {
                InsertSpaces = View.Options.GetOptionValue(DefaultOptions.ConvertTabsToSpacesOptionId),
                IndentSize = (uint)View.Options.GetOptionValue(DefaultOptions.TabSizeOptionId),
                Eol = View.Options.GetOptionValue(DefaultOptions.NewLineCharacterOptionId) == "\r\n"
                    ? EndOfLine.CRLF
                    : EndOfLine.LF,
                VirtualSpaces = (uint)virtualCaret.VirtualSpaces
            };

            // The server gets a zero-based line and a character offset within that line; e.g. a
            // caret at offset 25 on a line starting at 20 gives character 5.
            var position = View.Caret.Position.BufferPosition;
            var caretSpan = new SnapshotSpan(position, 0);
            ITextSnapshotLine line = caretSpan.Start.GetContainingLine();
            var languageServerPosition =
                Languages.Contracts.Position.Create((uint)line.LineNumber,
                    (uint)(caretSpan.Start.Position - line.Start.Position));

            var result = await Factory.ClientManager.StreamCompletionsAsync(Document, languageServerPosition,
                scenario, context, span?.Context.TraceId.ToString() ?? CommonUtilities.GenerateUuid(),
                m_requestProposalToken.Token);

            // A null result, a null list and an empty list all end the request with no proposals.
            if (result?.Completions == null || result.Completions.Count == 0)
            {
                span?.AddEvent("have no completions");
                return null;
            }

            List<Microsoft.VisualStudio.Language.Proposals.Proposal> proposals =
                new List<Microsoft.VisualStudio.Language.Proposals.Proposal>(result.Completions.Count);
            foreach (CompletionItem item in result.Completions)
            {
                // Items without insert text are skipped, so the list may end up empty even when
                // the server sent items.
                if (string.IsNullOrEmpty(item.InsertText))
                {
                    continue;
                }

                // Each item becomes one pure insertion at the caret through a zero-length span.
                ProposedEdit[] proposedEdits =
                {
                    new ProposedEdit(
                        new SnapshotSpan(caretSpan.End, 0),
                        TrimStartIfInVirtualSpaces(virtualCaret, item.InsertText))
                };

                // Edits the editor rejects for this caret and completion state are dropped rather
                // than failing the whole request.
                if (!Microsoft.VisualStudio.Language.Proposals.Proposal.ValidateEdits(proposedEdits, virtualCaret,
                        completionState))
                {
                    continue;
                }

                // The proposal id is the item id behind a fixed prefix; ProposalSourceProvider
                // checks that prefix on acceptance to recognise these proposals and recover the
                // item id.
                var proposal = new Microsoft.VisualStudio.Language.Proposals.Proposal(null, proposedEdits, virtualCaret,
                    completionState, ProposalFlags.ShowCommitHighlight | ProposalFlags.SimulateBraceCompletion, null, "gf-copilot:" + item.Id, null, null, null, null);
                proposals.Add(proposal);
            }

            TelemetryHelper.Instance?.EndSpan(span, TraceSpanStatus.OK);

            // The same list serves as both the eager proposals and the lazy result, so lazy
            // generation does no further work.
            return new ProposalCollection(proposals,
                cancelToken => Task.Run<IReadOnlyList<ProposalBase>>(() => proposals, cancelToken));
        }
        catch (Exception ex)
        {
            // Any exception is logged with the trace id and turned into no proposals instead of
            // reaching the editor.
            await Factory.OutputWindow.LogMessageAsync(
                $"Failed to get proposals: {ExceptionUtilities.GetExceptionMessageSimple(ex)}.[TraceID: {span?.Context.TraceId}]",
                true, "ProposalSource");
            span?.AddEvent(ex.Message);
            TelemetryHelper.Instance?.EndSpan(span, TraceSpanStatus.ERROR);
            return null;
        }
        finally
        {
            StatusManager.Loading(false);
        }
    }

    public override Task DisposeAsync()
    {
        View.GotAggregateFocus -= OnAggregateFocus;
        View.Closed -= OnClosed;

        return base.DisposeAsync();
    }

    /// <summary>
    /// Counts leading whitespace and cuts it off only when the caret is in virtual space; e.g. "
    /// return x;" with VirtualSpaces 4 becomes "return x;", while with VirtualSpaces 0 it is
    /// returned unchanged.
    /// </summary>
    private string TrimStartIfInVirtualSpaces(VirtualSnapshotPoint caret, string originText)
    {
        int leadingSpaces = originText.TakeWhile(char.IsWhiteSpace).Count();

        return caret.VirtualSpaces > 0 ? originText.Substring(leadingSpaces, originText.Length - leadingSpaces) : originText;
    }

    /// <summary>
    /// The client is told about focus only once initialized, but the view is marked active in
    /// either case.
    /// </summary>
    private void OnAggregateFocus(object sender, EventArgs args)
    {
        if (Factory.ClientManager.IsInitialized)
        {
            Factory.ClientManager.FocusTextDocument(Document);
        }

        Factory.TextViewManager.SetActiveTextView(View);
    }

    /// <summary>
    /// Clears the active view only if it still refers to this view's buffer.
    /// </summary>
    private void OnClosed(object sender, EventArgs e)
    {
        Factory.TextViewManager.UnsetActiveTextView(View);
    }

    /// <summary>
    /// Collection handed to the editor, pairing the eager proposals with a delegate for the lazy
    /// ones.
    /// </summary>
    private class ProposalCollection : LazyProposalCollectionBase
    {
        internal readonly Func<CancellationToken, Task<IReadOnlyList<ProposalBase>>> CalculateLazyProposalsAsync;

        public override string SourceName => "ProposalSource";

        public override IReadOnlyList<ProposalBase> Proposals { get; }

        public override Task<IReadOnlyList<ProposalBase>> GenerateLazyProposalsAsync(
            CancellationToken cancel) => CalculateLazyProposalsAsync(cancel);

        internal ProposalCollection(IReadOnlyList<ProposalBase> proposals,
            Func<CancellationToken, Task<IReadOnlyList<ProposalBase>>> calculateLazyProposalsAsync)
        {
            Proposals = proposals;
            CalculateLazyProposalsAsync = calculateLazyProposalsAsync;
        }
    }
}
