/*
 * Chat message roles with explicit integer values, so each number stays fixed if members are
 * reordered.
 */
namespace WelriFen.Extension.Conversation.Model
{
    internal enum ChatAgentRequestChatMessageRoleType
    {
        System = 0,
        User = 1,
        Assistant = 2,
        Function = 3,
        Config = 4,
    }
}
