// Stands in for a running Visual Studio: its main thread, its services and its MEF host, set up as
// Visual Studio sets them up before it loads an extension, and its editor (Editor.cs, EditorView.cs,
// Suggestions.cs). The start program and the tests use it.
using System;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using WelriFen.Extension;

namespace Stubs.VisualStudio
{
    public sealed class Instance
    {
        private static Instance s_current;

        public static Instance Current => s_current;

        public TextDocumentFactoryService TextDocumentFactoryService { get; } = new TextDocumentFactoryService();

        public SuggestionService SuggestionService { get; } = new SuggestionService();

        public MainThread MainThread { get; }

        public Host Host { get; }

        public ComponentModel ComponentModel { get; }

        public LanguageClientBroker Broker { get; } = new LanguageClientBroker();

        /// <summary>
        /// Visual Studio runs once in a process; so does the stand-in (ThreadHelper keeps one main
        /// thread). A second call returns the first instance.
        /// </summary>
        public static Instance Start(string dataFolder, Action<string> log = null)
        {
            return s_current ?? new Instance(dataFolder, log ?? Console.WriteLine);
        }

        private Instance(string dataFolder, Action<string> log)
        {
            MainThread = new MainThread();
            Host = new Host(MainThread) { Log = log };
            Broker.Log = log;
            Host.AddStandardServices(dataFolder);
            log("[host] main thread, JoinableTaskContext and services ready");
            MainThread.Send(_ => ServiceProvider.CreateFromSetSite(Host), null);
            s_current = this;
            ComponentModel = new ComponentModel(typeof(CopilotPackage).Assembly, typeof(HostExports));
            Host.Add(typeof(SComponentModel), ComponentModel);
            foreach (var type in ComponentModel.Unloadable.Where(t => !t.IsNested))
            {
                log($"[host] not loadable under Mono (WPF): {type.FullName}");
            }
            foreach (var rejected in ComponentModel.Rejected)
            {
                log($"[host] MEF part rejected: {rejected.Split('\n')[0]}");
            }
        }

        /// <summary>
        /// Loads the package as Visual Studio does: IAsyncLoadablePackageInitialize.Initialize from a
        /// background thread, then, once its task is done, IVsPackage.SetSite on the main thread. The
        /// framework queues OnAfterPackageLoadedAsync itself when InitializeAsync returns.
        /// </summary>
        public CopilotPackage LoadPackage()
        {
            var package = new CopilotPackage();
            Host.LoadedPackages[new Guid(CopilotPackage.PackageGuidString)] = package;
            try
            {
                LoadPackage(package);
            }
            catch (Exception ex) when (ComponentModel.LastFailure != null)
            {
                // The task that Visual Studio gets back carries only an HRESULT; the reason is kept
                // by the component model.
                throw new InvalidOperationException(ComponentModel.LastFailure, ex);
            }
            return package;
        }

        private void LoadPackage(CopilotPackage package)
        {
            var initialize = System.Threading.Tasks.Task.Run(() =>
            {
                Host.Log("[host] IAsyncLoadablePackageInitialize.Initialize, from a thread-pool thread");
                return ((IAsyncLoadablePackageInitialize)package).Initialize(Host, Host, Host);
            }).GetAwaiter().GetResult();
            ((VsTask)initialize).Task.GetAwaiter().GetResult();
            MainThread.Send(_ =>
            {
                Host.Log("[host] IVsPackage.SetSite, on the main thread");
                ((IVsPackage)package).SetSite(Host);
            }, null);
        }
    }
}
