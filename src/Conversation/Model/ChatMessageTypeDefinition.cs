/*
 * Defines the data shapes and string constants a chat request passes through. Each request is
 * collected into a ChatAgentContext, which holds the chosen agent, the user's request, prior
 * turns, configuration and progress objects. The outgoing call is described by ChatAgentRequest.
 * Its messages are ChatAgentRequestChatMessage items, and the outcome comes back as
 * ChatAgentResult. ChatAgentSlashCommand is the runtime form of a configured command, filled by
 * ChatAgentFactory. The constant classes give fixed string or int values that other code stores in
 * these objects' plain string and int fields.
 */
using System;
using System.Collections.Generic;
using WelriFen.Extension.Contracts.Product;
using WelriFen.Extension.Conversation.Agent;
using WelriFen.Extension.Languages.Contracts.Extend;
using static WelriFen.Extension.Web.Contracts.FetchChatCompletionMessage;
using static WelriFen.Extension.Web.Contracts.CurrentChatSessionMessage;
using WelriFen.Extension.ProductConfig;
using WelriFen.Extension.Contracts;
using WelriFen.Extension.Web.Models;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using WelriFen.Extension.Languages;

namespace WelriFen.Extension.Conversation.Model
{
    /// <summary>
    /// Names agents and slash commands by string. The values explain, doc, tests, fix, edit and
    /// generate also appear as Function Ids in
    /// SystemChatMessages.INLINE_CHAT_FUNCTION_CALL_SYSTEM_MESSAGE. Changing one here without
    /// updating the prompt breaks that match.
    /// </summary>
    internal class ChatAgentConstants
    {
        public const string INLINE_CHAT_AGENT = "inlineChat";

        public const string WORKSPACE_AGENT = "workspace";

        public const string TRPC_GO_AGENT = "trpc_go";

        public const string AGENT_TECH_1024 = "1024";

        public const string EXPLAIN_SLASH_COMMAND = "explain";

        public const string DOC_SLASH_COMMAND = "doc";

        public const string CODE_REVIEW_SLASH_COMMAND = "cr";

        public const string TEST_SLASH_COMMAND = "tests";

        public const string FIX_SLASH_COMMAND = "fix";

        public const string COMMENTS_SLASH_COMMAND = "comments";

        public const string APPLY_SLASH_COMMAND = "apply";

        public const string GENERATE_SLASH_COMMAND = "generate";

        public const string EDIT_SLASH_COMMAND = "edit";
    }

    /// <summary>
    /// Bundles everything needed to answer one chat request: the resolved agent, the request,
    /// earlier turns, followups, the agent's config, the configuration manager and progress
    /// objects. ContextElementMap keys context elements by string.
    /// </summary>
    internal class ChatAgentContext
    {
        public ChatAgent ChatAgent { get; set; }

        public ChatAgentContextRequest Request { get; set; }

        public ChatAgentHistoryContext Context { get; set; }

        public List<ChatFollowup> Followup { get; set; }

        public CodeActionChatRequestRange WholeRange { get; set; }

        public AgentConfig Agent { get; set; }

        public List<ChatAgentRequestChatMessage> RawMessages { get; set; }

        public IProductionConfigurationManager ProductConfigManager { get; set; }

        public ChatExtra ChatExtra { get; set; }

        public EditorFileInfo EditorFileInfo { get; set; }

        public string Locale { get; set; }

        public ChatAgentContextProgress Progress { get; set; }

        public Dictionary<string, ContextElement> ContextElementMap { get; set; }
    }

    internal class ChatAgentContextProgress
    {
        public ProgressReport Report { get; set; }

        public ProgressReference Reference { get; set; }
    }

    /// <summary>
    /// Carries what the user asked: the prompt text, the command name with its resolved
    /// ChatAgentSlashCommand, variables, knowledge bases and their references, plus the Uri and
    /// Range of the editor region involved.
    /// </summary>
    internal class ChatAgentContextRequest
    {
        public string Prompt { get; set; }

        public string Command { get; set; }

        public List<ChatResolvedVariable> Variables { get; set; }

        public ChatLocation Location { get; set; }

        public string OptimizationPrompt { get; set; }

        public ChatAgentSlashCommand SlashCommand { get; set; }

        public List<KnowledgeBase> Knowledge { get; set; }

        public List<KnowledgeReference> KnowledgeReferences { get; set; }

        public string Uri { get; set; }

        public CodeActionChatRequestRange Range { get; set; }
    }

    internal class ChatAgentHistoryContext
    {
        public List<Turn> History { get; set; }
    }

