using WelriFen.Extension.Auth;
using WelriFen.Extension.Logging;
using System;
using System.ComponentModel.Composition;

namespace WelriFen.Extension.Status
{

    [Export(typeof(IStatusManager))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    class StatusManager : IStatusManager
    {
        public event EventHandler<STATUS> StatusChange;
        public event EventHandler<bool> AuthChange;

        private STATUS m_status = STATUS.NOT_SIGNED;
        private bool m_lspInitFinish = false;
        private bool m_lspStatus = false;
        private bool m_authStatus = false;
        private bool m_activated = true;

        private IAuthenticationManager m_authenticationManager;
        private Languages.Contracts.Extend.NewVersion m_newVersion;

        public enum STATUS
        {
            NOT_SIGNED = 0,
            ERROR = 1,
            SIGNED = 2,
            SIGNED_DEACTIVE = 3,
            LOADING = 4,
            STOP_LOADING = 5,
            UPDATE = 6
        }

        [Import]
        private readonly ICopilotOutputWindow OutputWindow;

        public STATUS GetStatus()
        {
            return m_status;
        }
        public void StartLsp(bool success)
        {
            m_lspInitFinish = true;
            m_lspStatus = success;
            if (!m_lspStatus)
            {
                UpdateStatus(STATUS.ERROR);
            }
        }

        private void OnAuthenticationStatusChange(object sender, bool isAuthed)
        {
            this.m_authStatus = isAuthed;
            AuthChange?.Invoke(this, m_authStatus);
            if (m_lspInitFinish && !m_lspStatus)
            {
                UpdateStatus(STATUS.ERROR);
            } else
            {
                UpdateStatus(m_authStatus ? m_newVersion != null ? STATUS.UPDATE : STATUS.SIGNED : STATUS.NOT_SIGNED);
            }
            
        }

        public void SetAuthenticationManager(IAuthenticationManager authenticationManager)
        {
            m_authenticationManager = authenticationManager;
            m_authenticationManager.AuthenticationStatusChange += OnAuthenticationStatusChange;
        }

        public IAuthenticationManager GetAuthenticationManager()
        {
            return m_authenticationManager;
        }

        public void SetNewVersion(Languages.Contracts.Extend.NewVersion newVersion)
        {
            m_newVersion = newVersion;
            OutputWindow.LogMessageAsync("New version found: [" + newVersion.Version + "](" + newVersion.DistUrl + ")", true, "UPDATE");
            if (m_lspInitFinish && !m_lspStatus)
            {
                UpdateStatus(STATUS.ERROR);
            }
            else
            {
                UpdateStatus(STATUS.UPDATE);
            }
        }

        public Languages.Contracts.Extend.NewVersion GetNewVersion()
        {
            return m_newVersion;
        }

        public void SetActivated(bool activated)
        {
            m_activated = activated;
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
            return m_activated;
        }

        public void Loading(bool loading)
        {
            UpdateStatus(loading ? STATUS.LOADING : STATUS.STOP_LOADING);
        }

        private void UpdateStatus(STATUS status)
        {
            m_status = status;
            StatusChange?.Invoke(this, status);
        }

        public void RefreshDocumentDidOpen()
        {
            if (!m_lspInitFinish)
            {
                UpdateStatus(STATUS.LOADING);
            }
            else if (!m_lspStatus)
            {
                UpdateStatus(STATUS.ERROR);
            }
            else if (m_newVersion != null)
            {
                UpdateStatus(STATUS.UPDATE);
            }
            else if (!m_activated)
            {
                UpdateStatus(STATUS.SIGNED_DEACTIVE);
            }
            else if (m_authStatus)
            {
                UpdateStatus(STATUS.SIGNED);
            }
            else
            {
                UpdateStatus(STATUS.NOT_SIGNED);
            }
        }
    }
}
