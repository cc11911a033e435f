/*
 * Declares the sign-in contract other components rely on. It exposes a readable authenticated flag
 * and two events that each carry a boolean. Its async operations restore a saved session, confirm
 * a device-code grant, return the current session, log out, and take in tokens obtained elsewhere.
 * Only DoLogin is synchronous.
 */
using WelriFen.Extension.Contracts;
using WelriFen.Extension.Languages.Contracts.Extend;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace WelriFen.Extension.Auth;

internal interface IAuthenticationManager
{
    bool IsAuthenticated { get; }
    /// <summary>
    /// The status change and the local-restore completion are separate events, so a listener can
    /// tell a restored session apart from any later change.
    /// </summary>
    event EventHandler<bool> AuthenticationStatusChange;
    event EventHandler<bool> AuthenticationFromLocalCompleted;

    Task<bool> TryRestoreAuthenticationFromLocalAsync();

    Task ShowSignInInfoBarAsync();

    Task<bool> ConfirmDeviceAuthAsync(OAuthDeviceTokenParams confirmParams, CancellationToken cancellationToken);

    Task<AuthenticationContext> GetCurrentSessionAsync();

    void DoLogin();

    Task<bool> DoLogoutAsync();

    Task<bool> DoAuthTencentCloudAsync(string userId, string userName, string nickName, string enterpriseId, string enterpriseName, string accessToken, string refreshToken, string domain);
    Task<string> GetAuthDomainAsync();
}
