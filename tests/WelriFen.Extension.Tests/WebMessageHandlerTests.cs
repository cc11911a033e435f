/*
 * Feeds JSON strings to a WebMessageHandler that logs to a recording output window and finds
 * handlers in a test dictionary. The tests check that a message reaches the handler registered
 * under its command, that a log command reaches the output window and an unknown command is
 * logged, and that the shared message queue keeps going after a failing action. xUnit builds a new
 * class instance for each test, so every test starts with an empty output window and an empty
 * dictionary.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using WelriFen.Extension.Logging;
using WelriFen.Extension.Web;
using WelriFen.Extension.Web.MessageHandler;
using Xunit;

namespace WelriFen.Extension.Tests
{
    public class WebMessageHandlerTests
    {
        private class RecordingOutputWindow : ICopilotOutputWindow
        {
            public readonly List<string> Lines = new List<string>();

            public Task LogMessageAsync(string message, bool logTime = true, string prefix = "")
            {
                // The stored text is prefix, colon and message, which is the form the log test
                // matches as "WebView: page loaded".
                Lines.Add(prefix + ": " + message);
                return Task.CompletedTask;
            }

            public void ShowOutputWindow()
            {
            }
        }

        private class RecordingHandler : IWebMessageHandler
        {
            public readonly List<string> Messages = new List<string>();

            public Task HandleMessageAsync(string message)
            {
                Messages.Add(message);
                return Task.CompletedTask;
            }
        }

        private readonly RecordingOutputWindow m_output = new RecordingOutputWindow();
        private readonly Dictionary<string, IWebMessageHandler> m_exports = new Dictionary<string, IWebMessageHandler>();
        private readonly WebMessageHandler m_handler;

        public WebMessageHandlerTests()
        {
            // Only the output window is supplied; the other constructor arguments are null.
            m_handler = new WebMessageHandler(null, m_output, null, null, null, null, null, null, null);
            // A command resolves to whatever the test registered in m_exports, and an unregistered
            // command resolves to null.
            m_handler.HandlerLookup = command => m_exports.TryGetValue(command, out var export) ? export : null;
        }

        [Fact]
        public async Task AMessageGoesToTheExportOfItsContractNameWhetherPostedAsObjectOrString()
        {
            var models = new RecordingHandler();
            m_exports["telralio/update-current-chat-model"] = models;
            const string message = "{\"command\":\"telralio/update-current-chat-model\",\"payload\":\"model-a\"}";

            await m_handler.HandleWebMessageAsync(message);
            // Serializing a string yields a quoted, escaped JSON string, so the handler must
            // unwrap it back to the original text for both recorded messages to match.
            await m_handler.HandleWebMessageAsync(Newtonsoft.Json.JsonConvert.SerializeObject(message));

            Assert.Equal(new[] { message, message }, models.Messages);
        }

        [Fact]
        public async Task ALogMessageReachesTheOutputWindowAndAnUnknownOneIsLogged()
        {
            await m_handler.HandleWebMessageAsync("{\"command\":\"telralio/log\",\"payload\":{\"content\":\"page loaded\"}}");
            // The message has no payload and no registered export, and the test expects a "No
            // handler" log line for it.
            await m_handler.HandleWebMessageAsync("{\"command\":\"telralio/no-such-thing\"}");

            Assert.Contains("WebView: page loaded", m_output.Lines);
            Assert.Contains(m_output.Lines, line => line.Contains("No handler for web message telralio/no-such-thing"));
        }

        [Fact]
        public async Task TheChatMessageQueueGoesOnAfterAnActionThatFails()
        {
            var queue = VisualStudioHost.Get<IMessageQueue>();
            var ran = new TaskCompletionSource<bool>();
            queue.Enqueue(() => throw new System.InvalidOperationException("a chunk the page can't take"));
            queue.Enqueue(() => ran.SetResult(true));
            // Polls every 100 ms for at most 5 seconds (50 polls); timing out means the queue
            // stopped after the throwing action.
            await VisualStudioHost.WaitUntilAsync(() => ran.Task.IsCompleted, "the action after the failed one", 5);
        }
    }
}
