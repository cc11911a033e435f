// Stands in for Visual Studio's text view over a document: its roles, property bag, caret, selection,
// options and visible lines (every line is visible), and its focus and close events. The editor parts
// take it as IWpfTextView: TextView.Wpf is that face, an object (StandIn) answering ITextView's members
// from the view, so that the view names no WPF type; Mono resolves IWpfTextView's WPF-typed signatures
// through the placeholder PresentationFramework and PresentationCore. Its WPF members (the visual
// element, adornment layers, formatting) throw when called, like every member no caller uses. The caret follows edits the way a typing
// caret does: an insertion at or before it moves it along.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Formatting;
using Microsoft.VisualStudio.Text.Projection;
using Microsoft.VisualStudio.Utilities;
using Members = System.Collections.Generic.Dictionary<string, System.Func<object[], object>>;

namespace Stubs.VisualStudio
{
    /// <summary>
    /// TextView builds its caret and selection around itself and subscribes the caret to the
    /// buffer's ChangedHighPriority event. Because the buffer raises that event before Changed, the
    /// caret is already on the new snapshot when ordinary Changed handlers read it. Until Select is
    /// called, the selection takes both of its ends from the caret. Forward turns ITextView's
    /// methods into a name-keyed table of delegates that invoke the view by reflection and rethrow
    /// what the view throws, and StandIn answers IWpfTextView calls from that table. TextViewLines
    /// and ViewLine build their line objects afresh from the current snapshot on each access. Focus
    /// and Close keep the static Focused view, which all views share.
    /// </summary>
    public sealed class TextViewRoleSet : ITextViewRoleSet
    {
        private readonly HashSet<string> m_roles;

        public TextViewRoleSet(IEnumerable<string> roles)
        {
            m_roles = new HashSet<string>(roles, StringComparer.OrdinalIgnoreCase);
        }

        public bool Contains(string textViewRole) => m_roles.Contains(textViewRole);
        public bool ContainsAll(IEnumerable<string> textViewRoles) => textViewRoles.All(m_roles.Contains);
        public bool ContainsAny(IEnumerable<string> textViewRoles) => textViewRoles.Any(m_roles.Contains);
        public ITextViewRoleSet UnionWith(ITextViewRoleSet roleSet) => new TextViewRoleSet(m_roles.Concat(roleSet));
        public IEnumerator<string> GetEnumerator() => m_roles.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// Options by name, starting from the editor's defaults for a C# file on Windows.
    /// </summary>
    public sealed class EditorOptions : IEditorOptions
    {
        private readonly Dictionary<string, object> m_values = new Dictionary<string, object>
        {
            [DefaultOptions.NewLineCharacterOptionId.Name] = "\r\n",
            [DefaultOptions.ConvertTabsToSpacesOptionId.Name] = true,
            [DefaultOptions.TabSizeOptionId.Name] = 4,
            [DefaultOptions.IndentSizeOptionId.Name] = 4,
        };

        public event EventHandler<EditorOptionChangedEventArgs> OptionChanged;

        public T GetOptionValue<T>(string optionId) => (T)m_values[optionId];
        public T GetOptionValue<T>(EditorOptionKey<T> key) => GetOptionValue<T>(key.Name);
        public object GetOptionValue(string optionId) => m_values[optionId];

        public void SetOptionValue(string optionId, object value)
        {
            m_values[optionId] = value;
            OptionChanged?.Invoke(this, new EditorOptionChangedEventArgs(optionId));
        }

