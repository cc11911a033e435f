// Stands in for Visual Studio's editor: a content type, the text buffer with its snapshots, versions,
// changes and lines, the text document over a file and the factory that finds it, as plain objects doing
// the plain work the extension's editor parts ask of them. Handlers of the buffer's events are called
// one by one and a handler that throws is printed, as Visual Studio's guarded operations do. The text
// view is in EditorView.cs. Members no caller here uses throw, naming themselves.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Utilities;

namespace Stubs.VisualStudio
{
    /// <summary>
    /// A call to TextBuffer.Replace builds the new text from the current snapshot. It then links
    /// the old TextVersion to a new one numbered one higher, together with the single TextChange,
    /// and installs a fresh TextSnapshot whose line starts are worked out once in its constructor
    /// before notifying listeners. TextDocumentFactoryService.Open makes a buffer and a document
    /// and records the document under its buffer in a dictionary guarded by a lock. Disposing the
    /// document removes that entry, and TextDocumentDisposed fires only when an entry was removed,
    /// so a second Dispose does nothing. Unused.Member supplies the exception thrown by members
    /// without a body, and Unused.Raise delivers every event here except Changing and PostChanged.
    /// </summary>
    internal static class Unused
    {
        public static Exception Member(string name) => new NotImplementedException($"The editor stand-in has no {name}");

        /// <summary>
        /// Calls each handler of an event in turn; one that throws is printed and the rest still run.
        /// </summary>
        public static void Raise<T>(EventHandler<T> handlers, object sender, T args)
        {
            foreach (var handler in handlers?.GetInvocationList().Cast<EventHandler<T>>() ?? Enumerable.Empty<EventHandler<T>>())
            {
                try
                {
                    handler(sender, args);
                }
                catch (Exception ex)
                {
                    Instance.Current?.Host.Log($"[editor] {handler.Method.DeclaringType?.Name}.{handler.Method.Name} threw {ex.GetBaseException().GetType().Name}: {ex.GetBaseException().Message}");
                }
            }
        }
    }

    public sealed class ContentType : IContentType
    {
        public ContentType(string typeName)
        {
            TypeName = typeName;
        }

        public string TypeName { get; }

        public string DisplayName => TypeName;

        public IEnumerable<IContentType> BaseTypes => Enumerable.Empty<IContentType>();

        /// <summary>
        /// Only this type's own name is compared and BaseTypes is empty, so asking about a base
        /// type such as "code" or "text" gives false here, unlike Visual Studio, whose content
        /// types also answer true for the types they derive from.
        /// </summary>
        public bool IsOfType(string type) => string.Equals(type, TypeName, StringComparison.OrdinalIgnoreCase);

        public override string ToString() => TypeName;
    }

    public sealed class TextChange : ITextChange
    {
        public TextChange(int position, string oldText, string newText)
        {
            OldPosition = NewPosition = position;
            OldText = oldText;
            NewText = newText;
        }

        public Span OldSpan => new Span(OldPosition, OldLength);
        public Span NewSpan => new Span(NewPosition, NewLength);
        public int OldPosition { get; }
        public int NewPosition { get; }
        public int Delta => NewLength - OldLength;
        public int OldEnd => OldPosition + OldLength;
        public int NewEnd => NewPosition + NewLength;
        public string OldText { get; }
        public string NewText { get; }
        public int OldLength => OldText.Length;
        public int NewLength => NewText.Length;
        public int LineCountDelta => TextSnapshot.LineStarts(NewText).Count - TextSnapshot.LineStarts(OldText).Count;
    }

    public sealed class TextChangeCollection : List<ITextChange>, INormalizedTextChangeCollection
    {
        public TextChangeCollection(IEnumerable<ITextChange> changes) : base(changes)
        {
        }

        public bool IncludesLineChanges => this.Any(c => c.LineCountDelta != 0 || c.OldText.Contains('\n') || c.NewText.Contains('\n'));
    }

    public sealed class TextVersion : ITextVersion
    {
        public TextVersion(TextBuffer buffer, int versionNumber, int length)
        {
            TextBuffer = buffer;
            VersionNumber = versionNumber;
            Length = length;
        }

        /// <summary>
        /// The changes that lead to the next version; set with Next.
        /// </summary>
        public INormalizedTextChangeCollection Changes { get; private set; }

