using System.Diagnostics;
using System.Reflection;
using System.Threading.Tasks;
using WelriFen.Extension.Languages;
using WelriFen.Extension.Languages.Contracts.Extend;
using WelriFen.Extension.ProductConfig;
using Xunit;

namespace WelriFen.Extension.Tests
{
    public class LanguageClientTests
    {
        [Fact]
        public async Task TheServerStartsLoadsTheConfigurationAnswersAndIsRestartedAfterACrash()
        {
            var manager = (LanguageClientManager)VisualStudioHost.Get<ILanguageClientManager>();
            var config = (ProductConfigurationManager)VisualStudioHost.Get<IProductionConfigurationManager>();
            await VisualStudioHost.StartLanguageClientAsync();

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
