using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Language.Proposals;
using Microsoft.VisualStudio.Language.Suggestions;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Editor.Commanding.Commands;
using Newtonsoft.Json.Linq;
using Stubs.VisualStudio;
using WelriFen.Extension.Languages;
using WelriFen.Extension.Logging;
using WelriFen.Extension.Options;
using WelriFen.Extension.Proposal;
using WelriFen.Extension.Status;
using WelriFen.Extension.Suggestion;
using WelriFen.Extension.Suggestion.CommandHandler;
using WelriFen.Extension.Suggestion.Model;
using WelriFen.Extension.TextView;
using Xunit;
using EditorView = Stubs.VisualStudio.TextView;

namespace WelriFen.Extension.Tests
{
    /// <summary>
    /// A code file opened in the editor stand-in, its view, and typing as the editor does it.
    /// </summary>
    internal sealed class OpenFile
    {
        public const string Code = "class Demo\r\n{\r\n    int Twice(int x)\r\n    {\r\n        var total = x + x;\r\n        return total;\r\n    }\r\n}\r\n";

        public TextDocument Document { get; }
        public EditorView View { get; }
        public string Uri => new Uri(Document.FilePath).ToString();

        public OpenFile(string name, string contentType = "CSharp", string text = Code)
        {
            var vs = VisualStudioHost.Instance;
            Document = vs.TextDocumentFactoryService.Open($@"C:\Projects\Demo\{name}", contentType, text);
            View = new EditorView(Document, PredefinedTextViewRoles.Document, PredefinedTextViewRoles.Editable, PredefinedTextViewRoles.Interactive);
            vs.MainThread.Send(_ => View.Focus(), null);
        }

        public void MoveCaret(int line, int character) => VisualStudioHost.Instance.MainThread.Send(_ =>
            View.Caret.MoveTo(View.TextSnapshot.GetLineFromLineNumber(line).Start + character), null);

        /// <summary>
        /// Text typed at the caret, on the main thread; the caret moves on with it.
        /// </summary>
        public void Type(string text) => VisualStudioHost.Instance.MainThread.Send(_ =>
            View.TextBuffer.Insert(View.Caret.Position.BufferPosition, text), null);

        /// <summary>
        /// A character typed through InlineTypeCharHandler, as the editor's typing command runs it.
        /// </summary>
        public void TypeChar(char c) => VisualStudioHost.Instance.MainThread.Send(_ =>
            new InlineTypeCharHandler().ExecuteCommand(new TypeCharCommandArgs(View.Wpf, View.TextBuffer, c), () => Type(c.ToString()), null), null);

        /// <summary>
        /// A new line under "var total = x + x;", typed up to "var t".
        /// </summary>
        public void StartSecondTotal()
        {
            MoveCaret(4, "        var total = x + x;".Length);
            Type("\r\n        var t");
        }
    }

    public class InlineCompletionTests
    {
        private static Instance VS => VisualStudioHost.Instance;

        /// <summary>
        /// InlineCompletionsListener with the parts MEF would give it. Under Mono MEF rejects it:
        /// CommentManager, which it imports, holds WPF event handlers and can't be created, so it gets
        /// none (only TextViewCreated's last step hands the view to it).
        /// </summary>
        private static InlineCompletionsListener Listener() =>
            new InlineCompletionsListener(VS.SuggestionService, VS.MainThread.JoinableTaskContext, VisualStudioHost.Get<ILanguageClientManager>(),
                VisualStudioHost.Get<ICopilotOutputWindow>(), VisualStudioHost.Get<ITextViewManager>(), VisualStudioHost.Get<IStatusManager>(), BraceCompletion.Factory, null, VS.TextDocumentFactoryService);

        /// <summary>
        /// The option as the options page sets it (null: back to its default). Kept out of the test
        /// methods: Mono runs CopilotOptions' static set-up when it compiles a method naming it, which
        /// must be after the stand-in started.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void SetAutoCodeCompletion(bool? value) => CopilotOptions.Instance.SetUserValue("AutoCodeCompletion", value.HasValue, value ?? false);

        internal static ProposalSource Source(OpenFile file)
        {
            var provider = VS.ComponentModel.GetExtensions<ProposalSourceProviderBase>().OfType<ProposalSourceProvider>().Single();
            return (ProposalSource)VS.MainThread.Run(() => provider.GetProposalSourceAsync(file.View.Wpf, CancellationToken.None));
        }

