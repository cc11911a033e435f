/*
 * Runs against the started client. The first test merges stored model settings into the configured
 * chat models and checks which entries become configured and what is logged. The second test
 * checks the settings store: it is set up while its package has no site, and it must still write
 * and read the chat model once the site is set.
 */
using System.Linq;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using WelriFen.Extension.Logging;
using WelriFen.Extension.SettingsStorage;
using WelriFen.Extension.Web.MessageHandler;
using Xunit;

namespace WelriFen.Extension.Tests
{
    public class ChatModelTests
    {
        [Fact]
        public async Task TheModelSettingsThatAreCompleteReachTheServerAndItsModelsComeBack()
        {
            await RunningClient.StartedAsync();
            var configured = RunningClient.Config.GetModelsConfig();
            Assert.Equal(0.95m, configured.Single(model => model.Name == "stand-in-chat").RequestBody.TopP);

            // Nothing stored (the settings store answers ""): the configuration's models, and nothing is sent.
            Assert.Same(configured, await LspModelsWithModelSettingsHelper.GetLspModelsWithModelSettingsAsync(RunningClient.Config, RunningClient.Manager, ""));

            // Ollama needs its address and model; the official Deepseek entry lacks its model, so it is left out.
            const string settings = "{\"ollama\":{\"baseUri\":\"http://127.0.0.1:11434\",\"model\":\"qwen2.5-coder\"},\"deepseek\":{\"deepseek\":{\"apiKey\":\"sk-1\"}}}";
            // Only an entry with every required field becomes Configured, and the log line awaited
            // below is printed for that completed entry, with its api key reported as not set.
            var models = await LspModelsWithModelSettingsHelper.GetLspModelsWithModelSettingsAsync(RunningClient.Config, RunningClient.Manager, settings);

            Assert.True(models.Single(model => model.Name == "ollama").Configured);
            // DoesNotContain passes whether the incomplete entry is missing or merely
            // unconfigured, so either outcome is accepted.
            Assert.DoesNotContain(models, model => model.Name == "deepseek" && model.Configured == true);
            await VisualStudioHost.WaitForLineAsync("chat model ollama (ollama): model id qwen2.5-coder at http://127.0.0.1:11434, api key not set");
        }

        /// <summary>A package that Visual Studio has not sited yet, as CopilotPackage is during InitializeAsync.</summary>
        private sealed class UnsitedPackage : AsyncPackage
        {
        }

        [Fact]
        public async Task TheSettingsStoreSetUpBeforeThePackageIsSitedKeepsTheChatModelOnceItIs()
        {
            var vs = VisualStudioHost.Instance;
            // Created outside Visual Studio's package loading, so it has no site when Init is
            // given it.
            var package = new UnsitedPackage();
            SettingsStorageManager.Instance.Init(package, VisualStudioHost.Get<ICopilotOutputWindow>());
            // SetSite runs on the host's main thread only after Init, so the store has to find the
            // site later rather than at Init.
            vs.MainThread.Send(_ => ((IVsPackage)package).SetSite(vs.Host), null);

            // A round trip through the store; a value lost for lack of a site would fail the
            // equality that follows.
            await SettingsStorageManager.Instance.SetStringValueAsync(StorageKeys.ChatModel, "ollama");
            Assert.Equal("ollama", await SettingsStorageManager.Instance.GetStringValueAsync(StorageKeys.ChatModel));
        }
    }
}
