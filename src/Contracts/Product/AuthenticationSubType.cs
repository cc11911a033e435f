/*
 * String constants for authentication subtypes; they share names with AuthenticationType but hold
 * different values.
 */
namespace WelriFen.Extension.Contracts.Product
{
    internal static class AuthenticationSubType
    {
        public const string Telralio = "wechat";
        public const string TencentCloud = "custom-hostname";
    }
}