    /// <summary>
    /// Records one earlier exchange of the conversation: its prompt, participant, command and
    /// variables, plus the result that came back.
    /// </summary>
    internal class Turn
    {
        public string Prompt { get; set; }

        public string Participant { get; set; }

        public string Command { get; set; }

        public List<ChatResolvedVariable> Variables { get; set; }

        public ChatResult Result { get; set; }
    }

    /// <summary>
    /// Metadata is keyed by string. Each value carries a message id, a conversation id, the message
    /// content and followups.
    /// </summary>
    internal class ChatResult
    {
        public ChatErrorDetails ErrorDetails { get; set; }

        public Dictionary<string, ChatResultMetadataValue> Metadata { get; set; }
    }

    internal class ChatResultMetadataValue
    {
        public string MessageId { get; set; }

        public string ConversationId { get; set; }

        public string MessageContent { get; set; }

        public List<ChatAgentFollowup> Followup { get; set; }
    }

    internal class ChatAgentFollowup
    {
        public string Prompt { get; set; }

        public string Message { get; set; }

        public string Tooltip { get; set; }

        public string Title { get; set; }

        public string CommandId { get; set; }

        public List<object> Args { get; set; }

        public string When { get; set; }
    }

    /// <summary>
    /// Describes a failed or partial reply. Besides the message, two flags mark whether the
    /// response was cut short or filtered.
    /// </summary>
    internal class ChatErrorDetails
    {
        public string Message { get; set; }

        public bool ResponseIsIncomplete { get; set; }

        public bool ResponseIsFiltered { get; set; }
    }

    internal class Reference
    {
        public string Text { get; set; }

        public string Link { get; set; }
    }

    /// <summary>
    /// Status values are plain strings rather than an enum. The stored value, not the constant's
    /// name, is what any comparison sees.
    /// </summary>
    internal class ChatStatus
    {
        public const string SUCCESS = "success";

        public const string CANCLED = "cancled";

        public const string PROCESSING = "processing";

        public const string Fail = "fail";
    }

    internal class ChatRating
    {
        public const string UNRATED = "unrated";

        public const string HELPFUL = "helpful";

        public const string UNHELPFUL = "unhelpful";
    }

    internal class ChatFollowup
    {
        public string Prompt { get; set; }

        public string Label { get; set; }

        public string Participant { get; set; }

        public string Command { get; set; }
    }

    /// <summary>
    /// Locations are int constants 1 to 4 rather than an enum. An int outside that range has no
    /// named meaning here.
    /// </summary>
    internal class ChatLocation
    {
        public const int Panel = 1;

        public const int Terminal = 2;

        public const int Notebook = 3;

        public const int Editor = 4;
    }

    /// <summary>
    /// AdditionalProperties is initialised to an empty dictionary, so adding to it on a fresh
    /// instance needs no null check.
    /// </summary>
    internal class ContextElement
    {
        public string Type { get; set; }

        public Dictionary<string, object> AdditionalProperties { get; set; } = new Dictionary<string, object>();
    }

    /// <summary>
    /// Describes one outgoing chat call. SystemMessage and KnowledgeSystemMessage are held apart
    /// from the Messages list. Streaming, Model and the message and conversation ids steer the
    /// call. The references, progress messages, range, uri and config messages travel alongside.
    /// </summary>
    internal class ChatAgentRequest
    {
        public ChatAgentRequestChatMessage SystemMessage { get; set; }

        public ChatAgentRequestChatMessage KnowledgeSystemMessage { get; set; }

        public List<ChatAgentRequestChatMessage> Messages { get; set; }

        public Dictionary<string, string> Headers { get; set; }

        public bool Streaming { get; set; }

        public string Model { get; set; }

        public string MessageId { get; set; }

        public string ConversationId { get; set; }

        public bool IsFollowup { get; set; }

        public string Source { get; set; }

        public string ChatSource { get; set; }

        public string AgentName { get; set; }

        public string CommandName { get; set; }

        public List<CodeReferences> References { get; set; }

        public List<KnowledgeReference> KnowledgeReferences { get; set; }

        public List<ProgressMessage> ProgressMessages { get; set; }

        public Dictionary<string, object> Extra { get; set; }

        public CodeActionChatRequestRange Range { get; set; }

        public string Uri { get; set; }

        public ChatExtra ChatExtra { get; set; }

        public string Trace { get; set; }

        public ChatConfigMsg GlobalConfig { get; set; } 

        public ChatConfigMsg UserConfig { get; set; }

        public List<ChatConfigMsg> Msgs { get; set; }
    }

