using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Stubs.VisualStudio;
using WelriFen.Extension.Auth;
using WelriFen.Extension.Auth.TencentCloudAuth;
using WelriFen.Extension.Languages;
using WelriFen.Extension.Logging;
using WelriFen.Extension.ProductConfig;
using WelriFen.Extension.Status;
using Xunit;

// One Visual Studio stand-in runs in the test process (its main thread is the process's), so the tests
// that use it don't run at the same time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WelriFen.Extension.Tests
{
    /// <summary>
    /// The Visual Studio stand-in, started once for the test run, with what it prints kept.
    /// </summary>
    internal static class VisualStudioHost
    {
        public static readonly ConcurrentQueue<string> Lines = new ConcurrentQueue<string>();

        private static readonly Lazy<Instance> s_instance = new Lazy<Instance>(() =>
            Instance.Start(Path.Combine(Path.GetTempPath(), "welrifen-tests-" + Guid.NewGuid().ToString("N")), Lines.Enqueue));

        public static Instance Instance => s_instance.Value;

        public static T Get<T>() where T : class => Instance.ComponentModel.GetService<T>();

        /// <summary>
        /// The stand-ins' settings for this run (the language server reads them again when they
        /// change): the web-services stand-in gets a free port, so runs on one machine don't meet.
        /// </summary>
        public static readonly Lazy<string> StubSettings = new Lazy<string>(() =>
            StandIns.WriteSettings(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "welrifen-stubs-" + Guid.NewGuid().ToString("N"))).FullName, StandIns.FreePort()));

        private static int s_edits;

        /// <summary>
        /// Edits the language server's section of the stand-ins' settings, which the server reads
        /// again when the file changes; returns a copy of the section as it was.
        /// </summary>
        public static JObject EditServerSettings(Action<JObject> edit)
        {
            var settings = JObject.Parse(File.ReadAllText(StubSettings.Value));
            var section = (JObject)settings["languageServer"];
            var before = (JObject)section.DeepClone();
            edit(section);
            File.WriteAllText(StubSettings.Value, settings.ToString());
            File.SetLastWriteTimeUtc(StubSettings.Value, DateTime.UtcNow.AddSeconds(Interlocked.Increment(ref s_edits)));
            return before;
        }

        private static readonly object s_startLock = new object();

        private static bool s_started;

        private static void StartOnce()
        {
            var manager = (LanguageClientManager)Get<ILanguageClientManager>();
            var auth = Get<IAuthenticationManager>();
            var output = Get<ICopilotOutputWindow>();
            var config = (ProductConfigurationManager)Get<IProductionConfigurationManager>();
            // The language server the extension starts reads its settings from here.
            Environment.SetEnvironmentVariable("WELRIFEN_STUB_SETTINGS", StubSettings.Value);

            // The package's set-up; the chat manager holds a WebView2 and is not there under Mono.
            Instance.MainThread.Run(async () =>
            {
                config.Init(manager, auth, output);
                TencentCloudAuthManager.Instance.Init(null, config, auth, Get<CredentialManager>(), Get<IStatusManager>(), output);
                await manager.TryEnsureAgentAsync();
            });
        }

        /// <summary>
        /// Starts the language client once for the test run, as the package does, and waits until
        /// it is up with the product configuration loaded (again, after a restart).
        /// </summary>
        public static async Task StartLanguageClientAsync()
        {
            lock (s_startLock)
            {
                if (!s_started)
                {
                    StartOnce();
                    s_started = true;
                }
            }
            var manager = Get<ILanguageClientManager>();
            var config = Get<IProductionConfigurationManager>();
            await WaitUntilAsync(() => manager.IsInitialized && config.GetProductConfig() != null, "the language client's start");
        }

        public static async Task WaitUntilAsync(Func<bool> condition, string what, int seconds = 30)
        {
            for (var waited = 0; waited < seconds * 10; waited++)
            {
                if (condition())
                {
                    return;
                }
                await Task.Delay(100);
            }
            throw new TimeoutException($"{what} did not happen; the stand-in printed:\n" + string.Join("\n", Lines.Reverse().Take(30).Reverse()));
        }
    }
}
