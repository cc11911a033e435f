using WelriFen.Extension.Conversation.Model;
using WelriFen.Extension.ProductConfig;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace WelriFen.Extension.Conversation.Request.RequestProcessor;

/// <summary>
/// Builds the fixed set of processors and runs them over a request in priority order.
/// </summary>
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
        // 排序
        m_processors.Sort((x, y) => y.Priority - x.Priority);
    }


    /// <summary>
    /// Each processor decides for itself whether it applies. An exception from any processor stops
    /// the run and propagates to the caller.
    /// </summary>
    public async Task RunProcessorsAsync(ChatAgentRequest request, ChatAgentContext context)
    {
        foreach (var processor in m_processors)
        {
            if (await processor.SupportAsync(context, request))
            {
                await processor.ProcessAsync(context, request);
            }
        }
    }

}
