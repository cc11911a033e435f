using WelriFen.Extension.Web;
using WelriFen.Extension.Web.Models;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Utilities;
using System.ComponentModel.Composition;

namespace WelriFen.Extension.Commands
{
    /// <summary>
    /// Hooks every interactive text view so that opening an editor loads the package.
    /// </summary>
    [Export(typeof(IVsTextViewCreationListener))]
    [Name("Token Completion Handler")]
    [ContentType("text")]
    [TextViewRole(Microsoft.VisualStudio.Text.Editor.PredefinedTextViewRoles.Interactive)]
    internal class CompletionHandlerProvider : IVsTextViewCreationListener
    {
        [Import]
        internal IVsEditorAdaptersFactoryService m_adapterService = null;

        [Import]
        internal ICompletionBroker CompletionBroker { get; set; }

        [Import]
        internal SVsServiceProvider ServiceProvider { get; set; }

        /// <summary>
        /// Only makes sure the package is loaded; the imported services go unused in this method.
        /// </summary>
        public void VsTextViewCreated(IVsTextView textViewAdapter)
        {
            CopilotPackage.EnsurePackageLoaded();
        }
    }
}
