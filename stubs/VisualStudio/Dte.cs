// Stands in for the automation model's (DTE's) active document: the document of the editor view that
// has the focus, its name, language, text and selection, with DTE's 1-based lines and columns. Members
// no caller here uses throw, naming themselves.
using System;
using System.Linq;
using Microsoft.VisualStudio.Text;
using Members = System.Collections.Generic.Dictionary<string, System.Func<object[], object>>;

namespace Stubs.VisualStudio
{
    internal static class Dte
    {
        /// <summary>
        /// DTE.ActiveDocument: null while no editor view has the focus.
        /// </summary>
        public static EnvDTE.Document ActiveDocument()
        {
            var view = TextView.Focused;
            if (view == null)
            {
                return null;
            }
            var snapshot = view.TextSnapshot;
            var selection = view.Selection;
            var text = StandIn.Create<EnvDTE.TextDocument>(new Members
            {
                ["get_StartPoint"] = a => Point(snapshot, 0),
                ["get_EndPoint"] = a => Point(snapshot, snapshot.Length),
            });
            var textSelection = StandIn.Create<EnvDTE.TextSelection>(new Members
            {
                ["get_Text"] = a => new SnapshotSpan(selection.Start.Position, selection.End.Position).GetText(),
                ["get_TopPoint"] = a => Point(snapshot, selection.Start.Position),
                ["get_BottomPoint"] = a => Point(snapshot, selection.End.Position),
                ["get_ActivePoint"] = a => Point(snapshot, selection.ActivePoint.Position),
            });
            return StandIn.Create<EnvDTE.Document>(new Members
            {
                ["get_Name"] = a => view.Document.FilePath.Split('\\', '/').Last(),
                ["get_FullName"] = a => view.Document.FilePath,
                ["get_Language"] = a => snapshot.ContentType.TypeName,
                ["Object"] = a => (string)a[0] == "TextDocument" ? text : null,
                ["get_Selection"] = a => textSelection,
            });
        }

        /// <summary>
        /// A point in the text; as an edit point it can be moved. The absolute offset counts a line
        /// break as one character, as DTE does.
        /// </summary>
        private static EnvDTE.EditPoint Point(ITextSnapshot snapshot, int position)
        {
            int Line() => snapshot.GetLineNumberFromPosition(position);
            int Column() => position - snapshot.GetLineFromPosition(position).Start.Position;
            return StandIn.Create<EnvDTE.EditPoint>(new Members
            {
                ["get_Line"] = a => Line() + 1,
                ["get_LineCharOffset"] = a => Column() + 1,
                ["get_AbsoluteCharOffset"] = a => snapshot.Lines.Take(Line()).Sum(line => line.Length + 1) + Column() + 1,
                ["CreateEditPoint"] = a => Point(snapshot, position),
                ["MoveToLineAndOffset"] = a => { position = snapshot.GetLineFromLineNumber((int)a[0] - 1).Start.Position + (int)a[1] - 1; return null; },
                ["GetText"] = a =>
                {
                    var other = (EnvDTE.TextPoint)a[0];
                    var end = snapshot.GetLineFromLineNumber(other.Line - 1).Start.Position + other.LineCharOffset - 1;
                    return snapshot.GetText(Span.FromBounds(Math.Min(position, end), Math.Max(position, end)));
                },
            }, typeof(EnvDTE.TextPoint), typeof(EnvDTE.VirtualPoint));
        }
    }
}
