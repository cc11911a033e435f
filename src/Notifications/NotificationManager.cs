/*
 * Shows modal message boxes and one info bar in the IDE's main window, doing all shell work on the
 * UI thread. ShowInfoBarAsync first closes any bar it still holds. It then builds a new bar from
 * the message and the label/action pairs and subscribes to the bar's events. Finally it attaches
 * the bar to the main window's info bar host; if that host can't be had yet, it listens for shell
 * property changes and OnShellPropertyChange attaches the bar later. Clicking a link runs the
 * Action stored in it, and a user close goes through OnClosed, which unsubscribes and forgets the
 * bar without closing it again.
 */
using WelriFen.Extension.Logging;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Imaging;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Threading.Tasks;

namespace WelriFen.Extension.Notifications
{

    /// <summary>
    /// MEF export that keeps at most one info bar at a time and receives its events through
    /// IVsInfoBarUIEvents, and the shell's through IVsShellPropertyEvents.
    /// </summary>
    [Export(typeof(INotificationManager))]
    internal class NotificationManager : INotificationManager, IVsInfoBarUIEvents, IVsShellPropertyEvents
    {
        /// <summary>
        /// The one bar shown or waiting for a host, or null when there is none; ShowInfoBarAsync
        /// replaces it and CloseInfoBar clears it.
        /// </summary>
        private IVsInfoBarUIElement m_infoBar;

        [Import]
        internal SVsServiceProvider ServiceProvider { get; set; }

        [Import]
        private readonly ICopilotOutputWindow OutputWindow;

        private IVsShell m_vsShell;
        private IVsInfoBarHost m_infoBarHost;
        private IVsInfoBarUIFactory m_infoBarFactory;
        /// <summary>
        /// Cookie from Advise on m_infoBar; zero means not subscribed, which CloseInfoBar checks
        /// before calling Unadvise.
        /// </summary>
        private uint m_infoBarCookie;
        /// <summary>
        /// Set only when the host was unavailable at show time, and reset to zero once
        /// OnShellPropertyChange finds the host.
        /// </summary>
        private uint m_shellPropertyEventsCookie;

        /// <summary>
        /// Returns the id of the button the shell reports, or 0 if the UI shell service is missing
        /// or the call throws; the defaults give an OK-only box with no icon.
        /// </summary>
        public async Task<int> ShowMessageBoxAsync(string title, string message, OLEMSGICON icon = OLEMSGICON.OLEMSGICON_NOICON, OLEMSGBUTTON buttonType = OLEMSGBUTTON.OLEMSGBUTTON_OK, OLEMSGDEFBUTTON defaultButton = OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST)
        {

            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

            try
            {
                var uiShell = ServiceProvider.GetService(typeof(SVsUIShell)) as IVsUIShell;
                if (uiShell == null) return 0;
                Guid clsid = Guid.Empty;
                uiShell.ShowMessageBox(0, ref clsid, title, message, null, 0, buttonType, defaultButton, icon, 0, out int result);

                return result;
            }
            catch
            {
                return 0;
            }
        }

        public async System.Threading.Tasks.Task ShowInfoBarAsync(string message, params KeyValuePair<string, Action>[] actions)
        {
            // Passing the shutdown token lets the switch to the UI thread be cancelled while the
            // IDE is closing.
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(VsShellUtilities.ShutdownToken);
            
            try
            {
                
                // Only one bar is kept: the old one is unsubscribed and closed before the field is
                // reused, so its events no longer reach this instance.
                if (m_infoBar != null)
                {
                    CloseInfoBar(true);
                }
                m_vsShell = ServiceProvider.GetService<SVsShell, IVsShell>();
                m_infoBarFactory = ServiceProvider.GetService<SVsInfoBarUIFactory, IVsInfoBarUIFactory>();

                if (m_vsShell is null || m_infoBarFactory is null)
                {
                    return;
                }

                // The last argument makes the bar show a close button, which leads to OnClosed.
                InfoBarModel infoBarModel = new InfoBarModel(message, WrapForActions(actions), KnownMonikers.StatusInformation, true);

                m_infoBar = m_infoBarFactory.CreateInfoBar(infoBarModel);

                // Advise as soon as we create. If we advise later we might miss an event.
                m_infoBar.Advise(this, out m_infoBarCookie);

                // try to get inforbar host.
                // If it fails advise for shell property change. Info bar host may be available later.

                if (ErrorHandler.Succeeded(m_vsShell.GetProperty((int)__VSSPROPID7.VSSPROPID_MainWindowInfoBarHost, out object service)))
                {
                    // If the property call succeeds but gives no host, the bar stays unattached
                    // and no property subscription is made.
                    if (service is IVsInfoBarHost host)
                    {
                        m_infoBarHost = host;
                        m_infoBarHost.AddInfoBar(m_infoBar);
                    }
                }
                else
                {
                    // With no host yet, the bar stays created and advised, and OnShellPropertyChange
                    // adds it once the host can be had.
                    m_vsShell.AdviseShellPropertyChanges(this, out m_shellPropertyEventsCookie);
                }
            }
            catch
            {

                return;
            }

        }


        /// <summary>
        /// Unsubscribes from the bar's events and forgets it; closeView decides whether Close is
        /// also called, and OnClosed passes false because the bar is already closed. Does nothing
        /// when no bar is held.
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

        /// <summary>
        /// The shell calls this on any property change; each call queries the host again, and on
        /// the first success it stops listening and adds the held bar, if any.
        /// </summary>
        public int OnShellPropertyChange(int propid, object var)
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            if (ErrorHandler.Succeeded(m_vsShell.GetProperty((int)__VSSPROPID7.VSSPROPID_MainWindowInfoBarHost, out object service)) && service is IVsInfoBarHost host)
            {
                m_vsShell.UnadviseShellPropertyChanges(m_shellPropertyEventsCookie);
                m_shellPropertyEventsCookie = 0;
                m_infoBarHost = host;
                if (m_infoBar != null)
                {
                    m_infoBarHost.AddInfoBar(m_infoBar);
                }
            }
            return VSConstants.S_OK;
        }

        public void OnClosed(IVsInfoBarUIElement infoBarUIElement)
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            CloseInfoBar(false);
        }

        public void OnActionItemClicked(IVsInfoBarUIElement infoBarUIElement, IVsInfoBarActionItem actionItem)
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            // ActionContext holds the Action that WrapForActions stored in each InfoBarHyperlink,
            // so the cast matches what was created; the action runs on the UI thread.
            var action = (Action)actionItem.ActionContext;
            action();
        }

        /// <summary>
        /// Turns each pair into a hyperlink with the key as text and the action as context; a null
        /// array gives no links. As an iterator, its body, thread check included, runs when the
        /// sequence is enumerated, not when it is called.
        /// </summary>
        private IEnumerable<IVsInfoBarActionItem> WrapForActions(KeyValuePair<string, Action>[] actions)
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            if (actions != null)
            {
                foreach (var action in actions)
                {
                    yield return new InfoBarHyperlink(action.Key, action.Value);
                }
            }
        }
    }

}
