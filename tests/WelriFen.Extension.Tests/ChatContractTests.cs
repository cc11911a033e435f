/*
 * Checks two chat contracts: how the private GetSelectedRange of ConversationManager picks a cited
 * line range, and which keys ChatExtra.ToDictionary keeps for the server. The range comes from a
 * deserialized selectedRange, given either as a two-element array or as a start/end object. When
 * that is null, it comes from the editor selection instead.
 */
using System.Collections.Generic;
using System.Reflection;
using Newtonsoft.Json;
using WelriFen.Extension.Contracts;
using WelriFen.Extension.Conversation;
using Xunit;
using static WelriFen.Extension.Web.Contracts.FetchChatCompletionMessage;

namespace WelriFen.Extension.Tests
{
    public class ChatContractTests
    {
        [Theory]
        [InlineData("[{\"line\":3,\"character\":1},{\"line\":5,\"character\":2}]", "x", "3-5")]
        [InlineData("{\"start\":{\"line\":3,\"character\":1},\"end\":{\"line\":5,\"character\":2}}", "x", "3-5")]
        [InlineData("null", "int y;", "7-8")]
        [InlineData("null", "  ", null)]
        public void TheCitedRangeIsThePagesInEitherShapeElseTheEditorSelection(string selectedRange, string selection, string expected)
        {
            // Only selectedRange is set, so the test sees how its array shape, its object shape
            // and a JSON null deserialize.
            var request = JsonConvert.DeserializeObject<FetchChatCompletionParams>("{\"selectedRange\":" + selectedRange + "}");
            var editor = new EditorFileInfo
            {
                Selection = new EditorSelection
                {
                    Text = selection,
                    Start = new TextPosition { Line = 7, Character = 0 },
                    End = new TextPosition { Line = 8, Character = 4 },
                },
            };
            // Only the product config is given; the test relies on GetSelectedRange, reached by
            // reflection, not touching the null dependencies.
            var conversation = new ConversationManager(null, null, new ProductConfigFake(), null, null, null, null, null, null);
            var getSelectedRange = typeof(ConversationManager).GetMethod("GetSelectedRange", BindingFlags.NonPublic | BindingFlags.Instance);

            var range = (CodeActionChatRequestRange)getSelectedRange.Invoke(conversation, new object[] { request.SelectedRange, editor });

            // Ranges are compared as "start-end" lines. With a null selectedRange, the selection
            // "int y;" yields the editor's 7-8, while a whitespace-only selection yields null.
            Assert.Equal(expected, range == null ? null : $"{range.Start.Line}-{range.End.Line}");
        }

        [Fact]
        public void ChatExtraSentToTheServerLeavesOutEmptyTextButKeepsAnEmptySelectionList()
        {
            var extra = new ChatExtra { PluginVersion = "1.0.0", UserInput = "", Language = null, ActiveSelections = new List<ActiveSelection>(), RequestSource = "chat" };

            // UserInput "" and the null Language are dropped, but the empty ActiveSelections list
            // stays; keys come out snake_cased and in the order shown.
            Assert.Equal(new[] { "plugin_version", "active_selections", "request_source" }, extra.ToDictionary().Keys);
        }
    }
}
