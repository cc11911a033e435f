using System;
using System.Threading.Tasks;
using WelriFen.Extension.Conversation.Model;

namespace WelriFen.Extension.Conversation.Request.RequestProcessor;

/// <summary>
/// Stores the final message list on the context. Its priority of 2 places it near the end of the
/// ordering.
/// </summary>
internal class ChatRequestRawMessagesProcessor : IChatRequestProcessor
{
    public int Priority => 2;

    public async Task ProcessAsync(ChatAgentContext ctx, ChatAgentRequest request)
    {
        await Task.CompletedTask;
        var messages = request.Messages;
        // 原始消息
        ctx.RawMessages = messages;
    }

    public async Task<bool> SupportAsync(ChatAgentContext ctx, ChatAgentRequest request)
    {
        await Task.CompletedTask;

        return true;
    }
}
