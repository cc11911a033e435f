/*
 * Contract for a code snippet source: a priority, an async check on whether it applies to a chat
 * context, and the snippet fetch.
 */
using WelriFen.Extension.Conversation.Model;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace WelriFen.Extension.Conversation.Request.Provider;

internal interface ISnippetProvider
{
    int Priority { get; }

    Task<bool> SupportAsync(ChatAgentContext context);

    Task<List<CodeSnippet>> GetSnippetsAsync(ChatAgentContext context);
}
