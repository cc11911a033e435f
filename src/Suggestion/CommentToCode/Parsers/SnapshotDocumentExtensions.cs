using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Text;
using Microsoft.VisualStudio.Text;

namespace WelriFen.Extension.Suggestion.CommentToCode.Parsers
{
    /// <summary>
    /// A Roslyn document over the snapshot's text, so the comment parsers can read its syntax
    /// tree. Null for a buffer that is neither C# nor Visual Basic.
    /// </summary>
    internal static class SnapshotDocumentExtensions
    {
        public static Document GetOpenDocumentInCurrentContextWithChanges(this ITextSnapshot snapshot)
        {
            string language = snapshot.ContentType.IsOfType("CSharp") ? LanguageNames.CSharp
                : snapshot.ContentType.IsOfType("Basic") ? LanguageNames.VisualBasic
                : null;
            if (language == null)
            {
                return null;
            }
            var workspace = new AdhocWorkspace();
            var project = workspace.AddProject("snapshot", language);
            return workspace.AddDocument(project.Id, "snapshot", SourceText.From(snapshot.GetText()));
        }
    }
}
