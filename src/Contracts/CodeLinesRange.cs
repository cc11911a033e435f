/*
 * Holds a text span as Start and End TextPosition values plus its Content string.
 */
using WelriFen.Extension.Conversation;

namespace WelriFen.Extension.Contracts
{
    internal class CodeLinesRange
    {
        public TextPosition Start { get; set; }

        public TextPosition End { get; set; }

        public string Content { get; set; }
    }
}
