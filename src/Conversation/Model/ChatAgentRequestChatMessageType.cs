/*
 * Marks a chat message as Normal or Additional; an uninitialized value is Normal, since it is
 * zero.
 */
namespace WelriFen.Extension.Conversation.Model
{
    internal enum ChatAgentRequestChatMessageType
    {
        Normal = 0,
        Additional = 1,
    }
}
