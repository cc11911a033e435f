/*
 * Keeps one process-wide list of enabled chat agents, built from the product configuration.
 * Callers must call Init with a configuration manager and then LoadAgents. Until both have run,
 * the lookups return null. GetAgent and GetDefaultAgent read the same list. LoadAgents replaces
 * that list as a whole and does not modify it in place.
 */
using WelriFen.Extension.Conversation.Model;
using WelriFen.Extension.ProductConfig;
using System;
using System.Collections.Generic;

namespace WelriFen.Extension.Conversation.Agent
{
    internal class ChatAgentManager
    {
        /// <summary>
        /// Lazy&lt;T&gt; with the default mode creates the single instance on first access to
        /// Instance, even if several threads access it at once.
        /// </summary>
        private static readonly Lazy<ChatAgentManager> Lazy = new Lazy<ChatAgentManager>(() => new ChatAgentManager());

        public static ChatAgentManager Instance => Lazy.Value;

        private readonly ChatAgentFactory Factory = new ChatAgentFactory();

        private IProductionConfigurationManager m_productConfigManager;

        private List<ChatAgent> m_agents;

        /// <summary>
        /// Only stores the manager. No agents exist until LoadAgents runs.
        /// </summary>
        public void Init(IProductionConfigurationManager productConfigManager)
        {
            this.m_productConfigManager = productConfigManager;
        }

        public ChatAgent GetDefaultAgent()
        {
            // Prefers the first agent flagged IsDefault and otherwise falls back to the first in
            // list order. For example, with agents [a, b(default)] it returns b, with [a, b] it
            // returns a, and with an empty or unloaded list it returns null.
            return this.m_agents?.Count > 0 ? (this.m_agents.Find(agent => agent.IsDefault) ?? this.m_agents[0]) : null;
        }

        public void LoadAgents()
        {
            if (this.m_productConfigManager == null)
            {
                return;
            }
            var agents = new List<ChatAgent>();
            var agentConfigs = this.m_productConfigManager?.GetChatConfig()?.Agents;
            // Both early returns leave any previously loaded agent list in place rather than
            // clearing it.
            if (agentConfigs == null)
            {
                return;
            }
            foreach (var agentConfig in agentConfigs)
            {
                // A null IsDisabled counts as enabled. Only an explicit true excludes the agent.
                if (agentConfig.IsDisabled != true)
                {
                    agents.Add(this.Factory.CreateChatAgent(agentConfig, this.m_productConfigManager));
                }
            }
            this.m_agents = agents;
        }

        public ChatAgent GetAgent(string name)
        {
            // An unknown or null name does not yield null. It falls back to the default agent,
            // which is null only when no agents are loaded.
            return this.m_agents?.Find(agent => agent.Name == name) ?? this.GetDefaultAgent();
        }
    }
}
