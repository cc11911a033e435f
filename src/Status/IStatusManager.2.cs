using System;
using WelriFen.Extension.Auth;
using WelriFen.Extension.Languages.Contracts.Extend;

namespace WelriFen.Extension.Status
{
    /// <summary>
    /// Holds extension status and raises StatusChange and AuthChange when they move.
    /// </summary>
    internal interface IStatusManager
    {
        event EventHandler<StatusManager.STATUS> StatusChange;

        event EventHandler<bool> AuthChange;

        /// <summary>
        /// Reports whether the language server started.
        /// </summary>
        void StartLsp(bool success);

        StatusManager.STATUS GetStatus();

        void Loading(bool loading);

        void RefreshDocumentDidOpen();

        /// <summary>
        /// Set after construction, so GetAuthenticationManager returns only what was set here.
        /// </summary>
        void SetAuthenticationManager(IAuthenticationManager authenticationManager);

        IAuthenticationManager GetAuthenticationManager();

        void SetNewVersion(NewVersion newVersion);

        NewVersion GetNewVersion();

        void SetActivated(bool activated);

        bool IsActivated();
    }
}
