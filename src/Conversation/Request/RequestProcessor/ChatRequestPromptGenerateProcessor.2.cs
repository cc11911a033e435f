using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using WelriFen.Extension.Conversation.Model;

namespace WelriFen.Extension.Conversation.Request.RequestProcessor;

/// <summary>
/// Replaces Messages with one message per applicable slash-command template. Anything already in
/// Messages is discarded.
/// </summary>
internal class ChatRequestPromptGenerateProcessor : IChatRequestProcessor
{
    public int Priority => ChatRequestProcessorPriority.PROMPT_GENERATE;

    public async Task ProcessAsync(ChatAgentContext ctx, ChatAgentRequest request)
    {
        await Task.CompletedTask;

        var elementMap = ctx?.ContextElementMap ?? new Dictionary<string, ContextElement>();

        var promptTemplates = ctx?.Request?.SlashCommand?.MessageTemplates;

        promptTemplates = promptTemplates ?? new List<PromptTemplate>();

        var messages = new List<ChatAgentRequestChatMessage>();

        foreach (var template in promptTemplates)
        {
            var contentTemplate = template.Template;
            // A template with When set is skipped unless at least one of the listed context types
            // exists in the map. A null When always applies.
            if (template.When != null)
            {
                var contextTypes = template.When;

                var contexts = contextTypes.Select(contextType =>
                 {
                     if (!elementMap.ContainsKey(contextType))
                     {
                         return null;
                     }
                     return elementMap[contextType];
                 }).Where(value => value != null).ToList();

                if (contexts == null || contexts.Count == 0)
                {
                    continue;
                }
            }

            // Placeholders look like {element.key}. For example, {file.name} becomes the "name"
            // entry of element "file" when that element is a string-to-object dictionary. Any
            // lookup that misses becomes an empty string.
            var content = Regex.Replace(contentTemplate, @"\{(\w+\.\w+)\}", match =>
            {
                var key = match?.Groups[1]?.Value ?? "";
                var keys = key.Split('.');
                if (keys.Length < 2)
                {
                    return "";
                }
                var element = keys[0];
                var childKey = keys[1];
                if (elementMap.TryGetValue(element, out var value))
                {
                    if (value is IDictionary<string, object> childMap && childMap.TryGetValue(childKey, out var val))
                    {
                        return val?.ToString() ?? "";
                    }
                }
                return "";
            });

            // Any role other than "system" or "assistant", including null, becomes User.
            var role = ChatAgentRequestChatMessageRoleType.User;
            switch (template.Role)
            {
                case "system":
                    role = ChatAgentRequestChatMessageRoleType.System;
                    break;
                case "assistant":
                    role = ChatAgentRequestChatMessageRoleType.Assistant;
                    break;
                default:
                    role = ChatAgentRequestChatMessageRoleType.User;
                    break;
            }

            messages.Add(new ChatAgentRequestChatMessage
            {
                Role = role,
                Content = content
            });
        }

        // 设置 Query 话术
        request.Messages = messages;
    }

    public async Task<bool> SupportAsync(ChatAgentContext ctx, ChatAgentRequest request)
    {
        await Task.CompletedTask;

        // Runs only when the slash command has a template list. An empty list still runs and
        // clears Messages.
        return ctx?.Request?.SlashCommand?.MessageTemplates != null;
    }
}
