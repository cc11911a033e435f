/*
 * Tracks whether the user is signed in to the language server agent, and runs the sign-in,
 * sign-out and session-restore flows. The auth mode reported by the product configuration picks
 * the sign-in path: a PKCE exchange with a device-code fallback, an external auth manager
 * singleton, or a tool window. A successful exchange records the session in the static
 * ThisAssembly.Authentication and persists it through the credential manager, while a rejected
 * exchange clears the static session. IsAuthenticated and Permissions are shared state that is
 * reset on agent restart. The try/finally flows raise AuthenticationStatusChange only when
 * IsAuthenticated differs from its value at the start of the call.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Threading;
using System.Threading.Tasks;
using WelriFen.Extension.Commands;
using WelriFen.Extension.Contracts;
using WelriFen.Extension.Contracts.Product;
using WelriFen.Extension.Languages;
using WelriFen.Extension.Languages.Contracts.Extend;
using WelriFen.Extension.Logging;
using WelriFen.Extension.Notifications;
using WelriFen.Extension.ProductConfig;
using WelriFen.Extension.Status;
using WelriFen.Extension.Utilities;
using WelriFen.Extension.Views.Auth;
using WelriFen.Resources;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Threading;

namespace WelriFen.Extension.Auth
{
    /// <summary>
    /// Exported through MEF as the IAuthenticationManager contract, so consumers share the instance
    /// the container creates.
    /// </summary>
    [Export(typeof(IAuthenticationManager))]
    class AuthenticationManager : IAuthenticationManager
    {
        internal readonly ILanguageClientManager ClientManager;
        internal readonly CredentialManager CredManager;
        internal readonly INotificationManager NotificationManager;
        
        private static readonly SemaphoreSlim Lock = new SemaphoreSlim(1, 1);
        private readonly IProductionConfigurationManager ProductConfigManager;
    
        /// <summary>
        /// MEF sets this field after the importing constructor returns, so the constructor must not
        /// use OutputWindow.
        /// </summary>
        [Import]
        private readonly ICopilotOutputWindow OutputWindow;
    
        /// <summary>
        /// Set directly by each login path and by BeforeAgentRestart, so it can change without
        /// AuthenticationStatusChange being raised.
        /// </summary>
        public bool IsAuthenticated { get; set; }

        public string[] Permissions { get; set; }
        /// <summary>
        /// The argument is the new value of IsAuthenticated after the change.
        /// </summary>
        public event EventHandler<bool> AuthenticationStatusChange;
        /// <summary>
        /// Raised with true at the end of every TryRestoreAuthenticationFromLocalAsync call,
        /// whatever the outcome, so it signals that the restore finished, not that it succeeded.
        /// </summary>
        public event EventHandler<bool> AuthenticationFromLocalCompleted;

        [ImportingConstructor]
        internal AuthenticationManager(ILanguageClientManager clientManager, INotificationManager notificationManager, CredentialManager credentialManager, IStatusManager statusManager, IProductionConfigurationManager productConfigManager)
        {
            ClientManager = clientManager;
            // Hands this instance to the client and status managers, which creates a two-way
            // reference between them and this manager.
            clientManager.SetAuthenticationManager(this);
            statusManager.SetAuthenticationManager(this);
            CredManager = credentialManager;
            NotificationManager = notificationManager;
            IsAuthenticated = false;
            Permissions = new string[0];
            // Subscribes so that local auth state is cleared whenever the agent is about to
            // restart.
            clientManager.BeforeAgentRestart += BeforeAgentRestart;

            ProductConfigManager = productConfigManager;
        }

        /// <summary>
        /// Drops the local signed-in state and permissions without raising
        /// AuthenticationStatusChange, so after a restart the state reads as signed out until a
        /// restore or login runs again.
        /// </summary>
        private void BeforeAgentRestart(object sender, EventArgs e)
        {
            IsAuthenticated = false;
            Permissions = new string[0];
        }

        public async Task ShowSignInInfoBarAsync()
        {
            // No info bar is shown once signed in.
            if (IsAuthenticated)
            {
                return;
            }

            // The info bar is UI, so the call moves to the main thread before showing it.
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(VsShellUtilities.ShutdownToken);

            // The single info bar action starts DoLogin, which picks the sign-in path from the
            // product configuration.
            var actions = new  KeyValuePair<string, Action>[]
            {
                new KeyValuePair<string, Action>("登录",()=>DoLogin())
            };
            await NotificationManager.ShowInfoBarAsync($"欢迎使用{CopilotResource.ProductShowName}，请先登录", actions);
        }

        public void DoLogin()
        {
            // Without an initialized client none of the auth paths can reach the server, so the
            // method only logs and stops.
            if (!ClientManager.IsInitialized)
            {
                // There was an issue with the client and we couldn't initialize it.
                OutputWindow.LogMessageAsync("language server is not initialized", true);
                return;
            }

            // The auth mode decides the path. If none of the three modes match, the method does
            // nothing.
            if (ProductConfigManager.IsGFAuth())
            {
                // Fire-and-forget: DoLogin returns at once and the sign-in result only shows
                // through IsAuthenticated, the status event and the info bar.
                ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
                {
                    // The authentication starts off the UI thread. LoginDeviceAsync later switches
                    // back to the main thread itself to show its dialog.
                    await TaskScheduler.Default;
                    try
                    {
                        if (await DoAuthenticationAsync())
                        {
                            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(VsShellUtilities.ShutdownToken);
                            // The info bar is closed only after a successful sign-in, and on the
                            // main thread because it is UI.
                            NotificationManager.CloseInfoBar(true);
                        }
                    }
                    catch (Exception ex)
                    {
                        OutputWindow.LogMessageAsync(ex.GetExceptionMessageSimple(), true);
                    }
                });
            }
            else if (ProductConfigManager.IsExternalLinkV2Auth())
            {
                try
                {
                    ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
                    {
                        await TencentCloudAuth.TencentCloudAuthManager.Instance.LoginAsync();
                    });
                }
                catch (Exception ex)
                {
                    OutputWindow.LogMessageAsync(ex.GetExceptionMessageSimple(), true);
                }
            }
            else if (ProductConfigManager.IsMultipleAuth())
            {
                // In multiple-auth mode the tool window is shown instead of starting a login
                // directly.
                CopilotToolWindowCommand.ShowWindow();
            }
        }

        public async Task<bool> DoLogoutAsync()
        {
            // Logging out while already signed out counts as success.
            if (!IsAuthenticated)
            {
                // it's already logged out, early return.
                return true;
            }

            var originAuthed = IsAuthenticated;
            try
            {
                var response = await ClientManager.LogoutAsync();
                // Local state is cleared only when the server confirms the logout. Otherwise the
                // user stays signed in and the method returns false.
                if (response.Result)
                {
                    IsAuthenticated = false;
                    ThisAssembly.Authentication = null;
                    await CredManager.ResetAuthenticationAsync();

                }
            }
            catch (Exception e)
            {
                await OutputWindow.LogMessageAsync($"logout failed：{e.GetExceptionMessageSimple()}", true);
            }
            finally
            {
                if (originAuthed != IsAuthenticated)
                {
                    AuthenticationStatusChange?.Invoke(this, IsAuthenticated);
                }
            }

            // True means the user is signed out after the call.
            return !IsAuthenticated;
        }

        /// <summary>
        /// Locally recover the credentials from credential store and then authenticate them using agent server.
        /// </summary>
        /// <returns>the status whether the authentication was success.</returns>
        public async Task<bool> TryRestoreAuthenticationFromLocalAsync()
        {
            if (IsAuthenticated)
            {
                return true;
            }

            var originAuthed = IsAuthenticated;
            // The cleanup decision is deferred to the finally block so the stored session is
            // cleared both when verification fails and when it throws.
            var needResetSession = false;
            try
            {
                try
                {
                    var session = await CredManager.TryRestoreAuthenticationAsync();
                    // With no stored session the method returns false without clearing anything,
                    // although the finally block still raises AuthenticationFromLocalCompleted.
                    if (session == null)
                    {
                        return IsAuthenticated;
                    }

                    if (ProductConfigManager.IsGFAuth())
                    {
                        // A stored refresh token means the session came from a PKCE login and is
                        // renewed through PKCE. A session without one, such as one stored by
                        // ConfirmDeviceAuthAsync, is checked with its access token only.
                        if (!string.IsNullOrWhiteSpace(session?.GetRefreshTokenString()))
                        {
                            IsAuthenticated = await LoginPkceAsync(session.Username,
                                session.GetAccessTokenString(), session.GetRefreshTokenString());
                        }
                        else
                        {
                            IsAuthenticated = await TryDoAuthenticationAsync(session);
                        }
                    }
                    else
                    {
                        // Modes other than IsGFAuth delegate the restore to the external auth
                        // manager singleton.
                        IsAuthenticated = await TencentCloudAuth.TencentCloudAuthManager.Instance.DoAuthFromLocalAsync();
                    }
                    // A stored session that the server rejects is cleared so the next restore does
                    // not retry it.
                    if (!IsAuthenticated)
                    {
                        // clear the local session token due to expired (or other factor)
                        needResetSession = true;
                    }

                    return IsAuthenticated;
                }
                catch (Exception e)
                {
                    // Any exception while verifying also marks the stored session for removal.
                    needResetSession = true;
                    await OutputWindow.LogMessageAsync(
                        $"Unable to verify cached session. {e.GetType().FullName}: {e.Message}", true, nameof(AuthenticationManager));
                    return IsAuthenticated;
                }
            }
            finally
            {
                if (needResetSession)
                {
                    ThisAssembly.Authentication = null;
                    // Clears both the static session and the persisted credentials, so
                    // GetCurrentSessionAsync returns no session afterwards.
                    await CredManager.ResetAuthenticationAsync();
                    await OutputWindow.LogMessageAsync("Local session cache cleared.", true);
                }

                if (originAuthed != IsAuthenticated)
                {
                    AuthenticationStatusChange?.Invoke(this, IsAuthenticated);
                }

                AuthenticationFromLocalCompleted?.Invoke(this, true);
            }
        }

        /// <summary>
        /// Tries PKCE first and falls back to the interactive device-code flow only if PKCE does
        /// not yield a complete session.
        /// </summary>
        private async Task<bool> DoAuthenticationAsync()
        {
            var originAuthed = IsAuthenticated;
            try
            {
                // authenticate via pkce
                IsAuthenticated = await LoginPkceAsync("", "", "");
                if (!IsAuthenticated)
                {
                    IsAuthenticated = await LoginDeviceAsync();
                }

                return IsAuthenticated;
            }

            catch (Exception e)
            {
                await OutputWindow.LogMessageAsync($"DoAuthenticationAsync error. {e.GetType().FullName}: {e.Message}",
                    true, nameof(AuthenticationManager));
                return IsAuthenticated;
            }
            finally
            {
                if (originAuthed != IsAuthenticated)
                {
                    AuthenticationStatusChange?.Invoke(this, IsAuthenticated);
                }
            }
        }

        /// <summary>
        /// Does not raise AuthenticationStatusChange itself; its callers compare IsAuthenticated
        /// before and after and raise it.
        /// </summary>
        private async Task<bool> LoginPkceAsync(string userName, string accessToken, string refreshToken)
        {
            var response = await ClientManager.PkceOAuthAsync(new PkceOAuthParams
            {
                User = userName,
                NickName = userName,
                Token = accessToken,
                RefreshToken = refreshToken
            });

            // Success needs all three of user name, token and refresh token. For example, a
            // response with a user name and token but an empty refresh token counts as a failure
            // and clears the static session.
            bool res = response != null && !string.IsNullOrEmpty(response.UserName) &&
                       !string.IsNullOrEmpty(response.Token) && !string.IsNullOrEmpty(response.RefreshToken);
            if (res)
            {
                ThisAssembly.Authentication = new AuthenticatedSession
                {
                    UserName = response.UserName,
                    AccessToken = response.Token,
                    RefreshToken = response.RefreshToken
                };
                // The domain is stored empty, so GetAuthDomainAsync falls through to the
                // configured endpoints for this session.
                await CredManager.StoreAuthenticationAsync(
                    AuthenticationContext.Create(response.UserName, response.Token, response.RefreshToken, ""));
            }
            else
            {
                ThisAssembly.Authentication = null;
            }

            IsAuthenticated = res;
            return IsAuthenticated;
        }
        
        /// <summary>
        /// Launches browser for authentication with a temporary session and grabbing both refresh and access tokens
        /// via OAuth2.0 device flow, returns them.
        /// </summary>
        private async Task<bool> LoginDeviceAsync()
        {
            OAuthDeviceCodeResponse flowInit;
            try
            {
                var response = await ClientManager.OAuthDeviceCodeAsync(false);
                // A null response becomes an exception so that both cases reach the same error
                // message box and return false.
                flowInit = response ??
                           throw new Exception("Failed to get device code for authentication.");
            }
            catch (Exception e)
            {
                await NotificationManager.ShowMessageBoxAsync(CopilotResource.ProductShowName + " 登录初始化失败", e.GetExceptionMessageSimple(), icon:OLEMSGICON.OLEMSGICON_CRITICAL);
                return false;
            }

            // The device flow dialog is modal UI and must be created and shown on the main thread.
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(VsShellUtilities.ShutdownToken);

            try
            {
                var dialog = new DeviceFlowAuthDialog(this, OutputWindow, flowInit);
                var dialogResult = dialog.ShowDialog();

                // After the dialog closes, IsAuthenticated decides the outcome. If the dialog
                // returned true but the user is not signed in, an error box is shown, and pressing
                // OK (result 1) opens the output window. Any other dialog result is treated as a
                // cancellation. A signed-in user gets no message.
                if (dialogResult == true && !IsAuthenticated)
                {
                    if (await NotificationManager.ShowMessageBoxAsync(CopilotResource.ProductShowName + " 登录失败", "点击确定查看错误日志，如对错误有疑问，请联系我们。",
                            icon: OLEMSGICON.OLEMSGICON_CRITICAL,
                            buttonType: OLEMSGBUTTON.OLEMSGBUTTON_OKCANCEL, defaultButton: OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_SECOND) == 1)
                    {
                        OutputWindow.ShowOutputWindow();
                    }

                }
                else if (dialogResult != true)
                {
                    await NotificationManager.ShowMessageBoxAsync("您取消了认证。", null, icon: OLEMSGICON.OLEMSGICON_QUERY);
                }

                var uiShell = TryGetVsUIShell();

                // Bring this window to front after authentication.
                uiShell.SetForegroundWindow();

                return IsAuthenticated;
            }
            catch (Exception ex)
            {
                await OutputWindow.LogMessageAsync($"DeviceFlowAuthDialog error: {ex.Message}", true, nameof(AuthenticationManager));
                return false;
            }
        }

        /// <summary>
        /// Must run off the UI thread. It does not raise AuthenticationStatusChange; it only sets
        /// IsAuthenticated through TryDoAuthenticationAsync.
        /// </summary>
        public async Task<bool> ConfirmDeviceAuthAsync(OAuthDeviceTokenParams confirmParams, CancellationToken cancellationToken)
        {
            ThreadHelper.ThrowIfOnUIThread();

            OAuthDeviceTokenResponse tokenResponse;
            try
            {
                var response = await ClientManager.OAuthDeviceTokenAsync(confirmParams, cancellationToken);
                tokenResponse = response ?? throw new Exception("Failed to exchange token for current user.");
            }
            catch (Exception e)
            {
                await OutputWindow.LogMessageAsync("Failed to exchange OAuth token. " + e.GetExceptionMessageSimple(), true, nameof(AuthenticationManager));
                return false;
            }

            AuthenticationContext account;
            try
            {
                // The device flow gives no refresh token or domain, so both are stored empty. A
                // later restore of this session therefore takes the token-only branch.
                account = AuthenticationContext.Create(tokenResponse.Username, tokenResponse.AccessToken, "", "");
                return await TryDoAuthenticationAsync(account);
            }
            catch (Exception e)
            {
                await OutputWindow.LogMessageAsync("Failed to verify token for current user. " + e.GetExceptionMessageSimple(), true, nameof(AuthenticationManager));
                return false;
            }
        }

        /// <summary>
        /// A null response returns false and leaves IsAuthenticated, Permissions and the static
        /// session unchanged. Otherwise IsAuthenticated and Permissions are replaced from the
        /// response, and the context is persisted only when the server accepts it.
        /// </summary>
        private async Task<bool> TryDoAuthenticationAsync(AuthenticationContext authenticationContext)
        {
            var response = await ClientManager.AuthenticationAsync(new AuthenticationParams
            {
                Token = authenticationContext.GetAccessTokenString(),
                User = authenticationContext.Username,
            });

            if (response == null)
            {
                return false;
            }

            if (response.Authenticated)
            {
                ThisAssembly.Authentication = new AuthenticatedSession
                {
                    UserName = authenticationContext.Username,
                    AccessToken = authenticationContext.GetAccessTokenString()
                };
                await CredManager.StoreAuthenticationAsync(authenticationContext);
            }
            else
            {
                ThisAssembly.Authentication = null;
            }

            IsAuthenticated = response.Authenticated;
            Permissions = response.Permissions;
            return IsAuthenticated;
        }

        /// <summary>
        /// Requires the UI thread. The service lookup uses 'as', so the result is null if the
        /// service is not an IVsUIShell.
        /// </summary>
        private IVsUIShell TryGetVsUIShell()
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            return Package.GetGlobalService(typeof(SVsUIShell)) as IVsUIShell;
        }

        /// <summary>
        /// Reads the persisted credentials rather than the live IsAuthenticated state, so it can
        /// return a session while the user is signed out, for example after an agent restart.
        /// </summary>
        public async Task<AuthenticationContext> GetCurrentSessionAsync()
        {
            return await CredManager.TryRestoreAuthenticationAsync();
        }

        /// <summary>
        /// The server receives the user id, while the persisted context is keyed by user name and
        /// keeps the refresh token and domain. The domain is what GetAuthDomainAsync later prefers.
        /// </summary>
        public async Task<bool> DoAuthTencentCloudAsync(string userId, string userName, string nickName, string enterpriseId, string enterpriseName, string accessToken, string refreshToken, string domain)
        {
            var originAuthed = IsAuthenticated;
            try
            {
                var response = await ClientManager.AuthenticationAsync(new AuthenticationParams
                {
                    User = userId,
                    Username = userName,
                    Nickname = nickName,
                    Token = accessToken,
                    EnterpriseId = enterpriseId,
                    RefreshToken = refreshToken,
                    Domain = domain
                });

                // Returning here still passes through the finally block, which compares
                // IsAuthenticated with its starting value.
                if (response == null)
                {
                    return false;
                }

                if (response.Authenticated)
                {
                    ThisAssembly.Authentication = new AuthenticatedSession
                    {
                        UserId = userId,
                        UserName = userName,
                        Nickname = nickName,
                        EnterpriseId = enterpriseId,
                        EnterpriseName = enterpriseName,
                        RefreshToken = refreshToken,
                        AccessToken = accessToken,
                        Domain = domain
                    };
                    await CredManager.StoreAuthenticationAsync(AuthenticationContext.Create(userName, accessToken, refreshToken, domain));
                }
                else
                {
                    ThisAssembly.Authentication = null;
                }

                IsAuthenticated = response.Authenticated;
                // Closing the info bar is UI work, so the method switches to the main thread
                // first.
                if (IsAuthenticated)
                {
                    // close infobar
                    await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(VsShellUtilities.ShutdownToken);
                    NotificationManager.CloseInfoBar(true);
                }

                return IsAuthenticated;
            }
            catch (Exception ex)
            {
                await OutputWindow.LogMessageAsync($"DoAuthenticationByContextAsync error: {ex.GetExceptionMessageSimple()}", true, nameof(AuthenticationManager));
                return false;
            }
            finally
            {
                if (originAuthed != IsAuthenticated)
                {
                    AuthenticationStatusChange?.Invoke(this, IsAuthenticated);
                }
            }
        }

        /// <summary>
        /// Resolves the domain in this order: null when there is no configuration, then the stored
        /// session's domain, then the auth config endpoint, then the product endpoint. For example,
        /// a device-flow session has an empty domain, so it gets the auth config endpoint if one is
        /// set and the product endpoint otherwise.
        /// </summary>
        public async Task<string> GetAuthDomainAsync()
        {
            if (ProductConfigManager == null)
            {
                return null;
            }
            var productConfig = ProductConfigManager.GetProductConfig();
            if (productConfig == null)
            {
                return null;
            }

            var currentSession = await GetCurrentSessionAsync();
            if (currentSession != null && !string.IsNullOrWhiteSpace(currentSession.Domain))
            {
                return currentSession.Domain;
            }

            var authConfig = ProductConfigManager.GetAuthenticationConfig();
            if (authConfig?.Attributes != null && !string.IsNullOrEmpty(authConfig.Attributes.Endpoint))
            {
                return authConfig.Attributes.Endpoint;
            }
            return productConfig.Endpoint;
        }
    }
}
