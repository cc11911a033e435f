/*
 * Replaces request.Messages with messages built from the slash command's templates. A template
 * with a When list is used only if at least one of its keys is present in the context element map,
 * and a template without a When list is always used. Placeholders are filled from the context
 * elements, and the template's role string is mapped to a message role.
 */
using WelriFen.Extension.Conversation.Model;
using WelriFen.Extension.Languages.Contracts.Extend;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace WelriFen.Extension.Conversation.Request.RequestProcessor
{
    internal class ChatRequestPromptGenerateProcessor : IChatRequestProcessor
    {
        public int Priority => ChatRequestProcessorPriority.PROMPT_GENERATE;

        public async Task ProcessAsync(ChatAgentContext ctx, ChatAgentRequest request)
        {
            await Task.CompletedTask;
            var elementMap = ctx?.ContextElementMap ?? new Dictionary<string, ContextElement>();
            var templates = ctx?.Request?.SlashCommand?.MessageTemplates ?? new List<PromptTemplate>();
            var messages = new List<ChatAgentRequestChatMessage>();
            foreach (var template in templates)
            {
                // 获取模板
                var templateString = template.Template;

                // 检查上下文元素是否存在
                if (template.When != null)
                {
                    // 将合乎要求的元素筛选出来
                    var elements = template.When
                        .Select(contextType =>
                        {
                            // A When key with no matching element maps to null and is dropped. If
                            // none remain, the template is skipped; for example, When
                            // ["selection", "file"] with only "file" present keeps the template.
                            if (!elementMap.ContainsKey(contextType))
                            {
                                return null;
                            }
                            return elementMap[contextType];
                        })
                        .Where(value => value != null)
                        .ToList();

                    // 如果没有，跳过当前元素
                    if (elements == null || elements.Count == 0)
                    {
                        continue;
                    }
                }

                // 生成内容
                var content = Regex.Replace(templateString, @"\{(\w+\.\w+)\}", match =>
                {
                    // Each {type.prop} match is split on the dot. The element for type is used
                    // only if it is an IDictionary<string, object> holding prop, and that value's
                    // ToString replaces the placeholder. Any miss or null value gives an empty
                    // string, so "{file.path}" becomes "" when there is no "file" element.
                    var parts = (match?.Groups[1]?.Value ?? "").Split(new char[] { '.' });
                    if (parts.Length < 2)
                    {
                        return "";
                    }
                    var contextType = parts[0];
                    var property = parts[1];
                    if (elementMap.TryGetValue(contextType, out var contextElement))
                    {
                        if (contextElement is IDictionary<string, object> dict && dict.TryGetValue(property, out var value))
                        {
                            return value?.ToString() ?? "";
                        }
                    }
                    return "";
                });

                // 获取角色
                var role = ChatAgentRequestChatMessageRoleType.User; // 默认为 user
                // Only "system" and "assistant" are recognised; any other value, including null,
                // falls back to user.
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

                // 构造消息
                messages.Add(new ChatAgentRequestChatMessage()
                {
                    Role = role,
                    Content = content
                });
            }
            // Assigned even when empty, so a command with an empty template list clears the
            // messages.
            request.Messages = messages;
        }

        public async Task<bool> SupportAsync(ChatAgentContext ctx, ChatAgentRequest request)
        {
            await Task.CompletedTask;
            // A null template list opts out; an empty list still runs.
            return ctx?.Request?.SlashCommand?.MessageTemplates != null;
        }
    }
}
