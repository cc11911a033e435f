/*
 * Reports no support for any context and returns an empty list, so although it carries the RELATED
 * priority it adds no snippet.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using WelriFen.Extension.Conversation.Model;

namespace WelriFen.Extension.Conversation.Request.Provider;

internal class RelatedSnippetProvider : ISnippetProvider
{
    public int Priority => SnippetProviderPriority.RELATED;
    public async Task<bool> SupportAsync(ChatAgentContext context)
    {
        await Task.CompletedTask;

        return false;
    }

    public async Task<List<CodeSnippet>> GetSnippetsAsync(ChatAgentContext context)
    {
        await Task.CompletedTask;
        return new List<CodeSnippet>();
    }
}
