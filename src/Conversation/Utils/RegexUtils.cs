using System.Text.RegularExpressions;

namespace WelriFen.Extension.Conversation.Utils
{
    /// <summary>
    /// Counts the tokens of a text the way the snippet budget reckons them: each word, number or
    /// CJK character, and each punctuation mark, is one token.
    /// </summary>
    internal static class RegexUtils
    {
        private static readonly Regex TokenPattern = new Regex(@"[\u4e00-\u9fff]|[A-Za-z0-9_]+|[^\sA-Za-z0-9_\u4e00-\u9fff]", RegexOptions.Compiled);

        public static int GetTokenNum(string text)
        {
            return string.IsNullOrEmpty(text) ? 0 : TokenPattern.Matches(text).Count;
        }
    }
}
