/*
 * Adds an additional user message naming the editor's language, but only when that language is
 * non-blank and the slash command sets ShowMainLanguage. For language "C#", the message is the
 * fixed lead-in line followed by "- C#".
 */
using WelriFen.Extension.Conversation.Model;
using System.Threading.Tasks;

namespace WelriFen.Extension.Conversation.Request.RequestProcessor
{
    internal class MainLanguageRequestPostProcessor : IChatRequestProcessor
    {
        /// <summary>
        /// At 9997 it runs just before the partial-workspace step, which uses the same support
        /// test, so the language note comes before the workspace outline.
        /// </summary>
        public int Priority => ChatRequestProcessorPriority.MAIN_LANGUAGE;

        public async Task ProcessAsync(ChatAgentContext ctx, ChatAgentRequest request)
        {
            await Task.CompletedTask;
            var messages = request.Messages;

            var mainLanguage = ctx?.EditorFileInfo?.Language ?? "";
            if (!string.IsNullOrEmpty(mainLanguage))
            {
                var content = string.Join("\n", new string[]
                {
                    "I am working on a project of the following nature:",
                    "- " + mainLanguage
                });

                messages.Add(new ChatAgentRequestChatMessage()
                {
                    Content = content,
                    Role = ChatAgentRequestChatMessageRoleType.User,
                    Type = ChatAgentRequestChatMessageType.Additional
                });
            }
        }

        public async Task<bool> SupportAsync(ChatAgentContext ctx, ChatAgentRequest request)
        {
            await Task.CompletedTask;
            if (string.IsNullOrWhiteSpace(ctx?.EditorFileInfo?.Language))
            {
                return false;
            }
            return ctx?.Request?.SlashCommand?.ShowMainLanguage == true;
        }
    }
}
