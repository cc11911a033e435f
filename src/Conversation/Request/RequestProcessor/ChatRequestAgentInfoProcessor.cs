/*
 * Copies agent name, slash command name and model from the chat context onto the outgoing request.
 * It keeps the request's own values wherever the context lacks them, and it supports every
 * request.
 */
using System.Threading.Tasks;
using WelriFen.Extension.Conversation.Model;

namespace WelriFen.Extension.Conversation.Request.RequestProcessor
{
    internal class ChatRequestAgentInfoProcessor : IChatRequestProcessor
    {
        public int Priority => ChatRequestProcessorPriority.AGENT_INFO;

        public async Task ProcessAsync(ChatAgentContext context, ChatAgentRequest request)
        {
            // If the context, agent or name is null, the ?? fallback writes the request's current
            // value back, so nothing is cleared.
            request.AgentName = context?.Agent?.Name ?? request.AgentName;
            request.CommandName = context?.Request?.SlashCommand?.Name ?? request.CommandName;

            // A slash command's model wins over the agent's model. If both are null or whitespace,
            // request.Model stays as it was.
            if (!string.IsNullOrWhiteSpace(context?.Request?.SlashCommand?.Model))
            {
                request.Model = context.Request.SlashCommand.Model;
            }
            else if (!string.IsNullOrWhiteSpace(context?.Agent?.Model))
            {
                request.Model = context.Agent.Model;
            }

            await Task.CompletedTask;
        }

        public async Task<bool> SupportAsync(ChatAgentContext ctx, ChatAgentRequest request)
        {
            await Task.CompletedTask;
            return true;
        }

    }
}
