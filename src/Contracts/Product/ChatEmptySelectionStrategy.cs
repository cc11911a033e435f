namespace WelriFen.Extension.Contracts.Product;

/// <summary>
/// Values are case-sensitive: default string equality treats "VisibleRanges" and "visibleRanges" as
/// different.
/// </summary>
internal static class ChatEmptySelectionStrategy
{
    /// <summary>
    /// visibleRanges.
    /// </summary>
    public const string VisibleRanges = "visibleRanges";

    /// <summary>
    /// all.
    /// </summary>
    public const string All = "all";

    /// <summary>
    /// none.
    /// </summary>
    public const string None = "none";
}
