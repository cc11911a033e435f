/*
 * Callback signatures for chat agent work: an async slash-command hook, and progress callbacks
 * that report code references or partial completion data.
 */
using System.Threading.Tasks;
using WelriFen.Extension.Web.Contracts;

namespace WelriFen.Extension.Conversation.Model
{
    internal delegate Task ChatAgentSlashCommandSupport();

    /// <summary>
    /// isRequestStage is optional and is false when a caller leaves it out.
    /// </summary>
    internal delegate void ProgressReference(CodeReferenceLocation reference, bool isRequestStage = false);

    internal delegate void ProgressReport(FetchChatCompletionPartialMessage.FetchChatCompletionPartialParams chatProgress);
}
