/*
 * One candidate code snippet with its file name, path, language, title and float score.
 * SnippetService counts the tokens of Snippet to decide whether it fits.
 */
using System;

namespace WelriFen.Extension.Conversation.Model
{
    internal class CodeSnippet
    {
        public string Type { get; set; }

        public string FileName { get; set; }

        public string Snippet { get; set; }

        public float Score { get; set; }

        public string Language { get; set;}

        public string Title { get; set;}

        public string FilePath { get; set; }
    }
}
