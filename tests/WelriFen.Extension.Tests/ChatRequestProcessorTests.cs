/*
 * Drives the chat request processors through ChatRequestProcessorManager, using a hand-built
 * ChatAgentContext and an empty request, then reads back the messages, msgs, references and
 * ChatExtra they fill in. The helpers build the context from an agent, a slash command, a prompt,
 * an editor file and an optional range. The Progress callback records every reference shown to the
 * user, so a test can check both what reaches the server and what the user sees. Other tests call
 * the private ConversationManager.BuildRequest by reflection, switch product config features, and
 * probe the workspace outline through a subclass. xUnit makes a new instance per test, so m_config
 * and m_shownReferences start fresh each time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using WelriFen.Extension.Contracts;
using WelriFen.Extension.Contracts.Product;
using WelriFen.Extension.Conversation;
using WelriFen.Extension.Conversation.Agent;
using WelriFen.Extension.Conversation.Model;
using WelriFen.Extension.Conversation.Request.RequestProcessor;
using WelriFen.Extension.CustomExceptions;
using WelriFen.Extension.Utilities;
using WelriFen.Extension.Web.Contracts;
using Xunit;
using static WelriFen.Extension.Web.Contracts.FetchChatCompletionMessage;

namespace WelriFen.Extension.Tests
{
    public class ChatRequestProcessorTests
    {
        /// <summary>
        /// The text the processors put before the user's words when no knowledge message is built;
        /// tests compare it verbatim.
        /// </summary>
        private const string ReplyInChinese = "必须使用中文回答";

        private readonly ProductConfigFake m_config = new ProductConfigFake();
        /// <summary>
        /// Filled by the Progress.Reference callback set in Context, so a test can count and
        /// inspect the references shown to the user.
        /// </summary>
        private readonly List<CodeReferenceLocation> m_shownReferences = new List<CodeReferenceLocation>();

        /// <summary>
        /// ReferencesRequired is always true here; tests that want no such requirement null out
        /// ContentReference afterwards. Only "fix" gets a command prompt, which is why its messages
        /// carry "Fix the problems.".
        /// </summary>
        private ChatAgentContext Context(string command, string prompt, EditorFileInfo file, CodeActionChatRequestRange range = null)
        {
            return new ChatAgentContext
            {
                Agent = new AgentConfig { Name = "workspace", IsDefault = false, Model = "agent-model" },
                ChatAgent = new ChatAgent { Name = "workspace" },
                Context = new ChatAgentHistoryContext { History = new List<Turn>() },
                ChatExtra = new ChatExtra(),
                Request = new ChatAgentContextRequest
                {
                    Prompt = prompt,
                    SlashCommand = new ChatAgentSlashCommand
                    {
                        Name = command,
                        Description = "Explain code",
                        Prompt = command == "fix" ? "Fix the problems." : null,
                        ContentReference = new ChatContentReference { ReferencesRequired = true },
                    },
                },
                EditorFileInfo = file,
                WholeRange = range,
                Progress = new ChatAgentContextProgress { Reference = (location, _) => m_shownReferences.Add(location) },
            };
        }

        // The shape ConversationManager.BuildRequest hands to the processors.
        private static ChatAgentRequest Request() => new ChatAgentRequest
        {
            Messages = new List<ChatAgentRequestChatMessage>(),
            Msgs = new List<Languages.Contracts.Extend.ChatConfigMsg>(),
            References = new List<Languages.Contracts.Extend.CodeReferences>(),
            ChatExtra = new ChatExtra(),
        };

        private static EditorFileInfo Editor(string filePath, string selection, string content = "") => new EditorFileInfo
        {
            FileName = "Foo.cs",
            FilePath = filePath,
            Language = "csharp",
            Content = content,
            DocEnd = new TextPosition { Line = 299, Character = 0 },
            Selection = new EditorSelection { Text = selection },
            Uri = ProjectUtilities.GetActiveDocumentUri(filePath),
        };

        /// <summary>
        /// Zero-based lines as the editor reports them; the processors send them one-based, so
        /// Lines(4, 6) arrives at the server as 5 to 7.
        /// </summary>
        private static CodeActionChatRequestRange Lines(int start, int end) => new CodeActionChatRequestRange
        {
            Start = new CodeActionChatRequestRangePosition { Line = start, Character = 0 },
            End = new CodeActionChatRequestRangePosition { Line = end, Character = 3 },
        };

        /// <summary>
        /// A new manager on every call, so only m_config carries state from one run to the next.
        /// </summary>
        private Task RunAsync(ChatAgentRequest request, ChatAgentContext context) =>
            new ChatRequestProcessorManager(m_config).RunProcessorsAsync(request, context);

        [Theory]
        [InlineData("/src/Foo.cs")]
        [InlineData("Foo.cs")] // an unsaved document: no Uri
        public async Task TheSelectionPrecedesThePromptAndIsMarkedForTheServer(string filePath)
        {
            var file = Editor(filePath, "int x = 1;");
            var request = Request();

            // Expected result: the selection message comes first, then the prompt, headed by the
            // fixed text and the fix command's own prompt.
            await RunAsync(request, Context("fix", "why is it wrong?", file, Lines(4, 6)));

            Assert.Equal(new[]
            {
                "Active selection:\n\n\nFrom the file: Foo.cs\n```csharp\nint x = 1;\n```\n\n",
                ReplyInChinese + "\n\nFix the problems.\nwhy is it wrong?",
            }, request.Messages.Select(m => m.Content));
            // msgs holds a config entry and then a user entry. The user entry's content is only
            // the slash command; its extra carries the selected code and the path.
            Assert.Equal(new[] { "config", "user" }, request.Msgs.Select(m => m.Role));
            Assert.Equal(("/fix", "int x = 1;", filePath), (request.Msgs[1].Content, request.Msgs[1].Extra.Code, request.Msgs[1].Extra.Path));
            var selection = Assert.Single(request.ChatExtra.ActiveSelections);
            // Lines(4, 6) becomes the one-based range 5 to 7, and the cursor is placed on its last
            // line, 7.
            Assert.Equal((5, 7, 7), (selection.Range.Start, selection.Range.End, selection.Cursor));
            var shown = Assert.Single(m_shownReferences);
            Assert.Equal((file.Uri?.LocalPath ?? "", 4, 6), (shown.Uri.FsPath, shown.Range.Start.Line, shown.Range.End.Line));
            Assert.Equal(("workspace", "fix", "agent-model"), (request.AgentName, request.CommandName, request.Model));
        }

        [Fact]
        public async Task WithoutASelectionTheDocumentIsSentCutTo8000Characters()
        {
            var request = Request();

            // 12000 characters of content, with no selection and no range, so the whole document
            // stands in for the selection.
            await RunAsync(request, Context("explain", "what does it do?", Editor("/src/Foo.cs", "", new string('x', 12000))));

            Assert.Equal(
                "Active selection: \nExcerpt from Foo.cs, lines 1 to 300: \n```csharp\n" + new string('x', 8000) + "\n```\n\nThe cursor is on line: 300",
                request.Messages[0].Content);
            Assert.Equal(8000, Assert.Single(request.ChatExtra.ActiveSelections).Text.Length);
            // The user msg holds only the command, even though a prompt was given.
            Assert.Equal("/explain", request.Msgs[1].Content);
        }

        [Fact]
        public async Task WithAppendToMessageOffASelectionWithoutARangeSendsTheFileAsAReference()
        {
            var context = Context("fix", "why?", Editor("/src/Foo.cs", "int x = 1;", "class Foo { int x = 1; }"));
            context.Request.SlashCommand.ContentReference.AppendToMessage = false;
            var request = Request();

            await RunAsync(request, context);

            var reference = Assert.Single(request.References);
            Assert.Equal(("class Foo { int x = 1; }", 0, 0), (reference.Content, reference.StartLine, reference.EndLine));
        }

        [Fact]
        public void TheVulnerabilityCheckCommandIsOfferedOnlyWhenItsFeatureIsOn()
        {
            var agent = new AgentConfig
            {
                Name = "workspace",
                SlashCommands = new List<ChatSlashCommand> { new ChatSlashCommand { Name = "check-vulnerabilities" }, new ChatSlashCommand { Name = "fix" } },
            };
            // Creates the agent anew on each call, so the feature flag is read at creation time.
            string[] Commands() => new ChatAgentFactory().CreateChatAgent(agent, m_config).SlashCommands.Select(c => c.Name).ToArray();

            Assert.Equal(new[] { "fix" }, Commands());
            // Replaces the whole features object, with only the vulnerability-check flag turned
            // on.
            m_config.Features = new ProductFeaturesConfiguration { ChatCheckVulnCommandEnabled = true };
            Assert.Equal(new[] { "check-vulnerabilities", "fix" }, Commands());
            // Before the agents are loaded there is no agent to fall back to.
            Assert.Null(new ChatAgentManager().GetAgent("workspace"));
        }

        [Fact]
        public async Task TheAlternateMessageToggleJoinsNeighboursOfOneRoleLast()
        {
            // With the toggle on, the selection message and the prompt message share a role, so
            // they end up as one message joined by a newline after the selection's closing fence.
            m_config.Toggles.AlternateMessage = true;
            var request = Request();

            await RunAsync(request, Context("fix", "why?", Editor("/src/Foo.cs", "int x = 1;"), Lines(0, 0)));

            var joined = Assert.Single(request.Messages);
            Assert.EndsWith("```\n\n\n" + ReplyInChinese + "\n\nFix the problems.\nwhy?", joined.Content);
        }

        [Theory]
        [InlineData("fix", "why?", "使用命令 /fix 时需要打开文件或者选中代码片段")]
        [InlineData("explain", "  ", "使用此命令时请指定问题。\n\n 用法: /explain Explain code")]
        [InlineData("default", "", "使用此命令时请指定问题。\n\n 用法: @workspace Explain code")]
        public async Task ARequestTheProcessorsCannotBuildIsRefusedWithUsage(string command, string prompt, string error)
        {
            var context = Context(command, prompt, null);
            // fix keeps ContentReference with ReferencesRequired, so opening no file fails with a
            // ChatMessageException. The other commands lose it and fail on a blank prompt with a
            // usage line; the default command's usage names the agent instead of a slash command.
            if (command != "fix")
            {
                context.Request.SlashCommand.ContentReference = null;
            }

            // ThrowsAnyAsync is used because only the fix case throws ChatMessageException; the
            // exact type is checked below.
            var refused = await Assert.ThrowsAnyAsync<Exception>(() => RunAsync(Request(), context));

            Assert.Equal(error, refused.Message);
            Assert.Equal(command == "fix", refused is ChatMessageException);
        }

        [Theory]
        [InlineData(0)]
        [InlineData(2)]
        public async Task KnowledgeFoundForThePromptIsNumberedIntoTheKnowledgeMessage(int found)
        {
            // {references} is replaced by the chunks, each placed under its one-based number in
            // brackets.
            m_config.Prompts.MessageForKnowledgeBase = "Answer from these passages:\n{references}";
            var context = Context("default", "how are fields named?", null);
            context.Request.SlashCommand.ContentReference = null;
            // found keeps the first 0 or 2 of the chunks as knowledge references.
            context.Request.KnowledgeReferences = new[] { "Fields start with m_.", "Constants use PascalCase." }
                .Take(found).Select(chunk => new CurrentChatSessionMessage.KnowledgeReference { Chunk = chunk }).ToList();
            var conversation = new ConversationManager(null, null, m_config, null, null, null, null, null, null);
            var buildRequest = typeof(ConversationManager).GetMethod("BuildRequest", BindingFlags.NonPublic | BindingFlags.Instance);
            // BuildRequest is private, so it is called by reflection with empty params to get the
            // request the manager would hand to the processors.
            var request = (ChatAgentRequest)buildRequest.Invoke(conversation, new object[] { new FetchChatCompletionParams(), context });

            await RunAsync(request, context);

            // With no chunks, no knowledge message is built and the prompt keeps the fixed header.
            // With two chunks, the knowledge message comes first and the prompt stands alone; for
            // example, chunk 2 becomes "[2]\nConstants use PascalCase.\n".
            var expected = found == 0
                ? new[] { ReplyInChinese + "\n\nhow are fields named?" }
                : new[] { "Answer from these passages:\n[1]\nFields start with m_.\n[2]\nConstants use PascalCase.\n", "how are fields named?" };
            Assert.Equal(expected, request.Messages.Select(m => m.Content));
        }

        [Fact]
        public async Task TheEditorLanguageIsStatedOnlyForACommandThatAsksForIt()
        {
            var processor = new MainLanguageRequestPostProcessor();
            var context = Context("default", "hi", Editor("/src/Foo.cs", ""));
            var request = Request();

            // SupportAsync stays false until the slash command sets ShowMainLanguage, and only
            // then does ProcessAsync add the language message.
            Assert.False(await processor.SupportAsync(context, request));
            context.Request.SlashCommand.ShowMainLanguage = true;
            Assert.True(await processor.SupportAsync(context, request));
            await processor.ProcessAsync(context, request);

            var stated = Assert.Single(request.Messages);
            Assert.Equal("I am working on a project of the following nature:\n- csharp", stated.Content);
            Assert.Equal(ChatAgentRequestChatMessageType.Additional, stated.Type);
        }

        private class OutlineProbe : ChatRequestPartialWorkspaceProcessor
        {
            /// <summary>
            /// Exposes the protected GetPartialWorkspaceStructure so the outline test can call it
            /// on a folder.
            /// </summary>
            public string Outline(string path) => GetPartialWorkspaceStructure(path);
        }

        [Fact]
        public void TheWorkspaceOutlineListsShallowEntriesFirstAndCutsAt60()
        {
            // A uniquely named temporary folder, so repeated runs don't collide; it is deleted in
            // the finally block below.
            var root = Path.Combine(Path.GetTempPath(), "outline-" + Guid.NewGuid().ToString("N"));
            var lib = Directory.CreateDirectory(Path.Combine(root, "lib")).FullName;
            System.IO.File.WriteAllText(Path.Combine(root, "a.txt"), "");
            System.IO.File.WriteAllText(Path.Combine(root, "b.txt"), "");
            // 70 files in lib, more than the outline's 60-line cap leaves room for.
            for (var i = 0; i < 70; i++)
            {
                System.IO.File.WriteAllText(Path.Combine(lib, $"f{i:00}.cs"), "");
            }
            try
            {
                var lines = new OutlineProbe().Outline(root).Split('\n');

                // The two root files come before the folder, but their order between themselves is
                // not fixed, so they are sorted before comparing.
                Assert.Equal(new[] { "a.txt", "b.txt" }, lines.Take(2).OrderBy(l => l));
                Assert.Equal("lib/", lines[2]);
                Assert.Equal(57, lines.Skip(3).Count(l => l.StartsWith("\tf") && l.EndsWith(".cs")));
                Assert.Equal("\t...", lines.Last());
                Assert.Equal(61, lines.Length);
            }
            finally
            {
                Directory.Delete(root, true);
            }
        }
    }
}
