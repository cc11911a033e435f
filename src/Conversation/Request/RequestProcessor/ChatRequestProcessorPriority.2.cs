namespace WelriFen.Extension.Conversation.Request.RequestProcessor;

/// <summary>
/// Priority values for request processors. Larger values run earlier. Some values are shared, such
/// as 9994 and 9990, which leaves their relative order open.
/// </summary>
class ChatRequestProcessorPriority
{
    public const int DEFAULT = 9999;
    public const int HISTORY = 9998;
    public const int MAIN_LANGUAGE = 9997;
    public const int PARTIAL_WORKSPACE = 9996;
    public const int CONTENT_REFERENCE = 9995;
    public const int CODE_PATCH = 9994;
    public const int DIAGNOSTICS = 9994;
    public const int VSCODE_RELATED_INFORMATION = 9993;
    public const int VARIABLE = 9992;
    public const int FIX_SLASH_COMMAND = 9991;
    public const int CODE_REVIEW_SLASH_COMMAND = 9990;
    public const int PROMPT_OPTIMIZATION_BY_KNOWLEDGE = 9990;
    public const int PROMPT = 9989;
    public const int FOLLOWUP = 9988;
    public const int INLINE_CHAT = 9987;
    public const int AGENT_INFO = 9986;
    public const int EVENT_PROMPT = 9985;
    public const int CONTEXT_QUERY = 9000;
    public const int PROMPT_GENERATE = 8000;
    /// <summary>
    /// These lowest values make the raw-message and alternate-message steps run after everything
    /// else.
    /// </summary>
    public const int RAW_MESSAGES = 2;
    public const int ALTERNATE_MESSAGE = 1;
}
