/*
 * Fixed string identifiers for authentication types, kept as plain string constants rather than
 * enum values, so callers compare and pass them as strings.
 */
namespace WelriFen.Extension.Contracts.Product
{
    internal static class AuthenticationType
    {
        public const string Telralio = "telralio";
        public const string TencentCloud = "tencent-cloud";
        public const string CustomToken = "custom-token";
        public const string Multiple = "multiple";
        public const string ExternalLinkV2 = "external-link-v2";
    }
}