        public void SetOptionValue<T>(EditorOptionKey<T> key, T value) => SetOptionValue(key.Name, value);
        public bool IsOptionDefined(string optionId, bool localScopeOnly) => m_values.ContainsKey(optionId);
        public bool IsOptionDefined<T>(EditorOptionKey<T> key, bool localScopeOnly) => m_values.ContainsKey(key.Name);
        public bool ClearOptionValue(string optionId) => m_values.Remove(optionId);
        public bool ClearOptionValue<T>(EditorOptionKey<T> key) => m_values.Remove(key.Name);
        public IEnumerable<EditorOptionDefinition> SupportedOptions => throw Unused.Member(nameof(SupportedOptions));
        /// <summary>
        /// The options act as their own global scope and have no parent, so a value set here
        /// reaches no other view and nothing is inherited, unlike Visual Studio, where a view's
        /// options fall back to the global ones.
        /// </summary>
        public IEditorOptions GlobalOptions => this;
        public IEditorOptions Parent { get => null; set => throw Unused.Member(nameof(Parent)); }
    }

    public sealed class TextDataModel : ITextDataModel
    {
        public TextDataModel(ITextBuffer buffer)
        {
            DocumentBuffer = DataBuffer = buffer;
        }

        public IContentType ContentType => DocumentBuffer.ContentType;
        public ITextBuffer DocumentBuffer { get; }
        public ITextBuffer DataBuffer { get; }
        public event EventHandler<TextDataModelContentTypeChangedEventArgs> ContentTypeChanged;
    }

    /// <summary>
    /// The caret: a point in the view's buffer, possibly in virtual space past its line's end.
    /// </summary>
    public sealed class TextCaret : ITextCaret
    {
        private readonly TextView m_view;
        private VirtualSnapshotPoint m_position;

        internal TextCaret(TextView view)
        {
            m_view = view;
            m_position = new VirtualSnapshotPoint(view.TextSnapshot, 0);
        }

        public CaretPosition Position
        {
            get
            {
                var point = m_position.Position;
                return new CaretPosition(m_position, StandIn.Create<IMappingPoint>(new Members
                {
                    ["get_AnchorBuffer"] = a => point.Snapshot.TextBuffer,
                    ["GetPoint"] = a => a[0] == point.Snapshot.TextBuffer ? point : (SnapshotPoint?)null,
                }), PositionAffinity.Successor);
            }
        }

        public event EventHandler<CaretPositionChangedEventArgs> PositionChanged;

        public CaretPosition MoveTo(VirtualSnapshotPoint bufferPosition)
        {
            var old = Position;
            m_position = bufferPosition;
            Unused.Raise(PositionChanged, this, new CaretPositionChangedEventArgs(m_view, old, Position));
            return Position;
        }

        public CaretPosition MoveTo(SnapshotPoint bufferPosition) => MoveTo(new VirtualSnapshotPoint(bufferPosition));
        /// <summary>
        /// The affinity and the horizontal-position flag are ignored, and Position always reports
        /// Successor affinity, whereas Visual Studio's caret keeps the affinity it was given.
        /// </summary>
        public CaretPosition MoveTo(SnapshotPoint bufferPosition, PositionAffinity caretAffinity) => MoveTo(new VirtualSnapshotPoint(bufferPosition));
        public CaretPosition MoveTo(SnapshotPoint bufferPosition, PositionAffinity caretAffinity, bool captureHorizontalPosition) => MoveTo(new VirtualSnapshotPoint(bufferPosition));
        public CaretPosition MoveTo(VirtualSnapshotPoint bufferPosition, PositionAffinity caretAffinity) => MoveTo(bufferPosition);
        public CaretPosition MoveTo(VirtualSnapshotPoint bufferPosition, PositionAffinity caretAffinity, bool captureHorizontalPosition) => MoveTo(bufferPosition);

        /// <summary>
        /// Keeps the caret on the same text across an edit: an insertion at or before it moves it on.
        /// </summary>
        internal void Follow(TextContentChangedEventArgs args)
        {
            var position = m_position.Position.Position;
            foreach (var change in args.Changes)
            {
                if (change.OldPosition <= position)
                {
                    position = Math.Max(change.NewPosition, position + change.Delta);
                }
            }
            m_position = new VirtualSnapshotPoint(new SnapshotPoint(args.After, Math.Min(position, args.After.Length)));
        }

