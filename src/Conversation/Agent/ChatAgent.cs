/*
 * Describes a chat agent built from configuration, along with its enabled slash commands and
 * requester display data.
 */
using WelriFen.Extension.Conversation.Model;
using System.Collections.Generic;

namespace WelriFen.Extension.Conversation.Agent
{
    internal class ChatAgent
    {
        public string Name { get; set; }

        public bool IsDefault { get; set; }

        public List<ChatAgentSlashCommand> SlashCommands { get; set; }

        public string FullName { get; set; }

        public ChatAgentRequester Requester { get; set; }
    }

    /// <summary>
    /// Holds a requester Name and Icon; ChatAgentFactory sets both to empty strings.
    /// </summary>
    internal class ChatAgentRequester
    {
        public string Name { get; set; }

        public string Icon { get; set; }
    }
}
