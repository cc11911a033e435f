using System.Threading.Tasks;
using WelriFen.Extension.Conversation.Model;

namespace WelriFen.Extension.Conversation.Request.RequestProcessor
{
    /// <summary>
    /// Processors carry a Priority for ordering, and SupportAsync gates whether ProcessAsync
    /// applies to a request.
    /// </summary>
    internal interface IChatRequestProcessor
    {
        int Priority { get; }

        Task<bool> SupportAsync(ChatAgentContext ctx, ChatAgentRequest request);

        Task ProcessAsync(ChatAgentContext ctx, ChatAgentRequest request);
    }
}
