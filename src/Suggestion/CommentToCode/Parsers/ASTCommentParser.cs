/*
 * Finds the lines of a comment under the caret by using the Roslyn syntax tree of the open
 * document. GetCommentRangeAsync collects the comment trivia that touches the caret line. It then
 * checks the line after the first such comment: that line must be past the end of the file, blank,
 * or end at a token the subclass accepts as a bracket tail. It returns either the lines of the
 * first multi-line comment or just the caret line. Subclasses supply the language test and the
 * trivia and token checks. Every failed check returns LineRange.s_empty.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Text;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using System.Threading.Tasks;
using System.Linq;
using WelriFen.Extension.Suggestion.CommentToCode.Core;
using WelriFen.Extension.Suggestion.CommentToCode.Models;

namespace WelriFen.Extension.Suggestion.CommentToCode.Parsers
{
  abstract class ASTCommentParser : ICommentParser
  {
    public abstract bool IsSupport(string languageId);

    public ParsePriority Priority => ParsePriority.Normal;

    /// <summary>
    /// The base version returns only the trivia's full span and ignores the other trivia and the
    /// lines, so overrides can use them to widen the span.
    /// </summary>
    virtual protected TextSpan GetMultiCommentTextSpan(SyntaxTrivia trivia, System.Collections.Generic.IEnumerable<SyntaxTrivia> trivias, TextLineCollection textLines)
    {
      return trivia.FullSpan;
    }

    virtual protected bool IsComment(SyntaxTrivia trivia) => IsSingleLineComment(trivia) || IsMultiLineComment(trivia);

    public virtual async Task<LineRange> GetCommentRangeAsync(ITextView textView)
    {
      LineRange result = LineRange.s_empty;

      // Any selection ends the search before the document is read.
      if (!textView.Selection.IsEmpty) return result;

      var caret = textView.Caret.Position;
      var caretPosition = caret.BufferPosition;
      var currentDoc = textView.TextBuffer.CurrentSnapshot.GetOpenDocumentInCurrentContextWithChanges();
      if (currentDoc == null) return result;
      var tree = await currentDoc.GetSyntaxTreeAsync();
      if (tree == null) return result;

      var root = await tree.GetRootAsync();
      var sourceText = await currentDoc.GetTextAsync();

      var currentLine = textView.TextSnapshot.GetLineFromPosition(caretPosition);
      var lineSpan = new TextSpan(currentLine.Start, currentLine.Length);
      // This query is deferred, so each later Any, ElementAt and Where walks every trivia of the
      // tree again.
      var triviaInCaretLine = root.DescendantTrivia().Where(t => t.Span.IntersectsWith(lineSpan) && IsComment(t));

      if (!triviaInCaretLine.Any()) return result;

      var lines = sourceText.Lines;
      if (!NextLineIsValid(GetLinePosition(triviaInCaretLine.ElementAt(0).Span.End, lines), sourceText, root))
      {
        return result;
      }

      // If any comment on the line is multi-line, the range runs from that comment's start line to
      // its end line; otherwise it is the caret line alone.
      var multiTrivias = triviaInCaretLine.Where(IsMultiLineComment);
      if (multiTrivias.Any())
      {
        var firstMultiComment = multiTrivias.ElementAt(0);
        var multiSpan = GetMultiCommentTextSpan(firstMultiComment, root.DescendantTrivia(), sourceText.Lines);
        int startLine = GetLinePosition(multiSpan.Start, lines).Line;
        int endLine = GetLinePosition(multiSpan.End, lines).Line;
        result = LineRange.Create(startLine, endLine);
      }
      else
        result = LineRange.Create(currentLine.LineNumber, currentLine.LineNumber);

      return result;
    }

    abstract protected bool IsBracketTail(SyntaxToken token);

    abstract protected bool IsMultiLineComment(SyntaxTrivia trivia);

    abstract protected bool IsSingleLineComment(SyntaxTrivia trivia);

    protected LinePosition GetLinePosition(int position, TextLineCollection textLines)
    {
      return textLines.GetLinePosition(position);
    }

    private bool NextLineIsValid(LinePosition line, SourceText source, SyntaxNode root)
    {
      // A comment on the last line has no next line, so it counts as valid.
      if ((line.Line + 1) >= source.Lines.Count) return true;
      TextLine nextLine = source.Lines[line.Line + 1];
      if (string.IsNullOrWhiteSpace(nextLine.ToString())) return true;
      // The token found at the end of the next line decides the result.
      var token = root.FindToken(nextLine.End);
      return IsBracketTail(token);
    }
  }
}
