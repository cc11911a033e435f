using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using WelriFen.Extension.Auth;
using WelriFen.Extension.Auth.TencentCloudAuth;
using WelriFen.Extension.Languages;
using WelriFen.Extension.Logging;
using WelriFen.Extension.ProductConfig;
using WelriFen.Extension.Status;
using Xunit;

namespace WelriFen.Extension.Tests
{
    /// <summary>
    /// The language client, started once for the test run in the Visual Studio stand-in as the package starts it.
    /// The language-server stand-in and the web-services stand-in read one temporary copy of the settings (the
    /// server through WELRIFEN_STUB_SETTINGS, set before it starts), so a device code approved on the web
    /// services reaches the server and its tokens are known to it.
    /// </summary>
    internal static class RunningClient
    {
        private static readonly object s_gate = new object();
        private static Task s_started;

        public static string SettingsPath { get; private set; }

        /// <summary>Where the web-services stand-in listens, e.g. http://127.0.0.1:40123.</summary>
        public static string BaseUrl { get; private set; }

        public static LanguageClientManager Manager => (LanguageClientManager)VisualStudioHost.Get<ILanguageClientManager>();

        public static Auth.AuthenticationManager Auth => (Auth.AuthenticationManager)VisualStudioHost.Get<IAuthenticationManager>();

        public static ProductConfigurationManager Config => (ProductConfigurationManager)VisualStudioHost.Get<IProductionConfigurationManager>();

        /// <summary>What the web-services stand-in printed: a line per request, "[time] METHOD /path?query -> status (size)".</summary>
        public static readonly ConcurrentQueue<string> WebServicesLines = new ConcurrentQueue<string>();

        /// <summary>The requests the web-services stand-in got after the first <paramref name="mark"/> lines, as "METHOD /path".</summary>
        public static string[] RequestsSince(int mark) => WebServicesLines.Skip(mark)
            .Select(line => Regex.Match(line, @"^\[[^\]]*\] (\S+) ([^?\s]+)\S* -> "))
            .Where(match => match.Success).Select(match => match.Groups[1].Value + " " + match.Groups[2].Value).ToArray();

        public static Task EnsureStartedAsync()
        {
            lock (s_gate)
                return s_started ??= StartAsync();
        }

        private static async Task StartAsync()
        {
            var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "welrifen-standins-" + Guid.NewGuid().ToString("N"))).FullName;
            var port = StandIns.FreePort();
            SettingsPath = StandIns.WriteSettings(dir, port);
            BaseUrl = $"http://127.0.0.1:{port}";
            Environment.SetEnvironmentVariable("WELRIFEN_STUB_SETTINGS", SettingsPath);

            var webServices = StandIns.StartWebServices(SettingsPath, WebServicesLines.Enqueue);
            // The tests run in an application domain that the runner unloads at the end.
            EventHandler stop = (_, __) =>
            {
                try { webServices.Kill(); } catch (InvalidOperationException) { }
            };
            AppDomain.CurrentDomain.DomainUnload += stop;
            AppDomain.CurrentDomain.ProcessExit += stop;

            // The package's set-up; the chat manager holds a WebView2 and is not there under Mono.
            var vs = VisualStudioHost.Instance;
            var manager = Manager;
            var config = Config;
            var output = VisualStudioHost.Get<ICopilotOutputWindow>();
            vs.MainThread.Run(async () =>
            {
                config.Init(manager, Auth, output);
                TencentCloudAuthManager.Instance.Init(null, config, Auth, VisualStudioHost.Get<CredentialManager>(), VisualStudioHost.Get<IStatusManager>(), output);
                await manager.TryEnsureAgentAsync();
            });
            await VisualStudioHost.WaitUntilAsync(() => manager.IsInitialized, "the language client's start");
        }

        /// <summary>
        /// Starts the language client once for the test run and waits until it is up with the
        /// product configuration loaded (again, after a restart).
        /// </summary>
        public static async Task StartedAsync()
        {
            await EnsureStartedAsync();
            await VisualStudioHost.WaitUntilAsync(() => Manager.IsInitialized && Config.GetProductConfig() != null, "the language client's start");
        }

        /// <summary>
        /// Ends the language server as a crash would; the client restarts it, loads the product configuration
        /// again and restores the session from the credential store.
        /// </summary>
        public static async Task RestartServerAsync()
        {
            var manager = Manager;
            var server = manager.Client.m_server;
            ((Process)typeof(LanguageServer).GetField("Process", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(server)).Kill();
            await VisualStudioHost.WaitUntilAsync(() => manager.Client.m_server != null && manager.Client.m_server != server && manager.IsInitialized, "the restart");
        }

        private static int s_edits;

        /// <summary>
        /// Changes the shared settings; both stand-ins read them again on their next use (the file's
        /// time is moved on, so that two edits within a second are both seen).
        /// </summary>
        public static void EditSettings(Action<JObject> edit)
        {
            var settings = JObject.Parse(File.ReadAllText(SettingsPath));
            edit(settings);
            File.WriteAllText(SettingsPath, settings.ToString());
            File.SetLastWriteTimeUtc(SettingsPath, DateTime.UtcNow.AddSeconds(Interlocked.Increment(ref s_edits)));
        }

        /// <summary>
        /// Edits the language server's section of the settings; returns a copy of it as it was.
        /// </summary>
        public static JObject EditServerSettings(Action<JObject> edit)
        {
            JObject before = null;
            EditSettings(settings =>
            {
                var section = (JObject)settings["languageServer"];
                before = (JObject)section.DeepClone();
                edit(section);
            });
            return before;
        }

        /// <summary>Restarts the server with this product sign-in type ("telralio", "external-link-v2", "multiple").</summary>
        public static async Task RestartWithAuthTypeAsync(string type)
        {
            EditSettings(s => s["languageServer"]["productConfiguration"]["authentication"]["type"] = type);
            await RestartServerAsync();
            Assert.Equal(type, Config.GetAuthType());
        }

        /// <summary>What the user's browser does on a sign-in page: confirm it as this user.</summary>
        public static string ConfirmAs(string url, string userId, string enterpriseId = null)
        {
            var query = "&user=" + Uri.EscapeDataString(userId) + (enterpriseId == null ? "" : "&enterprise=" + Uri.EscapeDataString(enterpriseId));
            using (var client = new WebClient())
                return client.DownloadString(url + query);
        }

        /// <summary>Signs out as the sign-out command does, so each test starts with no session.</summary>
        public static async Task SignedOutAsync()
        {
            await Auth.DoLogoutAsync();
            Assert.False(Auth.IsAuthenticated);
            Assert.Null(await Auth.GetCurrentSessionAsync());
        }

        /// <summary>
        /// The language client started and a user signed in, as the device-code window signs in:
        /// the confirmation waits in the server while the user approves the code in the browser.
        /// </summary>
        public static async Task<LanguageClientManager> SignedInAsync()
        {
            await StartedAsync();
            if (!Auth.IsAuthenticated)
            {
                var code = await Manager.OAuthDeviceCodeAsync();
                var confirming = Task.Run(() => Auth.ConfirmDeviceAuthAsync(new Languages.Contracts.Extend.OAuthDeviceTokenParams { DeviceCode = code.DeviceCode, UserCode = code.UserCode }, CancellationToken.None));
                ConfirmAs(code.VerificationUri, "u1001");
                Assert.True(await confirming);
            }
            return Manager;
        }

        /// <summary>The last line the stand-in printed that contains this text.</summary>
        public static string LastLine(string containing) => VisualStudioHost.Lines.Reverse().FirstOrDefault(line => line.Contains(containing));
    }
}
