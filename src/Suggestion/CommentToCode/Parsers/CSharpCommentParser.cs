/*
 * Supplies C# rules to the AST comment parser base: it accepts the CSharp content type and treats
 * a closing brace or end of file as a block end. Block comments, documentation exterior trivia and
 * multi-line documentation comments count as multi-line, while single-line and single-line
 * documentation comments count as single-line.
 */
using System.ComponentModel.Composition;
using WelriFen.Extension.Suggestion.CommentToCode.Core;
using Microsoft.CodeAnalysis;
using Microsoft.VisualStudio.Utilities;
using MC = Microsoft.CodeAnalysis.CSharp;

namespace WelriFen.Extension.Suggestion.CommentToCode.Parsers
{
    [Export(typeof(ICommentParser)), Name("CSharpCommentParser")]
    internal class CSharpCommentParser : ASTCommentParser
    {
        public override bool IsSupport(string languageId)
        {
            return languageId == "CSharp";
        }

        protected override bool IsBracketTail(SyntaxToken token)
        {
            return token.IsKind(MC.SyntaxKind.CloseBraceToken) || token.IsKind(MC.SyntaxKind.EndOfFileToken);
        }

        protected override bool IsMultiLineComment(SyntaxTrivia trivia)
        {
            return trivia.IsKind(MC.SyntaxKind.MultiLineCommentTrivia)
                || trivia.IsKind(MC.SyntaxKind.DocumentationCommentExteriorTrivia)
                || trivia.IsKind(MC.SyntaxKind.MultiLineDocumentationCommentTrivia);
        }

        protected override bool IsSingleLineComment(SyntaxTrivia trivia)
        {
            return trivia.IsKind(MC.SyntaxKind.SingleLineCommentTrivia) || trivia.IsKind(MC.SyntaxKind.SingleLineDocumentationCommentTrivia);
        }
    }
}
