/*
 * Carries editor formatting settings: space indentation, indent size, line-ending style and a
 * VirtualSpaces count.
 */
using WelriFen.Extension.Languages.Contracts;

namespace WelriFen.Extension.Contracts
{
    internal class EditorContext
    {
        public bool InsertSpaces { get; set; }

        public uint IndentSize { get; set; }

        public EndOfLine Eol { get; set; }

        public uint VirtualSpaces { get; set; }
    }
}
