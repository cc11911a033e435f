// Stands in for the Visual Studio services that the package and its managers ask for: the shell, message
// boxes and info bars (printed), the output window (printed), the settings store (in memory) and the
// credential store (a JSON file in a folder given to the stand-in).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Connected.CredentialStorage;
using Microsoft.VisualStudio.Shell.Interop;
using Newtonsoft.Json;
using Members = System.Collections.Generic.Dictionary<string, System.Func<object[], object>>;

namespace Stubs.VisualStudio
{
    public static class Services
    {
        /// <summary>
        /// Adds the services with their plain behaviour; the credentials are kept in dataFolder.
        /// </summary>
        public static void AddStandardServices(this Host host, string dataFolder)
        {
            var infoBarHost = StandIn.Create<IVsInfoBarHost>(new Members
            {
                ["AddInfoBar"] = a => { host.Log($"[info bar] {InfoBarText(a[0])}"); return null; },
                ["RemoveInfoBar"] = a => { host.Log("[info bar] closed"); return null; },
            });
            var loadedPackages = new Dictionary<Guid, IVsPackage>();
            // Any property but these three gives null and E_INVALIDARG here, while Visual Studio
            // answers many more. Broadcast sinks are dropped and every cookie is 1, so no
            // broadcast ever arrives. LoadPackage only returns a package already in LoadedPackages
            // and fails for any other, whereas Visual Studio loads the package.
            host.Add(typeof(SVsShell), StandIn.Create<IVsShell>(new Members
            {
                ["GetProperty"] = a =>
                {
                    a[1] = (int)a[0] == (int)__VSSPROPID7.VSSPROPID_MainWindowInfoBarHost ? (host.MainWindowShown ? infoBarHost : null)
                        : (int)a[0] == (int)__VSSPROPID.VSSPROPID_Zombie ? (object)!host.MainWindowShown
                        : (int)a[0] == (int)__VSSPROPID6.VSSPROPID_ShutdownStarted ? (object)false
                        : null;
                    return a[1] == null ? VSConstants.E_INVALIDARG : VSConstants.S_OK;
                },
                ["AdviseBroadcastMessages"] = a => { a[1] = 1u; return VSConstants.S_OK; },
                ["UnadviseBroadcastMessages"] = a => VSConstants.S_OK,
                ["AdviseShellPropertyChanges"] = a => { host.ShellPropertyEvents = (IVsShellPropertyEvents)a[0]; a[1] = 1u; return VSConstants.S_OK; },
                ["UnadviseShellPropertyChanges"] = a => { host.ShellPropertyEvents = null; return VSConstants.S_OK; },
                ["IsPackageLoaded"] = a => { loadedPackages.TryGetValue((Guid)a[0], out var package); a[1] = package; return VSConstants.S_OK; },
                ["LoadPackage"] = a => { loadedPackages.TryGetValue((Guid)a[0], out var package); a[1] = package; return package == null ? VSConstants.E_FAIL : VSConstants.S_OK; },
            }));
            host.LoadedPackages = loadedPackages;
            host.Add(typeof(SVsUIShell), StandIn.Create<IVsUIShell>(new Members
            {
                ["ShowMessageBox"] = a => { host.Log($"[message box] {a[2]}: {a[3]}"); a[10] = host.MessageBoxAnswer; return VSConstants.S_OK; },
                ["GetErrorInfo"] = a => { a[0] = null; return VSConstants.S_OK; },
            }));
            host.Add(typeof(SVsInfoBarUIFactory), StandIn.Create<IVsInfoBarUIFactory>(new Members
            {
                ["CreateInfoBar"] = a =>
                {
                    // Close here does not call the advised events' OnClosed, as Visual Studio does
                    // when an info bar closes.
                    var element = StandIn.Create<IVsInfoBarUIElement>(new Members
                    {
                        ["Advise"] = b => { host.InfoBarEvents = (IVsInfoBarUIEvents)b[0]; b[1] = 1u; return VSConstants.S_OK; },
                        ["Unadvise"] = b => VSConstants.S_OK,
                        ["Close"] = b => VSConstants.S_OK,
                    });
                    InfoBars[element] = (IVsInfoBar)a[0];
                    host.InfoBar = (IVsInfoBar)a[0];
                    host.InfoBarElement = element;
                    return element;
                },
            }));
            var panes = new Dictionary<Guid, IVsOutputWindowPane>();
            host.Add(typeof(SVsOutputWindow), StandIn.Create<IVsOutputWindow>(new Members
            {
                ["CreatePane"] = a =>
                {
                    var name = (string)a[1];
                    panes[(Guid)a[0]] = StandIn.Create<IVsOutputWindowPane>(new Members
                    {
                        ["OutputStringThreadSafe"] = b => { host.Log($"[{name}] {((string)b[0]).TrimEnd()}"); return VSConstants.S_OK; },
                        ["OutputString"] = b => { host.Log($"[{name}] {((string)b[0]).TrimEnd()}"); return VSConstants.S_OK; },
                        ["Activate"] = b => VSConstants.S_OK,
                    });
                    return VSConstants.S_OK;
                },
                ["GetPane"] = a => { panes.TryGetValue((Guid)a[0], out var pane); a[1] = pane; return pane == null ? VSConstants.E_FAIL : VSConstants.S_OK; },
            }));
            // One store serves every scope and both the read-only and writable requests, so the
            // scope argument is ignored; Visual Studio keeps a separate store for each scope.
            var store = SettingsStore(new Dictionary<string, Dictionary<string, object>>());
            host.Add(typeof(SVsSettingsManager), StandIn.Create<IVsSettingsManager>(new Members
            {
                ["GetWritableSettingsStore"] = a => { a[1] = store; return VSConstants.S_OK; },
                ["GetReadOnlySettingsStore"] = a => { a[1] = store; return VSConstants.S_OK; },
                ["GetApplicationDataFolder"] = a => { a[1] = dataFolder; return VSConstants.S_OK; },
            }));
            host.Add(typeof(SVsSolution), StandIn.Create<IVsSolution>(new Members
            {
                ["GetSolutionInfo"] = a =>
                {
                    if (host.SolutionFile == null)
                    {
                        // As Visual Studio answers with no solution open: success, with no names.
                        a[0] = a[1] = a[2] = null;
                        return VSConstants.S_OK;
                    }
                    a[0] = Path.GetDirectoryName(host.SolutionFile);
                    a[1] = host.SolutionFile;
                    a[2] = Path.ChangeExtension(host.SolutionFile, ".suo");
                    return VSConstants.S_OK;
                },
            }));
            host.Add(typeof(SVsCredentialStorageService), new CredentialStore(Path.Combine(dataFolder, "credentials.json")));
            host.Add(typeof(Microsoft.Internal.VisualStudio.Shell.Interop.SVsSettingsPersistenceManager), new SettingsPersistence());
            host.Add(typeof(EnvDTE._DTE), StandIn.Create<EnvDTE80.DTE2>(new Members
            {
                ["get_Version"] = a => "17.14",
                ["get_LocaleID"] = a => 1033,
                ["get_ActiveDocument"] = a => Dte.ActiveDocument(),
            }, typeof(EnvDTE._DTE), typeof(EnvDTE.DTE)));
            host.AddBrowser();
        }

