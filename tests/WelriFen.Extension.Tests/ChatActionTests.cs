using WelriFen.Extension.Commands;
using Xunit;

namespace WelriFen.Extension.Tests
{
    public class ChatActionTests
    {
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
            Assert.Null(ChatCommand.GetPromptAndType(65));
        }
    }
}
