using System;
using System.Threading;
using System.Threading.Tasks;
using WelriFen.Extension.Contracts.Product;
using WelriFen.Extension.Languages.Contracts.Extend;

namespace WelriFen.Extension.Languages
{
    /// <summary>
    /// Low-level RPC surface to the language server; it is disposable, so the owner must dispose it
    /// to release the connection.
    /// </summary>
    internal interface ICustomRPCProxy : IDisposable
    {
        /// <summary>
        /// Raised with log text sent by the server.
        /// </summary>
        event EventHandler<string> ServerLogNotification;

        /// <summary>
        /// Raised for server notifications; the payload is untyped and left to subscribers to
        /// interpret.
        /// </summary>
        event EventHandler<object> NotificationReceived;

        Task<OAuthDeviceCodeResponse> OAuthDeviceCodeAsync(OAuthDeviceCodeParams @params);

        /// <summary>
        /// Token polling takes a cancellation token so an abandoned device login can stop waiting.
        /// </summary>
        Task<OAuthDeviceTokenResponse> OAuthDeviceTokenAsync(OAuthDeviceTokenParams @params, CancellationToken cancellationToken = default);

        Task<AuthenticationResponse> AuthenticationAsync(AuthenticationParams @params);

        /// <summary>
        /// Completions and chat accept cancellation so superseded requests can be dropped.
        /// </summary>
        Task<StreamCompletionsResponse> StreamCompletionsAsync(StreamCompletionsParams @params, CancellationToken cancellationToken = default);

        Task<ChatResponse> ChatAsync(ChatParams @params, CancellationToken cancellationToken = default);

        Task<bool> RatingAsync(RatingParams @params);

        Task<PkceOAuthResponse> PkceOAuthAsync(PkceOAuthParams @params);

        Task<LogoutResponse> LogoutAsync();

        Task<ProductConfiguration> GetProductConfigAsync(ProductConfigurationParams @params);

        Task<CheckUpdateResponse> CheckUpdateAsync(CheckUpdateParams @params);

        Task ChatClickReportAsync(ChatClickReportParams @params);

        Task<FetchKnowledgeBaseListResponse> FetchKnowledgeBaseListAsync(FetchKnowledgeBaseListParams @params);

        Task<SearchKnowledgeBaseRetrievalsResponse> SearchKnowledgeBaseRetrievalsAsync(SearchKnowledgeBaseRetrievalsParams @params);
    }
}
