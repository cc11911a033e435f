/*
 * Turns one agent configuration entry into a ChatAgent and converts its slash command configs into
 * ChatAgentSlashCommand objects. CreateChatAgent takes the name and default flag from the config
 * and the display name from the product resource. It then calls CreateSlashCommands, which filters
 * and copies each command. Nullable config flags are collapsed to false during the copy. Text
 * fields without a language suffix are filled from the ZHCN variants.
 */
using WelriFen.Extension.Contracts;
using WelriFen.Extension.Contracts.Product;
using WelriFen.Extension.Conversation.Model;
using WelriFen.Extension.Languages;
using WelriFen.Extension.ProductConfig;
using WelriFen.Resources;
using System;
using System.CodeDom;
using System.Collections.Generic;
using System.Windows.Forms;

namespace WelriFen.Extension.Conversation.Agent
{
    internal class ChatAgentFactory
    {
        /// <summary>
        /// agentConfig must not be null here because IsDefault and Name are read directly.
        /// productConfigManager is only consulted when a check-vulnerabilities command is present.
        /// </summary>
        public ChatAgent CreateChatAgent(AgentConfig agentConfig, IProductionConfigurationManager productConfigManager)
        {
            var isDefault = agentConfig.IsDefault;
            var slashCommands = this.CreateSlashCommands(agentConfig, productConfigManager);
            var name = agentConfig.Name;
            // FullName does not come from the agent config. Every agent built here therefore gets
            // the same product name.
            var fullName = CopilotResource.ProductName;
            return new ChatAgent
            {
                Name = name,
                IsDefault = isDefault ?? false,
                SlashCommands = slashCommands,
                FullName = fullName,
                Requester = new ChatAgentRequester
                {
                    Name = "",
                    Icon = ""
                }
            };
        }

        /// <summary>
        /// Builds the slash commands that remain after filtering, keeping their config order. Both
        /// nested lists are copied into new lists, so the config's followup list objects are not
        /// reused. The followup and command items themselves are new instances.
        /// </summary>
        private List<ChatAgentSlashCommand> CreateSlashCommands(AgentConfig agentConfig, IProductionConfigurationManager productConfigManager)
        {
            // A null agentConfig or null SlashCommands yields an empty list instead of throwing.
            var slashCommands = agentConfig?.SlashCommands ?? new List<ChatSlashCommand>();
            var result = new List<ChatAgentSlashCommand>();
            foreach (var slashCommand in slashCommands)
            {
                // Only an explicit true skips a command. A null or false Disabled value keeps it.
                if (slashCommand.Disabled == true)
                {
                    continue;
                }
                if (slashCommand.Name == "check-vulnerabilities")
                {
                    // The vulnerability-check command is kept only when the features config exists
                    // and ChatCheckVulnCommandEnabled is exactly true. A null config or a null
                    // flag drops the command.
                    if (productConfigManager.GetFeaturesConfig()?.ChatCheckVulnCommandEnabled != true)
                    {
                        continue;
                    }
                }
                // A null Followup list becomes an empty one. The copied followup's default Title
                // is taken from TitleZHCN, not TitleEN.
                var slashFollowups = slashCommand.Followup ?? new List<ChatSlashCommandFollowup>();
                var followups = new List<ChatSlashCommandFollowup>();
                foreach (var followup in slashFollowups)
                {
                    followups.Add(new ChatSlashCommandFollowup()
                    {
                        Title = followup.TitleZHCN,
                        TitleEN = followup.TitleEN,
                        TitleZHCN = followup.TitleZHCN,
                        Command = followup.Command,
                        Range = followup.Range,
                        Args = followup.Args,
                        ShowProgress = followup.ShowProgress,
                        ReplaceContent = followup.ReplaceContent,
                        Resolve = followup.Resolve
                    });
                }
                // Description and SampleQuestion default to their ZHCN variants. Nullable flags
                // such as UseTinyModel become false when null. MaxHistoryMessageCount keeps its
                // null. Members not assigned here, such as Diagnostics or Intent, stay at false or
                // null.
                result.Add(new ChatAgentSlashCommand()
                {
                    Name = slashCommand.Name,
                    Description = slashCommand.DescriptionZHCN,
                    DescriptionEN = slashCommand.DescriptionEN,
                    DescriptionZHCN = slashCommand.DescriptionZHCN,
                    SampleQuestion = slashCommand.SampleQuestionZHCN,
                    SampleQuestionEN = slashCommand.SampleQuestionEN,
                    SampleQuestionZHCN = slashCommand.SampleQuestionZHCN,
                    SystemPrompt = slashCommand.SystemPrompt,
                    AdditionalSystemPrompt = slashCommand.AdditionalSystemPrompt,
                    Prompt = slashCommand.Prompt,
                    Templates = slashCommand.Templates,
                    Model = slashCommand.Model,
                    UseTinyModel = slashCommand.UseTinyModel ?? false,
                    ContentReference = slashCommand.ContentReference,
                    Followup = followups,
                    DisableQuestionRecommendation = slashCommand.DisableQuestionRecommendation ?? false,
                    MaxHistoryMessageCount = slashCommand.MaxHistoryMessageCount,
                    DisableStreamingContent = slashCommand.DisableStreamingContent ?? false,
                    DisableStreamingCode = slashCommand.DisableStreamingCode ?? false,
                    ShowMainLanguage = slashCommand.ShouldShowMainLanguage ?? false,
                    History = slashCommand?.ShouldAddHistory ?? false
                });
            }
            return result;
        }
    }
}
