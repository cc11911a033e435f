/*
 * Fills the request's two config messages: a global "config" entry with fixed comment and response
 * languages, and a "user" entry built from the prompt, agent name and slash-command name, where
 * any null part of the context becomes an empty string.
 */
using WelriFen.Extension.Conversation.Model;
using WelriFen.Extension.Languages.Contracts.Extend;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace WelriFen.Extension.Conversation.Request.RequestProcessor
{
    internal class ChatRequestDefaultProcessor : IChatRequestProcessor
    {
        public int Priority => ChatRequestProcessorPriority.DEFAULT;

        public async Task ProcessAsync(ChatAgentContext ctx, ChatAgentRequest request)
        {
            await Task.CompletedTask;
            var commentLang = "中文";
            var responseLang = "中文";
            // Both properties are replaced outright, so any config already set on the request is
            // discarded.
            request.GlobalConfig = new ChatConfigMsg()
            {
                Role = "config",
                Content = "",
                Extra = new ChatConfigExtra()
                {
                    CommentLang = commentLang,
                    ResponseLang = responseLang,
                }
            };
            request.UserConfig = new ChatConfigMsg()
            {
                Role = "user",
                Content = ctx?.Request?.Prompt ?? "",
                Extra = new ChatConfigExtra()
                {
                    Agent = ctx?.Agent?.Name ?? "",
                    Cmd = ctx?.Request?.SlashCommand?.Name ?? "",
                    RelatedFile = new Dictionary<string, string>(),
                    Context = new Dictionary<string, string>()
                }
            };
        }

        /// <summary>
        /// Always true, so this step applies to every request it is offered.
        /// </summary>
        public async Task<bool> SupportAsync(ChatAgentContext ctx, ChatAgentRequest request)
        {
            await Task.CompletedTask;
            return true;
        }
    }
}
