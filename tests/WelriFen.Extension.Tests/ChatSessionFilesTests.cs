/*
 * Stores the current chat session through LocalStorageSession and reads it back. With no solution
 * open, nothing is kept. With a solution path in a temporary folder, the session is written as a
 * JSON file under that folder's .vs directory. The host's SolutionFile is shared state, so it is
 * reset to null in finally.
 */
using System.IO;
using Newtonsoft.Json.Linq;
using WelriFen.Extension.Web.Contracts;
using WelriFen.Extension.Web.MessageHandler;
using Xunit;

namespace WelriFen.Extension.Tests
{
    public class ChatSessionFilesTests
    {
        [Fact]
        public void TheSessionIsKeptBesideTheOpenSolutionAndNowhereWithoutOne()
        {
            var host = VisualStudioHost.Instance.Host;
            var sessions = new LocalStorageSession();
            var session = new CurrentChatSessionMessage.ChatSession();
            session.Fields["title"] = "Explain Program.cs";
            session.Fields["messages"] = new JArray(new JObject { ["role"] = "user", ["content"] = "What does Main do?" });
            // Fields hold the session's free-form JSON; Version travels beside it and must survive
            // the round trip.
            var stored = new CurrentChatSessionMessage.CurrentChatSessionWithVersion { Version = "v1", Data = session };

            host.SolutionFile = null;
            sessions.StoreCurrentChatSession(stored);
            // Without a solution file there is nowhere to store the session, so the read that
            // follows gives null.
            Assert.Null(sessions.GetCurrentSession());

            // A random folder that does not exist yet; storing has to create it together with its
            // .vs directory for File.Exists to pass.
            var folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            host.SolutionFile = Path.Combine(folder, "App.sln");
            try
            {
                sessions.StoreCurrentChatSession(stored);
                var read = sessions.GetCurrentSession();

                Assert.Equal("v1", read.Version);
                Assert.Equal("What does Main do?", (string)read.Data.Fields["messages"][0]["content"]);
                Assert.True(File.Exists(Path.Combine(folder, ".vs", Resources.CopilotResource.ChatCurrentSessionJsonFile)));
            }
            finally
            {
                host.SolutionFile = null;
                Directory.Delete(folder, true);
            }
        }
    }
}
