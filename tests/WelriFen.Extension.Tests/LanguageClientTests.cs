using System.Linq;
using System.Threading.Tasks;
using WelriFen.Extension.Languages.Contracts.Extend;
using Xunit;

namespace WelriFen.Extension.Tests
{
    public class LanguageClientTests
    {
        [Fact]
        public async Task TheServerStartsLoadsTheConfigurationAnswersAndIsRestartedAfterACrash()
        {
            await RunningClient.StartedAsync();
            var manager = RunningClient.Manager;
            var config = RunningClient.Config;

            Assert.Equal("telralio", config.GetAuthType());
            var update = await manager.CheckUpdateAsync(new CheckUpdateParams());
            Assert.True(update.Result);

            var restarts = VisualStudioHost.Lines.Count(line => line.Contains("Restarting language server..."));
            await RunningClient.RestartServerAsync();

            Assert.Equal(restarts + 1, VisualStudioHost.Lines.Count(line => line.Contains("Restarting language server...")));
            Assert.Equal("telralio", config.GetAuthType());
        }

        [Fact]
        public async Task TheServersErrorOutputReachesTheOutputWindow()
        {
            await RunningClient.StartedAsync();
            // The stand-in logs its start to stderr alone (before initialize, nothing goes through server-log).
            await VisualStudioHost.WaitUntilAsync(() => VisualStudioHost.Lines.Any(line => line.Contains("[LanguageServer] ")
                && line.Contains("[INFO] language server stand-in started, pid")), "the server's stderr line");
            // Once initialized it logs through server-log alone, so each line shows once.
            await VisualStudioHost.WaitUntilAsync(() => VisualStudioHost.Lines.Any(line => line.Contains("[SERVER] [INFO] initialize: client version")), "the server-log line");
            Assert.DoesNotContain(VisualStudioHost.Lines, line => line.Contains("[LanguageServer] ") && line.Contains("initialize: client version"));
        }
    }
}
