namespace WelriFen.Extension.Contracts.Product
{
    /// <summary>
    /// These strings match the names of the SnippetType enum members, so keep the two aligned when
    /// adding a kind.
    /// </summary>
    internal static class SnippetMessageType
    {
        public const string Path = "PATH";
        public const string RelatedCode = "RELATED_CODE";
        public const string TestCurrent = "TEST_CURRENT";
        public const string TestExample = "TEST_EXAMPLE";
    }
}
