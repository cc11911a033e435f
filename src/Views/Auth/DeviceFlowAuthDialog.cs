/*
 * Shows a window for signing in with a device code and removes its system menu once the native
 * window exists. The constructor copies the user code and verification address from the
 * device-code response into a view model. It copies the device code, expiry and polling interval
 * into token parameters. Both go to a hosted DeviceFlowOTCWindow, which becomes the whole window
 * content. The style change is made in OnSourceInitialized because the window handle is not
 * available before then.
 */
using WelriFen.Extension.Auth;
using WelriFen.Extension.Languages.Contracts.Extend;
using WelriFen.Extension.Logging;
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace WelriFen.Extension.Views.Auth
{
    /// <summary>
    /// OAuth Device Flow 认证授权页面
    /// 使用设备码（Device Code）展示给用户
    /// </summary>
    internal class DeviceFlowAuthDialog : Window
    {
        /// <summary>
        /// Win32 call that reads one of the window's long values, used here to fetch the current
        /// style bits.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        /// <summary>
        /// Win32 call that writes the value back, so the style can be changed after WPF has created
        /// the window.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        private const int GWL_STYLE = -16;
        private const int WS_SYSMENU = 0x80000;

        public DeviceFlowAuthDialog(IAuthenticationManager authenticationManager,
            ICopilotOutputWindow outputWindow,
            OAuthDeviceCodeResponse deviceFlowInit)
        {
            Title = "登录工蜂 Copilot";
            SizeToContent = SizeToContent.WidthAndHeight;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            ResizeMode = ResizeMode.NoResize;

            // 创建 ViewModel 并设置设备码
            var viewModel = new DeviceFlowOTCWindow.ControlDataContext
            {
                OneTimeCode = deviceFlowInit.UserCode,
                VerificationUri = deviceFlowInit.VerificationUri
            };

            // The dialog itself is passed in along with the view model and services, and the
            // device-flow values are copied into ConfirmParams.
            var deviceFlowOTCWindow = new DeviceFlowOTCWindow(viewModel, authenticationManager, outputWindow, this)
            {
                ConfirmParams = new OAuthDeviceTokenParams
                {
                    DeviceCode = deviceFlowInit.DeviceCode,
                    UserCode = deviceFlowInit.UserCode,
                    ExpiresAt = deviceFlowInit.ExpiresAt,
                    IntervalMs = deviceFlowInit.IntervalMs
                }
            };

            // The hosted control is the only content, so with SizeToContent set the window takes
            // the control's size.
            this.Content = deviceFlowOTCWindow;
        }

        /// <summary>
        /// Remove the system menu (and its title bar buttons) from the window
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            // The handle is valid here because WPF raises OnSourceInitialized after the native
            // window has been created.
            var hwnd = new WindowInteropHelper(this).Handle;
            // The current style is read and masked with ~WS_SYSMENU, so only bit 0x80000 is
            // cleared and every other style bit is kept.
            SetWindowLong(hwnd, GWL_STYLE,
                GetWindowLong(hwnd, GWL_STYLE) & ~WS_SYSMENU);
        }
    }
}
