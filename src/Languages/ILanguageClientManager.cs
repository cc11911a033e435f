/*
 * Declares the facade through which editor features reach the language server client. It reports
 * whether the client is initialized, can restart or ensure the agent, and registers and focuses
 * text documents. It forwards the authentication, completion, chat, rating, logout, configuration,
 * update check, click report and knowledge-base calls. Two events let listeners act before an
 * agent restart and after the client initializes. The authentication manager is handed in through
 * SetAuthenticationManager rather than being declared as a property.
 */
using WelriFen.Extension.Auth;
using WelriFen.Extension.Contracts.Product;
using WelriFen.Extension.Languages.Contracts.Extend;
using WelriFen.Extension.Suggestion.Model;
using Microsoft.VisualStudio.LanguageServer.Client;
using Microsoft.VisualStudio.Text;
using System;
using System.Threading;
using System.Threading.Tasks;
using Position = WelriFen.Extension.Languages.Contracts.Position;

namespace WelriFen.Extension.Languages;

/// <summary>
/// Language Client Manager.
/// </summary>
internal interface ILanguageClientManager
{
    bool IsInitialized { get; }

    /// <summary>
    /// Wrapped in Lazy, so the broker is created on the first read of Value, not when the manager
    /// is built.
    /// </summary>
    Lazy<ILanguageClientBroker> LanguageClientBroker { get; }

    event EventHandler BeforeAgentRestart;

    event EventHandler DidClientInitialized;

    /// <summary>
    /// 重启 LSP.
    /// </summary>
    void TryRestartAgent();

    Task<bool> TryEnsureAgentAsync();

    Task OnInitializedAsync();

    void SetAuthenticationManager(IAuthenticationManager authenticationManager);

    void RegisterTextDocument(ITextDocument document);

    void FocusTextDocument(ITextDocument document);

    /// <summary>
    /// 获取 Copilot 认证所需 DeviceCode.
    /// </summary>
    /// <param name="forceAuthentication">
    /// 强制重新授权. 当恢复认证失败时设置为 True.
    /// 目前, 强制重授权需要出现弹窗, 在恢复认证流程时不应提醒弹窗, 否则会影响插件正常启动.
    /// </param>
    Task<OAuthDeviceCodeResponse> OAuthDeviceCodeAsync(bool forceAuthentication = false);

    Task<OAuthDeviceTokenResponse> OAuthDeviceTokenAsync(OAuthDeviceTokenParams @params, CancellationToken cancellationToken = default);

    Task<AuthenticationResponse> AuthenticationAsync(AuthenticationParams @params);

    Task<PkceOAuthResponse> PkceOAuthAsync(PkceOAuthParams @params);


    /// <summary>
    /// This overload takes the extension's own CompletionScenario plus optional
    /// CompletionExtOptions.
    /// </summary>
    Task<StreamCompletionsResponse> StreamCompletionsAsync(ITextDocument document, Position position, CompletionScenario scenario, WelriFen.Extension.Contracts.EditorContext editorContext, string traceId, CompletionExtOptions extOptions = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// This overload takes the editor's ProposalScenario instead and has no options parameter. Both
    /// overloads require a trace id and an editor context.
    /// </summary>
    Task<StreamCompletionsResponse> StreamCompletionsAsync(ITextDocument document,
        WelriFen.Extension.Languages.Contracts.Position position, Microsoft.VisualStudio.Language.Proposals.ProposalScenario scenario,
        WelriFen.Extension.Contracts.EditorContext editorContext, string traceId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Synchronous and void, so the caller gets no confirmation that the acceptance notice was
    /// delivered.
    /// </summary>
    void NotifyAcceptCompletion(AcceptCompletionNotification notification);


    Task<ChatResponse> ChatAsync(ChatParams @params, CancellationToken cancellationToken = default);

    Task<bool> RatingAsync(RatingParams @params);

    /// <summary>
    /// Refresh All Text Document.
    /// 不传递给 Copilot, 而应该传递 EditorContext.
    /// </summary>
    Task RefreshServerTextDocumentsAsync();

    /// <summary>
    /// Returns the client version as a plain string.
    /// </summary>
    string GetClientVersion();

    LanguageClient GetClient();

    Task<LogoutResponse> LogoutAsync();

    Task<ProductConfiguration> GetProductConfigAsync(ProductConfigurationParams @params);

    Task<CheckUpdateResponse> CheckUpdateAsync(CheckUpdateParams @params);

    Task ChatClickReportAsync(ChatClickReportParams @params);

    Task<FetchKnowledgeBaseListResponse> FetchKnowledgeBaseListAsync(FetchKnowledgeBaseListParams @params);
    Task<SearchKnowledgeBaseRetrievalsResponse> SearchKnowledgeBaseRetrievalsAsync(SearchKnowledgeBaseRetrievalsParams @params);
    Task<ChatModelConfigResponse> SetCurrentChatModelAsync(ChatModelConfigParams @params);
}
