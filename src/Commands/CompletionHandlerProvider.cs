/*
 * MEF exports a text view creation listener for interactive views of "text" content; each new view
 * only triggers CopilotPackage.EnsurePackageLoaded. The imported completion broker and service
 * provider are the members CompletionCommandHandler reads through its Provider reference.
 */
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Utilities;
using System.ComponentModel.Composition;

namespace WelriFen.Extension.Commands
{
    /// <summary>
    ///  Defines an editor-aware Command Target that inserts tokens and watches for suggestion commit characters.
    /// </summary>
    [Export(typeof(Microsoft.VisualStudio.Editor.IVsTextViewCreationListener))]
    [Name("Token Completion Handler")]
    [ContentType("text")]
    [TextViewRole(PredefinedTextViewRoles.Interactive)]
    internal class CompletionHandlerProvider : Microsoft.VisualStudio.Editor.IVsTextViewCreationListener
    {
        [Import]
        internal ICompletionBroker CompletionBroker { get; set; }
        [Import]
        internal SVsServiceProvider ServiceProvider { get; set; }
        [Import]
        internal Microsoft.VisualStudio.Editor.IVsEditorAdaptersFactoryService m_adapterService;
        public void VsTextViewCreated(IVsTextView textViewAdapter)
        {
            // Runs once for every interactive text view that is created, not just the first one.
            CopilotPackage.EnsurePackageLoaded();
        }
    }
}
