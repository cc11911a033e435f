using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using WelriFen.Extension.Languages.Contracts.Helper;
using WelriFen.Extension.Conversation.Model;
using WelriFen.Extension.Conversation.Utils;
using WelriFen.Extension.ProductConfig;
using WelriFen.Extension.Web.Contracts.CurrentChatSessionMessage;

namespace WelriFen.Extension.Conversation.Request.RequestProcessor;

/// <summary>
/// Builds the main user message from the command prompt and the user's text, or a system and user
/// pair when knowledge references are present.
/// </summary>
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

        var prompts = new List<string>();

        var slashCommand = ctx?.Request?.SlashCommand ?? new ChatAgentSlashCommand();

        if (!string.IsNullOrEmpty(slashCommand.Prompt))
        {
            prompts.Add(slashCommand.Prompt);
        }
        // The optimized prompt takes precedence over the raw prompt. Commands that use only their
        // own prompt ignore both.
        if (!slashCommand.JustUseCommandPrompt)
        {
            //  用户输入、优化后用户输入
            if (!string.IsNullOrWhiteSpace(ctx?.Request?.OptimizationPrompt))
            {
                prompts.Add(ctx.Request.OptimizationPrompt);
            }
            else if (!string.IsNullOrWhiteSpace(ctx?.Request?.Prompt))
            {
                prompts.Add(ctx.Request.Prompt);
            }
        }
        // With no prompt at all, the request is rejected and the user sees usage text.
        if (prompts.Count > 0)
        {
            // Blank parts are dropped and the rest are trimmed. For example, "Explain" and " foo "
            // join as "Explain\nfoo".
            var content = string.Join("\n", prompts.Where(content => !string.IsNullOrWhiteSpace(content)).Select(content => content.Trim()));
            // The knowledge path returns early, so it never gets the reply-language instruction.
            if (request.KnowledgeSystemMessage != null && request?.KnowledgeReferences != null)
            {
                AddKnowledgeMessage(request.KnowledgeSystemMessage, messages, request.KnowledgeReferences, content);
                return;
            }
            var modelOutputLanguage = ModelOutputLanguageUtils.GetModelOutputLanguage();

            if (slashCommand == null || !slashCommand.DisableLocaleInstruction)
            {
                var promptLang = "必须使用中文回答";
                // The feature toggle decides whether the language instruction is placed before or
                // after the content. Without the toggle it goes before.
                var ifLangAfter = ProductConfigManager.GetFeatureTogglesConfig()?.LocaleAfterPrompt;
                if (ifLangAfter == true)
                    content = $"{content}\n\n{promptLang}";
                else
                    content = $"{promptLang}\n\n{content}";
            }

            messages.Add(new ChatAgentRequestChatMessage
            {
                Content = content,
                Role = ChatAgentRequestChatMessageRoleType.User,
                Type = ChatAgentRequestChatMessageType.Normal
            });
        }
        else
        {
            var chatAgentName = ctx?.ChatAgent?.Name ?? "";
            var name = $"/{slashCommand.Name}";
            // Both the agent's own command and "default" are shown as @agent in the usage text.
            // Every other command is shown as /name.
            if (slashCommand.Name == chatAgentName || slashCommand.Name == "default")
                name = $"@{chatAgentName}";

            throw new Exception($"使用此命令时请指定问题。\n\n 用法: {name} {slashCommand.Description}");
        }
    }

    private void AddKnowledgeMessage(ChatAgentRequestChatMessage systemMessage, List<ChatAgentRequestChatMessage> messages, List<KnowledgeReference> knowledgeReferences, string prompt)
    {
        var systemContent = systemMessage.Content;
        // References are numbered from 1. Two chunks give "[1]\nA\n[2]\nB\n", which replaces
        // {references} in the system template.
        var referenceContent = string.Join("", knowledgeReferences.Select((reference, index) => $"[{index + 1}]\n{reference.Chunk}\n"));
        systemContent = systemContent.Replace("{references}", referenceContent);

        messages.Add(new ChatAgentRequestChatMessage
        {
            Content = systemContent,
            Role = ChatAgentRequestChatMessageRoleType.System,
            Type = ChatAgentRequestChatMessageType.Normal
        });
        messages.Add(new ChatAgentRequestChatMessage
        {
            Content = prompt,
            Role = ChatAgentRequestChatMessageRoleType.User,
            Type = ChatAgentRequestChatMessageType.Normal
        });
    }

    public async Task<bool> SupportAsync(ChatAgentContext ctx, ChatAgentRequest request)
    {
        await Task.CompletedTask;

        return true;
    }

}
