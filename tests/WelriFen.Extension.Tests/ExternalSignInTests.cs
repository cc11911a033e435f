using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Newtonsoft.Json;
using WelriFen.Extension.Auth.TencentCloudAuth;
using WelriFen.Extension.Auth.TencentCloudAuth.Model;
using WelriFen.Extension.Auth.TencentCloudAuth.Service;
using WelriFen.Extension.Logging;
using WelriFen.Extension.Notifications;
using WelriFen.Extension.Status;
using WelriFen.Extension.Web;
using Xunit;

namespace WelriFen.Extension.Tests
{
    /// <summary>
    /// Sign-in by the "external-link-v2" type (browser and polling, endpoints under /plugin) and the "multiple" type
    /// (QR code and polling) against the web-services stand-in, in the running client restarted with that type.
    /// ICopilotChatManager (the chat WebView2) is null here: the steps that tell the login page something are not
    /// reached, and what the page sends back is handed to WebMessageHandler as the page would post it.
    /// </summary>
    public class ExternalSignInTests
    {
        private static int Mark() => VisualStudioHost.Lines.Count;

        private static string PrintedSince(int mark, string text) => VisualStudioHost.Lines.Skip(mark).FirstOrDefault(line => line.Contains(text));

        /// <summary>The extension's requests to the web services since the mark (not the user's browser, not telemetry).</summary>
        private static string[] ExtensionRequestsSince(int mark) => RunningClient.RequestsSince(mark)
            .Where(request => !request.EndsWith(" /device") && !request.EndsWith(" /v1/traces")).Distinct().OrderBy(request => request).ToArray();

        private static T Field<T>(object owner, string name) =>
            (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);

        /// <summary>The handler the chat manager makes for the page's messages; the chat manager itself is not here.</summary>
        private static WebMessageHandler PageMessages() => new WebMessageHandler(null, VisualStudioHost.Get<ICopilotOutputWindow>(), RunningClient.Manager,
            RunningClient.Auth, RunningClient.Config, null, null, VisualStudioHost.Get<IStatusManager>(), VisualStudioHost.Get<INotificationManager>());

