/*
 * Runs a QR-code sign-in and keeps the resulting session up to date. GetQrcodeAsync requests a
 * device code, fetches its QR image and pushes it to the web view. CheckLoginStatus then polls for
 * a token every 2 s for up to 5 minutes and forwards scan-state messages as replies arrive. Once a
 * token comes back, the account list goes to the web view, and LoginToEnterpriseAsync exchanges
 * the token for one tied to the chosen enterprise and hands it to the authentication manager.
 * DoAuthFromLocalAsync and RefreshTokenAsync start from the stored session instead. The timer,
 * cancellation source, token and current account are instance state shared by these calls, and
 * Cancel, LoginAbort and Dispose end the polling.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using WelriFen.Extension.Auth.TencentCloudAuth.Model;
using WelriFen.Extension.Contracts;
using WelriFen.Extension.ProductConfig;
using WelriFen.Extension.Web;
using System.Threading;
using System.Timers;
using Microsoft.VisualStudio.Shell;
using WelriFen.Extension.Web.Contracts;
using Timer = System.Timers.Timer;
using WelriFen.Extension.Status;
using WelriFen.Extension.Logging;
using Newtonsoft.Json;
using OpenTelemetry.Trace;
using WelriFen.Extension.Telemetry;
using WelriFen.Extension.Utilities;

namespace WelriFen.Extension.Auth.TencentCloudAuth.Service
{
    /// <summary>
    /// 微信扫码登录认证服务
    /// </summary>
    internal class WeChatService : ISolvevexCloudAuthService, IDisposable
    {
        /// <summary>
        /// Carries every status and result message to the web view, and navigates after a
        /// successful enterprise login.
        /// </summary>
        private readonly ICopilotChatManager CopilotChatManager;
        private readonly IProductionConfigurationManager ProductConfigManager;

        private readonly CredentialManager CredentialManager;
        private readonly IAuthenticationManager AuthManager;
        private readonly IStatusManager StatusManager;
        private readonly ICopilotOutputWindow OutputWindow;

        /// <summary>
        /// Token handed to every token poll; Cancel cancels it and swaps in a new source, because a
        /// cancelled source stays cancelled.
        /// </summary>
        private CancellationTokenSource m_cancelToken = new CancellationTokenSource();
        /// <summary>
        /// Built in the constructor from the auth and config managers; makes each call to the auth
        /// service.
        /// </summary>
        private readonly AuthHandler AuthHandler;

        /// <summary>
        /// Repeating 2000 ms polling timer; null when no poll is running.
        /// </summary>
        private Timer m_checkLoginStatusTimer;
        /// <summary>
        /// Token from the last successful poll or 403 refresh; LoginToEnterpriseAsync prefers it
        /// over the stored session. LoginAsync and Dispose clear it.
        /// </summary>
        private TokenInfo m_authToken;
        /// <summary>
        /// Set by DoAuthFromLocalAsync or a successful LoginToEnterpriseAsync; RefreshTokenAsync
        /// needs it and GetAccountInfo returns it.
        /// </summary>
        private AccountInfo m_currentAccount;
        /// <summary>
        /// Set by LoginAbort and read by the next timer tick, so an abort takes effect within about
        /// one 2 s interval. Each new poll resets it.
        /// </summary>
        private bool m_loginAborted;

        public WeChatService(ICopilotChatManager copilotChatManager, IProductionConfigurationManager productionConfigurationManager, 
            IAuthenticationManager authManager, CredentialManager credentialManager, IStatusManager statusManager, ICopilotOutputWindow outputWindow)
        {
            this.CopilotChatManager = copilotChatManager;
            this.ProductConfigManager = productionConfigurationManager;
            this.AuthManager = authManager;
            this.CredentialManager = credentialManager;
            this.StatusManager = statusManager;
            this.OutputWindow = outputWindow;
            this.AuthHandler = new AuthHandler(authManager, productionConfigurationManager);
        }

        /// <summary>
        /// Starts a fresh QR login and returns the image bytes, or null when the device request
        /// gives no usable verification URI. One span variable serves first 'post device' and then
        /// 'get qr code', so the catch closes whichever span was started last.
        /// </summary>
        public async Task<byte[]> GetQrcodeAsync(TelemetrySpan rootSpan)
        {
            TelemetrySpan authDeviceSpan = null;
            try
            {
                // Stops any earlier poll and cancels its pending request before a new device code
                // is requested, so two timers do not poll at once.
                Cancel();

                await CopilotChatManager.SendMessageToWebAsync(new WechatScanQrCodeStatusMessage()
                {
                    Payload = new WechatScanQrCodeStatusMessage.WechatScanQrCodeStatusParams()
                    {
                        Status = "initializing"
                    }
                });

                authDeviceSpan = TelemetryHelper.Instance?.StartSpan("post device", rootSpan);

                var headers = TelemetryHelper.GetTraceHeaders(authDeviceSpan);
                DeviceAuth authDevice = await AuthHandler.GetAuthDeviceAsync(headers);

                TelemetryHelper.Instance?.EndSpan(authDeviceSpan, TraceSpanStatus.OK);
                // Without a complete verification URI no QR can be drawn; returning null here
                // leaves the web view at 'initializing' and starts no poll.
                if (authDevice == null || string.IsNullOrWhiteSpace(authDevice.VerificationUriComplete))
                {
                    return null;
                }

                authDeviceSpan = TelemetryHelper.Instance?.StartSpan("get qr code", rootSpan);

                // The device code sent with this request is the one the poll later uses to ask for
                // the token.
                byte[] qrBytes = await AuthHandler.GetQrCodeAsync(authDevice.VerificationUriComplete, authDevice.DeviceCode, TelemetryHelper.GetTraceHeaders(authDeviceSpan));

                string imgBase64 = Convert.ToBase64String(qrBytes);
                // An empty byte array encodes to an empty string, so in that case neither the QR
                // message nor 'initialized' is sent.
                if (!string.IsNullOrWhiteSpace(imgBase64))
                {
                    // Example: bytes encoding to 'AAAA' become 'data:image/png;base64,AAAA', which
                    // the web view can show directly.
                    string imgBase64WithHead = "data:image/png;base64," + imgBase64;

                    await CopilotChatManager.SendMessageToWebAsync(new LoginFetchQrCodeCompleteMessage()
                    {
                        Payload = new LoginFetchQrCodeCompleteMessage.LoginFetchQrCodeCompleteParams()
                        {
                            QrCode = imgBase64WithHead
                        }
                    });

                    await CopilotChatManager.SendMessageToWebAsync(new WechatScanQrCodeStatusMessage()
                    {
                        Payload = new WechatScanQrCodeStatusMessage.WechatScanQrCodeStatusParams()
                        {
                            Status = "initialized"
                        }
                    });
                }

                TelemetryHelper.Instance?.EndSpan(authDeviceSpan, TraceSpanStatus.OK);

                if (qrBytes != null)
                {
                    // The timer returns at once, so this method returns the bytes while polling
                    // goes on in the background.
                    CheckLoginStatus(authDevice.DeviceCode, rootSpan);
                }

                return qrBytes;
            }
            catch (Exception ex)
            {
                // Records the failure on the last started span, ends it as ERROR and rethrows.
                authDeviceSpan?.AddEvent(ex.Message);
                TelemetryHelper.Instance?.EndSpan(authDeviceSpan, TraceSpanStatus.ERROR);
                throw ex;
            }
        }

        /// <summary>
        /// Polls for the token of the given device code every 2000 ms until a token arrives, the
        /// deadline passes, or an abort or cancel stops it. Example: a start at 10:00:00 sets the
        /// deadline to 10:05:00, which allows about 150 ticks.
        /// </summary>
        public void CheckLoginStatus(string deviceCode, TelemetrySpan rootSpan)
        {
            // Clears an abort left from an earlier login, so the new poll is not stopped on its
            // first tick.
            m_loginAborted = false;
            int interval = 2000;
            DateTime deadline = DateTime.Now.AddMinutes(5);

            rootSpan?.AddEvent("start loop get login status");

            // System.Timers.Timer repeats by default and raises Elapsed on a thread-pool thread,
            // so each tick runs off the UI thread.
            m_checkLoginStatusTimer = new Timer(interval);
            // deadline, deviceCode and rootSpan are captured once here, so each tick of this timer
            // polls the same device code against the same deadline.
            m_checkLoginStatusTimer.Elapsed += (sender, e) => CheckLoginTimerTask(deadline, deviceCode, rootSpan);

            m_checkLoginStatusTimer.Start();
        }

        /// <summary>
        /// On each tick an abort stops the timer without a message, a passed deadline stops it and
        /// reports 'timeout', and otherwise one token request starts. That request is not awaited,
        /// so a slow reply does not hold back the next tick and requests can overlap.
        /// </summary>
        private void CheckLoginTimerTask(DateTime deadline, string deviceCode, TelemetrySpan rootSpan)
        {
            if (m_loginAborted)
            {
                StopCheckLoginStatus();
                return;
            }

            if (DateTime.Now >= deadline)
            {
                StopCheckLoginStatus();

                // The Elapsed handler is synchronous, so the async send is started through the
                // JoinableTaskFactory and not awaited.
                ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
                {
                    await CopilotChatManager.SendMessageToWebAsync(new WechatScanQrCodeStatusMessage()
                    {
                        Payload = new WechatScanQrCodeStatusMessage.WechatScanQrCodeStatusParams()
                        {
                            Status = "timeout"
                        }
                    });
                });

                rootSpan?.AddEvent("login expired");
                // A timeout ends the whole login trace as ERROR; the timer was already stopped
                // above.
                TelemetryHelper.Instance?.EndSpan(rootSpan, TraceSpanStatus.ERROR);

                return;
            }

            ThreadHelper.JoinableTaskFactory.RunAsync(async () => await DoPostTokenAsync(deviceCode, rootSpan));
        }

        /// <summary>
        /// Asks whether the device code has been exchanged for a token and acts on the reply code.
        /// Code 0 with data ends polling and loads the accounts. 11213, 11214 and 11215 are logged
        /// as 'initialized', 'received' and 'scanned', and the first and last are also sent to the
        /// web view. Any other code or a null reply changes nothing, and the next tick asks again.
        /// </summary>
        private async Task DoPostTokenAsync(string deviceCode, TelemetrySpan rootSpan)
        {
            TelemetrySpan authTokenSpan = null;
            try
            {
                authTokenSpan = TelemetryHelper.Instance?.StartSpan("get token", rootSpan);
                // The shared cancellation token lets Cancel abandon a request that is still in
                // flight.
                var response = await this.AuthHandler.PostTokenAsync(deviceCode, TelemetryHelper.GetTraceHeaders(authTokenSpan), m_cancelToken.Token);
                if (response != null && response.Code == 0 && response.Data != null)
                {
                    TelemetryHelper.Instance?.EndSpan(authTokenSpan, TraceSpanStatus.OK);

                    // Polling stops before the account lookup, so no later tick starts another
                    // token request once a token is held.
                    StopCheckLoginStatus();
                    m_authToken = response.Data;

                    authTokenSpan = TelemetryHelper.Instance?.StartSpan("get accounts", rootSpan);
                    var accounts = await GetAccountsAsync(m_authToken.AccessToken, authTokenSpan);
                    // With no accounts nothing goes to the web view; GetAccountsAsync has already
                    // logged 'no accounts' on the span.
                    if(accounts != null && accounts.Count > 0)
                    {
                        TelemetryHelper.Instance?.EndSpan(authTokenSpan, TraceSpanStatus.OK);
                        TelemetryHelper.Instance?.EndSpan(rootSpan, TraceSpanStatus.OK);
                        // The web view receives the account list together with the access token.
                        await CopilotChatManager.SendMessageToWebAsync(new LoginUpdateAccountListMessage()
                        {
                            Payload = new LoginUpdateAccountListMessage.LoginUpdateAccountListParams()
                            {
                                Accounts = accounts,
                                Token = m_authToken.AccessToken
                            }
                        });
                    }
                }
                else if (response != null && response.Code == 11213)
                {
                    authTokenSpan?.AddEvent("initialized");
                    await CopilotChatManager.SendMessageToWebAsync(new WechatScanQrCodeStatusMessage()
                    {
                        Payload = new WechatScanQrCodeStatusMessage.WechatScanQrCodeStatusParams()
                        {
                            Status = "initialized"
                        }
                    });
                }
                else if (response != null && response.Code == 11214)
                {
                    authTokenSpan?.AddEvent("received");
                }
                else if (response != null && response.Code == 11215)
                {
                    authTokenSpan?.AddEvent("scanned");
                    await CopilotChatManager.SendMessageToWebAsync(new WechatScanQrCodeStatusMessage()
                    {
                        Payload = new WechatScanQrCodeStatusMessage.WechatScanQrCodeStatusParams()
                        {
                            Status = "scanned"
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                // A failing token request does not stop the timer here, so the next tick polls
                // again.
                authTokenSpan?.AddEvent(ex.Message);
                TelemetryHelper.Instance?.EndSpan(authTokenSpan, TraceSpanStatus.OK);
                throw ex;
            }
        }

        /// <summary>
        /// Public wrapper with the same result as GetAccountsAsync: null when there are no
        /// accounts, and 'failed' sent to the web view on error.
        /// </summary>
        public async Task<List<AccountInfo>> GetAccountListAsync(string token, TelemetrySpan traceSpan)
        {
            return await GetAccountsAsync(token, traceSpan);
        }

        /// <summary>
        /// Returns the account list for the token, or null when the reply or its list is missing or
        /// empty, so callers check for null and not for an empty list. On an exception the web view
        /// is told 'failed' before the exception is rethrown.
        /// </summary>
        private async Task<List<AccountInfo>> GetAccountsAsync(string token, TelemetrySpan accountSpan)
        {
            try
            {
                AccountsData accountsData = await AuthHandler.GetAccountsAsync(token, TelemetryHelper.GetTraceHeaders(accountSpan));
                if (accountsData == null || accountsData.Accounts == null || accountsData.Accounts.Count == 0)
                {
                    accountSpan?.AddEvent("no accounts");
                    return null;
                }

                return accountsData.Accounts;
            }
            catch(Exception ex)
            {
                await CopilotChatManager.SendMessageToWebAsync(new WechatScanQrCodeStatusMessage()
                {
                    Payload = new WechatScanQrCodeStatusMessage.WechatScanQrCodeStatusParams()
                    {
                        Status = "failed"
                    }
                });
                throw ex;
            }
        }


        /// <summary>
        /// Stops polling and cancels the token held by requests in flight, then replaces the source
        /// so the next login polls with an uncancelled token.
        /// </summary>
        public void Cancel()
        {
            StopCheckLoginStatus();
            m_cancelToken?.Cancel();

            m_cancelToken = new CancellationTokenSource();
        }

        /// <summary>
        /// Only sets a flag. The poll stops on the next timer tick, and no 'timeout' or other
        /// message is sent.
        /// </summary>
        public void LoginAbort()
        {
            m_loginAborted = true;
        }

        /// <summary>
        /// Signs in again from the stored session without a QR scan. It fetches the session's
        /// accounts, takes the account flagged LastLogin as current and hands the stored tokens to
        /// the authentication manager. It returns false, with a trace event, when there is no
        /// session, no account or no flagged account.
        /// </summary>
        public async Task<bool> DoAuthFromLocalAsync(TelemetrySpan traceSpan)
        {
            AuthenticationContext authContext = await AuthManager.GetCurrentSessionAsync();

            if (authContext == null)
            {
                traceSpan?.AddEvent("no session in local");
                return false;
            }

            var accountsData = await AuthHandler.GetAccountsAsync(authContext.GetAccessTokenString(), TelemetryHelper.GetTraceHeaders(traceSpan));

            if (accountsData == null || accountsData.Accounts == null || accountsData.Accounts.Count == 0)
            {
                traceSpan?.AddEvent("no accounts");
                return false;
            }

            // List.Find returns the first match or null, so if several accounts are flagged only
            // the first is used.
            m_currentAccount = accountsData.Accounts.Find(acc => acc.LastLogin == true);

            if(m_currentAccount == null)
            {
                traceSpan?.AddEvent("no current account");
                return false;
            }

            // The name falls back from enterprise user name to nickname to an empty string.
            // Example: EnterpriseUserName ' ' and Nickname 'nick' give 'nick'.
            string userName = string.IsNullOrWhiteSpace(m_currentAccount.EnterpriseUserName)
                ? (string.IsNullOrWhiteSpace(m_currentAccount.Nickname) ? "" : m_currentAccount.Nickname)
                : m_currentAccount.EnterpriseUserName;

            // The same name goes to both name parameters, and the stored access token, refresh
            // token and domain are passed on unchanged.
            return await AuthManager.DoAuthTencentCloudAsync(
                m_currentAccount.Uid, 
                userName, 
                userName, 
                m_currentAccount.EnterpriseId, 
                m_currentAccount.EnterpriseName, 
                authContext.GetAccessTokenString(), 
                authContext.GetRefreshTokenString(),
                authContext.Domain);
        }

        /// <summary>
        /// Exchanges a token for one bound to the chosen account's enterprise and signs in with it.
        /// The token comes from the last QR login if there is one, else from the stored session; if
        /// neither exists, both strings stay empty. On a 403 it refreshes and retries, and the
        /// retry uses the new token because m_authToken now takes precedence.
        /// </summary>
        public async Task LoginToEnterpriseAsync(AccountInfo account, TelemetrySpan traceSpan, int maxRetry = 1)
        {
            string token = "";
            string refreshToken = "";
            try
            {
                AuthenticationContext session = await AuthManager.GetCurrentSessionAsync();
                if (m_authToken != null)
                {
                    traceSpan?.AddEvent("have no local session");
                    token = m_authToken?.AccessToken;
                    refreshToken = m_authToken?.RefreshToken;
                }
                else if(session != null)
                {
                    token = session.GetAccessTokenString();
                    refreshToken = session.GetRefreshTokenString();
                }

                TokenInfo tokenInfo = await AuthHandler.LoginToEnterpriseAsync(token, refreshToken, account.EnterpriseId, TelemetryHelper.GetTraceHeaders(traceSpan));
                string userName = string.IsNullOrWhiteSpace(account.EnterpriseUserName) 
                    ? (string.IsNullOrWhiteSpace(account.Nickname) ? "" : account.Nickname) 
                    : account.EnterpriseUserName;

                // On success the account becomes current for RefreshTokenAsync, and the web view
                // is told 'successful' and navigated; otherwise it is told 'failed'.
                if (await AuthManager.DoAuthTencentCloudAsync(
                    account.Uid,
                    userName,
                    userName,
                    account.EnterpriseId,
                    account.EnterpriseName,
                    tokenInfo.AccessToken,
                    tokenInfo.RefreshToken,
                    tokenInfo.Domain))
                {
                    m_currentAccount = account;
                    await CopilotChatManager.SendMessageToWebAsync(new LoginUpdateStatusMessage()
                    {
                        Payload = new LoginUpdateStatusMessage.LoginUpdateStatusParams()
                        {
                            Status = "successful"
                        }
                    });
                    CopilotChatManager.Navigate();
                }
                else
                {
                    await CopilotChatManager.SendMessageToWebAsync(new LoginUpdateStatusMessage()
                    {
                        Payload = new LoginUpdateStatusMessage.LoginUpdateStatusParams()
                        {
                            Status = "failed"
                        }
                    });
                }
            }
            catch(CustomHttpException ex)
            {
                // Example: with the default maxRetry of 1, a 403 leads to one refresh and a retry
                // with maxRetry 0, and a 403 on that retry is rethrown. An exception rethrown here
                // is not caught by the catch below, so the web view gets no 'failed' message for
                // it.
                if(ex.Code == 403 && maxRetry > 0)
                {
                    TokenInfo tokenInfo = await AuthHandler.RefreshTokenAsync(refreshToken, TelemetryHelper.GetTraceHeaders(traceSpan));
                    m_authToken = tokenInfo;
                    await LoginToEnterpriseAsync(account, traceSpan, maxRetry - 1);
                    return;
                }
                throw ex;
            }
            catch(Exception ex)
            {
                // Any other error reports 'failed' to the web view before it is rethrown.
                await CopilotChatManager.SendMessageToWebAsync(new LoginUpdateStatusMessage()
                {
                    Payload = new LoginUpdateStatusMessage.LoginUpdateStatusParams()
                    {
                        Status = "failed"
                    }
                });
                throw ex;
            }

        }

        /// <summary>
        /// Resets the token and current account, shows the loading state and starts a QR login; the
        /// sign-in itself completes later through the poll.
        /// </summary>
        public async Task LoginAsync(TelemetrySpan rootSpan)
        {
            m_authToken = null;
            m_currentAccount = null;

            rootSpan?.AddEvent("tencent cloud wechat login");
            try
            {
                StatusManager.Loading(true);

                byte[] qrBytes = await GetQrcodeAsync(rootSpan);
                string imgBase64 = Convert.ToBase64String(qrBytes);
                if (!string.IsNullOrWhiteSpace(imgBase64))
                {
                    string imgBase64WithHead = "data:image/png;base64," + imgBase64;

                    await CopilotChatManager.SendMessageToWebAsync(new LoginFetchQrCodeCompleteMessage()
                    {
                        Payload = new LoginFetchQrCodeCompleteMessage.LoginFetchQrCodeCompleteParams()
                        {
                            QrCode = imgBase64WithHead
                        }
                    });
                }
            }
            catch(Exception ex)
            {
                // Loading is cleared here on failure, since a poll that would clear it may never
                // have started.
                StatusManager.Loading(false);
                throw ex;
            }
        }

        /// <summary>
        /// Does nothing unless there is a stored session with a refresh token and a current
        /// account, which DoAuthFromLocalAsync and LoginToEnterpriseAsync set.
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

            // The refreshed tokens go only to the authentication manager; m_authToken keeps its
            // earlier value.
            TokenInfo tokenInfo = await AuthHandler.RefreshTokenAsync(refreshToken, TelemetryHelper.GetTraceHeaders(traceSpan));

            string userName = string.IsNullOrWhiteSpace(m_currentAccount.EnterpriseUserName)
                ? (string.IsNullOrWhiteSpace(m_currentAccount.Nickname) ? "" : m_currentAccount.Nickname)
                : m_currentAccount.EnterpriseUserName;

            await AuthManager.DoAuthTencentCloudAsync(
                m_currentAccount.Uid,
                userName,
                userName,
                m_currentAccount.EnterpriseId,
                m_currentAccount.EnterpriseName,
                tokenInfo.AccessToken,
                tokenInfo.RefreshToken,
                tokenInfo.Domain);
        }

        /// <summary>
        /// Clears the loading state and disposes the timer. Because of the null check and the null
        /// assignment, repeated calls only clear the loading state again.
        /// </summary>
        private void StopCheckLoginStatus()
        {
            StatusManager.Loading(false);

            if (m_checkLoginStatusTimer != null)
            {
                m_checkLoginStatusTimer.Stop();
                m_checkLoginStatusTimer.Enabled = false;
                m_checkLoginStatusTimer.Dispose();
                m_checkLoginStatusTimer = null;
            }
        }

        /// <summary>
        /// Returns null until DoAuthFromLocalAsync or a successful LoginToEnterpriseAsync sets an
        /// account, and again after LoginAsync or Dispose.
        /// </summary>
        public AccountInfo GetAccountInfo()
        {
            return m_currentAccount;
        }

        /// <summary>
        /// Resets the login state, stops polling, then cancels and disposes the token source,
        /// leaving m_cancelToken null.
        /// </summary>
        public void Dispose()
        {
            m_authToken = null;
            m_loginAborted = false;
            m_currentAccount = null;
            StopCheckLoginStatus();

            if (m_cancelToken != null)
            {
                m_cancelToken.Cancel();
                m_cancelToken.Dispose();
                m_cancelToken = null;
            }
        }
    }
}
