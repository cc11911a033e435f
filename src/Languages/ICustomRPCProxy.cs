/*
 * Declares the typed call surface the extension uses to reach its agent, as drawn above. Each
 * request is an async method that takes a params object and returns a typed response. Two events
 * deliver messages pushed from the other side: server log lines as strings and other notifications
 * as plain objects. The interface extends IDisposable, so whoever creates an implementation must
 * dispose it.
 */
using WelriFen.Extension.Languages.Contracts.Extend;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace WelriFen.Extension.Languages;

/// <summary>
/// 自定义 RPC 实现.
///
/// WelriFen.Extension    WelriFenAgent
///       | =================|                 |
///       |                  |                 |
///       |   Custom RPC     |                 |
///       | <==============> |                 |
///       |                  |  LSP            |
///       |                  | <=============> |
///       |                  |                 |
///       |                  |                 |
/// </summary>
internal interface ICustomRPCProxy : IDisposable
{
    event EventHandler<string> ServerLogNotification;

    event EventHandler<object> NotificationReceived;


    Task<OAuthDeviceCodeResponse> OAuthDeviceCodeAsync(OAuthDeviceCodeParams @params);

    /// <summary>
    /// Only the device token, stream completion and chat calls accept a cancellation token. The
    /// other requests take none and cannot be cancelled through this interface.
    /// </summary>
    Task<OAuthDeviceTokenResponse> OAuthDeviceTokenAsync(OAuthDeviceTokenParams @params, CancellationToken cancellationToken = default);

    Task<AuthenticationResponse> AuthenticationAsync(AuthenticationParams @params);

    Task<StreamCompletionsResponse> StreamCompletionsAsync(StreamCompletionsParams @params, CancellationToken cancellationToken = default);


    Task<ChatResponse> ChatAsync(ChatParams @params, CancellationToken cancellationToken = default);

    Task<bool> RatingAsync(RatingParams @params);

    Task<PkceOAuthResponse> PkceOAuthAsync(PkceOAuthParams @params);

    /// <summary>
    /// The only request here with no params object.
    /// </summary>
    Task<LogoutResponse> LogoutAsync();

    Task<WelriFen.Extension.Contracts.Product.ProductConfiguration> GetProductConfigAsync(ProductConfigurationParams @params);

    Task<CheckUpdateResponse> CheckUpdateAsync(CheckUpdateParams @params);

    /// <summary>
    /// Returns a bare Task, so the caller learns only of completion or a fault, never a result.
    /// </summary>
    Task ChatClickReportAsync(ChatClickReportParams @params);


    Task<FetchKnowledgeBaseListResponse> FetchKnowledgeBaseListAsync(FetchKnowledgeBaseListParams @params);
    Task<SearchKnowledgeBaseRetrievalsResponse> SearchKnowledgeBaseRetrievalsAsync(SearchKnowledgeBaseRetrievalsParams @params);
    Task<ChatModelConfigResponse> SetCurrentChatModelAsync(ChatModelConfigParams @params);
}
