/*
 * Snippet categories; the upper-case names stay as written, so ToString returns them verbatim.
 */
namespace WelriFen.Extension.Conversation.Model
{
    internal enum SnippetType
    {
        PATH = 0,
        RELATED_CODE = 1,
        TEST_CURRENT = 2,
        TEST_EXAMPLE = 3,
    }
}
