/*
 * Stores request.Messages on the context as its raw messages for every request. At priority 2 it
 * ranks below all the other shown processors except the ALTERNATE_MESSAGE slot at 1.
 */
using WelriFen.Extension.Conversation.Model;
using System.Threading.Tasks;

namespace WelriFen.Extension.Conversation.Request.RequestProcessor
{
    internal class ChatRequestRawMessagesProcessor : IChatRequestProcessor
    {
        public int Priority => ChatRequestProcessorPriority.RAW_MESSAGES;

        public async Task ProcessAsync(ChatAgentContext ctx, ChatAgentRequest request)
        {
            await Task.CompletedTask;
            var messages = request.Messages;

            ctx.RawMessages = messages;
        }

        public async Task<bool> SupportAsync(ChatAgentContext ctx, ChatAgentRequest request)
        {
            await Task.CompletedTask;
            return true;
        }
    }
}
