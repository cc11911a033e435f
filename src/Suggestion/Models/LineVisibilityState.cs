/*
 * Where a line sits relative to the visible viewport: inside it, above it, or below it.
 */
namespace WelriFen.Extension.Suggestion.Models;

public enum LineVisibilityState
{
    CurrentlyVisible,

    AboveViewport,

    BelowViewport
}
