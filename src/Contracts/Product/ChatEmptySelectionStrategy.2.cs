namespace WelriFen.Extension.Contracts.Product
{
    /// <summary>
    /// Wire values that choose which code is sent to chat when the selection is empty.
    /// </summary>
    internal static class ChatEmptySelectionStrategy
    {
        public const string VisibleRanges = "visibleRanges";
        public const string All = "all";
        public const string None = "none";
    }
}
