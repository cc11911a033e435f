/*
 * Wraps one batch of inline completion items as the suggestion handed to the editor's suggestion
 * manager, and routes session events back to the owning InlineCompletionsInstance. Cycling finds
 * the session's current proposal in this list and displays the next or previous one through the
 * instance. Accept and dismiss cancel this suggestion's own token source and then report the
 * original proposal to the instance's item provider. An accept flagged for a follow-up asks the
 * instance for a new proposal at the caret. Every proposal is cast to InlineCompletionItem, so the
 * list must hold only that type.
 */
using WelriFen.Extension.Suggestion.Model;
using Microsoft.VisualStudio.Language.Proposals;
using Microsoft.VisualStudio.Language.StandardClassification;
using Microsoft.VisualStudio.Language.Suggestions;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;

namespace WelriFen.Extension.Suggestion
{
    internal class InlineCompletionSuggestion : SuggestionBase
    {
        private readonly InlineCompletionsInstance Instance;

        /// <summary>
        /// Linked to the shell shutdown token, so it is cancelled either at shutdown or by
        /// CancelTokens.
        /// </summary>
        private readonly CancellationTokenSource SuggestionCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(VsShellUtilities.ShutdownToken);

        internal IReadOnlyList<ProposalBase> Proposals { get; }

        public override TipStyle TipStyle { get; }

        /// <summary>
        /// The editor offers cycling between proposals only when this is true, that is with two or
        /// more items.
        /// </summary>
        public override bool HasMultipleSuggestions => this.Proposals.Count > 1;

        public override EditDisplayStyle EditStyle { get; }

        public override IReadOnlyList<TipElement> Elements { get; }

        public override event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The instance passes the first item's tip and edit styles when it builds a suggestion.
        /// </summary>
        internal InlineCompletionSuggestion(InlineCompletionsInstance instance, IReadOnlyList<ProposalBase> proposals, TipStyle tipStyle = default, EditDisplayStyle displayStyle = default)
        {
            this.Instance = instance;
            this.TipStyle = tipStyle;
            this.EditStyle = displayStyle;
            this.Proposals = proposals;
        }

        public override async Task OnChangeProposalAsync(SuggestionSessionBase session, ProposalBase originalProposal, ProposalBase currentProposal, bool forward, CancellationToken cancel)
        {
            // not thread safe
            if (this.Instance.m_session != null)
            {
                // The lookup is by reference; if the session shows a proposal that is not in this
                // list, the result is -1 and nothing changes.
                var index = this.IndexOf(this.Instance.m_session.Proposal);
                if (index >= 0)
                {
                    // Adding Count - 1 instead of subtracting 1 keeps the value non-negative
                    // before the modulo. With 3 proposals, backward from index 0 gives (0 + 3 - 1)
                    // % 3 = 2, and forward from index 2 gives 3 % 3 = 0.
                    index = ((forward ? (index + 1) : (index + this.Proposals.Count - 1)) % this.Proposals.Count);
                    // The display is bound to the shell shutdown token rather than to the cancel
                    // token passed to this method.
                    await this.Instance.DisplayProposalAsync((InlineCompletionItem)this.Proposals[index], VsShellUtilities.ShutdownToken);
                }
            }
        }

        public override Task OnAcceptedAsync(SuggestionSessionBase session, ProposalBase originalProposal, ProposalBase currentProposal, ReasonForAccept reason, CancellationToken cancel)
        {
            this.CancelTokens();
            // The provider is told about the proposal that started the session, not the one
            // showing now.
            this.Instance.InlineCompletionProvider.HandleDidAcceptCompletionItem((InlineCompletionItem)originalProposal, reason, cancel);
            // QueueProposalRequestOnCommit asks for a follow-up proposal right after acceptance, at
            // the caret's new position.
            if ((originalProposal.Flags & ProposalFlags.QueueProposalRequestOnCommit) != 0)
            {
                // The caret is read after the accept, so the follow-up request starts at the
                // inserted text's end. No completion state is passed.
                CaretPosition caret = this.Instance.View.Caret.Position;
                this.Instance.EnqueueProposal(caret.VirtualBufferPosition, null, CompletionScenario.CompletedProposal);
            }
            return Task.CompletedTask;
        }

        public override Task OnDismissedAsync(SuggestionSessionBase session, ProposalBase originalProposal, ProposalBase currentProposal, ReasonForDismiss reason, CancellationToken cancel)
        {
            this.CancelTokens();
            this.Instance.InlineCompletionProvider.HandleDidDismissCompletionItem((InlineCompletionItem)originalProposal, reason, cancel);
            return Task.CompletedTask;
        }

        public override Task OnProposalUpdatedAsync(SuggestionSessionBase session, ProposalBase originalProposal, ProposalBase currentProposal, ReasonForUpdate reason, VirtualSnapshotPoint caret, CompletionState completionState, CancellationToken cancel)
        {
            // Updates only forward to the provider. Unlike accept and dismiss, they leave the
            // token source alive.
            this.Instance.InlineCompletionProvider.HandleDidUpdatedCompletionItem((InlineCompletionItem)originalProposal, reason, cancel);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Cancels the source and then disposes it, so the source cannot be used after this call.
        /// </summary>
        internal void CancelTokens()
        {
            this.SuggestionCancellationTokenSource.Cancel();
            this.SuggestionCancellationTokenSource.Dispose();
        }

        /// <summary>
        /// Returns the position of the proposal by reference equality, or -1 for null or for an
        /// item not found.
        /// </summary>
        private int IndexOf(ProposalBase proposal)
        {
            if (proposal != null)
            {
                for (int i = 0; i < this.Proposals.Count; i++)
                {
                    if (proposal == this.Proposals[i])
                    {
                        return i;
                    }
                }
            }

            return -1;
        }
    }
}
