// Stands in for Visual Studio's inline-suggestion service (SuggestionServiceBase) and its per-view
// manager and session: a provider registers for a view, a suggestion it offers is shown in a session
// (kept here to be read), and acceptance is announced through SuggestionAccepted as the service does
// for the proposals it shows. Also the brace-completion factory, which finds no brace-completion
// session on these views.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Language.Proposals;
using Microsoft.VisualStudio.Language.Suggestions;
using Microsoft.VisualStudio.Text.BraceCompletion;
using Microsoft.VisualStudio.Text.Editor;
using Members = System.Collections.Generic.Dictionary<string, System.Func<object[], object>>;

namespace Stubs.VisualStudio
{
    public sealed class SuggestionService : SuggestionServiceBase
    {
        /// <summary>
        /// The provider name under which the extension looks for its ProposalSource proposals being
        /// accepted (ProposalSourceProvider.OnSuggestionAccepted).
        /// </summary>
        public const string ProposalSourcesProviderName = "IntelliCodeLineCompletions";

        public override event EventHandler<ProposalDisplayedEventArgs> ProposalDisplayed;
        public override event EventHandler<SuggestionAcceptedEventArgs> SuggestionAccepted;

        private readonly List<SuggestionManager> m_managers = new List<SuggestionManager>();

        /// <summary>
        /// The manager given to the provider registered for the view, or null.
        /// </summary>
        public SuggestionManager ManagerOf(ITextView view)
        {
            lock (m_managers)
            {
                return m_managers.LastOrDefault(m => m.View == view);
            }
        }

        public override Task<SuggestionManagerBase> TryRegisterProviderAsync(SuggestionProviderBase provider, ITextView view, string name, CancellationToken cancel)
        {
            var manager = new SuggestionManager(this, provider, view, name);
            lock (m_managers)
            {
                m_managers.Add(manager);
            }
            return Task.FromResult<SuggestionManagerBase>(manager);
        }

        /// <summary>
        /// The user accepts a proposal shown in the view (Tab): the service tells its listeners.
        /// </summary>
        public void Accept(string providerName, ITextView view, ProposalBase proposal) =>
            SuggestionAccepted?.Invoke(this, new SuggestionAcceptedEventArgs(providerName, view, proposal, proposal, ReasonForAccept.AcceptedByCommand));

        internal void Displayed(string providerName, ITextView view, ProposalBase proposal) =>
            ProposalDisplayed?.Invoke(this, new ProposalDisplayedEventArgs(providerName, view, proposal));
    }

    public sealed class SuggestionManager : SuggestionManagerBase
    {
        private readonly SuggestionService m_service;

        internal SuggestionManager(SuggestionService service, SuggestionProviderBase provider, ITextView view, string name)
        {
            m_service = service;
            Provider = provider;
            View = view;
            Name = name;
        }

        public SuggestionProviderBase Provider { get; }
        public string Name { get; }
        public override ITextView View { get; }
        public override CompletionState CompletionState => null;
        public override bool IsSuggestionDisplayed => Session != null;

        /// <summary>
        /// The session of the suggestion shown last.
        /// </summary>
        public SuggestionSession Session { get; private set; }

        public override Task<SuggestionSessionBase> TryDisplaySuggestionAsync(SuggestionBase suggestion, CancellationToken cancel)
        {
            Session = new SuggestionSession(this, suggestion);
            return Task.FromResult<SuggestionSessionBase>(Session);
        }

        internal void Displayed(ProposalBase proposal) => m_service.Displayed(Name, View, proposal);

        public override Task<Microsoft.VisualStudio.Threading.IAsyncDisposable> DisableProviderAsync(string providerName, CancellationToken cancel) => throw Unused.Member(nameof(DisableProviderAsync));
        public override Task DisposeAsync() => Task.CompletedTask;
    }

    public sealed class SuggestionSession : SuggestionSessionBase
    {
        private readonly SuggestionManager m_manager;

        internal SuggestionSession(SuggestionManager manager, SuggestionBase suggestion)
        {
            m_manager = manager;
            Suggestion = suggestion;
        }

        public override ITextView View => m_manager.View;
        public override SuggestionProviderBase Provider => m_manager.Provider;
        public override SuggestionBase Suggestion { get; }
        public override ProposalBase Proposal => m_proposal;
        private ProposalBase m_proposal;

        public override Task DisplayProposalAsync(ProposalBase proposal, CancellationToken cancel)
        {
            m_proposal = proposal;
            m_manager.Displayed(proposal);
            return Task.CompletedTask;
        }

        public override Task DismissAsync(ReasonForDismiss reason, CancellationToken cancel) =>
            Suggestion.OnDismissedAsync(this, m_proposal, m_proposal, reason, cancel);
    }

    public static class BraceCompletion
    {
        /// <summary>
        /// TryGetBraceCompletionManager finds no manager: no braces are being completed on these views.
        /// </summary>
        public static IBraceCompletionManagerFactory Factory { get; } = StandIn.Create<IBraceCompletionManagerFactory>(new Members
        {
            ["TryGetBraceCompletionManager"] = a => null,
        });
    }
}
