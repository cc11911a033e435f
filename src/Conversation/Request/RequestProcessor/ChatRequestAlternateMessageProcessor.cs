/*
 * Drops messages whose content is null or empty, then merges consecutive messages with the same
 * role into one, joined by a newline, so the roles alternate. It runs only when the feature-toggle
 * config turns AlternateMessage on.
 */
using WelriFen.Extension.Conversation.Model;
using WelriFen.Extension.ProductConfig;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace WelriFen.Extension.Conversation.Request.RequestProcessor
{
    internal class ChatRequestAlternateMessageProcessor : IChatRequestProcessor
    {

        public int Priority => ChatRequestProcessorPriority.ALTERNATE_MESSAGE;

        private readonly IProductionConfigurationManager ProductConfigManager;

        public ChatRequestAlternateMessageProcessor(IProductionConfigurationManager productConfigManager)
        {
            this.ProductConfigManager = productConfigManager;
        }

        /// <summary>
        /// Process messages before sending request to the server.
        /// </summary>
        /// <param name="ctx">The chat agent context</param>
        /// <param name="request">The chat agent request</param>
        public async Task ProcessAsync(ChatAgentContext ctx, ChatAgentRequest request)
        {
            // A null message list is treated as empty, so request.Messages ends up as an empty
            // list.
            var messages = request?.Messages ?? new List<ChatAgentRequestChatMessage>();

            var processedMessages = messages
                .Where(message => !string.IsNullOrEmpty(message.Content))
                .Aggregate(
                    new List<ChatAgentRequestChatMessage>(),
                    (ret, message) =>
                    {
                        // Each message is compared with the last one kept. For example, user "a",
                        // user "b", assistant "c" become user "a\nb" and assistant "c".
                        var lastMessage = ret.LastOrDefault();
                        if (lastMessage != null && lastMessage.Role == message.Role)
                        {
                            // Appends onto the kept message object itself, so that message
                            // instance from the input list is changed in place.
                            lastMessage.Content = lastMessage.Content + "\n" + message.Content;
                        }
                        else
                        {
                            ret.Add(message);
                        }
                        return ret;
                    });

            request.Messages = processedMessages.ToList();
            await Task.CompletedTask;
        }

        public async Task<bool> SupportAsync(ChatAgentContext ctx, ChatAgentRequest request)
        {
            // A missing config or an unset toggle gives null, which GetValueOrDefault turns into
            // false, so the processor is skipped.
            bool? alternateMessage = ProductConfigManager.GetFeatureTogglesConfig()?.AlternateMessage;
            return await Task.FromResult(alternateMessage.GetValueOrDefault());
        }
    }

}
