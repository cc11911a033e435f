/*
 * Contract for language-specific comment parsers. Each one states a ParsePriority and which
 * language ids it supports, then finds the comment's line range in a text view.
 */
using WelriFen.Extension.Suggestion.CommentToCode.Models;
using Microsoft.VisualStudio.Text.Editor;
using System.Threading.Tasks;

namespace WelriFen.Extension.Suggestion.CommentToCode.Core;

internal interface ICommentParser
{
    ParsePriority Priority { get; }

    bool IsSupport(string languageId);

    /// <summary>
    /// 解析视图中的注释范围.
    /// </summary>
    /// <param name="textView">文档视图</param>
    /// <returns>代码范围</returns>
    Task<LineRange> GetCommentRangeAsync(ITextView textView);
}
