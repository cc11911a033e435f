/*
 * Exported through MEF as a listener for document and editable text views of any content type. It
 * creates one InlineCompletionsInstance per view whose document has an absolute file path, and
 * passes every view to the comment manager. It holds the editor services that instances reach
 * through their Factory field. It also owns a joinable task collection with a factory that runs
 * work such as registration and proposal generation. Dispose blocks until the tasks in that
 * collection finish.
 */
using WelriFen.Extension.Languages;
using WelriFen.Extension.Logging;
using WelriFen.Extension.Status;
using WelriFen.Extension.Suggestion.CommentToCode.Core;
using WelriFen.Extension.TextView;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Language.Suggestions;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.BraceCompletion;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Editor.Commanding;
using Microsoft.VisualStudio.Text.Editor.Commanding.Commands;
using Microsoft.VisualStudio.Threading;
using Microsoft.VisualStudio.Utilities;
using System;
using System.ComponentModel.Composition;

namespace WelriFen.Extension.Suggestion
{
    [Export(typeof(IWpfTextViewCreationListener))]
    [Name("InlineCompletionsListener")]
    [ContentType("any")]
    [TextViewRole(PredefinedTextViewRoles.Document)]
    [TextViewRole(PredefinedTextViewRoles.Editable)]
    internal class InlineCompletionsListener : IWpfTextViewCreationListener, IDisposable
    {
        /// <summary>
        /// Tasks started through this factory join the collection, which is what Dispose waits on.
        /// </summary>
        internal readonly JoinableTaskFactory JoinableTaskFactory;

        internal readonly SuggestionServiceBase SuggestionService;

        internal readonly ILanguageClientManager ClientManager;

        internal readonly ICopilotOutputWindow OutputWindow;

        internal readonly ITextViewManager TextViewManager;

        internal readonly IStatusManager StatusManager;

        internal readonly IBraceCompletionManagerFactory BraceCompletionManagerFactory;

        internal readonly CommentManager CommentManager;

        private JoinableTaskCollection m_joinableTaskCollection;

        private readonly ITextDocumentFactoryService TextDocumentFactoryService;

        [ImportingConstructor]
        internal InlineCompletionsListener(SuggestionServiceBase suggestionService, JoinableTaskContext joinableTaskContext, ILanguageClientManager languageClientManager, ICopilotOutputWindow copilotOutputWindow, ITextViewManager textViewManager, IStatusManager statusManager, IBraceCompletionManagerFactory braceCompletionManagerFactory, CommentManager commentManager, ITextDocumentFactoryService textDocumentFactoryService)
        {
            SuggestionService = suggestionService;
            this.m_joinableTaskCollection = joinableTaskContext.CreateCollection();
            JoinableTaskFactory = joinableTaskContext.CreateFactory(m_joinableTaskCollection);
            this.TextDocumentFactoryService = textDocumentFactoryService;
            ClientManager = languageClientManager;
            OutputWindow = copilotOutputWindow;
            TextViewManager = textViewManager;
            StatusManager = statusManager;
            BraceCompletionManagerFactory = braceCompletionManagerFactory;
            CommentManager = commentManager;
        }

        /// <summary>
        /// Returns null for views that never received an instance.
        /// </summary>
        public static InlineCompletionsInstance Get(ITextView view) => view.Properties.TryGetProperty(typeof(InlineCompletionsInstance), out InlineCompletionsInstance instance) ? instance : null;

        public void TextViewCreated(IWpfTextView wpfView)
        {
            // Views without a text document, or with a null one, get no completion instance.
            if (this.TextDocumentFactoryService.TryGetTextDocument(wpfView.TextDataModel.DocumentBuffer, out var document) && document is not null)
            {
                // Views whose document path is not absolute, such as an unsaved buffer named only
                // "a.cs", are skipped.
                if (IsAbsolutePath(document.FilePath))
                {
                    // Keyed by the instance type, the same key Create and Get use, so a view holds
                    // at most one instance.
                    wpfView.Properties.GetOrCreateSingletonProperty(typeof(InlineCompletionsInstance), () => InlineCompletionsInstance.Create(wpfView, document, this));
                }
            }
            // Runs for every view, including views that were skipped above.
            CommentManager.OnViewCreated(wpfView, this);
        }

        /// <summary>
        /// Forward slashes become backslashes before parsing. For example, "C:/src/a.cs" becomes
        /// "C:\src\a.cs" and parses as an absolute file URI, while "src/a.cs" does not.
        /// </summary>
        internal static bool IsAbsolutePath(string path)
        {
            return Uri.TryCreate(path.Replace('/', '\\'), UriKind.Absolute, out Uri _);
        }

        /// <summary>
        /// Must run on the UI thread, where it blocks until every tracked task finishes. A
        /// cancellation is swallowed, and an AggregateException is swallowed only when every inner
        /// exception is a cancellation; otherwise Handle rethrows the rest.
        /// </summary>
        public void Dispose()
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            try
            {
                ThreadHelper.JoinableTaskFactory.Run(this.m_joinableTaskCollection.JoinTillEmptyAsync);
            }
            catch (OperationCanceledException)
            {
            }
            catch (AggregateException ex)
            {
                ex.Handle((inner) => inner is OperationCanceledException);
            }
        }
    }
}
