/*
 * Checks that the five chat menu command IDs map to their prompt, action type and "menu-shortcut"
 * source, that an unmapped ID maps to nothing, and that the light-bulb name-variables action asks
 * for the same prompt and type as the menu. The last test selects two lines of an open file on the
 * UI thread and builds the page's fetch-chat-completion message from that selection. It then runs
 * ConversationManager's private steps one by one through reflection, in the order FetchChatAsync
 * uses them. It relies on shared singletons: VisualStudioHost.Instance, RunningClient and
 * ChatAgentManager.Instance.
 */
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Text;
using Newtonsoft.Json;
using WelriFen.Extension.Commands;
using WelriFen.Extension.Contracts;
using WelriFen.Extension.Conversation;
using WelriFen.Extension.Conversation.Agent;
using WelriFen.Extension.Conversation.Model;
using WelriFen.Extension.Conversation.Request.RequestProcessor;
using WelriFen.Extension.Languages.Contracts.Extend;
using WelriFen.Extension.Utilities;
using WelriFen.Extension.Web;
using WelriFen.Extension.Web.Contracts;
using Xunit;

namespace WelriFen.Extension.Tests
{
    public class ChatActionTests
    {
        /// <summary>
        /// Every row expects the same source, "menu-shortcut"; only the prompt and the action type
        /// vary with the command ID.
        /// </summary>
        [Theory]
        [InlineData(12544, "@workspace /explain", "explainCode")]
        [InlineData(12545, "@workspace /comments", "codeSummary")]
        [InlineData(12547, "@workspace /tests", "unitTest")]
        [InlineData(12549, "@workspace /name-var", "name-var")]
        [InlineData(12550, "@workspace /fix", "spotBug")]
        public void EachChatMenuCommandAsksForItsAction(int commandId, string prompt, string type)
        {
            var action = ChatCommand.GetPromptAndType(commandId);

            Assert.Equal(prompt, action.Prompt);
            Assert.Equal(type, action.Type);
            Assert.Equal("menu-shortcut", action.Source);
        }

        [Fact]
        public void AnotherCommandIdAsksForNothing()
        {
            // An ID with no mapping gives null, not an empty action.
            Assert.Null(ChatCommand.GetPromptAndType(65));
        }

        [Fact]
        public void TheLightBulbAsksToNameVariablesAsTheMenuDoes()
        {
            var menu = ChatCommand.GetPromptAndType(12549);
            // Only Prompt and Type are compared, so the bulb's Source may differ from the menu's.
            var bulb = new NameVariableAction(null).GetChatAction();

            Assert.Equal((menu.Prompt, menu.Type), (bulb.Prompt, bulb.Type));
        }

        /// <summary>
        /// Name variables (12549) on a selection, from the menu to the language server. CommandManager.OnExecuteCommand
        /// hands the action to CopilotChatManager.ChatWithActionAsync, which holds the WebView2 and is followed through
        /// the code: it reads the editor and posts create-new-chat-request, and chat.html answers with
        /// fetch-chat-completion. ConversationManager.FetchChatAsync then runs its steps after the sign-in check (which
        /// asks the chat manager) up to the server.
        /// </summary>
        [Fact]
        public async Task NameVariablesFromTheMenuReachesTheServerAsTheNameVarCommandWithTheSelection()
        {
            var vs = VisualStudioHost.Instance;
            // The same manager later goes to ConversationManager for its sign-in check and sends
            // the final chat request.
            var manager = await RunningClient.SignedInAsync();
            // The package has one configuration manager; a test that makes its own takes ChatAgentManager over.
            ChatAgentManager.Instance.Init(RunningClient.Config);
            ChatAgentManager.Instance.LoadAgents();
            var file = new OpenFile("Names.cs");
            var lines = file.View.TextSnapshot;
            vs.MainThread.Send(_ => file.View.Selection.Select(new SnapshotSpan(lines.GetLineFromLineNumber(4).Start, lines.GetLineFromLineNumber(5).End), false), null);

            var action = ChatCommand.GetPromptAndType(12549);
            EditorFileInfo editor = null;
            // This is read after the selection, so editor.Selection holds the two lines.
            vs.MainThread.Send(_ => editor = ProjectUtilities.GetEditorFileInfo(null), null);
            var range = new { start = new { line = editor.Selection.Start.Line, character = editor.Selection.Start.Character }, end = new { line = editor.Selection.End.Line, character = editor.Selection.End.Character } };
            // What chat.html's send() posts for the create-new-chat-request that ChatWithActionAsync makes of these.
            var page = JsonConvert.SerializeObject(new
            {
                command = FetchChatCompletionMessage.CMD,
                payload = new
                {
                    prompt = action.Prompt,
                    topic = Regex.Match(action.Prompt, @"^@(\S+)").Groups[1].Value,
                    instruction = Regex.Match(action.Prompt, @"^(?:@\S+\s+)?/([\w-]+)").Groups[1].Value,
                    variables = new object[0],
                    knowledge = new object[0],
                    selectedRange = range,
                    chatSource = "user",
                    chatExtra = new
                    {
                        user_input = action.Prompt,
                        request_source = action.Source,
                        active_selections = new[] { new { filename = editor.Uri.ToString(), language = editor.Language, text = editor.Selection.Text } },
                    },
                },
            });
            // For "@workspace /name-var", the topic pattern yields "workspace" and the instruction
            // pattern yields "name-var". Deserializing the JSON text builds the payload as it
            // would be built from a real page message.
            var request = JsonUtilities.DeserializeObject<FetchChatCompletionMessage>(page).Payload;
            // Only the configuration and the chat manager are supplied. FetchChatAsync itself is
            // never called; its steps are invoked below.
            var conversation = new ConversationManager(null, null, RunningClient.Config, null, manager, null, null, null, null);
            // GetMethod returns null for a missing name, so Invoke then throws
            // NullReferenceException. It throws AmbiguousMatchException if the name is overloaded.
            object Step(string name, params object[] args) =>
                typeof(ConversationManager).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(conversation, args);
            var context = await (Task<ChatAgentContext>)Step("BuildChatAgentContextAsync", request);
            var agentRequest = (ChatAgentRequest)Step("BuildRequest", request, context);
            // The processors run between BuildRequest and BuildChatParamsAsync, so the chat
            // parameters see whatever they added to the request or context.
            await new ChatRequestProcessorManager(RunningClient.Config).RunProcessorsAsync(agentRequest, context);
            var chatParams = await (Task<ChatParams>)Step("BuildChatParamsAsync", context, agentRequest, request);
            // Single() throws unless the server returns exactly one choice.
            var reply = (await manager.ChatAsync(chatParams)).Choices.Single().Content;

            Assert.Contains("Command: /name-var. ", reply);
            // The reply describes the selected text: its language, its 2 lines and 49 characters,
            // and its first line.
            Assert.Contains("(CSharp) has 2 line(s) and 49 characters. It starts with `var total = x + x;`.", reply);
        }
    }
}
