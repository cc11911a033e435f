// Stands in for what Visual Studio exports to MEF for extensions: its service provider, its
// JoinableTaskContext, the language-client host, the text document factory, the inline-suggestion
// service and the brace-completion factory.
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.LanguageServer.Client;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Threading;

namespace Stubs.VisualStudio
{
    public class HostExports
    {
        private static Instance Current => Instance.Current;

        [Export(typeof(SVsServiceProvider))]
        public SVsServiceProvider ServiceProvider => Current.Host;

        [Export(typeof(SAsyncServiceProvider))]
        public IAsyncServiceProvider AsyncServiceProvider => Current.Host;

        [Export]
        public JoinableTaskContext JoinableTaskContext => Current.MainThread.JoinableTaskContext;

        [Export(typeof(ILanguageClientBroker))]
        public ILanguageClientBroker Broker => Current.Broker;

        [Export(typeof(ITextDocumentFactoryService))]
        public ITextDocumentFactoryService TextDocumentFactoryService => Current.TextDocumentFactoryService;

        [Export(typeof(Microsoft.VisualStudio.Language.Suggestions.SuggestionServiceBase))]
        public Microsoft.VisualStudio.Language.Suggestions.SuggestionServiceBase SuggestionService => Current.SuggestionService;

        [Export(typeof(Microsoft.VisualStudio.Text.BraceCompletion.IBraceCompletionManagerFactory))]
        public Microsoft.VisualStudio.Text.BraceCompletion.IBraceCompletionManagerFactory BraceCompletionManagerFactory => BraceCompletion.Factory;
    }
}
