using WelriFen.Extension.Auth;
using WelriFen.Extension.Utilities;
using WelriFen.Extension.Logging;
using WelriFen.Extension.Languages.Contracts.Extend;
using WelriFen.Resources;
using Microsoft.VisualStudio.Shell;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Threading;
using System.Threading.Tasks;
using System.ComponentModel;

namespace WelriFen.Extension.Views.Auth
{
    #region Window

    public partial class DeviceFlowOTCWindow : UserControl
    {
        private readonly IAuthenticationManager AuthenticationManager;
        private readonly Window ParentWindow;
        private CancellationTokenSource m_tokenSource;
        private readonly ICopilotOutputWindow OutputWindow;
        internal OAuthDeviceTokenParams ConfirmParams { private get; set; }
        internal ControlDataContext DataBinder { get; private set; }

        internal DeviceFlowOTCWindow(ControlDataContext dataBinder, IAuthenticationManager manager, ICopilotOutputWindow outputWindow, Window hostDialog)
        {
            InitializeComponent();
            DataBinder = dataBinder;
            DataContext = dataBinder;
            AuthenticationManager = manager;
            ParentWindow = hostDialog;
            OutputWindow = outputWindow;
        }

        /// <summary>
        /// Runs the wait for the user to finish sign-in in the browser, then closes the host dialog
        /// with DialogResult set to whether confirmation succeeded. Cancellation or failure both
        /// close it with false.
        /// </summary>
        internal async Task OnConfirmDeviceAuthAsync()
        {
            // confirm auth: wait for user to input one-time code
            m_tokenSource?.Cancel();
            // A new source per attempt, so a later click cannot be ended by an earlier attempt's
            // token and Cancel_Click always reaches the current wait.
            m_tokenSource = new CancellationTokenSource();

            bool result = false;
            await ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
            {
                try
                {
                    // A cancelled wait is swallowed without logging, since it comes from the user
                    // pressing Cancel; any other exception is logged and leaves result false.
                    result = await AuthenticationManager.ConfirmDeviceAuthAsync(ConfirmParams, m_tokenSource.Token);
                }
                catch (TaskCanceledException) {}
                catch (Exception exception)
                {
                    await OutputWindow.LogMessageAsync("Failed to confirm device auth. " + ExceptionUtilities.GetExceptionMessageSimple(exception), true);
                }
            });

            // DialogResult and Close touch WPF objects, so they must run on the UI thread even
            // though this method is started from Task.Run.
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            ParentWindow.DialogResult = result;
            ParentWindow.Close();
        }

        /// <summary>
        /// Handler for the "Copy and open" button. Flags are set first so the button disables and
        /// the progress bar shows before any slow call.
        /// </summary>
        private void HandleConfirmDeviceAuth(object sender, RoutedEventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            DataBinder.IsConfirming = true;
            DataBinder.IsWaitingForClick = false;

            // Clipboard and browser failures are caught separately so one failing does not stop
            // the other, and neither stops the confirmation wait; the flags show an inline message
            // instead.
            try
            {
                System.Windows.Clipboard.SetText(DataBinder.OneTimeCode);
            }
            catch (Exception ex)
            {
                DataBinder.IsClipboardError = true;
                OutputWindow.LogMessageAsync("Failed to set clipboard. " + ExceptionUtilities.GetExceptionMessageSimple(ex), true);
            }

            try
            {
                VsShellUtilities.OpenBrowser(DataBinder.VerificationUri);
            }
            catch (Exception ex)
            {
                DataBinder.IsBrowserError = true;
                OutputWindow.LogMessageAsync("Failed to open browser. " + ExceptionUtilities.GetExceptionMessageSimple(ex), true);
            }

            // Started on a pool thread and not awaited, so the click handler returns at once and
            // the UI stays responsive while waiting.
            _ = Task.Run(() => OnConfirmDeviceAuthAsync());
        }


        private void Cancel_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            // Only cancels when a wait was started; before the first click there is no token to
            // cancel and the dialog simply closes.
            if (DataBinder.IsConfirming)
            {
                m_tokenSource?.Cancel();
            }
            ParentWindow.Close();
        }

        /// <summary>
        /// Provide binding between control UI and ViewModel
        /// </summary>
        internal class ControlDataContext : INotifyPropertyChanged
        {
            #region binded property
            private bool m_isClipboardError = false;
            private bool m_isBrowserError = false;
            private bool m_isConfirming = false;
            /// <summary>
            /// Starts true so the button is enabled until the first click; IsConfirming and
            /// IsWaitingForClick are flipped together in the click handler.
            /// </summary>
            private bool m_isWaitingForClick = true;
            private string m_oneTimeCode;
            private string m_verificationUri;

            public event PropertyChangedEventHandler PropertyChanged;

            public bool IsClipboardError
            {
                get { return m_isClipboardError; }
                internal set
                {
                    m_isClipboardError = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsClipboardError"));
                }
            }

            public bool IsBrowserError
            {
                get { return m_isBrowserError; }
                internal set
                {
                    m_isBrowserError = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsBrowserError"));
                }
            }

            public bool IsConfirming
            {
                get { return m_isConfirming; }
                internal set
                {
                    m_isConfirming = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsConfirming"));
                }
            }

            public bool IsWaitingForClick
            {
                get { return m_isWaitingForClick; }
                internal set
                {
                    m_isWaitingForClick = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsWaitingForClick"));
                }
            }

            /// <summary>
            /// The text copied in clipboard to be pasted when authorizing the application.
            /// </summary>
            public string OneTimeCode
            {
                get { return m_oneTimeCode; }
                set
                {
                    m_oneTimeCode = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("OneTimeCode"));
                }
            }

            /// <summary>
            /// Verification web-page for sign-in into the service.
            /// </summary>
            public string VerificationUri
            {
                get { return m_verificationUri; }
                set
                {
                    m_verificationUri = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("VerificationUri"));
                }
            }

            #endregion
        }
    }

    #endregion
}
