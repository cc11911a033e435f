using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Internal.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Settings;
using Newtonsoft.Json.Linq;
using WelriFen.Extension.Options;
using WelriFen.Extension.ProductConfig;
using WelriFen.Extension.Status;
using Xunit;

namespace WelriFen.Extension.Tests
{
    public class OptionsTests
    {
        // Mono runs a type's static initializer when it compiles a method that names the field; this
        // getter is compiled once the Visual Studio stand-in (ThreadHelper's main thread) runs.
        private static CopilotOptions Options => CopilotOptions.Instance;

        private static ISettingsManager Store => (ISettingsManager)VisualStudioHost.Instance.Host.GetService(typeof(SVsSettingsPersistenceManager));

        private static readonly string[] Names = { "AutoCodeCompletion", "CodelensForComments", "NextEditSuggestions" };

        [Fact]
        public async Task OptionsAreSavedToAndLoadedFromVisualStudiosSettingsAndAutoCompletionFollows()
        {
            var status = VisualStudioHost.Get<IStatusManager>();
            var options = Options;
            await options.EnsureInitializedAsync();
            var changed = new ConcurrentQueue<string>();
            options.PropertyChanged += (_, e) => changed.Enqueue(e.PropertyName);
            try
            {
                // As the options page applies: each box's value, then all of them in one batch
                // (a user's true is stored as 1, a user's false as 2).
                options.SetUserValue("AutoCodeCompletion", true, false, saveToStore: false);
                options.SetUserValue("CodelensForComments", true, false, saveToStore: false);
                options.SetUserValue("NextEditSuggestions", true, true, saveToStore: false);
                options.SaveToSettingsStore(Names.Select(name => options.GetSetting<bool>(name)));
                await VisualStudioHost.WaitUntilAsync(() => Names.Select(name => Store.GetValueOrDefault($"WelriFen.Copilot.{name}", 0)).SequenceEqual(new[] { 2, 2, 1 }), "the options' save");
                Assert.False(status.IsActivated());

                // Reset in Visual Studio's settings (0: no user value): the default, true, is read back.
                await Store.SetValueAsync("WelriFen.Copilot.AutoCodeCompletion", 0, isMachineLocal: true);
                await VisualStudioHost.WaitUntilAsync(() => changed.Contains("AutoCodeCompletion"), "the option's change");
                Assert.True(status.IsActivated());
            }
            finally
            {
                foreach (var name in Names)
                {
                    options.SetUserValue(name, false, options.GetSetting<bool>(name).defaultValue);
                }
            }
        }

        [Fact]
        public async Task TheConfigurationsFeatureTogglesDecideWhetherCodelensForCommentsAndNextEditSuggestionsAreOn()
        {
            var config = VisualStudioHost.Get<IProductionConfigurationManager>();
            await RunningClient.StartedAsync();
            var options = Options;
            await options.EnsureInitializedAsync();
            var original = RunningClient.EditServerSettings(_ => { });
            try
            {
                RunningClient.EditServerSettings(s => s["productConfiguration"]["featureToggles"]["localDiffHistoryEnabled"] = true);
                await config.LoadProductConfigAsync();
                await Store.SetValueAsync("WelriFen.Copilot.NextEditSuggestions", 1, isMachineLocal: true);
                await VisualStudioHost.WaitUntilAsync(() => options.NextEditSuggestions, "next edit suggestions on");
                // The configuration says nothing of codelens for comments: on, as by default.
                Assert.True(options.CodelensForComments);

                RunningClient.EditServerSettings(s =>
                {
                    var toggles = (JObject)s["productConfiguration"]["featureToggles"];
                    toggles.Remove("localDiffHistoryEnabled");
                    toggles["enableCodelensForComments"] = false;
                });
                await config.LoadProductConfigAsync();
                // Stored as ticked, but off while the configuration does not offer it.
                Assert.False(options.NextEditSuggestions);
                Assert.False(options.CodelensForComments);
            }
            finally
            {
                RunningClient.EditServerSettings(s => s.Replace(original));
                await config.LoadProductConfigAsync();
                options.SetUserValue("NextEditSuggestions", false, false);
            }
        }
    }
}