    /// <summary>
    /// One chat message with a role, content, optional name and message type. Deletable marks
    /// whether the message may be removed.
    /// </summary>
    internal class ChatAgentRequestChatMessage
    {
        public ChatAgentRequestChatMessageRoleType Role { get; set; }

        public string Content { get; set; }

        public string Name { get; set; }

        public ChatAgentRequestChatMessageType Type { get; set; }


        public bool Deletable { get; set; }

    }

    internal class ChatAgentResult
    {
        public ChatAgentRequestChatMessage Message { get; set; }

        public List<ChatAgentFollowup> Followup { get; set; }

        public ChatAgentRequest Request { get; set; }
    }

    /// <summary>
    /// The runtime form of a configured slash command. When built by ChatAgentFactory, Description
    /// and SampleQuestion hold the ZHCN text. PartialWorkspaceStructure, Diagnostics,
    /// RelatedInformationTypes, DisableLocaleInstruction, EnableTourResultPostProcessor,
    /// JustUseCommandPrompt, Intent, Disable, ProgressMessages, IsLocalResponse,
    /// LocalResponseContent, ContextQueryCondition, MessageTemplates and Support are not set there
    /// and stay false or null.
    /// </summary>
    internal class ChatAgentSlashCommand
    {
        public string Name { get; set; }

        public string Description { get; set; }

        public string DescriptionEN { get; set; }

        public string DescriptionZHCN { get; set; }

        public string SystemPrompt { get; set; }

        public string AdditionalSystemPrompt { get; set; }

        public string Prompt { get; set; }

        public Templates Templates { get; set; }

        public string Model { get; set; }

        public bool UseTinyModel { get; set; }

        public ChatContentReference ContentReference { get; set; }

        public List<ChatSlashCommandFollowup> Followup { get; set; }

        public bool ShowMainLanguage { get; set; }

        public bool PartialWorkspaceStructure { get; set; }

        public bool Diagnostics { get; set; }

        public bool History { get; set; }

        public List<string> RelatedInformationTypes { get; set; }

        public string SampleQuestion { get; set; }

        public string SampleQuestionEN { get; set; }

        public string SampleQuestionZHCN { get; set; }

        public bool DisableQuestionRecommendation { get; set; }

        public bool DisableLocaleInstruction { get; set; }

        /// <summary>
        /// Nullable, so an unset count (null) stays distinct from an explicit 0.
        /// </summary>
        public int? MaxHistoryMessageCount { get; set; }

        public bool EnableTourResultPostProcessor { get; set; }

        public bool DisableStreamingContent { get; set; }

        public bool DisableStreamingCode { get; set; }

        public bool JustUseCommandPrompt { get; set; }

        public string Intent { get; set; }

        public bool Disable { get; set; }

        public List<ProgressMessage> ProgressMessages { get; set; }

        public bool IsLocalResponse { get; set; }

        public string LocalResponseContent { get; set; }

        public ContextQueryCondition ContextQueryCondition { get; set; }

        public List<PromptTemplate> MessageTemplates { get; set; }

        public ChatAgentSlashCommandSupport Support { get; set; }
    }

    /// <summary>
    /// A string value of the kind held in ChatAgentSlashCommand.RelatedInformationTypes.
    /// </summary>
    internal class RelatedInformationType
    {
        public const string CommandAndSettingsInformation = "commandAndSettingsInformation";
    }

    /// <summary>
    /// A template text with a role and a list of When strings.
    /// </summary>
    internal class PromptTemplate
    {
        public List<string> When { get; set; }

        public string Role { get; set; }

        public string Template { get; set; }
    }

    internal class ContextQueryCondition
    {
        public List<string> Types { get; set; }
    }

    /// <summary>
    /// Two names differ from their values: EDITOR_FULL_CONTENT holds "EDITOR_FULL_TEXT" and
    /// EDITOR_SELECTED_CONTENT holds "EDITOR_SELECTED_TEXT". Stored data carries the value, not the
    /// constant's name.
    /// </summary>
    internal class ContextElementType
    {
        public const string MODEL_PERSONALITY = "MODEL_PERSONALITY";

        public const string USER_PROMPT = "USER_PROMPT";

        public const string EDITOR_FULL_CONTENT = "EDITOR_FULL_TEXT";

        public const string EDITOR_SELECTED_CONTENT = "EDITOR_SELECTED_TEXT";
    }

    /// <summary>
    /// The two model kinds, as plain strings.
    /// </summary>
    internal class CopilotModelType
    {
        public const string CHAT = "chat";

        public const string COMPLETION = "completion";
    }
}