        public ITextViewLine ContainingTextViewLine => m_view.TextViewLines.GetTextViewLineContainingBufferPosition(m_position.Position);
        public bool InVirtualSpace => m_position.IsInVirtualSpace;
        public bool OverwriteMode => false;
        public bool IsHidden { get; set; }
        public double Left => throw Unused.Member(nameof(Left));
        public double Width => throw Unused.Member(nameof(Width));
        public double Right => throw Unused.Member(nameof(Right));
        public double Top => throw Unused.Member(nameof(Top));
        public double Height => throw Unused.Member(nameof(Height));
        public double Bottom => throw Unused.Member(nameof(Bottom));
        public void EnsureVisible() { }
        public CaretPosition MoveTo(ITextViewLine textLine, double xCoordinate) => throw Unused.Member(nameof(MoveTo));
        public CaretPosition MoveTo(ITextViewLine textLine, double xCoordinate, bool captureHorizontalPosition) => throw Unused.Member(nameof(MoveTo));
        public CaretPosition MoveTo(ITextViewLine textLine) => throw Unused.Member(nameof(MoveTo));
        public CaretPosition MoveToPreferredCoordinates() => throw Unused.Member(nameof(MoveToPreferredCoordinates));
        public CaretPosition MoveToNextCaretPosition() => throw Unused.Member(nameof(MoveToNextCaretPosition));
        public CaretPosition MoveToPreviousCaretPosition() => throw Unused.Member(nameof(MoveToPreviousCaretPosition));
    }

    /// <summary>
    /// A stream selection: empty at the caret until Select is called.
    /// </summary>
    public sealed class TextSelection : ITextSelection
    {
        private readonly TextView m_view;
        /// <summary>
        /// The anchor and active points keep the snapshot they were set on and are not moved by
        /// edits, unlike Visual Studio's selection, which is carried onto each new snapshot.
        /// </summary>
        private VirtualSnapshotPoint? m_anchor, m_active;

        internal TextSelection(TextView view)
        {
            m_view = view;
        }

        public ITextView TextView => m_view;
        public VirtualSnapshotPoint AnchorPoint => m_anchor ?? m_view.Caret.Position.VirtualBufferPosition;
        public VirtualSnapshotPoint ActivePoint => m_active ?? m_view.Caret.Position.VirtualBufferPosition;
        public VirtualSnapshotPoint Start => AnchorPoint <= ActivePoint ? AnchorPoint : ActivePoint;
        public VirtualSnapshotPoint End => AnchorPoint <= ActivePoint ? ActivePoint : AnchorPoint;
        public bool IsEmpty => AnchorPoint == ActivePoint;
        public bool IsReversed => ActivePoint < AnchorPoint;
        public VirtualSnapshotSpan StreamSelectionSpan => new VirtualSnapshotSpan(Start, End);
        public NormalizedSnapshotSpanCollection SelectedSpans => new NormalizedSnapshotSpanCollection(new SnapshotSpan(Start.Position, End.Position));
        public ReadOnlyCollection<VirtualSnapshotSpan> VirtualSelectedSpans => new ReadOnlyCollection<VirtualSnapshotSpan>(new[] { StreamSelectionSpan });
        /// <summary>
        /// Box selection is not available: Mode is always Stream and setting it throws, whereas
        /// Visual Studio switches between stream and box.
        /// </summary>
        public TextSelectionMode Mode { get => TextSelectionMode.Stream; set => throw Unused.Member(nameof(Mode)); }
        public bool IsActive { get; set; } = true;
        public bool ActivationTracksFocus { get; set; } = true;

        public event EventHandler SelectionChanged;

        public void Select(SnapshotSpan selectionSpan, bool isReversed) =>
            Select(new VirtualSnapshotPoint(isReversed ? selectionSpan.End : selectionSpan.Start), new VirtualSnapshotPoint(isReversed ? selectionSpan.Start : selectionSpan.End));

