/*
 * The explicit values High 1000, Normal 100 and Low 0 leave room between levels.
 */
namespace WelriFen.Extension.Suggestion.CommentToCode.Models;

internal enum ParsePriority
{
    High = 1000,

    Normal = 100,

    Low = 0
}
