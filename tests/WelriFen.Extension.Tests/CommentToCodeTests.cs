/*
 * Checks which lines count as the comment at the caret for the C#, Visual Basic and
 * generic-language parsers, picking the parser as CommentManager does. Each case opens a text view
 * with fixed content and moves the caret there. It then runs GetCommentRangeAsync on the host's
 * main thread, where (-1, -1) means no comment range. A selection or a comment lying directly
 * above code also yields no range.
 */
using System.Linq;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Text;
using Stubs.VisualStudio;
using WelriFen.Extension.Suggestion.CommentToCode.Core;
using WelriFen.Extension.Suggestion.CommentToCode.Parsers;
using Xunit;

namespace WelriFen.Extension.Tests
{
    /// <summary>
    /// The comment parsers that CommentManager is given (MEF ImportMany). CommentManager itself can't
    /// be created under Mono (it holds WPF event handlers), nor can the hint it draws (an adornment
    /// tag holding a WPF element): its choice of parser is taken as it makes it, the highest priority
    /// first, the first that supports the buffer's content type.
    /// </summary>
    public class CommentToCodeTests
    {
        /// <summary>
        /// The trailing numbers are the zero-based line numbers that the returned ranges use.
        /// </summary>
        private const string CSharp =
            "class Demo\r\n" +                           // 0
            "{\r\n" +                                    // 1
            "    // adds two numbers\r\n" +              // 2
            "\r\n" +                                     // 3
            "    int Add(int a, int b) => a + b;\r\n" +  // 4
            "    // followed by code\r\n" +              // 5
            "    int Twice(int x) => x + x;\r\n" +       // 6
            "    /* first\r\n" +                         // 7
            "       second */\r\n" +                     // 8
            "}\r\n";                                     // 9

        private const string Python =
            "import os\n" +                 // 0
            "# read the file\n" +           // 1
            "# and print it\n" +            // 2
            "\n" +                          // 3
            "# followed by code\n" +        // 4
            "print(os.name)\n";             // 5

        /// <summary>
        /// Orders by Priority descending, then takes the first parser whose IsSupport accepts the
        /// content type, so the order of the MEF exports does not matter.
        /// </summary>
        private static ICommentParser ParserFor(string contentType) =>
            VisualStudioHost.Instance.ComponentModel.GetExtensions<ICommentParser>().OrderByDescending(p => (int)p.Priority).First(p => p.IsSupport(contentType));

        /// <summary>
        /// The default column 4 puts the caret inside the indented C# and Visual Basic comments;
        /// the Python and JavaScript cases pass 2 for their unindented lines.
        /// </summary>
        private static (int, int) RangeAt(OpenFile file, int line, int character = 4)
        {
            file.MoveCaret(line, character);
            // The parser reads the view, so it runs on the main thread; start and end are line
            // numbers.
            var range = VisualStudioHost.Instance.MainThread.Run(() => ParserFor(file.View.TextBuffer.ContentType.TypeName).GetCommentRangeAsync(file.View));
            return (range.start, range.end);
        }

        [Fact]
        public void TheCommentAtTheCaretIsPickedForCSharpAndForPython()
        {
            Assert.IsType<CSharpCommentParser>(ParserFor("CSharp"));
            // A line comment followed by a blank line yields only its own line, 2 to 2.
            Assert.Equal((2, 2), RangeAt(new OpenFile("Comments.cs", "CSharp", CSharp), 2));

            Assert.IsType<GenericCommentParser>(ParserFor("Python"));
            Assert.Equal((1, 2), RangeAt(new OpenFile("comments.py", "Python", Python), 2, 2));
        }

        [Fact]
        public void VisualBasicTakesTheWholeRunOfCommentLinesAboveTheCaret()
        {
            Assert.IsType<BasicCommentParser>(ParserFor("Basic"));
            var file = new OpenFile("Comments.vb", "Basic", "Module Demo\r\n    ' adds two numbers\r\n    ' and returns the sum\r\n\r\nEnd Module\r\n");
            // The caret is on the second ' line, and both comment lines are taken, 1 to 2.
            Assert.Equal((1, 2), RangeAt(file, 2));
        }

        [Fact]
        public void CSharpTakesABlockCommentWholeAndNothingWithoutACommentBeforeABlankLineOrWithASelection()
        {
            var file = new OpenFile("Branches.cs", "CSharp", CSharp);

            // The caret on the first line of the block comment yields the whole block, 7 to 8.
            Assert.Equal((7, 8), RangeAt(file, 7));
            Assert.Equal((-1, -1), RangeAt(file, 4));
            Assert.Equal((-1, -1), RangeAt(file, 5));

            VisualStudioHost.Instance.MainThread.Send(_ =>
                file.View.Selection.Select(new SnapshotSpan(file.View.TextSnapshot.GetLineFromLineNumber(2).Start, 6), false), null);
            Assert.Equal((-1, -1), RangeAt(file, 2));
        }

        [Fact]
        public void OtherLanguagesTakeBlockCommentsWholeAndDropCommentsRightAboveCode()
        {
            var python = new OpenFile("branches.py", "Python", Python);
            Assert.Equal((-1, -1), RangeAt(python, 4, 2));
            Assert.Equal((-1, -1), RangeAt(python, 5, 2));

            var script = new OpenFile("branches.js", "JavaScript", "/* first\n   second */\n\nlet x = 1;\n");
            // The caret on the block's first line gives both of its lines, 0 to 1.
            Assert.Equal((0, 1), RangeAt(script, 0, 2));
        }
    }
}
