// Stands in for Visual Studio's service provider: the services that the package and its managers ask
// for, each doing the plain work of its kind here (printing, keeping values in memory or in a file).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using IOleServiceProvider = Microsoft.VisualStudio.OLE.Interop.IServiceProvider;
using IComAsyncServiceProvider = Microsoft.VisualStudio.Shell.Interop.COMAsyncServiceProvider.IAsyncServiceProvider;

namespace Stubs.VisualStudio
{
    public sealed class Host : IOleServiceProvider, System.IServiceProvider, IAsyncServiceProvider2, IComAsyncServiceProvider,
        IProfferAsyncService, IAsyncProgressCallback, SVsServiceProvider, SAsyncServiceProvider
    {
        private readonly Dictionary<Guid, object> m_services = new Dictionary<Guid, object>();

        public MainThread MainThread { get; }

        public VsTaskScheduler TaskScheduler { get; }

        /// <summary>
        /// Every line the stand-in prints goes through here.
        /// </summary>
        public Action<string> Log { get; set; } = Console.WriteLine;

        /// <summary>
        /// What the user answers to a message box (1 is OK).
        /// </summary>
        public int MessageBoxAnswer { get; set; } = 1;

        /// <summary>
        /// The solution the user has open; null while none is.
        /// </summary>
        public string SolutionFile { get; set; }

        /// <summary>
        /// The packages loaded, for IVsShell.LoadPackage.
        /// </summary>
        public Dictionary<Guid, IVsPackage> LoadedPackages { get; set; }

        /// <summary>
        /// The info bar shown last, so that its actions can be clicked as the user would.
        /// </summary>
        public IVsInfoBar InfoBar { get; set; }

        public IVsInfoBarUIElement InfoBarElement { get; set; }

        public IVsInfoBarUIEvents InfoBarEvents { get; set; }

        /// <summary>
        /// False while Visual Studio starts: the shell has no info bar host yet (ShowMainWindow ends that).
        /// </summary>
        public bool MainWindowShown { get; set; } = true;

        public IVsShellPropertyEvents ShellPropertyEvents { get; set; }

        /// <summary>
        /// The shell leaves its start-up state and tells the listener to shell property changes, on the main thread.
        /// </summary>
        public void ShowMainWindow()
        {
            MainWindowShown = true;
            MainThread.Send(_ => ShellPropertyEvents?.OnShellPropertyChange((int)__VSSPROPID.VSSPROPID_Zombie, false), null);
        }

        /// <summary>
        /// Clicks the action of the last info bar that has this text.
        /// </summary>
        public void ClickInfoBarAction(string text)
        {
            var action = Enumerable.Range(0, InfoBar.ActionItems.Count).Select(i => InfoBar.ActionItems.GetItem(i)).First(a => a.Text == text);
            MainThread.Send(_ => InfoBarEvents.OnActionItemClicked(InfoBarElement, action), null);
        }

        public Host(MainThread mainThread)
        {
            MainThread = mainThread;
            TaskScheduler = new VsTaskScheduler(mainThread);
            Add(typeof(SVsTaskSchedulerService), TaskScheduler);
            Add(typeof(SAsyncServiceProvider), this);
            Add(typeof(SVsActivityLog), StandIn.Create<IVsActivityLog>(new Dictionary<string, Func<object[], object>>
            {
                ["LogEntry"] = a => { Log($"[activity log] {a[1]}: {a[2]}"); return VSConstants.S_OK; },
                ["LogEntryGuid"] = a => { Log($"[activity log] {a[1]}: {a[2]}"); return VSConstants.S_OK; },
                ["LogEntryHr"] = a => { Log($"[activity log] {a[1]}: {a[2]} (0x{a[3]:x})"); return VSConstants.S_OK; },
                ["LogEntryGuidHr"] = a => { Log($"[activity log] {a[1]}: {a[2]} (0x{a[4]:x})"); return VSConstants.S_OK; },
                ["LogEntryPath"] = a => { Log($"[activity log] {a[1]}: {a[2]} {a[3]}"); return VSConstants.S_OK; },
            }));
        }

        /// <summary>
        /// Offers a service under the GUID of its service type, as Visual Studio's services are found.
        /// </summary>
        public void Add(Type serviceType, object service) => m_services[serviceType.GUID] = service;

        public object GetService(Type serviceType) => GetService(serviceType.GUID);

        private object GetService(Guid guid) => m_services.TryGetValue(guid, out var service) ? service : null;

        public int QueryService(ref Guid guidService, ref Guid riid, out IntPtr ppvObject)
        {
            var service = GetService(guidService);
            ppvObject = IntPtr.Zero;
            if (service == null)
            {
                return VSConstants.E_NOINTERFACE;
            }
            ppvObject = Marshal.GetIUnknownForObject(service);
            return VSConstants.S_OK;
        }

        public Task<object> GetServiceAsync(Type serviceType) => Task.FromResult(GetService(serviceType));

        public Task<object> GetServiceAsync(Type serviceType, bool swallowExceptions) => Task.FromResult(GetService(serviceType));

        public IVsTask QueryServiceAsync(ref Guid guidService)
        {
            var source = TaskScheduler.CreateTaskCompletionSource();
            source.SetResult(GetService(guidService));
            return source.Task;
        }

        public uint ProfferAsyncService(ref Guid rguidService, IComAsyncServiceProvider psp)
        {
            var guid = rguidService;
            m_services[guid] = psp.QueryServiceAsync(ref guid);
            return (uint)m_services.Count;
        }

        public void RevokeAsyncService(uint dwCookie)
        {
        }

        public IAsyncProgressCallback GetServiceProgressCallback() => this;

        public void ReportProgress(ref Guid guidService, string szWaitMessage, string szProgressText, int iCurrentStep, int iTotalSteps) =>
            Log($"[progress] {szWaitMessage} {szProgressText}");
    }
}
