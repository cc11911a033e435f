/*
 * Builds the tool window's content by putting a supplied WebView2 control into the WebTabItem tab
 * and logging each step. A null view leaves the tab empty and is only logged.
 */
using WelriFen.Extension.Logging;
using WelriFen.Resources;
using System.Windows;
using System.Windows.Controls;

namespace WelriFen.Extension.Views.ToolWindow
{
    /// <summary>
    /// Interaction logic for CopilotToolWindowControl.
    /// </summary>
    public partial class CopilotToolWindowControl : UserControl
    {
        public CopilotToolWindowControl(Microsoft.Web.WebView2.Wpf.WebView2 webView, ICopilotOutputWindow outputWindow)
        {
            outputWindow?.LogMessageAsync($"CopilotToolWindowControl constructor called", true, "CopilotToolWindowControl");
            this.InitializeComponent();
            // Called after InitializeComponent has built the XAML and before the web view is
            // attached.
            CopilotPackage.EnsurePackageLoaded();
            this.Initialize(webView, outputWindow);
        }

        private void Initialize(Microsoft.Web.WebView2.Wpf.WebView2 webView, ICopilotOutputWindow outputWindow)
        {
            outputWindow?.LogMessageAsync($"CopilotToolWindowControl.Initialize called", true, "CopilotToolWindowControl");

            if(webView != null)
            {
                outputWindow?.LogMessageAsync($"WebView2 instance is not null, adding to WebTabItem", true, "CopilotToolWindowControl");
                // A WPF element can have only one logical parent, so this view must not already be
                // hosted elsewhere.
                this.WebTabItem.Content = webView;
            }
            else
            {
                outputWindow?.LogMessageAsync($"WebView2 instance is null!", true, "CopilotToolWindowControl");
            }
        }
    }
}
