using Microsoft.VisualStudio.Shell;
using System;
using System.Runtime.InteropServices;
using WelriFen.Resources;
using Microsoft.Web.WebView2.Wpf;

namespace WelriFen.Extension.Views.ToolWindow
{
    [Guid("85201848-e430-4035-8649-f412b84d4778")]
    public class CopilotToolWindow : ToolWindowPane
    {
        /// <summary>
        /// WebView may be null, in which case the pane shows an empty content area.
        /// </summary>
        public CopilotToolWindow(WebView2 WebView) : base(null)
        {
            this.Caption = CopilotResource.ProductShowName;
            this.Content = new CopilotToolWindowControl(WebView);
        }
    }

    public partial class CopilotToolWindowControl
    {
        public CopilotToolWindowControl(WebView2 WebView)
        {
            this.InitializeComponent();
            // Loads the package before the web view is attached, so the pane works even when
            // opened before anything else has loaded the package.
            CopilotPackage.EnsurePackageLoaded();
            Initialize(WebView);
        }

        private void Initialize(WebView2 WebView)
        {
            if (WebView != null)
            {
                WebTabItem.Content = WebView;
            }
        }
    }
}
