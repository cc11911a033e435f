/*
 * Contract for a chat request handler: a priority, an async check against context and request, and
 * the processing call.
 */
using WelriFen.Extension.Conversation.Model;
using System.Threading.Tasks;

namespace WelriFen.Extension.Conversation.Request.RequestProcessor;

internal interface IChatRequestProcessor
{
    int Priority { get; }

    Task<bool> SupportAsync(ChatAgentContext ctx, ChatAgentRequest request);

    Task ProcessAsync(ChatAgentContext ctx, ChatAgentRequest request);
}
