using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using WelriFen.Extension.Languages.Contracts.Helper;
using WelriFen.Extension.Conversation.Model;
using WelriFen.Extension.Languages.Contracts.Extend;

namespace WelriFen.Extension.Conversation.Request.RequestProcessor;

/// <summary>
/// Appends the user config and then the global config to Msgs. Whichever processor set them must
/// run before this one.
/// </summary>
internal class ChatRequestPromptConfigProcessor : IChatRequestProcessor
{
    public int Priority => ChatRequestProcessorPriority.PROMPT;

    public async Task ProcessAsync(ChatAgentContext ctx, ChatAgentRequest request)
    {
        await Task.CompletedTask;
        // Msgs is created lazily, so existing entries are kept and appended to.
        if (request.Msgs == null)
        {
            request.Msgs = new List<ChatConfigMsg>();
        }

        if (request.UserConfig != null)
        {
            request.Msgs.Add(request.UserConfig);
        }

        if (request.GlobalConfig != null)
        {
            request.Msgs.Add(request.GlobalConfig);
        }


    }

    public async Task<bool> SupportAsync(ChatAgentContext ctx, ChatAgentRequest request)
    {
        await Task.CompletedTask;

        return true;
    }
}
