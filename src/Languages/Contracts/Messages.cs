using Newtonsoft.Json;

namespace WelriFen.Extension.Languages.Contracts
{
    /// <summary>
    /// A static registry of all methods supported by our language servers.
    /// </summary>
    internal class Methods
    {
        public static readonly string TEXT_DOCUMENT_DID_OPEN = "textDocument/didOpen";
        public static readonly string TEXT_DOCUMENT_DID_CHANGE = "textDocument/didChange";
        public static readonly string TEXT_DOCUMENT_DID_CLOSE = "textDocument/didClose";
        /// <summary>
        /// didFocus is not part of the base Language Server Protocol, so only a server that handles
        /// it will act on it.
        /// </summary>
        public static readonly string TEXT_DOCUMENT_DID_FOCUS = "textDocument/didFocus";

        public static readonly string TELRALIO_NOTIFY_ACCEPT_COMPLETION = "telralio-notify/accept-completion";
    }

    /// <summary>
    /// Params for the textDocument/didChange request.
    /// </summary>
    internal class DidChangeTextDocumentParams
    {
        /// <summary>
        /// The text document that just changed.
        /// </summary>
        [JsonProperty("textDocument")]
        public VersionedTextDocumentIdentifier TextDocument { get; set; }

        /// <summary>
        /// Each entry carries its own range, so changes are incremental. Servers apply the entries
        /// in array order.
        /// </summary>
        [JsonProperty("contentChanges")]
        public TextDocumentContentChangeEvent[] ContentChanges { get; set; }
    }

    /// <summary>
    /// An object representing a position within a text document.
    /// </summary>
    internal class Position
    {
        public static Position Create(uint line, uint character)
        {
            return new Position() { Character = character, Line = line };
        }

        /// <summary>
        /// Line index position, 0 index based.
        /// </summary>
        [JsonProperty("line")]
        public uint Line { get; set; }

        /// <summary>
        /// Character index position, 0 index based.
        /// </summary>
        [JsonProperty("character")]
        public uint Character { get; set; }
    }

    /// <summary>
    /// A range within a text document. Ranges are first-inclusive, last-exclusive.
    /// </summary>
    internal class Range
    {
        public static Range Create(Position start, Position end)
        {
            return new Range() { Start = start, End = end };

        }

        public static Range Create(uint startLine, uint startCharacter, uint endLine, uint endCharacter)
        {
            return Create(Position.Create(startLine, startCharacter), Position.Create(endLine, endCharacter));
        }

        [JsonProperty("start")]
        public Position Start { get; set; }

        [JsonProperty("end")]
        public Position End { get; set; }
    }

    /// <summary>
    /// An event describing a change to a text document.
    /// </summary>
    internal class TextDocumentContentChangeEvent
    {
        /// <summary>
        /// The range of the document that changed.
        /// </summary>
        [JsonProperty("range")]
        public Range Range { get; set; }

        /// <summary>
        /// The new text of the document.
        /// </summary>
        [JsonProperty("text")]
        public string Text { get; set; }

        /// <summary>
        /// Positions come from the Before snapshot because OldSpan refers to the text as it was
        /// before the edit. Example: OldSpan.Start 25 on a line starting at 20 gives character 5.
        /// For a pure insertion OldSpan is empty, so start equals end.
        /// </summary>
        public static TextDocumentContentChangeEvent FromTextChange(Microsoft.VisualStudio.Text.ITextChange change, Microsoft.VisualStudio.Text.TextContentChangedEventArgs args)
        {
            var before = args.Before;
            var startLine = before.GetLineFromPosition(change.OldSpan.Start);
            // Never negative, since the line that contains a position starts at or before it.
            var startOffset = (uint)(change.OldSpan.Start - startLine.Start.Position);

            var endLine = before.GetLineFromPosition(change.OldSpan.End);
            var endOffset = (uint)(change.OldSpan.End - endLine.Start.Position);

            return new TextDocumentContentChangeEvent()
            {
                Text = change.NewText,
                Range = Range.Create((uint)startLine.LineNumber, startOffset, (uint)endLine.LineNumber, endOffset),
            };
        }
    }

    /// <summary>
    /// A unique identifier for a text document.
    /// </summary>
    internal class TextDocumentIdentifier
    {
        /// <summary>
        /// The URI to this document.
        /// </summary>
        [JsonProperty("uri")]
        public string Uri { get; set; }
    }

    internal class TextDocumentItem
    {
        /// <summary>
        /// LanguageId is the Visual Studio content type name as it stands, not mapped to any other
        /// naming. Version is the snapshot's version number.
        /// </summary>
        public static TextDocumentItem FromTextDocument(System.Uri uri,
            Microsoft.VisualStudio.Text.ITextDocument document)
        {
            return new TextDocumentItem()
            {
                Uri = uri.ToString(),
                LanguageId = document.TextBuffer.ContentType.TypeName,
                Version = document.TextBuffer.CurrentSnapshot.Version.VersionNumber,
                Text = document.TextBuffer.CurrentSnapshot.GetText(),
            };
        }

        [JsonProperty("uri")]
        public string Uri { get; set; }

        [JsonProperty("languageId")]
        public string LanguageId { get; set; }

        [JsonProperty("version")]
        public long Version { get; set; }

        [JsonProperty("text")]
        public string Text { get; set; }
    }

    internal class VersionedTextDocumentIdentifier : TextDocumentIdentifier
    {
        [JsonProperty("version")]
        public long Version { get; set; }
    }
}
