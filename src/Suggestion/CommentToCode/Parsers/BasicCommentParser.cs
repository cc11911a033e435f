/*
 * Supplies Visual Basic rules to the AST comment parser base: it accepts the Basic content type,
 * treats end of file or the End keyword as a block end, and counts comment trivia as comments. A
 * set of declaration and block syntax kinds is also classed as multi-line. For a plain comment,
 * the span is widened upward over comment lines directly above it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using WelriFen.Extension.Suggestion.CommentToCode.Core;
using WelriFen.Extension.Suggestion.CommentToCode.Models;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;
using VB = Microsoft.CodeAnalysis.VisualBasic;

namespace WelriFen.Extension.Suggestion.CommentToCode.Parsers
{
    [Export(typeof(ICommentParser)), Name("BasicCommentParser")]
    internal class BasicCommentParser : ASTCommentParser
    {
        /// <summary>
        /// Trivia matching any of these kinds counts as multi-line and skips the upward walk in
        /// GetMultiCommentTextSpan.
        /// </summary>
        private readonly IEnumerable<VB.SyntaxKind> MultiLineCommentKinds = new List<VB.SyntaxKind>
        {
            VB.SyntaxKind.DelegateFunctionStatement,
            VB.SyntaxKind.FunctionStatement,
            VB.SyntaxKind.DelegateSubStatement,
            VB.SyntaxKind.SubStatement,
            VB.SyntaxKind.SubBlock,
            VB.SyntaxKind.FunctionBlock,
            VB.SyntaxKind.NamespaceStatement,
            VB.SyntaxKind.NamespaceBlock,
            VB.SyntaxKind.ModuleStatement,
            VB.SyntaxKind.ModuleBlock,
            VB.SyntaxKind.ClassStatement,
            VB.SyntaxKind.ClassBlock,
            VB.SyntaxKind.EnumStatement,
            VB.SyntaxKind.EnumBlock,
            VB.SyntaxKind.EndEnumStatement,
            VB.SyntaxKind.InterfaceStatement,
            VB.SyntaxKind.InterfaceBlock,
            VB.SyntaxKind.StructureStatement,
            VB.SyntaxKind.StructureBlock,
        };

        public override bool IsSupport(string languageId)
        {
            return languageId == "Basic";
        }

        protected override bool IsBracketTail(SyntaxToken token)
        {
            return token.IsKind(VB.SyntaxKind.EndOfFileToken) || token.IsKind(VB.SyntaxKind.EndKeyword);
        }

        private bool HasMultiLineComment(SyntaxTrivia trivia)
        {
            return MultiLineCommentKinds.Where(kind => trivia.IsKind(kind)).Any();
        }

        protected override bool IsMultiLineComment(SyntaxTrivia trivia)
        {
            // A single-line comment also counts as multi-line, so plain comments reach
            // GetMultiCommentTextSpan.
            return HasMultiLineComment(trivia) || IsSingleLineComment(trivia);
        }

        protected override bool IsSingleLineComment(SyntaxTrivia trivia)
        {
            return trivia.IsKind(VB.SyntaxKind.CommentTrivia);
        }

        /// <summary>
        /// Returns the span from the topmost comment in the unbroken run of single-line comments on
        /// the lines directly above the trivia to the trivia's end: the whole run.
        /// </summary>
        protected override TextSpan GetMultiCommentTextSpan(SyntaxTrivia trivia, IEnumerable<SyntaxTrivia> trivias, TextLineCollection textLines)
        {
            var firstComment = trivia;
            if (!HasMultiLineComment(trivia))
            {
                // Only comments ending at or before this trivia's start can be part of the run
                // above it.
                var commentTrivias = trivias.Where(t => IsSingleLineComment(t) && t.FullSpan.End <= trivia.FullSpan.Start).ToList();
                if (commentTrivias.Any())
                {
                    // Sorted by end position, descending, so the walk starts with the nearest
                    // comment and moves upward.
                    commentTrivias.Sort((first, second) => second.FullSpan.End - first.FullSpan.End);

                    int line = GetLinePosition(trivia.FullSpan.Start, textLines).Line;
                    foreach (var item in commentTrivias)
                    {
                        if (GetLinePosition(item.FullSpan.End, textLines).Line != --line)
                        {
                            break;
                        }
                        firstComment = item;
                    }
                }
            }
            return TextSpan.FromBounds(firstComment.FullSpan.Start, trivia.FullSpan.End);
        }
    }
}
