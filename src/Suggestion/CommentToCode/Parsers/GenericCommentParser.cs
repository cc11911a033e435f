using System.ComponentModel.Composition;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System;
using WelriFen.Extension.Languages.Contracts;
using WelriFen.Extension.Suggestion.CommentToCode.Core;
using WelriFen.Extension.Suggestion.CommentToCode.Models;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;
using System.Collections.Generic;
using System.Linq;

namespace WelriFen.Extension.Suggestion.CommentToCode.Parsers
{
    [Export(typeof(ICommentParser)), Name("CSharpCommentParser")]
    internal class GenericCommentParser : ICommentParser
    {
        ParsePriority ICommentParser.Priority => ParsePriority.Low;

        public bool IsSupport(string languageId)
        {
            // Accepts every content type.
            return true;
        }

        private Position CreatePosition(int start, int end)
        {
            // The first argument is the line, read back later through Line; negatives are not
            // expected here.
            return Position.Create((uint)start, (uint)end);
        }

        public Task<LineRange> GetCommentRangeAsync(ITextView textView)
        {
            // Stays empty when no comment range contains the caret line.
            var commentRange = LineRange.s_empty;
            var languageId = textView.TextBuffer.ContentType.TypeName;
            var content = textView.TextSnapshot.GetText();

            var commentRanges = GetCommentNodesByRegex(content, languageId);

            var position = textView.Caret.Position.BufferPosition;
            var line = textView.TextSnapshot.GetLineFromPosition(position.Position).LineNumber;

            var commentRangeInfo = commentRanges.FirstOrDefault(item => item.Start.Line <= line && item.End.Line >= line);
            if (commentRangeInfo != null)
            {
                commentRange = LineRange.Create((int)commentRangeInfo.Start.Line, (int)commentRangeInfo.End.Line);
            }

            return Task.FromResult(commentRange);
        }

        private List<Range> GetCommentNodesByRegex(string content, string languageId)
        {
            // Splitting on both line endings keeps array indexes equal to snapshot line numbers.
            string[] lines = content.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
            List<Range> commentRanges = new List<Range>();

            bool isPound = new[] { "code++.Shell Script (Bash)", "Python" }.Contains(languageId);
            bool multiline = !isPound;

            for (int i = 0; i < lines.Length; i++)
            {
                var lineText = lines[i];
                var pattern = isPound ? "^\\s*#.*$" : "^\\s*\\/\\/.*$";
                Match match = Regex.Match(lineText, pattern);
                if (match.Success)
                {
                    string comment = match.Value;
                    var rangeStart = comment.IndexOf(isPound ? "#" : "//");
                    var rangeEnd = comment.Length;

                    commentRanges.Add(Range.Create(CreatePosition(i, rangeStart), CreatePosition(i, rangeEnd)));
                    continue;
                }

                if (multiline)
                {
                    Match multiLineCommentMatch = Regex.Match(lineText, @"^\s*\/\*.*$");
                    if (multiLineCommentMatch.Success)
                    {
                        string multiLineComment = multiLineCommentMatch.Value;
                        int multiLineCommentStart = multiLineComment.IndexOf("/*");
                        Position startCommentRange = CreatePosition(i, multiLineCommentStart);
                        // The search starts after the opener, so the same two characters are not
                        // read as both opener and closer.
                        int multiLineCommentEnd = multiLineComment.IndexOf("*/", multiLineCommentStart + 2);
                        Position endCommentRange = null;

                        if (multiLineCommentEnd != -1)
                        {
                            if (multiLineCommentEnd + 2 == multiLineComment.TrimEnd().Length)
                            {
                                endCommentRange = CreatePosition(i, multiLineCommentEnd + 2);
                            }
                        }
                        else
                        {
                            for (int j = i + 1; j < lines.Length; j++)
                            {
                                var nextLine = lines[j];
                                var nextLineMultiLineCommentEnd = nextLine.IndexOf("*/");
                                if (nextLineMultiLineCommentEnd != -1 && nextLineMultiLineCommentEnd + 2 == nextLine.TrimEnd().Length)
                                {
                                    endCommentRange = CreatePosition(j, nextLineMultiLineCommentEnd + 2);
                                    // Jumping to the closing line stops the lines inside the block
                                    // from being tested again.
                                    i = j;
                                    break;
                                }
                            }
                        }

                        // A block with no qualifying closer is not recorded, and scanning
                        // continues on the next line.
                        if (endCommentRange == null) continue;

                        commentRanges.Add(Range.Create(startCommentRange, endCommentRange));
                        continue;
                    }
                }

                if (lineText.Trim().Length > 0)
                {
                    int preLineNumber = i;
                    for (int j = commentRanges.Count - 1; j >= 0; j--)
                    {
                        Range node = commentRanges[j];
                        if (node.End.Line != (preLineNumber - 1))
                            break;

                        preLineNumber = (int)node.Start.Line;
                        commentRanges.RemoveAt(j);
                    }
                }
            }

            return MergeCommentRanges(commentRanges);
        }

        private List<Range> MergeCommentRanges(List<Range> commentRanges)
        {
            var merged = new List<Range>();
            foreach (var range in commentRanges)
            {
                var lastRange = merged.Count > 0 ? merged[merged.Count - 1] : null;
                // Ranges arrive in ascending line order. Example: 2–2 followed by 3–3 becomes 2–3
                // by moving the end of the earlier range in place.
                if (lastRange != null && lastRange.End.Line + 1 == range.Start.Line)
                {
                    lastRange.End = range.End;
                }
                else
                {
                    merged.Add(range);
                }
            }
            return merged;
        }
    }
}
