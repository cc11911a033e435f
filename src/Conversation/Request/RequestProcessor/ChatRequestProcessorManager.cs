/*
 * Builds a fixed list of request processors, orders it by Priority, and runs them one after
 * another against a single shared request and context, each one only when its SupportAsync returns
 * true.
 */
using WelriFen.Extension.Conversation.Model;
using WelriFen.Extension.ProductConfig;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace WelriFen.Extension.Conversation.Request.RequestProcessor
{
    internal class ChatRequestProcessorManager
    {
        private readonly IProductionConfigurationManager ProductConfigManager;
        private List<IChatRequestProcessor> m_processors;

        public ChatRequestProcessorManager(IProductionConfigurationManager productConfigManager)
        {
            ProductConfigManager = productConfigManager;

            m_processors = new List<IChatRequestProcessor>
            {
                new ChatRequestAgentInfoProcessor(),
                new ChatRequestAlternateMessageProcessor(productConfigManager),
                new ChatRequestContentReferenceProcessor(productConfigManager),
                new ChatRequestPromptProcessor(productConfigManager),
                new MainLanguageRequestPostProcessor(),
                new ChatRequestPartialWorkspaceProcessor(),
            };

            // Larger priority runs first: among the shown ones, MAIN_LANGUAGE (9997) precedes
            // PARTIAL_WORKSPACE (9996), which precedes PROMPT (9989). List.Sort is not stable, so
            // processors with equal priority have no guaranteed order.
            m_processors.Sort((x, y) => y.Priority - x.Priority);
        }

        public async Task RunProcessorsAsync(ChatAgentRequest request, ChatAgentContext context)
        {
            // Each step is awaited before the next starts, so later processors see what earlier
            // ones added.
            foreach (var processor in m_processors)
            {
                if (await processor.SupportAsync(context, request))
                {
                    await processor.ProcessAsync(context, request);
                }
            }
        }
    }
}
