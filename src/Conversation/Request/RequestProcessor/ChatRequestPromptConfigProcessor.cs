/*
 * Copies the request's user and global config messages into request.Msgs, creating the list when
 * it is absent, putting the user entry first and skipping null entries. It applies to every
 * request at PROMPT priority, which comes after the DEFAULT-level step that fills those configs.
 */
using WelriFen.Extension.Conversation.Model;
using WelriFen.Extension.Languages.Contracts.Extend;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace WelriFen.Extension.Conversation.Request.RequestProcessor
{
    internal class ChatRequestPromptConfigProcessor : IChatRequestProcessor
    {
        public int Priority => ChatRequestProcessorPriority.PROMPT;

        public async Task ProcessAsync(ChatAgentContext ctx, ChatAgentRequest request)
        {
            await Task.CompletedTask;
            if (request.Msgs == null)
            {
                request.Msgs = new List<ChatConfigMsg>();
            }
            // Entries are appended, so running this twice on one request adds them twice.
            if (request.UserConfig != null)
            {
                request.Msgs.Add(request.UserConfig);
            }
            if (request.GlobalConfig != null)
            {
                request.Msgs.Add(request.GlobalConfig);
            }
        }

        public async Task<bool> SupportAsync(ChatAgentContext ctx, ChatAgentRequest request)
        {
            await Task.CompletedTask;
            return true;
        }
    }
}
