/*
 * Holds one process-wide manager that picks a cloud auth service and forwards login, account and
 * token calls to it. Init must run before SetAuthService, because SetAuthService reads the product
 * configuration and passes the stored collaborators to each service it builds. Most public methods
 * open a telemetry root span, await the selected service and end the span as OK. On failure they
 * log to the output window, mark the span as ERROR and swallow the exception. A successful local
 * auth starts a timer that refreshes the token once a day, and Dispose stops that timer and drops
 * the service.
 */
using WelriFen.Extension.Auth.TencentCloudAuth.Model;
using WelriFen.Extension.Auth.TencentCloudAuth.Service;
using WelriFen.Extension.Contracts;
using WelriFen.Extension.Logging;
using WelriFen.Extension.ProductConfig;
using WelriFen.Extension.Status;
using WelriFen.Extension.Telemetry;
using WelriFen.Extension.Utilities;
using WelriFen.Extension.Web;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Threading;
using Newtonsoft.Json;
using OpenTelemetry.Trace;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace WelriFen.Extension.Auth.TencentCloudAuth
{
    internal class TencentCloudAuthManager : IDisposable
    {
        /// <summary>
        /// 微信码登录
        /// </summary>
        public const string MULTIPLE_LOGIN_TYPE_WECHAT = "wechat";
        /// <summary>
        /// SSO 登录
        /// </summary>
        public const string MULTIPLE_LOGIN_TYPE_SSO = "custom-hostname";

        private ICopilotChatManager m_copilotChatManager;
        /// <summary>
        /// Null until SetAuthService runs, and cleared again by Dispose. While it is null,
        /// DoAuthFromLocalAsync, LoginToEnterpriseAsync, LoginAsync, GetAccountInfo, Cancel and
        /// SetLoginAbort return early.
        /// </summary>
        private ISolvevexCloudAuthService m_authService;
        private IProductionConfigurationManager m_productConfigManager;
        private IAuthenticationManager m_authManager;
        private IStatusManager m_statusManager;
        private ICopilotOutputWindow m_outputWindow;
        /// <summary>
        /// Assigned when local auth succeeds and disposed in Dispose.
        /// </summary>
        private Timer m_refreshTokenTimer;
        private CredentialManager m_credentialManager;

        /// <summary>
        /// Lazy creates the instance once and is thread-safe by default. With the private
        /// constructor, Instance is the only way to obtain the manager.
        /// </summary>
        private static readonly Lazy<TencentCloudAuthManager> Lazy =
            new Lazy<TencentCloudAuthManager>(() => new TencentCloudAuthManager());

        public static TencentCloudAuthManager Instance
        {
            get
            {
                return Lazy.Value;
            }
        }

        private TencentCloudAuthManager()
        {
         
        }

        /// <summary>
        /// Only stores the references. No service is created until SetAuthService is called.
        /// </summary>
        public void Init(ICopilotChatManager copilotChatManager, IProductionConfigurationManager productConfigManager, IAuthenticationManager authManager, CredentialManager credentialManager,IStatusManager statusManager, ICopilotOutputWindow outputWindow)
        {
            this.m_copilotChatManager = copilotChatManager;
            this.m_productConfigManager = productConfigManager;
            this.m_authManager = authManager;
            this.m_credentialManager = credentialManager;
            this.m_statusManager = statusManager;
            this.m_outputWindow = outputWindow;
        }


        /// <summary>
        /// 设置 认证服务
        /// </summary>
        public void SetAuthService(string subLoginType = MULTIPLE_LOGIN_TYPE_WECHAT)
        {
            // In multiple-auth mode the sub login type picks between SSO and WeChat. Otherwise the
            // argument is ignored and the external link service is used.
            if (m_productConfigManager.IsMultipleAuth())
            {
                if (subLoginType == MULTIPLE_LOGIN_TYPE_SSO)
                {
                    m_authService = new DomainService();
                }
                else
                {
                    // Each call builds a new service object that replaces the previous one; this
                    // method does not cancel the old one.
                    m_authService = new WeChatService(m_copilotChatManager,m_productConfigManager, m_authManager, m_credentialManager, m_statusManager, m_outputWindow);

                }
            }
            else
            {
                m_authService = new ExternalLinkV2Service(m_copilotChatManager, m_productConfigManager, m_authManager, m_credentialManager, m_statusManager, m_outputWindow);
            }
        }

        /// <summary>
        /// 拉取用户企业列表
        /// </summary>
        public async Task<List<AccountInfo>> GetAccountListAsync()
        {
            TelemetrySpan rootSpan = null;
            try
            {
                // When TelemetryHelper.Instance is null the span stays null, so every later span
                // use is null-conditional.
                rootSpan = TelemetryHelper.Instance?.StartRootSpan("get account list");

                // The session is fetched before the access token is read from
                // ThisAssembly.Authentication.
                await m_authManager.GetCurrentSessionAsync();
                var accessToken = ThisAssembly.Authentication?.AccessToken;
                // With no token the caller gets null and the span only receives an event.
                if (string.IsNullOrEmpty(accessToken))
                {
                    rootSpan?.AddEvent("accessToken is null");
                    return null;
                }
                // The span is ended before the service call runs, so the service receives a span
                // that is already closed.
                TelemetryHelper.Instance?.EndSpan(rootSpan, TraceSpanStatus.OK);
                // With no service selected, m_authService?. yields a null task. Awaiting it
                // throws, and the catch below turns that into a null result.
                return await m_authService?.GetAccountListAsync(accessToken,rootSpan);
            }
            catch (Exception ex)
            {
                // LogMessageAsync is not awaited, so null is returned without waiting for the log
                // write.
                m_outputWindow.LogMessageAsync($"GetAccountListAsync error: {ExceptionUtilities.GetExceptionMessageSimple(ex)}.[TraceID: {rootSpan?.Context.TraceId}]", true, nameof(TencentCloudAuthManager));
                rootSpan?.AddEvent(ex.Message);
                TelemetryHelper.Instance?.EndSpan(rootSpan, TraceSpanStatus.ERROR);
            }
            return null;
        }

        /// <summary>
        /// 本地认证（SDK内置）
        /// </summary>
        public async Task<bool> DoAuthFromLocalAsync()
        {
            if (m_authService == null)
            {
                return false;
            }
            TelemetrySpan rootSpan = null;
            try
            {
                rootSpan = TelemetryHelper.Instance?.StartRootSpan("auth from local");
                var success = await m_authService.DoAuthFromLocalAsync(rootSpan);
                if (success) {
                    // A due time of 0 fires the first tick at once, and 86400000 ms repeats it
                    // every 24 hours. Each tick starts the refresh through
                    // ThreadHelper.JoinableTaskFactory.
                    m_refreshTokenTimer = new Timer(a =>
                    {
                        ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
                        {
                            // Checked on every tick because Dispose can clear the service while
                            // ticks are still queued.
                            if (m_authService == null)
                            {
                                return;
                            }
                            TelemetrySpan refreshTokenSpan = null;
                            try
                            {
                                refreshTokenSpan = TelemetryHelper.Instance?.StartRootSpan("refresh access token");
                                await m_authService.RefreshTokenAsync(refreshTokenSpan);
                            }
                            catch (Exception ex)
                            {
                                // Refresh errors are recorded only as span events. The finally
                                // block then ends the span with OK status even after a failure.
                                refreshTokenSpan?.AddEvent(ex.Message);
                            }
                            finally {
                                TelemetryHelper.Instance?.EndSpan(refreshTokenSpan, TraceSpanStatus.OK);
                            }
                        });

                    }, null, 0, 86400000);

           
                }

                // Reached for both true and false results. A false result ends the span as OK
                // without starting the timer.
                TelemetryHelper.Instance?.EndSpan(rootSpan, TraceSpanStatus.OK);

                return success;
            }
            catch (Exception ex)
            {
                m_outputWindow.LogMessageAsync($"DoAuthFromLocalAsync error: {ExceptionUtilities.GetExceptionMessageSimple(ex)}.[TraceID: {rootSpan?.Context.TraceId}]", true, nameof(TencentCloudAuthManager));
                rootSpan?.AddEvent(ex.Message);
                TelemetryHelper.Instance?.EndSpan(rootSpan, TraceSpanStatus.ERROR);
                return false;
            }
        }

        /// <summary>
        /// 企业外登录成企业内
        /// </summary>
        public async Task LoginToEnterpriseAsync(AccountInfo account)
        {
            if (m_authService == null)
            {
                return;
            }
            TelemetrySpan rootSpan = null;
            try
            {
                rootSpan = TelemetryHelper.Instance?.StartRootSpan("login to enterprise");
                // maxRetry is not passed, so the service's default of 1 applies.
                await m_authService.LoginToEnterpriseAsync(account, rootSpan);

                TelemetryHelper.Instance?.EndSpan(rootSpan, TraceSpanStatus.OK);
            }
            catch (Exception ex)
            {
                m_outputWindow.LogMessageAsync($"LoginToEnterpriseAsync error: {ExceptionUtilities.GetExceptionMessageSimple(ex)}.[TraceID: {rootSpan?.Context.TraceId}]", true, nameof(TencentCloudAuthManager));
                rootSpan?.AddEvent(ex.Message);
                TelemetryHelper.Instance?.EndSpan(rootSpan, TraceSpanStatus.ERROR);
            }
        }


        /// <summary>
        /// 切换登录
        /// </summary>
        public async Task SwitchLoginTypeAsync(string from, string to)
        {
            // The current service is cancelled before SetAuthService replaces it. This dereference
            // is not null-checked, so SetAuthService must have run earlier.
            m_authService.Cancel();

            SetAuthService(to);

            // LoginAsync then runs against the newly selected service.
            await LoginAsync();
        }

        /// <summary>
        /// 登录
        /// </summary>
        public async Task LoginAsync()
        {
            if (m_authService == null)
            {
                return;
            }
            TelemetrySpan rootSpan = null;
            try
            {

                rootSpan = TelemetryHelper.Instance?.StartRootSpan("login");
                await m_authService.LoginAsync(rootSpan);

                TelemetryHelper.Instance?.EndSpan(rootSpan, TraceSpanStatus.OK);
            }
            catch (Exception ex)
            {
                m_outputWindow.LogMessageAsync($"LoginToEnterpriseAsync error: {ExceptionUtilities.GetExceptionMessageSimple(ex)}.[TraceID: {rootSpan?.Context.TraceId}]", true, nameof(TencentCloudAuthManager));
                rootSpan?.AddEvent(ex.Message);
                TelemetryHelper.Instance?.EndSpan(rootSpan, TraceSpanStatus.ERROR);
            }
        }

        /// <summary>
        /// 获取当前账户信息
        /// </summary>
        public AccountInfo GetAccountInfo()
        {
            if (m_authService == null) {
                return null;
            }
            try
            {
                // Any exception from the service is swallowed and reported as null, the same as
                // having no account.
                return m_authService.GetAccountInfo();
            }
            catch(Exception ex)
            {
                return null;
            }
        }

        /// <summary>
        /// 获取当前企业ID
        /// </summary>
        public string GetEnterpriseId()
        {
           // Null covers three cases: no service, a failed lookup or no current account.
           var accountInfo = GetAccountInfo();
            if (accountInfo == null)
            {
                return null;
            }
            // EnterpriseId itself may still be null or empty. The value is returned as the account
            // holds it.
            return accountInfo.EnterpriseId;
        }

        public void Cancel()
        {
            if (m_authService == null)
            {
                return;
            }
            try
            {
                // Exceptions from the service's Cancel are swallowed so that Dispose, which calls
                // this method, still goes on to clear the service.
                m_authService?.Cancel();
            }
            catch (Exception ex)
            {
                
            }
        }

        public void SetLoginAbort()
        {
            if (m_authService == null)
            {
                return;
            }
            TelemetrySpan rootSpan = null;

            try
            {
                // Opens a span named for the cancelled login so the abort shows up in telemetry.
                rootSpan = TelemetryHelper.Instance?.StartRootSpan("login canceled");
                m_authService?.LoginAbort();
                TelemetryHelper.Instance?.EndSpan(rootSpan, TraceSpanStatus.OK);

            }
            catch (Exception ex)
            {
                // Unlike the other catch blocks, this one adds no exception event to the span.
                m_outputWindow.LogMessageAsync($"login abort error: {ExceptionUtilities.GetExceptionMessageSimple(ex)}.[TraceID: {rootSpan?.Context.TraceId}]", true, nameof(TencentCloudAuthManager));

                TelemetryHelper.Instance?.EndSpan(rootSpan, TraceSpanStatus.ERROR);
            }
        }

        public void Dispose()
        {
            // The timer is stopped first, then Cancel stops the service and the reference is
            // cleared. A tick that is already queued finds the service null and returns.
            m_refreshTokenTimer?.Dispose();
            m_refreshTokenTimer = null;
            Cancel();
            m_authService = null;
        }
    }
}
