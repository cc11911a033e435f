using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using WelriFen.Extension.Auth;
using WelriFen.Extension.Auth.TencentCloudAuth;
using WelriFen.Extension.Languages;
using WelriFen.Extension.Languages.Contracts.Extend;
using WelriFen.Extension.Logging;
using WelriFen.Extension.ProductConfig;
using WelriFen.Extension.Status;
using Xunit;

namespace WelriFen.Extension.Tests
{
    public class LanguageClientTests
    {
        [Fact]
        public async Task TheServerStartsLoadsTheConfigurationAnswersAndIsRestartedAfterACrash()
        {
            var vs = VisualStudioHost.Instance;
            var manager = (LanguageClientManager)VisualStudioHost.Get<ILanguageClientManager>();
            var auth = VisualStudioHost.Get<IAuthenticationManager>();
            var output = VisualStudioHost.Get<ICopilotOutputWindow>();
            var config = (ProductConfigurationManager)VisualStudioHost.Get<IProductionConfigurationManager>();

            // The package's set-up; the chat manager holds a WebView2 and is not there under Mono.
            vs.MainThread.Run(async () =>
            {
                config.Init(manager, auth, output);
                TencentCloudAuthManager.Instance.Init(null, config, auth, VisualStudioHost.Get<CredentialManager>(), VisualStudioHost.Get<IStatusManager>(), output);
                await manager.TryEnsureAgentAsync();
            });
            await VisualStudioHost.WaitUntilAsync(() => manager.IsInitialized, "the language client's start");

            Assert.Equal("telralio", config.GetAuthType());
            var update = await manager.CheckUpdateAsync(new CheckUpdateParams());
            Assert.True(update.Result);

            var server = manager.Client.m_server;
            ((Process)typeof(LanguageServer).GetField("Process", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(server)).Kill();
            await VisualStudioHost.WaitUntilAsync(() => manager.Client.m_server != null && manager.Client.m_server != server && manager.IsInitialized, "the restart");

            Assert.Contains(VisualStudioHost.Lines, line => line.Contains("Restarting language server..."));
            Assert.Equal("telralio", config.GetAuthType());
        }
    }
}
