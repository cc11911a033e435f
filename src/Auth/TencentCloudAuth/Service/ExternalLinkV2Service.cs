/*
 * Signs the user in to a cloud account by browser and keeps that session in sync with the
 * authentication manager. LoginAsync fetches a state value and an authorization URL, opens the URL
 * in the browser, then starts two 2-second polling timers. The token timer stores the token in
 * m_authToken, and the account timer waits for that token before looking up the account and
 * registering the session. The other entry points reuse the stored session or m_authToken to
 * restore a login, switch enterprise with one retry on HTTP 403, or refresh tokens.
 * m_loginAborted, m_authToken and m_currentAccount are shared by these paths and by the timer
 * callbacks.
 */
using WelriFen.Extension.Auth.TencentCloudAuth.Model;
using WelriFen.Extension.Contracts;
using WelriFen.Extension.ProductConfig;
using WelriFen.Extension.Status;
using WelriFen.Extension.Telemetry;
using WelriFen.Extension.Utilities;
using WelriFen.Extension.Web;
using WelriFen.Extension.Web.Contracts;
using WelriFen.Extension.Logging;
using Microsoft.VisualStudio.Shell;
using OpenTelemetry.Trace;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace WelriFen.Extension.Auth.TencentCloudAuth.Service
{
    internal class ExternalLinkV2Service : ISolvevexCloudAuthService, IDisposable
    {
        private readonly ICopilotChatManager CopilotChatManager;
        private readonly IProductionConfigurationManager ProductConfigManager;
        private readonly CredentialManager CredentialManager;
        private readonly IAuthenticationManager AuthManager;
        private readonly IStatusManager StatusManager;
        private readonly ICopilotOutputWindow OutputWindow;
        private readonly AuthHandler AuthHandler;

        /// <summary>
        /// Both timers use System.Timers.Timer, whose Elapsed event runs on a thread-pool thread
        /// and repeats until the timer is stopped. Each field is set to null when its timer stops,
        /// so a later login starts a new timer.
        /// </summary>
        private System.Timers.Timer m_checkLoginStatusTimer;
        private System.Timers.Timer m_getLoginAccountTimer;

        /// <summary>
        /// Filled by the token-polling timer or by a refresh after a 403. A non-null value takes
        /// priority over the stored session in LoginToEnterpriseAsync.
        /// </summary>
        private TokenInfo m_authToken;
        /// <summary>
        /// Set by every successful login path and returned by GetAccountInfo. RefreshTokenAsync
        /// does nothing while it is null.
        /// </summary>
        private AccountInfo m_currentAccount;

        CancellationTokenSource m_cancelToken = new CancellationTokenSource();
        /// <summary>
        /// Both timer callbacks read this flag on each tick. It is reset to false when a login or a
        /// timer starts, so LoginAbort only affects a login that is already running.
        /// </summary>
        bool m_loginAborted;

        public ExternalLinkV2Service(
            ICopilotChatManager copilotChatManager,
            IProductionConfigurationManager productionConfigurationManager,
            IAuthenticationManager authManager,
            CredentialManager credentialManager,
            IStatusManager statusManager,
            ICopilotOutputWindow outputWindow)
        {
            CopilotChatManager = copilotChatManager;
            ProductConfigManager = productionConfigurationManager;
            AuthManager = authManager;
            CredentialManager = credentialManager;
            StatusManager = statusManager;
            OutputWindow = outputWindow;

            AuthHandler = new AuthHandler(authManager, productionConfigurationManager);
        }

        /// <summary>
        /// Restores a login from the stored session without opening the browser. It lists the
        /// accounts for the stored access token and picks the first one flagged LastLogin, because
        /// List.Find returns the first match or null. It returns false for no session, an empty
        /// account list or no LastLogin account. Otherwise it returns the result of registering
        /// that account with the stored tokens.
        /// </summary>
        public async Task<bool> DoAuthFromLocalAsync(TelemetrySpan traceSpan)
        {
            AuthenticationContext authContext = await AuthManager.GetCurrentSessionAsync();
            if (authContext == null)
            {
                traceSpan?.AddEvent("have no local session");
                return false;
            }

            AccountsData accountsData = await AuthHandler.GetAccountsAsync(authContext.GetAccessTokenString(), TelemetryHelper.GetTraceHeaders(traceSpan));
            if (accountsData == null || accountsData.Accounts == null || accountsData.Accounts.Count == 0)
            {
                traceSpan?.AddEvent("have no accounts");
                return false;
            }
            m_currentAccount = accountsData.Accounts.Find((AccountInfo acc) => { return acc.LastLogin; });
            if (m_currentAccount == null)
            {
                traceSpan?.AddEvent("have no current account");
                return false;
            }

            // The display name prefers EnterpriseUserName, then Nickname, then an empty string.
            // For example, a blank EnterpriseUserName with Nickname "Ann" gives "Ann", and both
            // blank give "". The same rule is repeated in every login path.
            string name = string.IsNullOrWhiteSpace(m_currentAccount.EnterpriseUserName) ? (string.IsNullOrWhiteSpace(m_currentAccount.Nickname) ? "" : m_currentAccount.Nickname) : m_currentAccount.EnterpriseUserName;
            return await AuthManager.DoAuthTencentCloudAsync(m_currentAccount.Uid, name, name, m_currentAccount.EnterpriseId, m_currentAccount.EnterpriseName, authContext.GetAccessTokenString(), authContext.GetRefreshTokenString(), authContext.Domain);
        }

        public async Task<List<AccountInfo>> GetAccountListAsync(string token, TelemetrySpan traceSpan)
        {
            return await GetAccountsAsync(token, traceSpan);
        }

        /// <summary>
        /// Returns null, not an empty list, when the response has no accounts. On any exception it
        /// tells the web view that the scan failed and rethrows, so callers see both the message
        /// and the error.
        /// </summary>
        private async Task<List<AccountInfo>> GetAccountsAsync(string token, TelemetrySpan traceSpan)
        {
            TelemetrySpan accountsSpan = TelemetryHelper.Instance?.StartSpan("get accounts", null);
            try
            {
                AccountsData accountsData = await AuthHandler.GetAccountsAsync(token, TelemetryHelper.GetTraceHeaders(traceSpan));
                if (accountsData == null || accountsData.Accounts == null || accountsData.Accounts.Count == 0)
                {
                    accountsSpan?.AddEvent("have no accounts");
                    return null;
                }
                TelemetryHelper.Instance?.EndSpan(accountsSpan, TraceSpanStatus.OK);
                return accountsData.Accounts;
            }
            catch (Exception e)
            {
                accountsSpan.AddEvent(e.Message);
                TelemetryHelper.Instance?.EndSpan(accountsSpan, TraceSpanStatus.ERROR);
                await CopilotChatManager.SendMessageToWebAsync(new WechatScanQrCodeStatusMessage() { Payload = new() { Status = "failed" } }, true, true);
                throw e;
            }
        }

        /// <summary>
        /// Only sets the flag. Each timer notices it on its next tick, up to 2 seconds later, and
        /// stops itself.
        /// </summary>
        public void LoginAbort()
        {
            m_loginAborted = true;
        }

        /// <summary>
        /// Returns as soon as the polling timers are started, not when login completes. Completion
        /// is reported later through AuthManager from inside DoGetLoginAccountAsync.
        /// </summary>
        public async Task LoginAsync(TelemetrySpan rootSpan)
        {
            // Clearing the previous token and account stops the account timer from reusing stale
            // values from an earlier login.
            m_authToken = null;
            m_loginAborted = false;
            m_currentAccount = null;
            rootSpan?.AddEvent("tencent cloud external link v2 login");
            TelemetrySpan authStateDataSpan = null;
            try
            {
                StatusManager.Loading(true);
                authStateDataSpan = TelemetryHelper.Instance?.StartSpan("get auth state data", rootSpan);
                AuthStateData authStateData = await AuthHandler.GetAuthStateDataAsync(TelemetryHelper.GetTraceHeaders(authStateDataSpan));
                TelemetryHelper.Instance?.EndSpan(authStateDataSpan, TraceSpanStatus.OK);

                // A missing state or URL ends the login before the browser opens or any timer
                // starts.
                if (authStateData == null || string.IsNullOrWhiteSpace(authStateData.State) || string.IsNullOrWhiteSpace(authStateData.AuthUrl))
                {
                    rootSpan?.AddEvent("authStateData is invalid");
                    return;
                }

                authStateDataSpan = TelemetryHelper.Instance?.StartSpan("browser auth url complete", rootSpan);
                VsShellUtilities.OpenBrowser(authStateData.AuthUrl);
                TelemetryHelper.Instance?.EndSpan(authStateDataSpan, TraceSpanStatus.OK);

                // Both timers share the same state value. Token polling must succeed before
                // account polling can do any work.
                CheckLoginStatus(authStateData.State, rootSpan);
                GetLoginAccount(authStateData.State, rootSpan);
            }
            catch (Exception e)
            {
                // On failure the loading indicator is cleared here. On success it stays on until
                // the account timer stops.
                StatusManager.Loading(false);
                authStateDataSpan?.AddEvent(e.Message);
                TelemetryHelper.Instance?.EndSpan(authStateDataSpan, TraceSpanStatus.ERROR);
                throw e;
            }
        }

        /// <summary>
        /// Runs on every token-timer tick. Abort and the 5-minute deadline are checked before any
        /// request. The request itself is started without being awaited, so the tick returns at
        /// once.
        /// </summary>
        private void StatusTimerTask(string state, DateTime deadline, TelemetrySpan rootSpan)
        {
            if (m_loginAborted)
            {
                StopCheckLoginStatusTimer();
                return;
            }

            if (DateTime.Now >= deadline)
            {
                StopCheckLoginStatusTimer();
                rootSpan?.AddEvent("login expired");
                // Reaching the deadline ends the whole login trace as an error, not only this
                // poll.
                TelemetryHelper.Instance?.EndSpan(rootSpan, TraceSpanStatus.ERROR);

                return;
            }
            ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
            {
                await DoPostTokenWithStateAsync(state, rootSpan);
            });
        }

        private void CheckLoginStatus(string state, TelemetrySpan rootSpan)
        {
            StopCheckLoginStatusTimer();

            m_loginAborted = false;

            // Both timers tick every 2 seconds until a 5-minute deadline, which is about 150
            // attempts each.
            int interval = 2 * 1000;
            DateTime deadline = DateTime.Now.AddMinutes(5);
            rootSpan?.AddEvent("start loop get login status");

            m_checkLoginStatusTimer = new System.Timers.Timer(interval);
            // The lambda captures state, deadline and rootSpan, so every tick checks against the
            // deadline fixed here.
            m_checkLoginStatusTimer.Elapsed += (object sender, System.Timers.ElapsedEventArgs e) =>
            {
                StatusTimerTask(state, deadline, rootSpan);
            };
            m_checkLoginStatusTimer.Start();
        }

        /// <summary>
        /// Overwrites m_authToken with whatever the server returns, including null. The timer stops
        /// only once the token has both an access token and a domain. Errors are recorded on the
        /// span and swallowed, so the next tick simply tries again.
        /// </summary>
        private async Task DoPostTokenWithStateAsync(string state, TelemetrySpan rootSpan)
        {
            TelemetrySpan authPostTokenSpan = TelemetryHelper.Instance?.StartSpan("get token with state", rootSpan);
            try
            {
                TokenInfo tokenInfo = await AuthHandler.GetTokenWithStateAsync(state, TelemetryHelper.GetTraceHeaders(authPostTokenSpan));
                m_authToken = tokenInfo;
                TelemetryHelper.Instance?.EndSpan(authPostTokenSpan, TraceSpanStatus.OK);
                if (m_authToken != null && !string.IsNullOrWhiteSpace(m_authToken.AccessToken) && !string.IsNullOrWhiteSpace(m_authToken.Domain))
                {
                    StopCheckLoginStatusTimer();
                }
            }
            catch (Exception e)
            {
                authPostTokenSpan?.AddEvent(e.Message);
                TelemetryHelper.Instance?.EndSpan(authPostTokenSpan, TraceSpanStatus.ERROR);
            }
        }

        /// <summary>
        /// Does the same checks as StatusTimerTask but for the account timer. Stopping this timer
        /// also clears the loading indicator, whether it stops on abort, deadline or success.
        /// </summary>
        private void AccountTimerTask(string state, DateTime deadline, TelemetrySpan rootSpan)
        {
            if (m_loginAborted)
            {
                StopGetLoginAccountTimer();
                return;
            }

            if (DateTime.Now >= deadline)
            {
                StopGetLoginAccountTimer();
                rootSpan?.AddEvent("login expired");
                TelemetryHelper.Instance?.EndSpan(rootSpan, TraceSpanStatus.ERROR);
                return;
            }

            ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
            {
                await DoGetLoginAccountAsync(state, rootSpan);
            });
        }

        /// <summary>
        /// Called right after CheckLoginStatus, so both deadlines are about equal. Any earlier
        /// account timer is stopped first so that only one runs.
        /// </summary>
        private void GetLoginAccount(string state, TelemetrySpan rootSpan)
        {
            StopGetLoginAccountTimer();

            m_loginAborted = false;

            int interval = 2 * 1000;
            DateTime deadline = DateTime.Now.AddMinutes(5);
            rootSpan?.AddEvent("get login account");

            m_getLoginAccountTimer = new System.Timers.Timer(interval);
            m_getLoginAccountTimer.Elapsed += (object sender, System.Timers.ElapsedEventArgs e) =>
            {
                AccountTimerTask(state, deadline, rootSpan);
            };
            m_getLoginAccountTimer.Start();
        }

        /// <summary>
        /// Does nothing until the token timer has stored a token with an access token and a domain,
        /// and the state is non-blank. A null account leaves the timer running for another try.
        /// </summary>
        private async Task DoGetLoginAccountAsync(string state, TelemetrySpan rootSpan)
        {
            if (m_authToken != null && !string.IsNullOrWhiteSpace(m_authToken.AccessToken) && !string.IsNullOrWhiteSpace(m_authToken.Domain) && !string.IsNullOrWhiteSpace(state))
            {
                TelemetrySpan span = TelemetryHelper.Instance?.StartSpan("get account with state、token and domain", rootSpan);
                try
                {
                    m_currentAccount = await AuthHandler.GetLoginAccountAsync(state, m_authToken.AccessToken, m_authToken.Domain, TelemetryHelper.GetTraceHeaders(span));
                    if (m_currentAccount != null)
                    {
                        TelemetryHelper.Instance?.EndSpan(span, TraceSpanStatus.OK);

                        // The root login span is ended before the account is registered. Later
                        // failures are therefore recorded only on the inner span.
                        TelemetryHelper.Instance?.EndSpan(rootSpan, TraceSpanStatus.OK);
                        StopGetLoginAccountTimer();

                        string name = string.IsNullOrWhiteSpace(m_currentAccount.EnterpriseUserName) ? (string.IsNullOrWhiteSpace(m_currentAccount.Nickname) ? "" : m_currentAccount.Nickname) : m_currentAccount.EnterpriseUserName;
                        // Registers the session with the polled tokens, so m_authToken supplies
                        // both the access token and the refresh token.
                        await AuthManager.DoAuthTencentCloudAsync(m_currentAccount.Uid, name, name, m_currentAccount.EnterpriseId, m_currentAccount.EnterpriseName, m_authToken.AccessToken, m_authToken.RefreshToken, m_authToken.Domain);
                    }
                }
                catch (Exception e)
                {
                    span?.AddEvent(e.Message);
                    TelemetryHelper.Instance?.EndSpan(span, TraceSpanStatus.ERROR);
                }
            }
        }

        /// <summary>
        /// Switches the signed-in user to the given enterprise account. On success it reports
        /// success to the web view and navigates. When registration returns false it reports
        /// failure.
        /// </summary>
        public async Task LoginToEnterpriseAsync(AccountInfo account, TelemetrySpan traceSpan, int maxRetry = 1)
        {
            string token = "";
            string refreshToken = "";
            try
            {
                AuthenticationContext authContext = await AuthManager.GetCurrentSessionAsync();
                // Tokens from the current browser login are preferred over the stored session. If
                // neither exists, empty strings are sent.
                if (m_authToken != null)
                {
                    traceSpan?.AddEvent("have no local session");
                    token = m_authToken?.AccessToken;
                    refreshToken = m_authToken?.RefreshToken;
                }
                else if (authContext != null)
                {
                    token = authContext.GetAccessTokenString();
                    refreshToken = authContext.GetRefreshTokenString();
                }

                TokenInfo tokenInfo = await AuthHandler.LoginToEnterpriseAsync(token, refreshToken, account.EnterpriseId, TelemetryHelper.GetTraceHeaders(traceSpan));
                string name = string.IsNullOrWhiteSpace(account.EnterpriseUserName) ? (string.IsNullOrWhiteSpace(account.Nickname) ? "" : account.Nickname) : account.EnterpriseUserName;
                // tokenInfo is dereferenced without a check. A null response ends up in the
                // general catch, which reports failure and rethrows.
                if (await AuthManager.DoAuthTencentCloudAsync(account.Uid, name, name, account.EnterpriseId, account.EnterpriseName, tokenInfo.AccessToken, tokenInfo.RefreshToken, tokenInfo.Domain))
                {
                    m_currentAccount = account;
                    await CopilotChatManager.SendMessageToWebAsync(new LoginUpdateStatusMessage() { Payload = new() { Status = "successful" } }, true, true);
                    CopilotChatManager.Navigate();
                }
                else
                {
                    await CopilotChatManager.SendMessageToWebAsync(new LoginUpdateStatusMessage() { Payload = new() { Status = "failed" } }, true, true);
                }
            }
            catch (CustomHttpException e)
            {
                // Retries once with the default maxRetry of 1. A first 403 refreshes the token and
                // recurses with 0, and a second 403 is rethrown. Storing the refreshed token in
                // m_authToken makes the retry pick it up through the first branch above.
                if (e.Code == 403 && maxRetry > 0)
                {
                    TokenInfo tokenInfo = await AuthHandler.RefreshTokenAsync(refreshToken, TelemetryHelper.GetTraceHeaders(traceSpan));
                    m_authToken = tokenInfo;
                    await LoginToEnterpriseAsync(account, traceSpan, maxRetry - 1);
                    return;
                }
                throw e;
            }
            catch (Exception e)
            {
                await CopilotChatManager.SendMessageToWebAsync(new LoginUpdateStatusMessage() { Payload = new() { Status = "failed" } }, true, true);
                throw e;
            }
        }

        /// <summary>
        /// Returns silently, recording only a trace event, when there is no stored session, no
        /// refresh token or no current account. Otherwise it re-registers the same account with the
        /// newly issued tokens.
        /// </summary>
        public async Task RefreshTokenAsync(TelemetrySpan traceSpan)
        {
            AuthenticationContext authContext = await AuthManager.GetCurrentSessionAsync();
            if (authContext == null)
            {
                traceSpan?.AddEvent("have no session in local");
                return;
            }

            string refreshToken = authContext.GetRefreshTokenString();
            if (string.IsNullOrWhiteSpace(refreshToken))
            {
                traceSpan?.AddEvent("have no refresh token in local");
                return;
            }

            if (m_currentAccount == null)
            {
                traceSpan?.AddEvent("have no current account");
                return;
            }

            TokenInfo tokenInfo = await AuthHandler.RefreshTokenAsync(refreshToken, TelemetryHelper.GetTraceHeaders(traceSpan));

            string name = string.IsNullOrWhiteSpace(m_currentAccount.EnterpriseUserName) ? (string.IsNullOrWhiteSpace(m_currentAccount.Nickname) ? "" : m_currentAccount.Nickname) : m_currentAccount.EnterpriseUserName;
            await AuthManager.DoAuthTencentCloudAsync(m_currentAccount.Uid, name, name, m_currentAccount.EnterpriseId, m_currentAccount.EnterpriseName, tokenInfo.AccessToken, tokenInfo.RefreshToken, tokenInfo.Domain);
        }

        public AccountInfo GetAccountInfo()
        {
            return m_currentAccount;
        }

        /// <summary>
        /// Stops both polling timers, which also clears the loading indicator. It replaces the
        /// cancellation source with a fresh one, so the service can be used again. The ?. also
        /// covers a source set to null by Dispose.
        /// </summary>
        public void Cancel()
        {
            StopCheckLoginStatusTimer();
            StopGetLoginAccountTimer();
            m_cancelToken?.Cancel();
            m_cancelToken = new CancellationTokenSource();
        }

        /// <summary>
        /// Safe to call repeatedly: the null check skips a timer that is already stopped. Setting
        /// the field to null lets the next login create a new timer.
        /// </summary>
        private void StopCheckLoginStatusTimer()
        {
            if (m_checkLoginStatusTimer != null)
            {
                m_checkLoginStatusTimer.Stop();
                m_checkLoginStatusTimer.Enabled = false;
                m_checkLoginStatusTimer.Dispose();
                m_checkLoginStatusTimer = null;
            }
        }

        private void StopGetLoginAccountTimer()
        {
            // The loading indicator is cleared before the null check, so it turns off even when
            // this timer was never started.
            StatusManager.Loading(false);
            if (m_getLoginAccountTimer != null)
            {
                m_getLoginAccountTimer.Stop();
                m_getLoginAccountTimer.Enabled = false;
                m_getLoginAccountTimer.Dispose();
                m_getLoginAccountTimer = null;
            }
        }

        /// <summary>
        /// Clears the login state before stopping the timers. Any callback still running then finds
        /// no token and does no further account work.
        /// </summary>
        public void Dispose()
        {
            m_authToken = null;
            m_loginAborted = false;
            m_currentAccount = null;

            StopCheckLoginStatusTimer();
            StopGetLoginAccountTimer();
            if (m_cancelToken != null)
            {
                m_cancelToken.Cancel();
                m_cancelToken.Dispose();
                m_cancelToken = null;
            }
        }
    }
}