        [Fact]
        public async Task TypingSyncsTheDocumentAndTheListenersProposalForTheCaretComesBack()
        {
            await RunningClient.SignedInAsync();
            var file = new OpenFile("Listener.cs");
            // What InlineCompletionsListener.TextViewCreated does for a document with an absolute path.
            VS.MainThread.Send(_ => InlineCompletionsInstance.Create(file.View.Wpf, file.Document, Listener()), null);
            await VisualStudioHost.WaitForLineAsync($"opened {file.Uri} (CSharp, version 0, 9 lines)");
            await VisualStudioHost.WaitUntilAsync(() => VS.SuggestionService.ManagerOf(file.View.Wpf) != null, "the provider's registration");

            // The editor types the character (the handler's next step), then InlineTypeCharHandler asks
            // for a proposal at the caret.
            file.StartSecondTotal();
            file.TypeChar('o');
            var manager = VS.SuggestionService.ManagerOf(file.View.Wpf);
            await VisualStudioHost.WaitUntilAsync(() => manager.Session != null, "the suggestion's display");

            var item = (InlineCompletionItem)((InlineCompletionSuggestion)manager.Session.Suggestion).Proposals.Single();
            Assert.Equal("tal = x + x;", item.Edits.Single().ReplacementText);
            Assert.Equal(file.View.Caret.Position.BufferPosition.Position, item.Edits.Single().Span.Start.Position);
            Assert.Contains(VisualStudioHost.Lines, line => line.Contains($"completion at 5:14 in {file.Uri} (auto): continued from line 4"));
            Assert.Contains(VisualStudioHost.Lines, line => line.Contains($"changed {file.Uri} to version 2"));
        }

        /// <summary>
        /// Only the suggestion handed to the manager is seen: showing a proposal in a session passes
        /// through PredictionButtonMargin, which holds a WPF control. So the newer text here gets no
        /// suggestion, and the late answer for the older text would start a session of its own.
        /// </summary>
        [Fact]
        public async Task AnAnswerThatArrivesAfterANewerRequestIsNotShown()
        {
            await RunningClient.SignedInAsync();
            var file = new OpenFile("Late.cs");
            var listener = Listener();
            VS.MainThread.Send(_ => InlineCompletionsInstance.Create(file.View.Wpf, file.Document, listener), null);
            await VisualStudioHost.WaitForLineAsync($"opened {file.Uri} (CSharp, version 0, 9 lines)");
            await VisualStudioHost.WaitUntilAsync(() => VS.SuggestionService.ManagerOf(file.View.Wpf) != null, "the provider's registration");

            // The answer for "var t" comes back after the one for "var tx", typed before it came.
            var original = RunningClient.EditServerSettings(s => s["completionDelayMs"] = new JObject { ["var t"] = 1500 });
            try
            {
                file.MoveCaret(4, "        var total = x + x;".Length);
                file.Type("\r\n        var ");
                file.TypeChar('t');
                await VisualStudioHost.WaitForLineAsync($"completion at 5:13 in {file.Uri} (auto): continued from line 4");
                file.TypeChar('x');
                // The listener's Dispose waits for both generations to end.
                VS.MainThread.Send(_ => listener.Dispose(), null);
            }
            finally
            {
                RunningClient.EditServerSettings(s => s.Replace(original));
            }

            Assert.Null(VS.SuggestionService.ManagerOf(file.View.Wpf).Session);
        }

        [Fact]
        public async Task WithNoTraceUrlBothCompletionPathsStillAnswerAndAFailedAccountListIsNone()
        {
            await RunningClient.SignedInAsync();
            var before = RunningClient.EditServerSettings(s => s["productConfiguration"]["telemetry"][0]["url"] = "  ");
            try
            {
                await RunningClient.RestartServerAsync(); // telemetry is set up again, with no tracer: spans are null
                var file = new OpenFile("NoTrace.cs");
                VS.MainThread.Send(_ => InlineCompletionsInstance.Create(file.View.Wpf, file.Document, Listener()), null);
                await VisualStudioHost.WaitUntilAsync(() => VS.SuggestionService.ManagerOf(file.View.Wpf) != null, "the provider's registration");
                file.StartSecondTotal();
                file.TypeChar('o');
                await VisualStudioHost.WaitUntilAsync(() => VS.SuggestionService.ManagerOf(file.View.Wpf).Session != null, "the suggestion's display");

                var source = Source(file);
                var caret = file.View.Caret.Position.VirtualBufferPosition;
                var explicitly = VS.MainThread.Run(() => source.RequestProposalsAsync(caret, null, ProposalScenario.ExplicitInvocation, '\0', CancellationToken.None));
                Assert.Equal("tal = x + x;", explicitly.Proposals.Single().Edits.Single().ReplacementText);

                // Signed in through the language server: the account list fails, and is none.
                Assert.Null(await Auth.TencentCloudAuth.TencentCloudAuthManager.Instance.GetAccountListAsync());
            }
            finally
            {
                RunningClient.EditServerSettings(s => s["productConfiguration"]["telemetry"] = before["productConfiguration"]["telemetry"]);
                await RunningClient.RestartServerAsync();
            }
        }

