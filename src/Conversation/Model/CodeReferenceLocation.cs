/*
 * Locates a code reference by a WebUri and a CodeActionChatRequestRange within that document.
 */
using static WelriFen.Extension.Web.Contracts.FetchChatCompletionMessage;
using WelriFen.Extension.Web.Models;
using System;

namespace WelriFen.Extension.Conversation.Model
{
    internal class CodeReferenceLocation
    {
        public WebUri Uri { get; set; }

        public CodeActionChatRequestRange Range { get; set; }
    }
}
