/*
 * Drives the confirmation step of an OAuth device sign-in inside a host dialog. The confirm button
 * switches the bound state to confirming, copies the one-time code to the clipboard and opens the
 * verification address in a browser, setting a flag for either failure. It then starts
 * OnConfirmDeviceAuthAsync, which runs ConfirmDeviceAuthAsync off the UI thread with a fresh
 * cancellation source. Back on the UI thread, that method sets the dialog result to whether the
 * call completed and closes the dialog. Cancel cancels a running confirmation and closes the
 * dialog; ConfirmParams is passed on as set.
 */
using WelriFen.Extension.Auth;
using WelriFen.Extension.Languages.Contracts.Extend;
using WelriFen.Extension.Logging;
using WelriFen.Extension.Utilities;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Threading;
using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace WelriFen.Extension.Views.Auth
{
    /// <summary>
    /// DeviceFlowOTCWindow.xaml 的交互逻辑
    /// </summary>
    public partial class DeviceFlowOTCWindow : UserControl
    {
        private readonly IAuthenticationManager AuthenticationManager;
        private readonly Window ParentWindow;
        /// <summary>
        /// Each OnConfirmDeviceAuthAsync call cancels the previous source and replaces it;
        /// Cancel_Click cancels the current one.
        /// </summary>
        private CancellationTokenSource m_tokenSource;
        private readonly ICopilotOutputWindow OutputWindow;

        /// <summary>
        /// Settable from inside the assembly but readable only here, where OnConfirmDeviceAuthAsync
        /// passes it on.
        /// </summary>
        internal OAuthDeviceTokenParams ConfirmParams { private get; set; }

        /// <summary>
        /// Same object as DataContext, so changes to its flags reach the XAML bindings through
        /// PropertyChanged.
        /// </summary>
        internal DeviceFlowOTCWindow.ControlDataContext DataBinder { get; private set; }

        /// <summary>
        /// InitializeComponent runs first so the XAML elements exist before DataContext is set;
        /// hostDialog is the window this control closes when done.
        /// </summary>
        internal DeviceFlowOTCWindow(
            DeviceFlowOTCWindow.ControlDataContext dataBinder,
            IAuthenticationManager manager,
            ICopilotOutputWindow outputWindow,
            Window hostDialog)
        {
            this.InitializeComponent();
            this.DataBinder = dataBinder;
            this.DataContext = dataBinder;
            this.AuthenticationManager = manager;
            this.ParentWindow = hostDialog;
            this.OutputWindow = outputWindow;
        }

        /// <summary>
        /// The result is true only when ConfirmDeviceAuthAsync completes; a TaskCanceledException
        /// leaves it false without logging, and any other exception is logged and also leaves it
        /// false. In each case the dialog is closed with that result.
        /// </summary>
        [SuppressMessage("Microsoft.VisualStudio.Threading.Analyzers", "VSTHRD100:AvoidAsyncVoidMethods", Justification = "It used with eventhandlers")]
        internal async Task OnConfirmDeviceAuthAsync()
        {
            m_tokenSource?.Cancel();
            m_tokenSource = new CancellationTokenSource();

            bool result = false;

            await ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
            {
                // Moves to the thread pool so the wait for confirmation does not hold the UI
                // thread.
                await TaskScheduler.Default;

                try
                {
                    await AuthenticationManager.ConfirmDeviceAuthAsync(ConfirmParams, m_tokenSource.Token);
                    // result is captured by the lambda and read only after RunAsync has finished.
                    result = true;
                }
                catch (TaskCanceledException)
                {

                }
                catch (Exception ex)
                {
                    await OutputWindow.LogMessageAsync("Failed to confirm device auth. " + ExceptionUtilities.GetExceptionMessageSimple(ex));
                }
            });

            // DialogResult and Close are WPF window members and need the UI thread.
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

            this.ParentWindow.DialogResult = new bool?(result);
            this.ParentWindow.Close();
        }

        [SuppressMessage("Microsoft.VisualStudio.Threading.Analyzers", "VSTHRD100:AvoidAsyncVoidMethods", Justification = "It used with eventhandlers")]
        private void HandleConfirmDeviceAuth(object sender, RoutedEventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            // Flipping these two flags switches the bound view from waiting for the click to
            // confirming.
            this.DataBinder.IsConfirming = true;
            this.DataBinder.IsWaitingForClick = false;

            try
            {
                // Clipboard and browser failures are caught and flagged separately, and neither
                // stops the confirmation from starting below.
                Clipboard.SetText(this.DataBinder.OneTimeCode);
            }
            catch(Exception ex)
            {
                this.DataBinder.IsClipboardError = true;

                OutputWindow.LogMessageAsync("Failed to set clipboard. " + ExceptionUtilities.GetExceptionMessageSimple(ex));
            }

            try
            {
                CommonUtilities.OpenUrl(this.DataBinder.VerificationUri);
            }
            catch(Exception ex)
            {
                this.DataBinder.IsBrowserError = true;

                OutputWindow.LogMessageAsync("Failed to open browser. " + ExceptionUtilities.GetExceptionMessageSimple(ex));
            }

            // Started on the thread pool and not awaited, so the handler returns at once; the
            // dialog closes when the confirmation ends.
            Task.Run(async () => await OnConfirmDeviceAuthAsync());
        }

        [SuppressMessage("Microsoft.VisualStudio.Threading.Analyzers", "VSTHRD100:AvoidAsyncVoidMethods", Justification = "It used with eventhandlers")]
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            // Only a confirmation in progress has a token to cancel; the dialog is closed here in
            // either case.
            if (DataBinder.IsConfirming)
            {
                m_tokenSource?.Cancel();
            }

            ParentWindow.Close();
        }

        /// <summary>
        /// Bindable state for the XAML: each setter stores the value and raises PropertyChanged
        /// with the property's name, even when the value is unchanged. The four flags can be set
        /// only within the assembly, while the code and address have public setters.
        /// </summary>
        internal class ControlDataContext : INotifyPropertyChanged
        {
            private bool m_isClipboardError;
            private bool m_isBrowserError;
            private bool m_isConfirming;
            /// <summary>
            /// Starts true so the view first shows the waiting-for-click state;
            /// HandleConfirmDeviceAuth clears it.
            /// </summary>
            private bool m_isWaitingForClick = true;
            private string m_oneTimeCode;
            private string m_verificationUri;

            public event PropertyChangedEventHandler PropertyChanged;          

            public bool IsClipboardError
            {
                get
                {
                    return m_isClipboardError;
                }
                internal set
                {
                    m_isClipboardError = value;

                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsClipboardError)));
                }
            }

            public bool IsBrowserError
            {
                get
                {
                    return m_isBrowserError;
                }
                internal set
                {
                    m_isBrowserError = value;

                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsBrowserError)));
                }
            }

            public bool IsConfirming
            {
                get
                {
                    return m_isConfirming;
                }
                internal set
                {
                    m_isConfirming = value;

                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsConfirming)));
                }
            }

            public bool IsWaitingForClick
            {
                get
                {
                    return m_isWaitingForClick;
                }
                internal set
                {
                    m_isWaitingForClick = value;

                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsWaitingForClick)));
                }
            }

            /// <summary>
            /// Copied to the clipboard when the user confirms.
            /// </summary>
            public string OneTimeCode
            {
                get
                {
                    return m_oneTimeCode;
                }
                set
                {
                    m_oneTimeCode = value;

                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(OneTimeCode)));
                }
            }

            /// <summary>
            /// Opened in the browser when the user confirms.
            /// </summary>
            public string VerificationUri
            {
                get
                {
                    return m_verificationUri;
                }
                set
                {
                    m_verificationUri = value;

                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(VerificationUri)));
                }
            }
        }
    }
}