        /// <summary>
        /// The info bar's text and its actions, as the user would read them.
        /// </summary>
        private static string InfoBarText(object element)
        {
            if (!(element is IVsInfoBarUIElement ui) || !(InfoBars.TryGetValue(ui, out var model)))
            {
                return element?.ToString();
            }
            var text = string.Concat(Enumerable.Range(0, model.TextSpans.Count).Select(i => model.TextSpans.GetSpan(i).Text));
            var actions = Enumerable.Range(0, model.ActionItems.Count).Select(i => model.ActionItems.GetItem(i).Text);
            return $"{text} [{string.Join("] [", actions)}]";
        }

        private static readonly Dictionary<IVsInfoBarUIElement, IVsInfoBar> InfoBars = new Dictionary<IVsInfoBarUIElement, IVsInfoBar>();

        /// <summary>
        /// A settings store kept in memory: collections of named values.
        /// </summary>
        private static IVsWritableSettingsStore SettingsStore(Dictionary<string, Dictionary<string, object>> collections)
        {
            object Get(object[] a) => collections.TryGetValue((string)a[0], out var c) && c.TryGetValue((string)a[1], out var v) ? v : null;
            int Read(object[] a, int outIndex, object fallback)
            {
                var value = Get(a) ?? fallback;
                if (value == null)
                {
                    return VSConstants.E_INVALIDARG;
                }
                a[outIndex] = value;
                return VSConstants.S_OK;
            }
            int Write(object[] a)
            {
                if (!collections.TryGetValue((string)a[0], out var c))
                {
                    collections[(string)a[0]] = c = new Dictionary<string, object>();
                }
                c[(string)a[1]] = a[2];
                return VSConstants.S_OK;
            }
            var members = new Members
            {
                ["CollectionExists"] = a => { a[1] = collections.ContainsKey((string)a[0]) ? 1 : 0; return VSConstants.S_OK; },
                ["CreateCollection"] = a => { if (!collections.ContainsKey((string)a[0])) collections[(string)a[0]] = new Dictionary<string, object>(); return VSConstants.S_OK; },
                ["PropertyExists"] = a => { a[2] = Get(a) != null ? 1 : 0; return VSConstants.S_OK; },
                ["DeleteProperty"] = a => { if (collections.TryGetValue((string)a[0], out var c)) c.Remove((string)a[1]); return VSConstants.S_OK; },
            };
            foreach (var kind in new[] { "Bool", "Int", "UnsignedInt", "Int64", "UnsignedInt64", "String" })
            {
                members["Get" + kind] = a => Read(a, 2, null);
                members["Get" + kind + "OrDefault"] = a => Read(a, 3, a[2]);
                members["Set" + kind] = a => Write(a);
            }
            return StandIn.Create<IVsWritableSettingsStore>(members, typeof(IVsSettingsStore));
        }
    }

