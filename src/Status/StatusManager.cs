/*
 * Holds one shared status value and raises StatusChange every time it is set, deriving that value
 * from the language-server start result, the sign-in state, any pending new version and the
 * code-completion option. StartLsp records whether the language server started; until it is
 * called, a failed start cannot force ERROR and RefreshDocumentDidOpen reports LOADING.
 * SetAuthenticationManager subscribes to sign-in changes, which feed m_authStatus and AuthChange.
 * Every setter that derives a status checks for a failed language-server start first, so ERROR
 * outranks sign-in and update states.
 */
using Microsoft.VisualStudio.Text.Editor;
using System;
using System.Windows.Threading;
using WelriFen.Extension.Status;
using System.ComponentModel.Composition;
using WelriFen.Extension.Logging;
using WelriFen.Extension.Auth;
using WelriFen.Extension.Options;
using WelriFen.Extension.Languages.Contracts.Extend;

namespace WelriFen.Extension.Status
{
    [Export(typeof(IStatusManager))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    internal class StatusManager : IStatusManager
    {
        /// <summary>
        /// NOT_SIGNED is fixed at 0, and the others follow in declaration order as 1 through 6.
        /// </summary>
        public enum STATUS
        {
            NOT_SIGNED = 0,
            ERROR,
            SIGNED,
            SIGNED_DEACTIVE,
            LOADING,
            STOP_LOADING,
            UPDATE,
        }
        private STATUS m_status = STATUS.NOT_SIGNED;
        /// <summary>
        /// Stays false until StartLsp runs, so the "m_lspInitFinish &amp;&amp; !m_lspStatus" checks
        /// treat a server that has not yet reported as not failed.
        /// </summary>
        private bool m_lspInitFinish = false;
        private bool m_lspStatus = false;
        private bool m_authStatus = false;
        private IAuthenticationManager m_authenticationManager = null;
        private NewVersion m_newVersion = null;
        public event EventHandler<STATUS> StatusChange;
        public event EventHandler<bool> AuthChange;
        [Import]
        private readonly ICopilotOutputWindow OutputWindow;

        public STATUS GetStatus()
        {
            return m_status;
        }
        /// <summary>
        /// Only a failed start changes the status here; a successful start keeps the current status
        /// until the next sign-in, version, activation or refresh call.
        /// </summary>
        public void StartLsp(bool success)
        {
            m_lspInitFinish = true;
            m_lspStatus = success;
            if (!m_lspStatus)
            {

                UpdateStatus(STATUS.ERROR);
            }
        }
        /// <summary>
        /// AuthChange is raised even when the status is then forced to ERROR. When signed in, a
        /// known new version gives UPDATE instead of SIGNED.
        /// </summary>
        private void OnAuthenticationStatusChange(object sender, bool isAuthed)
        {
            m_authStatus = isAuthed;
            AuthChange?.Invoke(this, m_authStatus);
            if (m_lspInitFinish && !m_lspStatus)
            {

                UpdateStatus(STATUS.ERROR);
            }
            else
            {

                UpdateStatus(m_authStatus ? (m_newVersion == null ? STATUS.SIGNED : STATUS.UPDATE) : STATUS.NOT_SIGNED);
            }
        }
        /// <summary>
        /// Until this is called, m_authStatus stays false, so SetActivated returns early and
        /// RefreshDocumentDidOpen can report at most NOT_SIGNED.
        /// </summary>
        public void SetAuthenticationManager(IAuthenticationManager authenticationManager)
        {
            m_authenticationManager = authenticationManager;
            m_authenticationManager.AuthenticationStatusChange += OnAuthenticationStatusChange;
        }
        public IAuthenticationManager GetAuthenticationManager()
        {
            return m_authenticationManager;
        }


        /// <summary>
        /// newVersion must be non-null because its Version and DistUrl go into the log message. The
        /// log call is not awaited, and the status becomes UPDATE unless the language server
        /// failed.
        /// </summary>
        public void SetNewVersion(NewVersion newVersion)
        {

            m_newVersion = newVersion;
            OutputWindow.LogMessageAsync("New version found: [" + newVersion.Version + "](" + newVersion.DistUrl + ")", logTime: true,prefix: "UPDATE");
            if (m_lspInitFinish && !m_lspStatus)
            {
                UpdateStatus(STATUS.ERROR);
            }
            else
            {
                UpdateStatus(STATUS.UPDATE);
            }
        }
        public NewVersion GetNewVersion()
        {
            return m_newVersion;
        }

        /// <summary>
        /// Does nothing while signed out. Otherwise it stores the choice in the AutoCodeCompletion
        /// option, which IsActivated reads back.
        /// </summary>
        public void SetActivated(bool activated)
        {
            if (!m_authStatus)
            {
                return;
            }
            CopilotOptions.Instance.SetUserValue("AutoCodeCompletion", true, activated, true);
            if (m_lspInitFinish && !m_lspStatus)
            {
                UpdateStatus(STATUS.ERROR);
            }
            else
            {
                UpdateStatus(activated ? STATUS.SIGNED : STATUS.SIGNED_DEACTIVE);
            }
        }
        public bool IsActivated()
        {
            return CopilotOptions.Instance.AutoCodeCompletion;
        }
        /// <summary>
        /// Skips the language-server check, so a loading state can replace ERROR.
        /// </summary>
        public void Loading(bool loading)
        {
            UpdateStatus(loading ? STATUS.LOADING : STATUS.STOP_LOADING);
        }
        /// <summary>
        /// Every status change goes through here, and handlers run synchronously on the caller's
        /// thread.
        /// </summary>
        private void UpdateStatus(STATUS status)
        {
            m_status = status;
            StatusChange?.Invoke(this, status);
        }

        /// <summary>
        /// The checks run in a fixed order and the first match wins. For example, a started server
        /// with a pending version and completion switched off gives UPDATE, not SIGNED_DEACTIVE.
        /// Completion switched off gives SIGNED_DEACTIVE even when signed out.
        /// </summary>
        public void RefreshDocumentDidOpen()
        {
            if (!m_lspInitFinish)
            {

                UpdateStatus(STATUS.LOADING);
                return;
            }
            if (!m_lspStatus)
            {
                UpdateStatus(STATUS.ERROR);
                return;
            }
            if (m_newVersion != null)
            {
                UpdateStatus(STATUS.UPDATE);
                return;
            }
            var activated = IsActivated();
            if (!activated)
            {
                UpdateStatus(STATUS.SIGNED_DEACTIVE);
                return;
            }
            UpdateStatus(m_authStatus ? STATUS.SIGNED : STATUS.NOT_SIGNED);
        }
    }

}
