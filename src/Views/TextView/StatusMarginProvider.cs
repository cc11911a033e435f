/*
 * Exports a margin provider that puts a StatusMargin in the bottom control area of document views
 * for every content type. It is ordered after the zoom control. MEF fills in the three imported
 * services, and CreateMargin passes them to the margin. Each text view keeps a single margin
 * instance in its property bag.
 */
using WelriFen.Extension.Logging;
using WelriFen.Extension.ProductConfig;
using WelriFen.Extension.Status;
using Microsoft.VisualStudio.Text.Differencing;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;
using System.ComponentModel.Composition;

namespace WelriFen.Extension.Views.TextView
{
    /// <summary>
    /// 状态控件MarginProvider
    /// </summary>
    [Export(typeof(IWpfTextViewMarginProvider))]
    [Name("WelriFenStatusMarginProvider")]
    [Order(After = "ZoomControl", Before = "FileHealthIndicator")]
    [MarginContainer(PredefinedMarginNames.BottomControl)]
    [Priority(1000)]
    [ContentType("any")]
    [TextViewRole(PredefinedTextViewRoles.Document)]
    internal class StatusMarginProvider : IWpfTextViewMarginProvider
    {
        /// <summary>
        /// MEF sets these readonly fields after construction, so they are null inside the
        /// constructor.
        /// </summary>
        [Import]
        private readonly IStatusManager StatusManager;

        [Import]
        private readonly ICopilotOutputWindow OutputWindow;

        [Import]
        private readonly IProductionConfigurationManager ProductConfigManager;

        /// <summary>
        /// The empty constructor is the one MEF calls; every dependency comes from the field
        /// imports.
        /// </summary>
        [ImportingConstructor]
        public StatusMarginProvider()
        {
        }

        public IWpfTextViewMargin CreateMargin(IWpfTextViewHost wpfTextViewHost, IWpfTextViewMargin marginContainer)
        {
            var wpfTextView = wpfTextViewHost.TextView;
            var properties = wpfTextView.Properties;
            // GetOrCreateSingletonProperty stores the margin in the view's properties, so a second
            // call for the same view returns the existing margin instead of subscribing another
            // one.
            return properties.GetOrCreateSingletonProperty(() => new StatusMargin(wpfTextViewHost.TextView, StatusManager, OutputWindow, ProductConfigManager));
        }
    }
}