        public ITextVersion Next { get; private set; }

        internal void SetNext(TextVersion next, INormalizedTextChangeCollection changes)
        {
            Changes = changes;
            Next = next;
        }

        public int Length { get; }
        public ITextBuffer TextBuffer { get; }
        public int VersionNumber { get; }
        public int ReiteratedVersionNumber => VersionNumber;

        public ITrackingPoint CreateTrackingPoint(int position, PointTrackingMode trackingMode) => throw Unused.Member(nameof(CreateTrackingPoint));
        public ITrackingPoint CreateTrackingPoint(int position, PointTrackingMode trackingMode, TrackingFidelityMode trackingFidelity) => throw Unused.Member(nameof(CreateTrackingPoint));
        public ITrackingSpan CreateTrackingSpan(Span span, SpanTrackingMode trackingMode) => throw Unused.Member(nameof(CreateTrackingSpan));
        public ITrackingSpan CreateTrackingSpan(Span span, SpanTrackingMode trackingMode, TrackingFidelityMode trackingFidelity) => throw Unused.Member(nameof(CreateTrackingSpan));
        public ITrackingSpan CreateTrackingSpan(int start, int length, SpanTrackingMode trackingMode) => throw Unused.Member(nameof(CreateTrackingSpan));
        public ITrackingSpan CreateTrackingSpan(int start, int length, SpanTrackingMode trackingMode, TrackingFidelityMode trackingFidelity) => throw Unused.Member(nameof(CreateTrackingSpan));
        public ITrackingSpan CreateCustomTrackingSpan(Span span, TrackingFidelityMode trackingFidelity, object customState, CustomTrackToVersion behavior) => throw Unused.Member(nameof(CreateCustomTrackingSpan));
    }

    /// <summary>
    /// One state of the buffer's text. Lines end at \r\n, \r or \n.
    /// </summary>
    public sealed class TextSnapshot : ITextSnapshot
    {
        private readonly string m_text;
        private readonly List<int> m_lineStarts;

        internal TextSnapshot(TextBuffer buffer, TextVersion version, string text)
        {
            TextBuffer = buffer;
            Version = version;
            m_text = text;
            m_lineStarts = LineStarts(text);
            ContentType = buffer.ContentType;
        }

        /// <summary>
        /// Lines break only at \r\n, \r and \n here, whereas Visual Studio's text model also ends
        /// lines at U+0085, U+2028 and U+2029.
        /// </summary>
        internal static List<int> LineStarts(string text)
        {
            var starts = new List<int> { 0 };
            for (var i = 0; i < text.Length; i++)
            {
                if (text[i] == '\r' && i + 1 < text.Length && text[i + 1] == '\n')
                {
                    i++;
                }
                if (text[i] == '\r' || text[i] == '\n')
                {
                    starts.Add(i + 1);
                }
            }
            return starts;
        }

        public ITextBuffer TextBuffer { get; }
        public IContentType ContentType { get; }
        public ITextVersion Version { get; }
        public int Length => m_text.Length;
        public int LineCount => m_lineStarts.Count;
        public char this[int position] => m_text[position];
        public IEnumerable<ITextSnapshotLine> Lines => Enumerable.Range(0, LineCount).Select(GetLineFromLineNumber);

        public string GetText() => m_text;
        public string GetText(Span span) => m_text.Substring(span.Start, span.Length);
        public string GetText(int startIndex, int length) => m_text.Substring(startIndex, length);
        public char[] ToCharArray(int startIndex, int length) => m_text.ToCharArray(startIndex, length);
        public void CopyTo(int sourceIndex, char[] destination, int destinationIndex, int count) => m_text.CopyTo(sourceIndex, destination, destinationIndex, count);

        public ITextSnapshotLine GetLineFromLineNumber(int lineNumber)
        {
            if (lineNumber < 0 || lineNumber >= LineCount)
            {
                throw new ArgumentOutOfRangeException(nameof(lineNumber));
            }
            var start = m_lineStarts[lineNumber];
            var endIncludingBreak = lineNumber + 1 < LineCount ? m_lineStarts[lineNumber + 1] : m_text.Length;
            var end = endIncludingBreak;
            while (end > start && (m_text[end - 1] == '\n' || m_text[end - 1] == '\r') && end > endIncludingBreak - 2)
            {
                end--;
            }
            return new TextSnapshotLine(this, lineNumber, start, end - start, endIncludingBreak - end);
        }

