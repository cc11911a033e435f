/*
 * A full snapshot of an open document: its uri, the content type name as the language id, a
 * version number and the complete text.
 */
using Microsoft.VisualStudio.Text;
using Newtonsoft.Json;
using System;

namespace WelriFen.Extension.Languages.Contracts
{
    internal class TextDocumentItem
    {
        [JsonProperty("uri")]
        public string Uri { get; set; }

        // VS Program Language Id
        [JsonProperty("languageId")]
        public string LanguageId { get; set; }

        [JsonProperty("version")]
        public long Version { get; set; } = 0;

        [JsonProperty("text")]
        public string Text { get; set; }

        /// <summary>
        /// Reads the version number and the full text from the buffer's current snapshot, and takes
        /// the language id from the content type's name.
        /// </summary>
        public static TextDocumentItem FromTextDocument(Uri uri, ITextDocument document)
        {
            return new TextDocumentItem
            {
                Uri = uri.ToString(),
                LanguageId = document.TextBuffer.ContentType.TypeName,
                Version = document.TextBuffer.CurrentSnapshot.Version.VersionNumber,
                Text = document.TextBuffer.CurrentSnapshot.GetText()
            };
        }
    }
}
