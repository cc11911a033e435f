/*
 * Implements an editor margin that hosts a StatusControl and serves as that control's binding
 * source. The constructor sets the first icon and loading flags from the status manager and the
 * authentication manager. It then creates the control with itself as DataContext. After that it
 * subscribes to StatusChange, where each status change recomputes the flags and the icon and
 * raises PropertyChanged for every bound property. Dispose removes that subscription once.
 */
using WelriFen.Extension.Auth;
using WelriFen.Extension.Logging;
using WelriFen.Extension.ProductConfig;
using WelriFen.Extension.Status;
using WelriFen.Resources;
using Microsoft.VisualStudio.Text.Editor;
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Windows;

namespace WelriFen.Extension.Views.TextView
{
    internal class StatusMargin : IWpfTextViewMargin, IDisposable, INotifyPropertyChanged
    {
        internal static readonly string COPILOT_SPINNER = CopilotResource.StatusBarIcon_COPILOT_SPINNER;

        internal readonly string COPILOT_ICON_DEFAULT = CopilotResource.StatusBarIcon_COPILOT_ICON_DEFAULT;

        internal readonly string COPILOT_ICON_INACTIVE = CopilotResource.StatusBarIcon_COPILOT_ICON_INACTIVE;

        internal readonly string COPILOT_ICON_ERROR = CopilotResource.StatusBarIcon_COPILOT_ICON_ERROR;

        internal readonly string COPILOT_ICON_NOT_SIGNIN = CopilotResource.StatusBarIcon_COPILOT_ICON_NOT_SIGNIN;

        internal readonly string COPILOT_UPDATE = CopilotResource.StatusBarIcon_COPILOT_UPDATE;

        internal readonly string UPDATE = CopilotResource.StatusBarIcon_UPDATE;

        public event PropertyChangedEventHandler PropertyChanged;

        private bool m_disposedValue;

        private readonly IWpfTextView TextView;

        private readonly StatusControl Control;

        private readonly IStatusManager StatusManager;

        /// <summary>
        /// Set only through RefreshStatusIcon, so it always holds one of the four icon strings
        /// chosen there.
        /// </summary>
        public string CurrentIconPath { get; private set; }

        public string StatusTooltip
        {
            get { return CopilotResource.ProductName; }
        }

        public bool IsLoading { get; private set; }

        /// <summary>
        /// Kept as the stored opposite of IsLoading so the view can bind to it directly; each
        /// assignment updates both flags.
        /// </summary>
        public bool IsNotLoading { get; private set; }

        public bool HasUpdates { get; private set; }

        /// <summary>
        /// Computed on each read; for example, if HasUpdates is true while IsLoading is true, the
        /// result is false.
        /// </summary>
        public bool ShowRedDot => HasUpdates && !IsLoading;

        public FrameworkElement VisualElement
        {
            get { return Control; }
        }

        public double MarginSize
        {
            // Taken from the control's measured width, which stays 0 until WPF has measured the
            // control.
            get { return Control.DesiredSize.Width; }
        }

        public bool Enabled
        {
            get { return true; }
        }

        public StatusMargin(IWpfTextView textView, IStatusManager statusManager, ICopilotOutputWindow outputWindow, IProductionConfigurationManager productConfigManager)
        {
            this.TextView = textView;
            this.StatusManager = statusManager;

            // 设置初始状态图标
            RefreshStatusIcon(statusManager.GetStatus());

            var authenticationManager = StatusManager.GetAuthenticationManager();
            // With an authentication manager and config, the loading flag shows only while the
            // user is signed out. Without them the margin stays in the loading state.
            if (authenticationManager != null && productConfigManager?.GetAuthenticationConfig() != null)
            {
                this.IsLoading = !authenticationManager.IsAuthenticated;
                this.IsNotLoading = authenticationManager.IsAuthenticated;
                this.HasUpdates = false;
            }
            else
            {
                this.IsLoading = true;
                this.IsNotLoading = false;
            }

            // DataContext = this lets the control's bindings read CurrentIconPath, the loading
            // flags and ShowRedDot from this margin.
            Control = new StatusControl(statusManager, outputWindow, productConfigManager)
            {
                DataContext = this
            };

            StatusManager.StatusChange += OnStatusChange;
        }

        public ITextViewMargin GetTextViewMargin(string marginName)
        {
            // Returns this margin only for the name the provider exports under; any other name
            // gives null.
            return marginName == "WelriFenStatusMarginProvider" ? (ITextViewMargin)this : null;
        }

        protected virtual void Dispose(bool disposing)
        {
            // The flag makes a repeated Dispose do nothing, so the handler is removed only once.
            if (!m_disposedValue)
            {
                StatusManager.StatusChange -= OnStatusChange;

                m_disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        private void OnStatusChange(object sender, WelriFen.Extension.Status.StatusManager.STATUS status)
        {
            // Only STATUS.LOADING counts as loading; every other status clears the flag.
            IsLoading = status == WelriFen.Extension.Status.StatusManager.STATUS.LOADING;
            IsNotLoading = !IsLoading;

            RefreshStatusIcon(status);

            // The event names are plain strings, so they must match the property names exactly.
            // ShowRedDot is raised too because it is derived from IsLoading.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("CurrentIconPath"));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsLoading"));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsNotLoading"));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("HasUpdates"));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ShowRedDot"));
        }

        private void RefreshStatusIcon(StatusManager.STATUS status)
        {
            // ERROR and NOT_SIGNED each have their own icon. Any other status, including LOADING,
            // shows the default or inactive icon depending on IsActivated().
            if (status == WelriFen.Extension.Status.StatusManager.STATUS.ERROR)
            {
                CurrentIconPath = COPILOT_ICON_ERROR;
            }
            else if (status == WelriFen.Extension.Status.StatusManager.STATUS.NOT_SIGNED)
            {
                CurrentIconPath = COPILOT_ICON_NOT_SIGNIN;
            }
            else
            {
                CurrentIconPath = StatusManager.IsActivated() ? COPILOT_ICON_DEFAULT : COPILOT_ICON_INACTIVE;
            }
        }

    }
}
