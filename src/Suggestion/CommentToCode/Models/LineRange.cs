/*
 * Pairs a start and end line; -1 in either marks it empty, and s_empty has both set to -1.
 */
namespace WelriFen.Extension.Suggestion.CommentToCode.Models
{
    internal class LineRange
    {
        internal static LineRange s_empty = new LineRange { start = -1, end = -1 };
        public int start;
        public int end;

        internal static LineRange Create(int start, int end)
        {
            return new LineRange { start = start, end = end };
        }

        internal bool IsEmpty()
        {
            return start == -1 || end == -1;
        }
    }
}
