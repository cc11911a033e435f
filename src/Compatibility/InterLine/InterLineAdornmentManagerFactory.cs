/*
 * Exports through MEF a line transform source provider for text content in interactive views,
 * along with the adornment layer that the inter-line adornments draw into.
 */
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Formatting;
using Microsoft.VisualStudio.Utilities;
using Microsoft.VisualStudio.Text.Tagging;

namespace WelriFen.Extension.Compatibility.InterLine
{
    [Export(typeof(ILineTransformSourceProvider))]
    [ContentType("text")]
    [TextViewRole("INTERACTIVE")]
    internal sealed class InterLineAdornmentManagerFactory : ILineTransformSourceProvider
    {
        /// <summary>
        /// The layer sits after the text layer, so its adornments are drawn over the text.
        /// </summary>
        [Export(typeof(AdornmentLayerDefinition))]
        [Name(InterLineAdornmentManager.LayerName)]
        [Order(After = PredefinedAdornmentLayers.Text)]
        internal AdornmentLayerDefinition InterLineAdornmentLayer = null;

        [Import]
        internal IViewTagAggregatorFactoryService TagAggregatorFactoryService { get; set; }
        [Import]
        internal IGuardedOperations GuardedOperations { get; set; }
        public ILineTransformSource Create(IWpfTextView textView)
        {
            // The factory passes itself along, giving the manager access to the imported tag
            // aggregator and guarded-operations services.
            return InterLineAdornmentManager.Create(textView, this);
        }
    }
}
