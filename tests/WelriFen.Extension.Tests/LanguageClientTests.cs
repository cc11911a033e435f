/*
 * Exercises the language client manager against the running client. The started server answers
 * requests and keeps its loaded configuration across a restart. A manager built directly still
 * replaces its client when restarted with nothing listening. The server's stderr and server-log
 * output reach the output window. Results are checked through the host's captured output lines, by
 * counting them or waiting for given text.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Text;
using WelriFen.Extension.Languages;
using WelriFen.Extension.Languages.Contracts.Extend;
using WelriFen.Extension.Logging;
using WelriFen.Extension.Notifications;
using WelriFen.Extension.Status;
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
            // An activation the host asks for outside the client's start starts nothing, and the running server stays initialized.
            Assert.Null(await manager.Client.ActivateAsync(CancellationToken.None));
            Assert.True(manager.Client.IsInitialized);

            Assert.Equal("telralio", config.GetAuthType());
            var update = await manager.CheckUpdateAsync(new CheckUpdateParams());
            Assert.True(update.Result);

            // Counted before the restart so that restart lines already captured don't affect the
            // check; afterwards exactly one more is expected.
            var restarts = VisualStudioHost.Lines.Count(line => line.Contains("Restarting language server..."));
            await RunningClient.RestartServerAsync();

            Assert.Equal(restarts + 1, VisualStudioHost.Lines.Count(line => line.Contains("Restarting language server...")));
            // Read again after the restart: the auth type keeps the configured value with the new
            // server.
            Assert.Equal("telralio", config.GetAuthType());
        }

        [Fact]
        public void ARestartWithNoOneListeningStillSwapsInANewClient()
        {
            var manager = new LanguageClientManager(VisualStudioHost.Get<ITextDocumentFactoryService>(), VisualStudioHost.Get<ICopilotOutputWindow>(),
                VisualStudioHost.Get<IStatusManager>(), new ProductConfigFake(), VisualStudioHost.Get<INotificationManager>());
            // Kept for a reference comparison, because the restart must put a different client
            // object in place.
            var first = manager.Client;

            manager.TryRestartAgent();

            Assert.NotSame(first, manager.Client);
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
            // The initialize line must show only through server-log and never also as a stderr
            // line, or each line would appear twice.
            Assert.DoesNotContain(VisualStudioHost.Lines, line => line.Contains("[LanguageServer] ") && line.Contains("initialize: client version"));
        }
    }
}
