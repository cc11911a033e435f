using WelriFen.Extension.Logging;
using WelriFen.Extension.Notifications;
using WelriFen.Resources;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Imaging;
using Microsoft.VisualStudio.Imaging.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using System;
using System.ComponentModel.Design;
using System.Runtime.InteropServices;
using Task = System.Threading.Tasks.Task;

namespace WelriFen.Extension.Views.ToolWindow
{
    /// <summary>
    /// This class implements the tool window exposed by this package and hosts a user control.
    ///
    /// In Visual Studio tool windows are composed of a frame (implemented by the shell) and a pane,
    /// usually implemented by the package implementer.
    ///
    /// This class derives from the ToolWindowPane class provided from the MPF in order to use its
    /// implementation of the IVsWindowPane interface.
    /// </summary>
    [Guid("85201848-e430-4035-8649-f412b84d4778")]
    public class CopilotToolWindow : ToolWindowPane
    {
        /// <summary>
        /// context must be a (WebView2, ICopilotOutputWindow) tuple; any other value leaves the
        /// pane with no caption and no content.
        /// </summary>
        public CopilotToolWindow(object context) : base(null)
        {
            if(context is ValueTuple<Microsoft.Web.WebView2.Wpf.WebView2, ICopilotOutputWindow> tuple)
            {
                var (webView, outputWindow) = tuple;

                outputWindow?.LogMessageAsync($"CopilotToolWindow (factory) constructor called", true, "CopilotToolWindow");

                this.Caption = CopilotResource.ProductShowName;
                // The WebView2 is built elsewhere and handed in, so this pane only hosts it and
                // does not create one.
                this.Content = new CopilotToolWindowControl(webView, outputWindow);
            }
        }
    }
}
