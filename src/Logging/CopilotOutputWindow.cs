using System;
using System.ComponentModel.Composition;
using System.Threading.Tasks;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using WelriFen.Resources;

namespace WelriFen.Extension.Logging
{
    /// <summary>
    /// Writes the extension's log to its own pane of Visual Studio's output window, named for the
    /// product.
    /// </summary>
    [Export(typeof(ICopilotOutputWindow))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    internal class CopilotOutputWindow : ICopilotOutputWindow
    {
        private static readonly Guid PaneGuid = new Guid("5b3c1f4e-8d2a-4e6b-9c71-0a2f6d9e4b13");

        private IVsOutputWindowPane m_pane;

        public async Task LogMessageAsync(string message, bool logTime = true, string prefix = "")
        {
            var line = (logTime ? $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] " : "") + (string.IsNullOrEmpty(prefix) ? "" : $"[{prefix}] ") + message + Environment.NewLine;
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            GetPane()?.OutputStringThreadSafe(line);
        }

        public void ShowOutputWindow()
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            GetPane()?.Activate();
        }

        private IVsOutputWindowPane GetPane()
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            if (m_pane == null && Package.GetGlobalService(typeof(SVsOutputWindow)) is IVsOutputWindow outputWindow)
            {
                var guid = PaneGuid;
                outputWindow.CreatePane(ref guid, CopilotResource.ProductShowName, 1, 1);
                if (ErrorHandler.Succeeded(outputWindow.GetPane(ref guid, out var pane)))
                {
                    m_pane = pane;
                }
            }
            return m_pane;
        }
    }
}
