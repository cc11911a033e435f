/*
 * Drives knowledge base search, chat and rating through a signed-in manager and checks that each
 * answer follows from its request. A base picked by name from the fetched list scopes the search.
 * The chat reply is checked both whole and as streamed progress parts, and the rating's
 * acknowledgement is awaited in the captured output.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using WelriFen.Extension.Languages.Contracts.Extend;
using WelriFen.Extension.Web.Contracts;
using Xunit;

namespace WelriFen.Extension.Tests
{
    public class LanguageServerMethodsTests
    {
        [Fact]
        public async Task KnowledgeSearchChatAndRatingAreAnsweredFromTheRequest()
        {
            var manager = await RunningClient.SignedInAsync();

            var bases = (await manager.FetchKnowledgeBaseListAsync(new FetchKnowledgeBaseListParams { IdeTag = "visual-studio" })).KnowledgeBases;
            var style = bases.Single(b => b.Name == "Coding style");
            var found = (await manager.SearchKnowledgeBaseRetrievalsAsync(new SearchKnowledgeBaseRetrievalsParams
            {
                MessageId = "m-1",
                Query = "how should async methods be named",
                Items = new List<CurrentChatSessionMessage.KnowledgeBase> { style },
            })).Items;
            Assert.Equal("Async methods", found.First().Title);

            // The reply streams through $/progress under the request's token, as ConversationManager reads it.
            var parts = new ConcurrentQueue<string>();
            // Subscribed before ChatAsync so no part is missed; each part is stored with its
            // token, so it can be tied to this request.
            manager.GetClient().OnProgressHandler += (_, progress) => parts.Enqueue(progress.Token + ":" + progress.Value);
            var reply = await manager.ChatAsync(new ChatParams
            {
                PartialResultToken = "m-2",
                Messages = new List<ChatItem> { new ChatItem { Role = "user", Content = "What does Sum do?" } },
            });
            var content = reply.Choices.Single().Content;
            Assert.StartsWith("You asked: \"What does Sum do?\".", content);
            // More than one part shows that the reply was streamed in pieces.
            Assert.True(parts.Count > 1);
            Assert.All(parts, part => Assert.StartsWith("m-2:", part));

            await manager.RatingAsync(new RatingParams { Score = 1, MessageId = "m-2", Response = reply.Choices.Single() });
            // No conversation is set on the rating, so nothing stands between "conversation" and
            // the character count, which ties the rating to the reply's length.
            await VisualStudioHost.WaitForLineAsync($"rating 1 for message m-2 in conversation  ({content.Length} characters rated)");
        }
    }
}
