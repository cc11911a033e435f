/*
 * Turns the user's question into the main user message. It joins the slash-command prompt with
 * either the optimized or the raw user prompt, then takes one of two paths. With knowledge data
 * present, it adds a system message listing numbered reference chunks, followed by the prompt.
 * Otherwise, it adds the prompt with a fixed reply-language instruction, makes sure Msgs starts
 * with a config entry, and for most commands appends a user config entry. A request with no prompt
 * text at all throws an exception carrying usage help.
 */
using WelriFen.Extension.Conversation.Model;
using WelriFen.Extension.Conversation.Utils;
using WelriFen.Extension.Languages.Contracts.Extend;
using WelriFen.Extension.ProductConfig;
using WelriFen.Extension.Web.Contracts;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace WelriFen.Extension.Conversation.Request.RequestProcessor
{
    internal class ChatRequestPromptProcessor : IChatRequestProcessor
    {
        private readonly IProductionConfigurationManager ProductConfigManager;

        public int Priority => ChatRequestProcessorPriority.PROMPT;

        public ChatRequestPromptProcessor(IProductionConfigurationManager productConfigManager)
        {
            ProductConfigManager = productConfigManager;
        }

        public async Task ProcessAsync(ChatAgentContext ctx, ChatAgentRequest request)
        {
            await Task.CompletedTask;
            var messages = request?.Messages ?? new List<ChatAgentRequestChatMessage>();
            var msgs = request?.Msgs ?? new List<ChatConfigMsg>();
            var prompts = new List<string>();
            var command = ctx?.Request?.SlashCommand ?? new ChatAgentSlashCommand();
            if (!string.IsNullOrEmpty(command.Prompt))
            {
                prompts.Add(command.Prompt);
            }
            // Unless JustUseCommandPrompt is set, the optimized prompt takes precedence over the
            // raw one, and only one of the two is used.
            if (!command.JustUseCommandPrompt)
            {
                if (!string.IsNullOrWhiteSpace(ctx?.Request?.OptimizationPrompt))
                {
                    prompts.Add(ctx.Request.OptimizationPrompt);
                }
                else if (!string.IsNullOrWhiteSpace(ctx?.Request?.Prompt))
                {
                    prompts.Add(ctx.Request.Prompt);
                }
            }
            if (prompts.Count > 0)
            {
                // Blank parts are dropped and the rest are trimmed, so command prompt "Explain"
                // and user prompt "  this loop " give "Explain\nthis loop".
                var content = string.Join("\n", prompts
                    .Where(content => !string.IsNullOrWhiteSpace(content))
                    .Select(content => content.Trim()));

                // Keeps the text as it was before the language instruction is added, for use in
                // the config entry below.
                var prompt = content;
                if (request.KnowledgeSystemMessage != null && request?.KnowledgeReferences != null)
                {
                    AddKnowledgeMessage(request.KnowledgeSystemMessage, messages, request.KnowledgeReferences, content);
                }
                else
                {
                    ModelOutputLanguageUtils.GetModelOutputLanguage();
                    if (command == null || !command.DisableLocaleInstruction)
                    {
                        var appendForReplyLanguage = "必须使用中文回答";
                        // The toggle decides placement. For content "Q", the result is "Q", two
                        // newlines, then the instruction when LocaleAfterPrompt is true; the
                        // instruction comes first otherwise, including when the config is null.
                        content = ProductConfigManager.GetFeatureTogglesConfig()?.LocaleAfterPrompt == true
                            ? $"{content}\n\n{appendForReplyLanguage}"
                            : $"{appendForReplyLanguage}\n\n{content}";
                    }
                    messages.Add(new ChatAgentRequestChatMessage()
                    {
                        Content = content,
                        Role = ChatAgentRequestChatMessageRoleType.User,
                        Type = ChatAgentRequestChatMessageType.Normal,
                    });

                    if (msgs.Count == 0)
                    {
                        msgs.Add(new ChatConfigMsg()
                        {
                            Content = "",
                            Role = ChatAgentRequestChatMessageRoleType.Config.ToString().ToLowerInvariant(),
                            Extra = new ChatConfigExtra()
                            {
                                CommentLang = "zh-cn",
                                ResponseLang = "中文"
                            }
                        });
                    }
                    else
                    {
                        // A config entry must sit at index 0. One is inserted only when the
                        // current first entry has a different role, so an existing config entry is
                        // kept as it is.
                        var oldRole = msgs[0].Role;
                        var role = ChatAgentRequestChatMessageRoleType.Config.ToString().ToLowerInvariant();
                        if (oldRole != role)
                        {
                            msgs.Insert(0, new ChatConfigMsg()
                            {
                                Content = "",
                                Role = role,
                                Extra = new ChatConfigExtra()
                                {
                                    CommentLang = "zh-cn",
                                    ResponseLang = "中文"
                                }
                            });
                        }
                    }

                    // These four command names stop here, so their Msgs carry no user config
                    // entry.
                    if (new List<string> { "fix", "explain", "comments", "tests" }.Contains(command.Name))
                    {
                        return;
                    }
                    var showMainLanguage = ctx?.Request?.SlashCommand?.ShowMainLanguage == true;

                    // The agent label is "workspace" when the command shows the main language,
                    // matching the entry the partial-workspace step writes.
                    msgs.Add(new ChatConfigMsg()
                    {
                        Content = prompt,
                        Role = ChatAgentRequestChatMessageRoleType.User.ToString().ToLowerInvariant(),
                        Extra = new ChatConfigExtra()
                        {
                            Agent = showMainLanguage ? "workspace" : "default",
                            Cmd = "default"
                        }
                    });
                }
            }
            else
            {
                // When there is no prompt text, the usage hint names the command as "/name", or as
                // "@agent" when the command name equals the agent name or is "default".
                var name = ctx?.ChatAgent?.Name ?? "";
                var commandName = "/" + command.Name;
                if (command.Name == name || command.Name == "default")
                {
                    commandName = "@" + name;
                }

                throw new Exception("使用此命令时请指定问题。\n\n" + " 用法: " + commandName + " " + command.Description);
            }
        }

        /// <summary>
        /// Replaces the {references} placeholder in the system template with each chunk numbered
        /// from 1, so two chunks give "[1]\nA\n[2]\nB\n". It then appends the prompt, without the
        /// language instruction, as a plain user message after it.
        /// </summary>
        private void AddKnowledgeMessage(ChatAgentRequestChatMessage systemMessage, List<ChatAgentRequestChatMessage> messages, List<CurrentChatSessionMessage.KnowledgeReference> knowledgeReferences, string prompt)
        {
            var content = systemMessage.Content;
            var references = string.Join(
                "",
                knowledgeReferences.Select((reference, index) => string.Format("[{0}]\n{1}\n", (index + 1), reference.Chunk))
            );
            content = content.Replace("{references}", references);

            messages.Add(new ChatAgentRequestChatMessage()
            {
                Content = content,
                Role = ChatAgentRequestChatMessageRoleType.System,
                Type = ChatAgentRequestChatMessageType.Normal,
            });
            messages.Add(new ChatAgentRequestChatMessage()
            {
                Content = prompt,
                Role = ChatAgentRequestChatMessageRoleType.User,
                Type = ChatAgentRequestChatMessageType.Normal,
            });
        }

        /// <summary>
        /// Always applies; the empty-prompt case is handled by throwing in ProcessAsync instead.
        /// </summary>
        public async Task<bool> SupportAsync(ChatAgentContext ctx, ChatAgentRequest request)
        {
            await Task.CompletedTask;
            return true;
        }
    }
}
