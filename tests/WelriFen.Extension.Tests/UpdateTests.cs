using System;
using System.ComponentModel.Design;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell;
using WelriFen.Extension.Auth;
using WelriFen.Extension.Commands;
using WelriFen.Extension.Languages;
using WelriFen.Extension.Languages.Contracts.Extend;
using WelriFen.Extension.Logging;
using WelriFen.Extension.ProductConfig;
using WelriFen.Extension.Status;
using WelriFen.Resources;
using Xunit;

namespace WelriFen.Extension.Tests
{
    public class UpdateTests
    {
        [Fact]
        public async Task ANewerVersionIsAnnouncedAndTheInfoBarsUpdateDownloadsItsFileForTheInstaller()
        {
            var vs = VisualStudioHost.Instance;
            var status = VisualStudioHost.Get<IStatusManager>();
            var manager = VisualStudioHost.Get<ILanguageClientManager>();
            await RunningClient.StartedAsync();
            // Deleted first, so the byte comparison below can only pass on a file written by this
            // run.
            var installer = Path.Combine(Path.GetTempPath(), CopilotResource.InstallerTempFolder, CopilotResource.InstallerFileName);
            if (File.Exists(installer))
            {
                File.Delete(installer);
            }
            try
            {
                // The server announces a newer version after initialized and with each check; the
                // check brings the update's info bar in front of the sign-in one.
                Assert.True((await manager.CheckUpdateAsync(new CheckUpdateParams())).Result);
                // Waits for an info bar whose single action has the update text, since the sign-in
                // info bar may have been shown before it.
                await VisualStudioHost.WaitUntilAsync(() => vs.Host.InfoBar?.ActionItems.Count == 1 && vs.Host.InfoBar.ActionItems.GetItem(0).Text == "立即更新", "the update's info bar");
                var version = status.GetNewVersion();
                Assert.Equal("1.1.0", version.Version);
                Assert.Contains(VisualStudioHost.Lines, line => line == "[info bar] WelriFen Copilot 发现新版本 1.1.0，立即更新？ [立即更新]");

                vs.Host.ClickInfoBarAction("立即更新");
                // Once the status is back at STOP_LOADING, the download has finished, and the
                // file's bytes must equal what DistUrl serves.
                await VisualStudioHost.WaitUntilAsync(() => status.GetStatus() == StatusManager.STATUS.STOP_LOADING, "the update's end");
                Assert.Equal(new WebClient().DownloadData(version.DistUrl), File.ReadAllBytes(installer));
                Assert.Contains(VisualStudioHost.Lines, line => line.EndsWith("[UPDATE] Installing: 1.1.0 ..."));
            }
            finally
            {
                File.Delete(installer);
            }
        }

        /// <summary>
        /// The exact line the host prints for the already-latest message box; ClickAsync counts how
        /// often it appears.
        /// </summary>
        private const string AlreadyLatest = "[message box] 检查更新: 当前已经是最新版本，无需更新。";

        [Fact]
        public async Task CheckForUpdateSaysAlreadyLatestWhenTheConfigurationDisablesUpdatesOrNoneIsNewer()
        {
            var vs = VisualStudioHost.Instance;
            var manager = VisualStudioHost.Get<ILanguageClientManager>();
            var config = VisualStudioHost.Get<IProductionConfigurationManager>();
            await RunningClient.StartedAsync();
            // The command as CommandManager registers it; its click never reads the chat manager,
            // which holds a WebView2 and does not load under Mono.
            var commands = new OleMenuCommandService(vs.Host);
            var checkUpdate = new CheckUpdateCommand(commands, null, config, VisualStudioHost.Get<IAuthenticationManager>(), manager, VisualStudioHost.Get<ICopilotOutputWindow>());
            vs.MainThread.Run(checkUpdate.RegisterAsync);
            // Counts the existing lines before clicking, so a line left by an earlier click or
            // test cannot satisfy the wait; the command is found by id 65 in CommandManager's
            // command set.
            async Task ClickAsync(string what)
            {
                var shown = VisualStudioHost.Lines.Count(line => line == AlreadyLatest);
                vs.MainThread.Send(_ => commands.FindCommand(new CommandID(CommandManager.CommandSet, 65)).Invoke(), null);
                await VisualStudioHost.WaitUntilAsync(() => VisualStudioHost.Lines.Count(line => line == AlreadyLatest) > shown, what);
            }
            // An empty edit writes the settings back unchanged and returns a copy of the whole
            // server section, which the finally block uses to restore it.
            var original = RunningClient.EditServerSettings(_ => { });
            try
            {
                // Disabled: no request goes out (the server would answer that 1.1.0 is newer).
                RunningClient.EditServerSettings(s => s["productConfiguration"]["productFeatures"]["isDisableUpDate"] = true);
                // The client only rereads the product configuration when asked, so each edit is
                // followed by a load before the click.
                await config.LoadProductConfigAsync();
                Assert.True(config.IsDisableUpDate());
                await ClickAsync("the message box with updates disabled");

                RunningClient.EditServerSettings(s =>
                {
                    s["productConfiguration"]["productFeatures"]["isDisableUpDate"] = false;
                    // With the announced latest version equal to the package's own, the server's
                    // check reports up to date.
                    s["latestVersion"]["version"] = ThisAssembly.PackageVersion;
                });
                await config.LoadProductConfigAsync();
                Assert.False(config.IsDisableUpDate());
                await ClickAsync("the message box with no newer version");
                // The server's log line shows that a request did go out in this case, unlike in
                // the disabled one.
                Assert.Contains(VisualStudioHost.Lines, line => line.EndsWith($"[SERVER] [INFO] update check: client {ThisAssembly.PackageVersion}, latest {ThisAssembly.PackageVersion}: up to date"));
            }
            finally
            {
                // Replace puts back the whole section captured before any change, and the reload
                // brings the client's configuration in line with it.
                RunningClient.EditServerSettings(s => s.Replace(original));
                await config.LoadProductConfigAsync();
            }
        }
    }
}
