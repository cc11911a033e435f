using System;
using System.Threading;
using System.Threading.Tasks;
using WelriFen.Extension.Contracts;
using WelriFen.Extension.Languages.Contracts.Extend;

namespace WelriFen.Extension.Auth
{
    /// <summary>
    /// Contract for sign-in state; AuthenticationStatusChange carries the new authenticated flag to
    /// subscribers.
    /// </summary>
    internal interface IAuthenticationManager
    {
        bool IsAuthenticated { get; }

        event EventHandler<bool> AuthenticationStatusChange;

        event EventHandler<bool> AuthenticationFromLocalCompleted;

        /// <summary>
        /// Returns whether a previously stored session could be restored without prompting the
        /// user.
        /// </summary>
        Task<bool> TryRestoreAuthenticationFromLocalAsync();

        Task ShowSignInInfoBarAsync();

        Task<bool> ConfirmDeviceAuthAsync(OAuthDeviceTokenParams confirmParams, CancellationToken cancellationToken);

        Task<AuthenticationContext> GetCurrentSessionAsync();

        void DoLogin();

        Task<bool> DoLogoutAsync();

        /// <summary>
        /// All session fields are passed together, so callers must supply both tokens and the
        /// domain in one call.
        /// </summary>
        Task<bool> DoAuthTencentCloudAsync(string userId, string userName, string nickName,
            string enterpriseId, string enterpriseName, string accessToken, string refreshToken, string domain);

        Task<string> GetAuthDomainAsync();
    }
}
