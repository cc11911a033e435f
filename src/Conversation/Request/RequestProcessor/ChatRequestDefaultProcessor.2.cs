using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using WelriFen.Extension.Conversation.Model;
using WelriFen.Extension.Languages.Contracts.Extend;
using WelriFen.Extension.Web.Contracts.FetchChatCompletionMessage;

namespace WelriFen.Extension.Conversation.Request.RequestProcessor;

/// <summary>
/// Fills the global and user config blocks. Priority 9999 matches
/// ChatRequestProcessorPriority.DEFAULT, the highest value, so it runs before any processor with a
/// lower priority.
/// </summary>
internal class ChatRequestDefaultProcessor : IChatRequestProcessor
{
    public int Priority => 9999;

    public async Task ProcessAsync(ChatAgentContext ctx, ChatAgentRequest request)
    {
        await Task.CompletedTask;
        var mainLanguageDisplay = "中文";
        var mainLanguage = "中文";
        #region Exp

        // Both reply and comment language are fixed here; they do not depend on the editor or the
        // product config.
        request.GlobalConfig = new ChatConfigMsg
        {
            Role = "config",
            Content = "",
            Extra = new ChatConfigExtra
            {
                CommentLang = mainLanguageDisplay,
                ResponseLang = mainLanguage
            }
        };
        // Every null along the context chain becomes an empty string, so the user config is always
        // fully populated. The dictionaries start empty for later steps to fill.
        request.UserConfig = new ChatConfigMsg
        {
            Role = "user",
            Content = ctx?.Request?.Prompt ?? "",
            Extra = new ChatConfigExtra
            {
                Agent = ctx?.Agent?.Name ?? "",
                Cmd = ctx?.Request?.SlashCommand?.Name ?? "",
                RelatedFile = new Dictionary<string, string>(),
                Context = new Dictionary<string, string>()
            }
        };

        #endregion
    }

    public async Task<bool> SupportAsync(ChatAgentContext ctx, ChatAgentRequest request)
    {
        await Task.CompletedTask;

        return true;
    }
}
