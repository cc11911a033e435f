/*
 * Declares the chat login status message, whose payload is a single bool.
 */
namespace WelriFen.Extension.Web.Contracts
{
    internal class ChatLoginStatusMessage:IDEWebMessage<bool>
    {
        public static readonly string CMD = "telralio/chat-login-status";

        public ChatLoginStatusMessage() 
        {
            Command = CMD;
        }
    }

   
}
