/*
 * Shows a menu above the status control and acts on the entry the user picks. Each button click
 * clears the list and rebuilds it from the authentication config, the sign-in state and the
 * activation state. The popup opens only when that config exists. Selecting an entry closes the
 * popup and dispatches on the entry's exact text. Login and update run on a background thread,
 * with the loading state turned on before the work and off after it.
 */
using WelriFen.Extension.Auth;
using WelriFen.Extension.Logging;
using WelriFen.Extension.ProductConfig;
using WelriFen.Extension.Status;
using WelriFen.Extension.Utilities;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;

namespace WelriFen.Extension.Views.TextView
{
    public partial class StatusControl : UserControl
    {
        /// <summary>
        /// The switch in OnSelectionChanged matches on these exact strings, so menu text and
        /// dispatch change together.
        /// </summary>
        private const string ACTIVE = "启用自动补全";
        private const string DEACTIVE = "禁用自动补全";
        private const string LOGIN = "立即登录";
        private const string UPDATE = "立即更新";

        /// <summary>
        /// The popup and list are created once in InitPopup and reused by both the click handler
        /// and the selection handler.
        /// </summary>
        internal Popup m_popup;

        internal ListBox m_listBox;

        internal readonly IStatusManager StatusManager;

        internal readonly ICopilotOutputWindow OutputWindow;

        internal readonly IProductionConfigurationManager ProductConfigManager;

        internal StatusControl(IStatusManager statusManager, ICopilotOutputWindow outputWindow, IProductionConfigurationManager productConfigManager)
        {
            InitializeComponent();
            this.StatusManager = statusManager;
            this.OutputWindow = outputWindow;
            this.ProductConfigManager = productConfigManager;

            // InitPopup sets PlacementTarget to this control, so it runs after the control exists.
            InitPopup();
        }

        private void InitPopup()
        {
            m_popup = new Popup();
            m_listBox = new ListBox();

            // These first items are only placeholders, because ActionButton_Click clears the list
            // before every showing.
            m_listBox.Items.Add(ACTIVE);
            m_listBox.Items.Add(DEACTIVE);

            m_listBox.SelectionChanged += OnSelectionChanged;

            m_popup.Child = m_listBox;
            m_popup.PlacementTarget = this;
            m_popup.Placement = PlacementMode.Top;
            // With StaysOpen false, a click outside the popup closes it without selecting
            // anything.
            m_popup.StaysOpen = false;
        }

        private void ActionButton_Click(object sender, RoutedEventArgs e)
        {
            // 每次点击按钮时，重新生成弹出菜单项
            m_listBox.Items.Clear();

            // Without an authentication config the list stays empty and the popup is not opened at
            // all.
            if (ProductConfigManager.GetAuthenticationConfig() == null)
            {
                return;
            }

            if (StatusManager.GetAuthenticationManager().IsAuthenticated == false)
            {
                m_listBox.Items.Add(LOGIN);
            }

            // Exactly one of the two toggle entries is added, and it is always the opposite of the
            // current state.
            if (StatusManager.IsActivated())
            {
                m_listBox.Items.Add(DEACTIVE);
            }
            else
            {
                m_listBox.Items.Add(ACTIVE);
            }

            m_popup.IsOpen = true;
        }

        private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ListBox listBox = (ListBox)sender;
            // The popup is closed before dispatching, so it is closed whichever entry was chosen.
            m_popup.IsOpen = false;
            // Clearing the list can raise this event with no selection; the cast then gives null
            // and no case matches.
            switch (listBox.SelectedItem as string)
            {
                case ACTIVE:
                    StatusManager.SetActivated(true);
                    break;
                case DEACTIVE:
                    StatusManager.SetActivated(false);
                    break;
                case LOGIN:
                    ThreadHelper.JoinableTaskFactory.RunAsync(async delegate
                    {
                        // Switching to the thread pool keeps DoLogin from blocking the UI thread
                        // while the loading indicator is shown.
                        await TaskScheduler.Default;
                        StatusManager.Loading(true);
                        StatusManager.GetAuthenticationManager().DoLogin();
                        StatusManager.Loading(false);
                    });
                    break;
                case UPDATE:
                    Update();
                    break;
            }
        }

        private void Update()
        {
            ThreadHelper.JoinableTaskFactory.RunAsync(async delegate
            {
                await TaskScheduler.Default;
                StatusManager.Loading(true);
                // The version to install comes from the status manager, and Loading(false) runs
                // only after the install task completes.
                await UpdateUtilities.InstallUpdateAsync(StatusManager.GetNewVersion(), OutputWindow);
                StatusManager.Loading(false);
            });
        }
    }
}