        public void Select(VirtualSnapshotPoint anchorPoint, VirtualSnapshotPoint activePoint)
        {
            m_anchor = anchorPoint;
            m_active = activePoint;
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }

        public void Clear()
        {
            m_anchor = m_active = null;
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }

        public VirtualSnapshotSpan? GetSelectionOnTextViewLine(ITextViewLine line) => throw Unused.Member(nameof(GetSelectionOnTextViewLine));
    }

    /// <summary>
    /// The view over a document's buffer, created with its roles (a code editor's are DOCUMENT and
    /// EDITABLE, among others).
    /// </summary>
    public sealed class TextView : ITextView
    {
        public TextView(ITextDocument document, params string[] roles)
        {
            Document = document;
            Wpf = StandIn.Create<IWpfTextView>(Forward(this), typeof(ITextView));
            TextBuffer = document.TextBuffer;
            TextDataModel = new TextDataModel(TextBuffer);
            Roles = new TextViewRoleSet(roles);
            Caret = new TextCaret(this);
            Selection = new TextSelection(this);
            TextBuffer.ChangedHighPriority += (sender, args) => ((TextCaret)Caret).Follow(args);
        }

        /// <summary>
        /// The view as the editor parts take it.
        /// </summary>
        public IWpfTextView Wpf { get; }

        public ITextDocument Document { get; }

        /// <summary>
        /// The view that got the focus last and is still open: the active document's (Dte.cs).
        /// </summary>
        public static TextView Focused { get; private set; }

        /// <summary>
        /// ITextView's members (with those of the interfaces it extends), answered by the view; the
        /// overloads a name has are told apart by their number of arguments.
        /// </summary>
        private static Members Forward(TextView view)
        {
            var members = new Members();
            var interfaces = new[] { typeof(ITextView) }.Concat(typeof(ITextView).GetInterfaces());
            foreach (var group in interfaces.SelectMany(i => i.GetMethods()).GroupBy(m => m.Name))
            {
                var overloads = group.ToList();
                members[group.Key] = args =>
                {
                    try
                    {
                        return overloads.First(m => m.GetParameters().Length == args.Length).Invoke(view, args);
                    }
                    catch (System.Reflection.TargetInvocationException ex)
                    {
                        throw ex.InnerException;
                    }
                };
            }
            return members;
        }

        public PropertyCollection Properties { get; } = new PropertyCollection();
        public ITextViewRoleSet Roles { get; }
        public ITextBuffer TextBuffer { get; }
        public ITextSnapshot TextSnapshot => TextBuffer.CurrentSnapshot;
        public ITextSnapshot VisualSnapshot => TextSnapshot;
        public ITextDataModel TextDataModel { get; }
        public ITextCaret Caret { get; }
        public ITextSelection Selection { get; }
        public IEditorOptions Options { get; } = new EditorOptions();
        public double LineHeight => 16;
        public bool IsClosed { get; private set; }
        public bool HasAggregateFocus { get; private set; }
        public bool InLayout => false;
        public bool IsMouseOverViewOrAdornments => false;

        public event EventHandler GotAggregateFocus;
        public event EventHandler LostAggregateFocus;
        public event EventHandler Closed;
        public event EventHandler<TextViewLayoutChangedEventArgs> LayoutChanged;
        public event EventHandler ViewportLeftChanged;
        public event EventHandler ViewportHeightChanged;
        public event EventHandler ViewportWidthChanged;
        public event EventHandler<MouseHoverEventArgs> MouseHover;
        public event EventHandler<BackgroundBrushChangedEventArgs> BackgroundBrushChanged;
        public event EventHandler<ZoomLevelChangedEventArgs> ZoomLevelChanged;
        public event EventHandler MaxTextRightCoordinateChanged;

