using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WelriFen.Extension.Languages.Contracts.Extend;
using Xunit;

namespace WelriFen.Extension.Tests
{
    /// <summary>
    /// Sign-in by the "telralio" type (PKCE, then the device flow through the language server) and sign-out, in the
    /// running client. The device-flow dialog (DeviceFlowAuthDialog hosting DeviceFlowOTCWindow) is WPF and does not
    /// load under Mono: what it does with the device code is done here with the same calls, and the user's approval
    /// in the browser is a GET of the verification page on the web-services stand-in.
    /// </summary>
    public class SignInTests
    {
        private static int Mark() => VisualStudioHost.Lines.Count;

        private static bool PrintedSince(int mark, string text) => VisualStudioHost.Lines.Skip(mark).Any(line => line.Contains(text));

        /// <summary>What the dialog hands to DeviceFlowOTCWindow: the device code's fields, copied unchanged.</summary>
        private static OAuthDeviceTokenParams ConfirmParams(OAuthDeviceCodeResponse code) => new OAuthDeviceTokenParams
        {
            DeviceCode = code.DeviceCode,
            UserCode = code.UserCode,
            ExpiresAt = code.ExpiresAt,
            IntervalMs = code.IntervalMs,
        };

        /// <summary>DeviceFlowOTCWindow.OnConfirmDeviceAuthAsync calls this off the main thread.</summary>
        private static Task<bool> ConfirmOffTheMainThread(OAuthDeviceTokenParams confirm) =>
            Task.Run(() => RunningClient.Auth.ConfirmDeviceAuthAsync(confirm, CancellationToken.None));

        [Fact]
        public async Task TelralioSignInFallsBackToTheDeviceFlowAndIsRestoredAfterARestart()
        {
            await RunningClient.EnsureStartedAsync();
            await RunningClient.SignedOutAsync();
            var auth = RunningClient.Auth;
            var mark = Mark();

            // The sign-in command calls DoLogin on the main thread: PKCE first, which the server answers empty when
            // there is no session; then LoginDeviceAsync, which asks for a device code and shows it in the dialog. Its
            // state machine holds the dialog (a WPF Window), so under Mono it does not load and DoLogin ends there.
            VisualStudioHost.Instance.MainThread.Send(_ => auth.DoLogin(), null);
            await VisualStudioHost.WaitUntilAsync(() => PrintedSince(mark, "DeviceFlowAuthDialog"), "the sign-in up to the device-flow dialog");
            Assert.True(PrintedSince(mark, "pkce-oauth without a stored session"));
            Assert.False(auth.IsAuthenticated);

            // LoginDeviceAsync's request, then the dialog's "copy and open" button: the confirmation waits in the
            // server while the user approves the code in the browser.
            var code = await RunningClient.Manager.OAuthDeviceCodeAsync(false);
            var confirming = ConfirmOffTheMainThread(ConfirmParams(code));
            RunningClient.ConfirmAs(code.VerificationUri, "u1001");
            Assert.True(await confirming);

            Assert.True(auth.IsAuthenticated);
            Assert.Equal("Alice Chen", ThisAssembly.Authentication.UserName);
            var stored = await auth.GetCurrentSessionAsync();
            Assert.Equal("Alice Chen", stored.Username);
            Assert.Equal(ThisAssembly.Authentication.AccessToken, stored.GetAccessTokenString());

            // A restart of the server: the client checks the stored token with the new server.
            mark = Mark();
            await RunningClient.RestartServerAsync();
            Assert.True(auth.IsAuthenticated);
            Assert.True(PrintedSince(mark, "Session was successfully restored."));
            Assert.True(PrintedSince(mark, "authenticated u1001"));
        }

        [Fact]
        public async Task AWrongOrExpiredDeviceCodeIsRefusedAndNothingIsStored()
        {
            await RunningClient.EnsureStartedAsync();
            await RunningClient.SignedOutAsync();
            var auth = RunningClient.Auth;
            var mark = Mark();

            var wrong = new OAuthDeviceTokenParams { DeviceCode = "0123456789abcdef", UserCode = "BCDF-GHJK" };
            Assert.False(await ConfirmOffTheMainThread(wrong));
            Assert.True(PrintedSince(mark, "invalid_grant"));

            RunningClient.EditSettings(s => s["languageServer"]["deviceCode"]["expiresInSeconds"] = 1);
            try
            {
                var code = await RunningClient.Manager.OAuthDeviceCodeAsync(false);
                Assert.False(await ConfirmOffTheMainThread(ConfirmParams(code)));
                Assert.True(PrintedSince(mark, "expired_token"));
            }
            finally
            {
                RunningClient.EditSettings(s => s["languageServer"]["deviceCode"]["expiresInSeconds"] = 600);
            }

            Assert.False(auth.IsAuthenticated);
            Assert.Null(ThisAssembly.Authentication);
            Assert.Null(await auth.GetCurrentSessionAsync());
        }

        [Fact]
        public async Task AnInfoBarAskedForWhileVisualStudioStartsIsShownOnceItsMainWindowIs()
        {
            var host = VisualStudioHost.Instance.Host;
            var mark = Mark();
            host.MainWindowShown = false;
            try
            {
                await VisualStudioHost.Get<Notifications.INotificationManager>().ShowInfoBarAsync("starting up");
                Assert.False(PrintedSince(mark, "[info bar] starting up"));
            }
            finally
            {
                host.ShowMainWindow();
            }
            Assert.True(PrintedSince(mark, "[info bar] starting up"));
        }

        [Fact]
        public async Task SignOutEndsTheServersSessionClearsTheStoredOneAndOffersSignInAgain()
        {
            await RunningClient.EnsureStartedAsync();
            await RunningClient.SignedOutAsync();
            var auth = RunningClient.Auth;
            var code = await RunningClient.Manager.OAuthDeviceCodeAsync(false);
            RunningClient.ConfirmAs(code.VerificationUri, "u1002");
            Assert.True(await ConfirmOffTheMainThread(ConfirmParams(code)));
            var mark = Mark();

            // The sign-out command, after telling the chat manager (WebView2, not here) that no enterprise switch is
            // under way.
            var signedOut = VisualStudioHost.Instance.MainThread.Run(async () =>
            {
                var done = await auth.DoLogoutAsync();
                await auth.ShowSignInInfoBarAsync();
                return done;
            });

            Assert.True(signedOut);
            Assert.False(auth.IsAuthenticated);
            Assert.Null(ThisAssembly.Authentication);
            Assert.Null(await auth.GetCurrentSessionAsync());
            Assert.False(await auth.TryRestoreAuthenticationFromLocalAsync());
            await VisualStudioHost.WaitUntilAsync(() => PrintedSince(mark, "signed out u1002"), "the server's sign-out");
            Assert.True(PrintedSince(mark, "[info bar] 欢迎使用"));

            // The info bar's action starts the sign-in again.
            VisualStudioHost.Instance.Host.ClickInfoBarAction("登录");
            await VisualStudioHost.WaitUntilAsync(() => PrintedSince(mark, "pkce-oauth without a stored session"), "the sign-in from the info bar");
        }
    }
}
