using Microsoft.VisualStudio.Imaging;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Threading.Tasks;
using ErrorHandler = Microsoft.VisualStudio.ErrorHandler;
using IServiceProvider = System.IServiceProvider;
using WelriFen.Extension.Logging;

namespace WelriFen.Extension.Notifications
{
    #region NotificationManager

    [Export(typeof(INotificationManager))]
    class NotificationManager : INotificationManager, IVsInfoBarUIEvents
    {
        /// <summary>
        /// At most one info bar is shown; showing a new one closes the previous one first.
        /// </summary>
        private IVsInfoBarUIElement m_infoBar;

        [Import] internal SVsServiceProvider ServiceProvider { get; set; }

        [Import]
        private readonly ICopilotOutputWindow OutputWindow;
        private IVsShell m_vsShell;
        private IVsInfoBarHost m_infoBarHost;
        private IVsInfoBarUIFactory m_infoBarFactory;
        /// <summary>
        /// Zero means "not advised"; CloseInfoBar relies on this to skip Unadvise.
        /// </summary>
        private uint m_infoBarCookie = 0;
        private uint m_shellPropertyEventsCookie = 0;

        /// <summary>
        /// Show MessageBoxAsync
        /// </summary>
        /// <param name="title">The Title</param>
        /// <param name="message">The message</param>
        /// <param name="icon">The icon</param>
        /// <param name="msgButton">The message button</param>
        /// <param name="defaultButton">The default button</param>
        /// <returns>The result</returns>
        public async Task<int> ShowMessageBoxAsync(
          string title,
          string message,
          OLEMSGICON icon = OLEMSGICON.OLEMSGICON_NOICON,
          OLEMSGBUTTON msgButton = OLEMSGBUTTON.OLEMSGBUTTON_OK,
          OLEMSGDEFBUTTON defaultButton = OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST)
        {
            // IVsUIShell must be called on the UI thread.
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

            try
            {
                IVsUIShell vsUiShell = (IVsUIShell)ServiceProvider.GetService(typeof(SVsUIShell));

                // Returns 0 whenever the shell service is missing or the call throws, so callers
                // cannot tell that apart from a real button result of 0.
                if (vsUiShell == null) return 0;

                var clsid = Guid.Empty;
                vsUiShell.ShowMessageBox(0, ref clsid, title, message, null, 0, msgButton, defaultButton, icon, 0, out var result);

                return result;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Show InfoBarAsync
        /// </summary>
        /// <param name="message"></param>
        /// <param name="actions"></param>
        /// <returns></returns>
        public async Task ShowInfoBarAsync(string message, KeyValuePair<string, Action>[] actions)
        {
            // Uses the shutdown token so the switch is abandoned if Visual Studio is closing.
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(VsShellUtilities.ShutdownToken);

            try
            {
                if (m_infoBar != null)
                {
                    CloseInfoBar();
                }

                m_vsShell = ServiceProvider.GetService<SVsShell, IVsShell>();
                m_infoBarFactory = ServiceProvider.GetService<SVsInfoBarUIFactory, IVsInfoBarUIFactory>();

                if (m_vsShell == null || m_infoBarFactory == null) return;

                InfoBarModel model = new(message, WrapForActions(actions), KnownMonikers.StatusInformation, isCloseButtonVisible: true);

                m_infoBar = m_infoBarFactory.CreateInfoBar(model);
                m_infoBar.Advise(this, out m_infoBarCookie);
                // If the main window host is not available yet, the code subscribes to shell
                // property changes instead of attaching now.
                if (ErrorHandler.Succeeded(m_vsShell.GetProperty((int)__VSSPROPID7.VSSPROPID_MainWindowInfoBarHost, out var value)))
                {
                    if (value is IVsInfoBarHost infoBarHost)
                    {
                        m_infoBarHost = infoBarHost;
                        m_infoBarHost.AddInfoBar(m_infoBar);
                    }
                }
                else
                {
                    // The cast requires this class to also implement IVsShellPropertyEvents; the
                    // shown class declaration does not list it, and the surrounding catch swallows
                    // any exception here.
                    m_vsShell.AdviseShellPropertyChanges((IVsShellPropertyEvents)(object)this, out m_shellPropertyEventsCookie);
                }
            }
            catch { }
        }

        /// <summary>
        /// Closes the info bar.
        /// </summary>
        public void CloseInfoBar(bool closeView = true)
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            if (m_infoBar == null)
            {
                return;
            }

            if (m_infoBarCookie != 0)
            {
                m_infoBar.Unadvise(m_infoBarCookie);
                m_infoBarCookie = 0;
            }

            if (closeView)
            {
                m_infoBar.Close();
            }

            m_infoBar = null;
        }

        public void OnClosed(IVsInfoBarUIElement infoBarUIElement)
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            CloseInfoBar(closeView: false);
        }

        public void OnActionItemClicked(IVsInfoBarUIElement infoBarUIElement, IVsInfoBarActionItem actionItem)
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            ((Action)actionItem.ActionContext)();
        }

        /// <summary>
        /// A null actions array yields no links, giving a bar with only the close button. Being an
        /// iterator, the thread check runs when the model enumerates it, not when this is called.
        /// </summary>
        private IEnumerable<IVsInfoBarActionItem> WrapForActions(KeyValuePair<string, Action>[] actions)
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            if (actions is not null)
            {
                foreach (var action in actions)
                {
                    yield return new InfoBarHyperlink(action.Key, action.Value);
                }
            }
        }
    }

    #endregion
}