        /// <summary>The stored refresh token; null while the store is being written.</summary>
        private static string StoredRefreshToken()
        {
            try
            {
                return RunningClient.Auth.GetCurrentSessionAsync().GetAwaiter().GetResult()?.GetRefreshTokenString();
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static string LoginToEnterprise(AccountInfo account) =>
            JsonConvert.SerializeObject(new { command = "telralio/login-to-enterprise", payload = account });

        /// <summary>The login page's QR sign-in, confirmed as u1002, up to the token that the polling gets.</summary>
        private static async Task<TokenInfo> ScannedAsync(WeChatService service)
        {
            var device = await Field<AuthHandler>(service, "AuthHandler").GetAuthDeviceAsync(new Dictionary<string, string>());
            service.CheckLoginStatus(device.DeviceCode, null);
            RunningClient.ConfirmAs(device.VerificationUriComplete, "u1002");
            await VisualStudioHost.WaitUntilAsync(() => Field<TokenInfo>(service, "m_authToken") != null, "the token by polling");
            return Field<TokenInfo>(service, "m_authToken");
        }

        [Fact]
        public async Task ExternalLinkV2SignsInByBrowserAndPollingSwitchesEnterpriseAndIsRestoredAndRefreshed()
        {
            await RunningClient.EnsureStartedAsync();
            await RunningClient.SignedOutAsync();
            await RunningClient.RestartWithAuthTypeAsync("external-link-v2");
            try
            {
                var auth = RunningClient.Auth;
                var mark = Mark();
                var requests = RunningClient.WebServicesLines.Count;

                // DoLogin: a state from /plugin/auth/state, its page opened in the browser, then two 2-second polls:
                // the token for the state, then the account the user chose.
                VisualStudioHost.Instance.MainThread.Send(_ => auth.DoLogin(), null);
                await VisualStudioHost.WaitUntilAsync(() => PrintedSince(mark, "[browser] ") != null, "the browser sign-in page");
                var page = PrintedSince(mark, "[browser] ").Substring("[browser] ".Length);
                RunningClient.ConfirmAs(page, "u1002", "e2002");
                await VisualStudioHost.WaitUntilAsync(() => auth.IsAuthenticated, "the sign-in by polling");

                Assert.Equal("u1002", ThisAssembly.Authentication.UserId);
                Assert.Equal("e2002", ThisAssembly.Authentication.EnterpriseId);
                var session = await auth.GetCurrentSessionAsync();
                Assert.Equal(ThisAssembly.Authentication.RefreshToken, session.GetRefreshTokenString());
                Assert.Equal("127.0.0.1", session.Domain);

                // The user's accounts (/plugin/accounts), and the login page's choice of another enterprise
                // (/plugin/login/enterprise/{id}); the page's "successful" message is the chat manager's part.
                var accounts = await TencentCloudAuthManager.Instance.GetAccountListAsync();
                Assert.Equal(new[] { "e2002", "e2003" }, accounts.Select(a => a.EnterpriseId));
                await PageMessages().HandleWebMessageAsync(LoginToEnterprise(accounts.Single(a => a.EnterpriseId == "e2003")));
                Assert.Equal("Initech", ThisAssembly.Authentication.EnterpriseName);
                Assert.Equal("e2003", TencentCloudAuthManager.Instance.GetEnterpriseId());
                var beforeRestart = (await auth.GetCurrentSessionAsync()).GetRefreshTokenString();
                Assert.Equal(ThisAssembly.Authentication.RefreshToken, beforeRestart);

                // After a restart the session comes back from the stored token and the account marked last used;
                // the refresh that follows at once (/plugin/auth/token/refresh) replaces the stored tokens.
                await RunningClient.RestartServerAsync();
                Assert.True(auth.IsAuthenticated);
                Assert.Equal("e2003", ThisAssembly.Authentication.EnterpriseId);
                await VisualStudioHost.WaitUntilAsync(() => ThisAssembly.Authentication.RefreshToken != beforeRestart
                    && StoredRefreshToken() == ThisAssembly.Authentication.RefreshToken, "the token refresh");

                Assert.Equal(new[]
                {
                    "GET /plugin/accounts", "GET /plugin/auth/token", "GET /plugin/login/account", "POST /plugin/auth/state",
                    "POST /plugin/auth/token/refresh", "POST /plugin/login/enterprise/e2003",
                }, ExtensionRequestsSince(requests));
            }
            finally
            {
                await RunningClient.SignedOutAsync();
                await RunningClient.RestartWithAuthTypeAsync("telralio");
            }
        }

        [Fact]
        public async Task MultipleSignsInByQrCodeAndPollingThenLogsIntoTheChosenEnterprise()
        {
            await RunningClient.EnsureStartedAsync();
            await RunningClient.SignedOutAsync();
            await RunningClient.RestartWithAuthTypeAsync("multiple");
            try
            {
                var auth = RunningClient.Auth;
                var requests = RunningClient.WebServicesLines.Count;
                var service = Field<WeChatService>(TencentCloudAuthManager.Instance, "m_authService");

                // The login page's QR sign-in: WeChatService.GetQrcodeAsync first tells the page "initializing" through
                // the chat manager, which is not here. What it does next, with its own AuthHandler: a device code
                // (/auth/device), its QR code (/auth/qrcode), then polling the token (/auth/token) every 2 seconds.
                var handler = Field<AuthHandler>(service, "AuthHandler");
                var device = await handler.GetAuthDeviceAsync(new Dictionary<string, string>());
                var png = await handler.GetQrCodeAsync(device.VerificationUriComplete, device.DeviceCode, new Dictionary<string, string>());
                Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png.Take(4));
                service.CheckLoginStatus(device.DeviceCode, null);

                // The user scans the code and confirms on the phone's page; the next poll gets the token and the
                // accounts (/accounts), which go to the page (the chat manager's part).
                RunningClient.ConfirmAs(device.VerificationUriComplete, "u1002");
                await VisualStudioHost.WaitUntilAsync(() => Field<TokenInfo>(service, "m_authToken") != null, "the token by polling");
                Assert.False(auth.IsAuthenticated);

                // The page posts the account the user picked: login to that enterprise (/login/enterprise/{id}) with
                // the polled token.
                var accounts = await service.GetAccountListAsync(Field<TokenInfo>(service, "m_authToken").AccessToken, null);
                await PageMessages().HandleWebMessageAsync(LoginToEnterprise(accounts.Single(a => a.EnterpriseId == "e2003")));

                Assert.True(auth.IsAuthenticated);
                Assert.Equal("u1002", ThisAssembly.Authentication.UserId);
                Assert.Equal("e2003", ThisAssembly.Authentication.EnterpriseId);
                Assert.Equal(ThisAssembly.Authentication.AccessToken, (await auth.GetCurrentSessionAsync()).GetAccessTokenString());
                Assert.Equal(new[] { "GET /accounts", "GET /auth/qrcode", "POST /auth/device", "POST /auth/token", "POST /login/enterprise/e2003" },
                    ExtensionRequestsSince(requests));
            }
            finally
            {
                TencentCloudAuthManager.Instance.Cancel();
                await RunningClient.SignedOutAsync();
                await RunningClient.RestartWithAuthTypeAsync("telralio");
            }
        }

        [Fact]
        public async Task MultipleSwitchOfARestoredUserSearchesTheKnowledgeBaseOfTheNewEnterpriseAndKeepsItOnRefresh()
        {
            await RunningClient.EnsureStartedAsync();
            await RunningClient.SignedOutAsync();
            await RunningClient.RestartWithAuthTypeAsync("multiple");
            try
            {
                var auth = RunningClient.Auth;
                var service = Field<WeChatService>(TencentCloudAuthManager.Instance, "m_authService");
                var accounts = await service.GetAccountListAsync((await ScannedAsync(service)).AccessToken, null);
                await PageMessages().HandleWebMessageAsync(LoginToEnterprise(accounts.Single(a => a.EnterpriseId == "e2002")));
                var beforeRestart = (await auth.GetCurrentSessionAsync()).GetRefreshTokenString();

                // Restored at the next start, by a new service, as Globex Labs, the account marked last used, and
                // refreshed at once.
                await RunningClient.RestartServerAsync();
                service = Field<WeChatService>(TencentCloudAuthManager.Instance, "m_authService");
                Assert.Equal("e2002", ThisAssembly.Authentication.EnterpriseId);
                await VisualStudioHost.WaitUntilAsync(() => ThisAssembly.Authentication.RefreshToken != beforeRestart
                    && StoredRefreshToken() == ThisAssembly.Authentication.RefreshToken, "the token refresh");

                // SwitchUserCommand shows the login page (the chat manager's part); the page lists the accounts and
                // posts the other enterprise.
                accounts = await TencentCloudAuthManager.Instance.GetAccountListAsync();
                await PageMessages().HandleWebMessageAsync(LoginToEnterprise(accounts.Single(a => a.EnterpriseId == "e2003")));
                Assert.Equal("e2003", ThisAssembly.Authentication.EnterpriseId);

                // ConversationManager sends this id with the knowledge-base search; the refresh that the timer runs
                // keeps the session in the chosen enterprise.
                Assert.Equal("e2003", TencentCloudAuthManager.Instance.GetEnterpriseId());
                await service.RefreshTokenAsync(null);
                Assert.Equal("e2003", ThisAssembly.Authentication.EnterpriseId);
                Assert.Equal("Initech", ThisAssembly.Authentication.EnterpriseName);
            }
            finally
            {
                TencentCloudAuthManager.Instance.Cancel();
                await RunningClient.SignedOutAsync();
                await RunningClient.RestartWithAuthTypeAsync("telralio");
            }
        }

        [Fact]
        public async Task MultipleChoiceWithAnExpiredTokenRefreshesItAndSignsInToTheEnterprise()
        {
            await RunningClient.EnsureStartedAsync();
            await RunningClient.SignedOutAsync();
            await RunningClient.RestartWithAuthTypeAsync("multiple");
            // The token that the polling gets has expired by the time the user picks an enterprise; the refresh
            // issues one for the usual hour.
            RunningClient.EditSettings(s => s["webServices"]["tokenExpiresIn"] = -1);
            try
            {
                var auth = RunningClient.Auth;
                await ScannedAsync(Field<WeChatService>(TencentCloudAuthManager.Instance, "m_authService"));
                RunningClient.EditSettings(s => s["webServices"]["tokenExpiresIn"] = 3600);
                var requests = RunningClient.WebServicesLines.Count;

                // The account the page listed while the token was good.
                var initech = new AccountInfo { Uid = "u1002", EnterpriseId = "e2003", EnterpriseName = "Initech", EnterpriseUserName = "Bob Li" };
                await PageMessages().HandleWebMessageAsync(LoginToEnterprise(initech));

                Assert.True(auth.IsAuthenticated);
                Assert.Equal("e2003", ThisAssembly.Authentication.EnterpriseId);
                Assert.Contains("POST /auth/token/refresh", ExtensionRequestsSince(requests));
            }
            finally
            {
                RunningClient.EditSettings(s => s["webServices"]["tokenExpiresIn"] = 3600);
                TencentCloudAuthManager.Instance.Cancel();
                await RunningClient.SignedOutAsync();
                await RunningClient.RestartWithAuthTypeAsync("telralio");
            }
        }
    }
}