        public ITextSnapshotLine GetLineFromPosition(int position) => GetLineFromLineNumber(GetLineNumberFromPosition(position));

        public int GetLineNumberFromPosition(int position)
        {
            if (position < 0 || position > m_text.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(position));
            }
            var index = m_lineStarts.BinarySearch(position);
            return index >= 0 ? index : ~index - 1;
        }

        public void Write(System.IO.TextWriter writer) => writer.Write(m_text);
        public void Write(System.IO.TextWriter writer, Span span) => writer.Write(GetText(span));

        public ITrackingPoint CreateTrackingPoint(int position, PointTrackingMode trackingMode) => throw Unused.Member(nameof(CreateTrackingPoint));
        public ITrackingPoint CreateTrackingPoint(int position, PointTrackingMode trackingMode, TrackingFidelityMode trackingFidelity) => throw Unused.Member(nameof(CreateTrackingPoint));
        public ITrackingSpan CreateTrackingSpan(Span span, SpanTrackingMode trackingMode) => throw Unused.Member(nameof(CreateTrackingSpan));
        public ITrackingSpan CreateTrackingSpan(Span span, SpanTrackingMode trackingMode, TrackingFidelityMode trackingFidelity) => throw Unused.Member(nameof(CreateTrackingSpan));
        public ITrackingSpan CreateTrackingSpan(int start, int length, SpanTrackingMode trackingMode) => throw Unused.Member(nameof(CreateTrackingSpan));
        public ITrackingSpan CreateTrackingSpan(int start, int length, SpanTrackingMode trackingMode, TrackingFidelityMode trackingFidelity) => throw Unused.Member(nameof(CreateTrackingSpan));
    }

    public sealed class TextSnapshotLine : ITextSnapshotLine
    {
        private readonly int m_start;

        internal TextSnapshotLine(ITextSnapshot snapshot, int lineNumber, int start, int length, int lineBreakLength)
        {
            Snapshot = snapshot;
            LineNumber = lineNumber;
            m_start = start;
            Length = length;
            LineBreakLength = lineBreakLength;
        }

        public ITextSnapshot Snapshot { get; }
        public int LineNumber { get; }
        public int Length { get; }
        public int LineBreakLength { get; }
        public int LengthIncludingLineBreak => Length + LineBreakLength;
        public SnapshotPoint Start => new SnapshotPoint(Snapshot, m_start);
        public SnapshotPoint End => new SnapshotPoint(Snapshot, m_start + Length);
        public SnapshotPoint EndIncludingLineBreak => new SnapshotPoint(Snapshot, m_start + LengthIncludingLineBreak);
        public SnapshotSpan Extent => new SnapshotSpan(Start, End);
        public SnapshotSpan ExtentIncludingLineBreak => new SnapshotSpan(Start, EndIncludingLineBreak);
        public string GetText() => Snapshot.GetText(m_start, Length);
        public string GetTextIncludingLineBreak() => Snapshot.GetText(m_start, LengthIncludingLineBreak);
        public string GetLineBreakText() => Snapshot.GetText(m_start + Length, LineBreakLength);
    }

    /// <summary>
    /// The buffer: each edit makes a new snapshot and raises Changing, ChangedHighPriority, Changed,
    /// ChangedLowPriority and PostChanged, in that order, on the editing thread.
    /// </summary>
    public sealed class TextBuffer : ITextBuffer
    {
        public TextBuffer(IContentType contentType, string text)
        {
            ContentType = contentType;
            m_snapshot = new TextSnapshot(this, new TextVersion(this, 0, text.Length), text);
        }

        private TextSnapshot m_snapshot;

        public PropertyCollection Properties { get; } = new PropertyCollection();
        public IContentType ContentType { get; private set; }
        public ITextSnapshot CurrentSnapshot => m_snapshot;
        public bool EditInProgress => false;

        public event EventHandler<SnapshotSpanEventArgs> ReadOnlyRegionsChanged;
        public event EventHandler<TextContentChangedEventArgs> Changed;
        public event EventHandler<TextContentChangedEventArgs> ChangedLowPriority;
        public event EventHandler<TextContentChangedEventArgs> ChangedHighPriority;
        public event EventHandler<TextContentChangingEventArgs> Changing;
        public event EventHandler PostChanged;
        public event EventHandler<ContentTypeChangedEventArgs> ContentTypeChanged;

        public ITextSnapshot Insert(int position, string text) => Replace(new Span(position, 0), text);

        public ITextSnapshot Delete(Span deleteSpan) => Replace(deleteSpan, "");

        public ITextSnapshot Replace(Span replaceSpan, string replaceWith)
        {
            var before = m_snapshot;
            // The cancel action handed to Changing handlers does nothing, so a handler that
            // cancels does not stop the edit, unlike Visual Studio, where Cancel on these
            // arguments abandons it.
            Changing?.Invoke(this, new TextContentChangingEventArgs(before, null, _ => { }));
            var text = before.GetText();
            var change = new TextChange(replaceSpan.Start, text.Substring(replaceSpan.Start, replaceSpan.Length), replaceWith);
            var newText = text.Substring(0, replaceSpan.Start) + replaceWith + text.Substring(replaceSpan.End);
            var version = new TextVersion(this, before.Version.VersionNumber + 1, newText.Length);
            ((TextVersion)before.Version).SetNext(version, new TextChangeCollection(new[] { change }));
            m_snapshot = new TextSnapshot(this, version, newText);
            var args = new TextContentChangedEventArgs(before, m_snapshot, EditOptions.None, null);
            Unused.Raise(ChangedHighPriority, this, args);
            Unused.Raise(Changed, this, args);
            Unused.Raise(ChangedLowPriority, this, args);
            PostChanged?.Invoke(this, EventArgs.Empty);
            return m_snapshot;
        }

        public void ChangeContentType(IContentType newContentType, object editTag)
        {
            var before = m_snapshot;
            ContentType = newContentType;
            m_snapshot = new TextSnapshot(this, (TextVersion)before.Version, before.GetText());
            Unused.Raise(ContentTypeChanged, this, new ContentTypeChangedEventArgs(before, m_snapshot, before.ContentType, newContentType, editTag));
        }

        /// <summary>
        /// Edit access is always granted and no position or span is ever read-only, so read-only
        /// regions, which Visual Studio enforces through these calls, have no effect here, and
        /// TakeThreadOwnership does nothing.
        /// </summary>
        public bool CheckEditAccess() => true;
        public void TakeThreadOwnership() { }
        public bool IsReadOnly(int position) => false;
        public bool IsReadOnly(int position, bool isEdit) => false;
        public bool IsReadOnly(Span span) => false;
        public bool IsReadOnly(Span span, bool isEdit) => false;
        public NormalizedSpanCollection GetReadOnlyExtents(Span span) => new NormalizedSpanCollection();

        public ITextEdit CreateEdit(EditOptions options, int? reiteratedVersionNumber, object editTag) => throw Unused.Member(nameof(CreateEdit));
        public ITextEdit CreateEdit() => throw Unused.Member(nameof(CreateEdit));
        public IReadOnlyRegionEdit CreateReadOnlyRegionEdit() => throw Unused.Member(nameof(CreateReadOnlyRegionEdit));
    }

    /// <summary>
    /// A document open in the editor: a file path over a buffer. Disposing it closes it.
    /// </summary>
    public sealed class TextDocument : ITextDocument
    {
        private readonly TextDocumentFactoryService m_factory;

        internal TextDocument(TextDocumentFactoryService factory, string filePath, ITextBuffer buffer)
        {
            m_factory = factory;
            FilePath = filePath;
            TextBuffer = buffer;
        }

        public string FilePath { get; private set; }
        public ITextBuffer TextBuffer { get; }
        /// <summary>
        /// IsDirty stays false after edits and DirtyStateChanged is never raised, whereas a Visual
        /// Studio document becomes dirty once its buffer changes.
        /// </summary>
        public bool IsDirty => false;
        public bool IsReloading => false;
        public DateTime LastSavedTime { get; } = DateTime.UtcNow;
        public DateTime LastContentModifiedTime => LastSavedTime;
        public Encoding Encoding { get; set; } = Encoding.UTF8;

        public event EventHandler DirtyStateChanged;
        public event EventHandler<TextDocumentFileActionEventArgs> FileActionOccurred;
        public event EventHandler<EncodingChangedEventArgs> EncodingChanged;

        public void Rename(string newFilePath)
        {
            var old = FilePath;
            FilePath = newFilePath;
            Unused.Raise(FileActionOccurred, this, new TextDocumentFileActionEventArgs(newFilePath, old, DateTime.UtcNow, FileActionTypes.DocumentRenamed));
        }

        public void Dispose() => m_factory.Close(this);

        public ReloadResult Reload() => throw Unused.Member(nameof(Reload));
        public ReloadResult Reload(EditOptions options) => throw Unused.Member(nameof(Reload));
        public ReloadResult Reload(EditOptions options, Func<ITextBuffer, ITextSnapshot, bool> bufferValidator) => throw Unused.Member(nameof(Reload));
        public void Save() => throw Unused.Member(nameof(Save));
        public void SaveAs(string filePath, bool overwrite) => throw Unused.Member(nameof(SaveAs));
        public void SaveAs(string filePath, bool overwrite, bool createFolder) => throw Unused.Member(nameof(SaveAs));
        public void SaveAs(string filePath, bool overwrite, IContentType newContentType) => throw Unused.Member(nameof(SaveAs));
        public void SaveAs(string filePath, bool overwrite, bool createFolder, IContentType newContentType) => throw Unused.Member(nameof(SaveAs));
        public void SaveCopy(string filePath, bool overwrite) => throw Unused.Member(nameof(SaveCopy));
        public void SaveCopy(string filePath, bool overwrite, bool createFolder) => throw Unused.Member(nameof(SaveCopy));
        public void SetEncoderFallback(EncoderFallback fallback) => throw Unused.Member(nameof(SetEncoderFallback));
        public void UpdateDirtyState(bool isDirty, DateTime lastContentModifiedTime) => throw Unused.Member(nameof(UpdateDirtyState));
    }

    /// <summary>
    /// Finds the document over a buffer, and raises TextDocumentCreated and TextDocumentDisposed as
    /// documents are opened and closed.
    /// </summary>
    public sealed class TextDocumentFactoryService : ITextDocumentFactoryService
    {
        private readonly Dictionary<ITextBuffer, TextDocument> m_documents = new Dictionary<ITextBuffer, TextDocument>();

        public event EventHandler<TextDocumentEventArgs> TextDocumentCreated;
        public event EventHandler<TextDocumentEventArgs> TextDocumentDisposed;

        /// <summary>
        /// Opens a file's text in a new buffer of the content type, as opening a file in the editor does.
        /// </summary>
        public TextDocument Open(string filePath, string contentType, string text)
        {
            var document = new TextDocument(this, filePath, new TextBuffer(new ContentType(contentType), text));
            lock (m_documents)
            {
                m_documents[document.TextBuffer] = document;
            }
            Unused.Raise(TextDocumentCreated, this, new TextDocumentEventArgs(document));
            return document;
        }

        internal void Close(TextDocument document)
        {
            lock (m_documents)
            {
                if (!m_documents.Remove(document.TextBuffer))
                {
                    return;
                }
            }
            Unused.Raise(TextDocumentDisposed, this, new TextDocumentEventArgs(document));
        }

        public bool TryGetTextDocument(ITextBuffer textBuffer, out ITextDocument textDocument)
        {
            lock (m_documents)
            {
                var found = m_documents.TryGetValue(textBuffer, out var document);
                textDocument = document;
                return found;
            }
        }

        public ITextDocument CreateAndLoadTextDocument(string filePath, IContentType contentType) => throw Unused.Member(nameof(CreateAndLoadTextDocument));
        public ITextDocument CreateAndLoadTextDocument(string filePath, IContentType contentType, Encoding encoding, out bool characterSubstitutionsOccurred) => throw Unused.Member(nameof(CreateAndLoadTextDocument));
        public ITextDocument CreateAndLoadTextDocument(string filePath, IContentType contentType, bool attemptUtf8Detection, out bool characterSubstitutionsOccurred) => throw Unused.Member(nameof(CreateAndLoadTextDocument));
        public ITextDocument CreateTextDocument(ITextBuffer textBuffer, string filePath) => throw Unused.Member(nameof(CreateTextDocument));
    }
}
