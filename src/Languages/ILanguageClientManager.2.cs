using System;
using System.Threading;
using System.Threading.Tasks;
using WelriFen.Extension.Auth;
using WelriFen.Extension.Contracts.Product;
using WelriFen.Extension.Languages.Contracts.Extend;
using Microsoft.VisualStudio.Language.Proposals;
using Microsoft.VisualStudio.LanguageServer.Client;
using Microsoft.VisualStudio.Text;

namespace WelriFen.Extension.Languages
{
    /// <summary>
    /// Higher-level facade over the language client that routes the auth, completion and chat calls
    /// listed here.
    /// </summary>
    internal interface ILanguageClientManager
    {
        bool IsInitialized { get; }

        /// <summary>
        /// Lazy, so the broker is only created when it is first accessed.
        /// </summary>
        Lazy<ILanguageClientBroker> LanguageClientBroker { get; }

        /// <summary>
        /// Raised before the agent restarts so listeners can drop state tied to the old process.
        /// </summary>
        event EventHandler BeforeAgentRestart;

        event EventHandler DidClientInitialized;

        void TryRestartAgent();

        /// <summary>
        /// Returns whether the agent is available after the attempt, rather than throwing.
        /// </summary>
        Task<bool> TryEnsureAgentAsync();

        Task OnInitializedAsync();

        /// <summary>
        /// Set after construction, presumably to break the mutual dependency with the auth manager;
        /// calls needing auth rely on it being set.
        /// </summary>
        void SetAuthenticationManager(IAuthenticationManager authenticationManager);

        /// <summary>
        /// Registration must happen before FocusTextDocument refers to the same document.
        /// </summary>
        void RegisterTextDocument(ITextDocument document);

        void FocusTextDocument(ITextDocument document);

        /// <summary>
        /// forceAuthentication defaults to false; pass true to request a new device code even when
        /// signed in.
        /// </summary>
        Task<OAuthDeviceCodeResponse> OAuthDeviceCodeAsync(bool forceAuthentication = false);

        Task<OAuthDeviceTokenResponse> OAuthDeviceTokenAsync(OAuthDeviceTokenParams @params, CancellationToken cancellationToken = default);

        Task<AuthenticationResponse> AuthenticationAsync(AuthenticationParams @params);

        Task<PkceOAuthResponse> PkceOAuthAsync(PkceOAuthParams @params);

        /// <summary>
        /// The document and editor context are converted here into a position-based request;
        /// traceId ties the request to telemetry.
        /// </summary>
        Task<StreamCompletionsResponse> StreamCompletionsAsync(ITextDocument document,
            WelriFen.Extension.Languages.Contracts.Position position, ProposalScenario scenario,
            WelriFen.Extension.Contracts.EditorContext editorContext, string traceId,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Fire-and-forget notification; no result is returned to the caller.
        /// </summary>
        void NotifyAcceptCompletion(AcceptCompletionNotification notification);

        Task<ChatResponse> ChatAsync(ChatParams @params, CancellationToken cancellationToken = default);

        Task<bool> RatingAsync(RatingParams @params);

        /// <summary>
        /// Resends open documents, for example after the agent restarts.
        /// </summary>
        Task RefreshServerTextDocumentsAsync();

        string GetClientVersion();

        LanguageClient GetClient();

        Task<LogoutResponse> LogoutAsync();

        Task<ProductConfiguration> GetProductConfigAsync(ProductConfigurationParams @params);

        Task<CheckUpdateResponse> CheckUpdateAsync(CheckUpdateParams @params);

        Task ChatClickReportAsync(ChatClickReportParams @params);

        Task<FetchKnowledgeBaseListResponse> FetchKnowledgeBaseListAsync(FetchKnowledgeBaseListParams @params);

        Task<SearchKnowledgeBaseRetrievalsResponse> SearchKnowledgeBaseRetrievalsAsync(SearchKnowledgeBaseRetrievalsParams @params);
    }
}