        /// <summary>
        /// The user clicks into the view: it gets the focus.
        /// </summary>
        public void Focus()
        {
            // Focusing this view neither clears another view's HasAggregateFocus nor raises that
            // view's LostAggregateFocus, as Visual Studio does when focus moves, and Close leaves
            // HasAggregateFocus as it was.
            HasAggregateFocus = true;
            Focused = this;
            GotAggregateFocus?.Invoke(this, EventArgs.Empty);
        }

        public void Close()
        {
            IsClosed = true;
            Focused = Focused == this ? null : Focused;
            Closed?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Every line of the buffer is on screen.
        /// </summary>
        public ITextViewLineCollection TextViewLines
        {
            get
            {
                var snapshot = TextSnapshot;
                return StandIn.Create<IWpfTextViewLineCollection>(new Members
                {
                    ["get_FirstVisibleLine"] = a => ViewLine(snapshot.GetLineFromLineNumber(0)),
                    ["get_LastVisibleLine"] = a => ViewLine(snapshot.GetLineFromLineNumber(snapshot.LineCount - 1)),
                    ["GetTextViewLineContainingBufferPosition"] = a => ViewLine(((SnapshotPoint)a[0]).GetContainingLine()),
                    ["get_Count"] = a => snapshot.LineCount,
                }, typeof(ITextViewLineCollection));
            }
        }

        private static IWpfTextViewLine ViewLine(ITextSnapshotLine line) => StandIn.Create<IWpfTextViewLine>(new Members
        {
            ["get_Start"] = a => line.Start,
            ["get_End"] = a => line.End,
            ["get_EndIncludingLineBreak"] = a => line.EndIncludingLineBreak,
            ["get_Extent"] = a => line.Extent,
            ["get_Snapshot"] = a => line.Snapshot,
        }, typeof(ITextViewLine));

        public ITextViewLine GetTextViewLineContainingBufferPosition(SnapshotPoint bufferPosition) => TextViewLines.GetTextViewLineContainingBufferPosition(bufferPosition);

        public ITextViewModel TextViewModel => throw Unused.Member(nameof(TextViewModel));
        public IBufferGraph BufferGraph => throw Unused.Member(nameof(BufferGraph));
        public IViewScroller ViewScroller => throw Unused.Member(nameof(ViewScroller));
        public ITrackingSpan ProvisionalTextHighlight { get => throw Unused.Member(nameof(ProvisionalTextHighlight)); set => throw Unused.Member(nameof(ProvisionalTextHighlight)); }
        public double ViewportLeft { get => 0; set => throw Unused.Member(nameof(ViewportLeft)); }
        public double ViewportTop => 0;
        public double ViewportRight => throw Unused.Member(nameof(ViewportRight));
        public double ViewportBottom => throw Unused.Member(nameof(ViewportBottom));
        public double ViewportWidth => throw Unused.Member(nameof(ViewportWidth));
        public double ViewportHeight => throw Unused.Member(nameof(ViewportHeight));
        public double MaxTextRightCoordinate => throw Unused.Member(nameof(MaxTextRightCoordinate));
        public void DisplayTextLineContainingBufferPosition(SnapshotPoint bufferPosition, double verticalDistance, ViewRelativePosition relativeTo) => throw Unused.Member(nameof(DisplayTextLineContainingBufferPosition));
        public void DisplayTextLineContainingBufferPosition(SnapshotPoint bufferPosition, double verticalDistance, ViewRelativePosition relativeTo, double? viewportWidthOverride, double? viewportHeightOverride) => throw Unused.Member(nameof(DisplayTextLineContainingBufferPosition));
        public SnapshotSpan GetTextElementSpan(SnapshotPoint point) => throw Unused.Member(nameof(GetTextElementSpan));
        public void QueueSpaceReservationStackRefresh() => throw Unused.Member(nameof(QueueSpaceReservationStackRefresh));
    }
}