    /// <summary>
    /// The credential store, kept in a JSON file.
    /// </summary>
    public sealed class CredentialStore : IVsCredentialStorageService, SVsCredentialStorageService
    {
        private sealed class Credential : IVsCredential
        {
            public string FeatureName { get; set; }
            public string Resource { get; set; }
            public string UserName { get; set; }
            public string Type { get; set; }
            public string TokenValue { get; set; }
            public bool RefreshTokenValue() => true;
            public void SetTokenValue(string tokenValue) => TokenValue = tokenValue;
            public string GetProperty(string name) => null;
            public bool SetProperty(string name, string value) => false;
        }

        private readonly string m_file;

        public CredentialStore(string file)
        {
            m_file = file;
        }

        private List<Credential> Load() => File.Exists(m_file) ? JsonConvert.DeserializeObject<List<Credential>>(File.ReadAllText(m_file)) : new List<Credential>();

        private void Save(List<Credential> credentials)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(m_file));
            File.WriteAllText(m_file, JsonConvert.SerializeObject(credentials, Formatting.Indented));
        }

        private static bool Same(IVsCredentialKey a, IVsCredentialKey b) =>
            a.FeatureName == b.FeatureName && a.Resource == b.Resource && a.UserName == b.UserName && a.Type == b.Type;

        public IVsCredential Add(IVsCredentialKey credentialKey, string credentialValue)
        {
            var credentials = Load();
            credentials.RemoveAll(c => Same(c, credentialKey));
            var credential = new Credential { FeatureName = credentialKey.FeatureName, Resource = credentialKey.Resource, UserName = credentialKey.UserName, Type = credentialKey.Type, TokenValue = credentialValue };
            credentials.Add(credential);
            Save(credentials);
            return credential;
        }

        public IVsCredential Retrieve(IVsCredentialKey credentialKey) => Load().FirstOrDefault(c => Same(c, credentialKey));

        public IEnumerable<IVsCredential> RetrieveAll(string featureName) => Load().Where(c => c.FeatureName == featureName).ToList();

        public bool Remove(IVsCredentialKey credentialKey)
        {
            var credentials = Load();
            var removed = credentials.RemoveAll(c => Same(c, credentialKey)) > 0;
            Save(credentials);
            return removed;
        }

        public IVsCredentialKey CreateCredentialKey(string featureName, string resource, string userName, string type) =>
            new Credential { FeatureName = featureName, Resource = resource, UserName = userName, Type = type };
    }
}
