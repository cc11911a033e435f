using System.Threading.Tasks;

namespace WelriFen.Extension.Conversation.Model;

/// <summary>
/// Member names match SnippetMessageType values, so RELATED_CODE.ToString() yields "RELATED_CODE".
/// Renaming a member changes that text.
/// </summary>
internal enum SnippetType
{
    PATH,
    RELATED_CODE,
    TEST_CURRENT,
    TEST_EXAMPLE,
}

/// <summary>
/// The default false applies when an invoker omits isRequestStage.
/// </summary>
internal delegate void ProgressReference(CodeReferenceLocation reference, bool isRequestStage = false);

internal delegate void ProgressReport(WelriFen.Extension.Web.Contracts.FetchChatCompletionPartialMessage.FetchChatCompletionPartialParams chatProgress);

internal delegate Task ChatAgentSlashCommandSupport();

internal enum ChatAgentRequestChatMessageType
{
    Normal,
    Additional,
}

internal enum ChatAgentRequestChatMessageRoleType
{
    System,
    User,
    Assistant,
    Function,
    Config,
}
