/*
 * Priority constants for snippet providers; PATH is numerically higher than RELATED.
 */
namespace WelriFen.Extension.Conversation.Request.Provider;

class SnippetProviderPriority {
    public const int PATH = 1000;
    public const int RELATED = 100;
}
