using System.Threading.Tasks;
using WelriFen.Extension.Languages.Contracts.Helper;
using WelriFen.Extension.Conversation.Model;

namespace WelriFen.Extension.Conversation.Request.RequestProcessor;

/// <summary>
/// Tells the model the project's language through an extra user message.
/// </summary>
internal class MainLanguageRequestPostProcessor : IChatRequestProcessor
{
    public int Priority => ChatRequestProcessorPriority.MAIN_LANGUAGE;

    public async Task ProcessAsync(ChatAgentContext ctx, ChatAgentRequest request)
    {
        await Task.CompletedTask;
        var messages = request.Messages;

        // A language that is whitespace only passes this check. SupportAsync rejects it earlier,
        // so this only matters when ProcessAsync is called directly.
        var mainLanguageDisplay = ctx?.EditorFileInfo?.Language ?? "";


        if (!string.IsNullOrEmpty(mainLanguageDisplay))
        {
            var content = new []
            {
                "I am working on a project of the following nature:",
                $"- {mainLanguageDisplay}",
            };
            var str = string.Join("\n", content);
            messages.Add(new ChatAgentRequestChatMessage
            {
                Content = str,
                Role = ChatAgentRequestChatMessageRoleType.User,
                Type = ChatAgentRequestChatMessageType.Additional
            });
        }
    }

    public async Task<bool> SupportAsync(ChatAgentContext ctx, ChatAgentRequest request)
    {
        await Task.CompletedTask;

        // The same gate as the partial workspace step: a non-blank language and a slash command
        // that opts in with ShowMainLanguage.
        if (string.IsNullOrWhiteSpace(ctx?.EditorFileInfo?.Language))
        {
            return false;
        }

        var showMainLanguage = ctx?.Request?.SlashCommand?.ShowMainLanguage;
        return showMainLanguage ?? false;
    }
}