        [Fact]
        public async Task EditsReachTheServerInTheOrderTheyWereMade()
        {
            await RunningClient.SignedInAsync();
            var file = new OpenFile("Order.cs");
            Source(file);
            file.MoveCaret(4, "        var total = x + x;".Length);
            for (var i = 0; i < 60; i++)
            {
                file.Type(" ");
            }
            await VisualStudioHost.WaitUntilAsync(() => Changes(file).Count == 60, "the 60 changes");
            Assert.Equal(Enumerable.Range(1, 60), Changes(file));
        }

        /// <summary>
        /// The versions of the document's changes, in the order the server got them (its server-log lines).
        /// </summary>
        private static System.Collections.Generic.List<int> Changes(OpenFile file) =>
            VisualStudioHost.Lines.Where(line => line.Contains($"[SERVER] [INFO] changed {file.Uri} to version ")).Select(line => int.Parse(line.Substring(line.LastIndexOf(' ') + 1))).ToList();

        [Fact]
        public async Task AProposalSourceProposalComesBackForTheCaretAndItsAcceptanceReachesTheServer()
        {
            await RunningClient.SignedInAsync();
            var file = new OpenFile("Source.cs");
            var source = Source(file);
            await VisualStudioHost.WaitForLineAsync($"opened {file.Uri} (CSharp, version 0, 9 lines)");
            file.StartSecondTotal();
            file.Type("o");

            var proposals = VS.MainThread.Run(() => source.RequestProposalsAsync(file.View.Caret.Position.VirtualBufferPosition, null, ProposalScenario.TypeChar, 'o', CancellationToken.None));
            var proposal = proposals.Proposals.Single();
            Assert.Equal("tal = x + x;", proposal.Edits.Single().ReplacementText);
            Assert.StartsWith("gf-copilot:", proposal.ProposalId);

            VS.SuggestionService.Accept(SuggestionService.ProposalSourcesProviderName, file.View.Wpf, proposal);
            await VisualStudioHost.WaitForLineAsync($"completion {proposal.ProposalId.Substring("gf-copilot:".Length)} accepted in {file.Uri} at 5:14 (12 characters)");
        }

        [Fact]
        public async Task WithAutoCompletionOffTypingAsksNothingAndOnlyAnExplicitRequestIsSent()
        {
            await RunningClient.SignedInAsync();
            var file = new OpenFile("Off.cs");
            var source = Source(file);
            file.StartSecondTotal();
            file.Type("o");
            var caret = file.View.Caret.Position.VirtualBufferPosition;
            SetAutoCodeCompletion(false);
            try
            {
                Assert.False(VisualStudioHost.Get<IStatusManager>().IsActivated());
                Assert.Null(VS.MainThread.Run(() => source.RequestProposalsAsync(caret, null, ProposalScenario.TypeChar, 'o', CancellationToken.None)));
                var explicitly = VS.MainThread.Run(() => source.RequestProposalsAsync(caret, null, ProposalScenario.ExplicitInvocation, '\0', CancellationToken.None));
                Assert.Equal("tal = x + x;", explicitly.Proposals.Single().Edits.Single().ReplacementText);

                await VisualStudioHost.WaitForLineAsync($"completion at 5:14 in {file.Uri} (shortcut)");
                Assert.DoesNotContain(VisualStudioHost.Lines, line => line.Contains($"completion at 5:14 in {file.Uri} (auto)"));
            }
            finally
            {
                SetAutoCodeCompletion(null);
            }
        }
    }
}
