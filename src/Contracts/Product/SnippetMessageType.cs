/*
 * Holds the four string values used as snippet message kinds, written in upper case with
 * underscores.
 */
namespace WelriFen.Extension.Contracts.Product;

internal static class SnippetMessageType
{
    public const string Path = "PATH";

    public const string RelatedCode = "RELATED_CODE";

    public const string TestCurrent = "TEST_CURRENT";

    public const string TestExample = "TEST_EXAMPLE";
}
