/*
 * Creates and caches one proposal source per editable document view whose file path is absolute,
 * and reports accepted proposals back to the language client. It is exported for any content type
 * and ordered before the named providers. Its imported services are shared with every
 * ProposalSource it creates. It listens to the suggestion service's accepted event from
 * construction until Dispose, and forwards an acceptance only when the proposal id carries the
 * prefix that ProposalSource gives its own proposals.
 */
using System;
using System.ComponentModel.Composition;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using WelriFen.Extension.Contracts;
using WelriFen.Extension.Languages;
using WelriFen.Extension.Languages.Contracts;
using WelriFen.Extension.Languages.Contracts.Extend;
using WelriFen.Extension.Logging;
using WelriFen.Extension.TextView;
using Microsoft.VisualStudio.Imaging.Interop;
using Microsoft.VisualStudio.Language.Proposals;
using Microsoft.VisualStudio.Language.Suggestions;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;

namespace WelriFen.Extension.Proposal;

[Export(typeof(ProposalSourceProviderBase))]
[Name("WelriFenProposalSourceProvider")]
[Order(Before = "InlineCSharpProposalSourceProvider")]
[Order(Before = "Highest Priority")]
[ContentType("any")]
internal class ProposalSourceProvider : ProposalSourceProviderBase, IDisposable
{
    [Import] internal readonly ILanguageClientManager ClientManager;

    [Import] internal readonly ICopilotOutputWindow OutputWindow;

    [Import] internal readonly ITextViewManager TextViewManager;

    [Import] private readonly ITextDocumentFactoryService TextDocumentFactoryService;
    [Import] private readonly Status.IStatusManager StatusManager;
    private readonly SuggestionServiceBase SuggestionService;

    /// <summary>
    /// Slashes become backslashes before parsing; a path that does not parse as an absolute URI
    /// gets no proposal source.
    /// </summary>
    private static bool IsAbsolutePath(string path) => Uri.TryCreate(path.Replace('/', '\\'), UriKind.Absolute, out _);

    [ImportingConstructor]
    internal ProposalSourceProvider(SuggestionServiceBase suggestionServiceBase)
    {
        SuggestionService = suggestionServiceBase;

        SuggestionService.ProposalDisplayed += OnProposalDisplayed;
        SuggestionService.SuggestionAccepted += OnSuggestionAccepted;
    }

    public override Task<ProposalSourceBase> GetProposalSourceAsync(ITextView view, CancellationToken cancel) =>
        Task.FromResult<ProposalSourceBase>(TryCreate(view));

    /// <summary>
    /// Returns null for non-WPF views, views lacking the document and editable roles, and views
    /// with no text document or a relative path. Otherwise the source is stored as a singleton view
    /// property, so repeated calls for one view return the same instance.
    /// </summary>
    internal ProposalSource TryCreate(ITextView view)
    {
        if (view is IWpfTextView wpfView &&
            wpfView.Roles.ContainsAll(new[] { "DOCUMENT", "EDITABLE" }) &&
            TextDocumentFactoryService.TryGetTextDocument(wpfView.TextDataModel.DocumentBuffer, out ITextDocument document) &&
            document is not null &&
            IsAbsolutePath(document.FilePath))
        {
            return wpfView.Properties.GetOrCreateSingletonProperty(typeof(ProposalSource),
                () => new ProposalSource(wpfView, document, this, StatusManager));
        }

        return null;
    }

    public void Dispose()
    {
        SuggestionService.ProposalDisplayed -= OnProposalDisplayed;
        SuggestionService.SuggestionAccepted -= OnSuggestionAccepted;
    }

    private void OnProposalDisplayed(
        object sender, ProposalDisplayedEventArgs e)
    {
    }

    private void OnSuggestionAccepted(object sender, SuggestionAcceptedEventArgs e)
    {
        // Accepted inline proposals arrive under this provider name; other acceptances are
        // ignored.
        if (e is null || e.ProviderName != "IntelliCodeLineCompletions")
        {
            return;
        }

        if (!(e.View is IWpfTextView) ||
            !TextDocumentFactoryService.TryGetTextDocument(e.View.TextDataModel.DocumentBuffer,
                out ITextDocument document))
        {
            return;
        }

        // Only ids with the prefix set in ProposalSource belong to this extension; the rest of the
        // id is the completion item id sent to the client.
        var proposalId = e.OriginalProposal.ProposalId;
        if (!proposalId.StartsWith("gf-copilot:"))
        {
            return;
        }

        var commitId = proposalId.Substring("gf-copilot:".Length);
        // ProposalSource creates exactly one edit per proposal, so the first edit holds the
        // accepted snippet.
        var completionText =
            e.OriginalProposal.Edits[0].ReplacementText;

        Uri.TryCreate(document.FilePath, UriKind.Absolute, out var uri);
        var caretSnapshot = e.OriginalProposal.Caret.Position.Snapshot;
        // The caret is converted to zero-based line and character as in RequestProposalsAsync, and
        // the same position is sent as both position and insert position.
        SnapshotPoint caretPoint = new SnapshotPoint(caretSnapshot, (int)e.OriginalProposal.Caret.Position);

        var position =
            Languages.Contracts.Position.Create((uint)caretPoint.GetContainingLineNumber(),
                (uint)(caretPoint.Position - caretPoint.GetContainingLine().Start.Position));

        ClientManager.NotifyAcceptCompletion(
            new AcceptCompletionNotification { CompletionId = commitId, Snippet = completionText, Uri = uri.ToString(), Position = position, InsertPosition = position });
    }
}
