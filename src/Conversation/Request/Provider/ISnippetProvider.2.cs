using System.Collections.Generic;
using System.Threading.Tasks;
using WelriFen.Extension.Conversation.Model;

namespace WelriFen.Extension.Conversation.Request.Provider
{
    /// <summary>
    /// Providers expose a Priority for ordering, and SupportAsync decides whether GetSnippetsAsync
    /// applies to a context.
    /// </summary>
    internal interface ISnippetProvider
    {
        int Priority { get; }

        Task<bool> SupportAsync(ChatAgentContext context);

        Task<List<CodeSnippet>> GetSnippetsAsync(ChatAgentContext context);
    }
}
