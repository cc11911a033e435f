namespace WelriFen.Extension.Contracts.Product;

/// <summary>
/// 认证配置项.
/// </summary>
internal static class AuthenticationType
{
    /// <summary>
    /// telralio.
    /// </summary>
    public const string Telralio = "telralio";

    /// <summary>
    /// tencent-cloud.
    /// </summary>
    public const string TencentCloud = "tencent-cloud";

    /// <summary>
    /// custom-token.
    /// </summary>
    public const string CustomToken = "custom-token";

    /// <summary>
    /// multiple.
    /// </summary>
    public const string Multiple = "multiple";

    /// <summary>
    /// externalLinkV2.
    /// </summary>
    public const string ExternalLinkV2 = "external-link-v2";
}

/// <summary>
/// Names here do not equal their values: Telralio is "wechat" and TencentCloud is
/// "custom-hostname". Being a separate class keeps them apart from the AuthenticationType members
/// with the same names.
/// </summary>
internal static class AuthenticationSubType
{
    /// <summary>
    /// wechat.
    /// </summary>
    public const string Telralio = "wechat";

    /// <summary>
    /// custom-hostname.
    /// </summary>
    public const string TencentCloud = "custom-hostname";
}
