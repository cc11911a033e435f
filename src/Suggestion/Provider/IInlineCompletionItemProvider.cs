/*
 * Contract for an inline completion source. One async call produces items from a caret, a
 * completion state, a scenario and a triggering character. Four void callbacks then report what
 * happens to an item: updated, shown, accepted or dismissed, each with a reason except shown.
 * Every member takes a cancellation token, and because the callbacks return nothing, the provider
 * cannot report back through them.
 */
using WelriFen.Extension.Suggestion.Model;
using Microsoft.VisualStudio.Language.Proposals;
using Microsoft.VisualStudio.Language.Suggestions;
using Microsoft.VisualStudio.Text;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace WelriFen.Extension.Suggestion.Provider;

internal interface IInlineCompletionItemProvider
{
    Task<IReadOnlyList<InlineCompletionItem>> ProvideInlineCompletionItemsAsync(
        VirtualSnapshotPoint caret,
        CompletionState completionState,
        CompletionScenario scenario,
        char triggeringCharacter,
        CancellationToken cancel);

    void HandleDidUpdatedCompletionItem(
        InlineCompletionItem inlineCompletionItem,
        ReasonForUpdate reason,
        CancellationToken cancel);

    void HandleDidShowCompletionItem(
        InlineCompletionItem inlineCompletionItem,
        CancellationToken cancel);

    void HandleDidAcceptCompletionItem(
        InlineCompletionItem inlineCompletionItem,
        ReasonForAccept reason,
        CancellationToken cancel);

    void HandleDidDismissCompletionItem(
        InlineCompletionItem inlineCompletionItem,
        ReasonForDismiss reason,
        CancellationToken cancel);
}
