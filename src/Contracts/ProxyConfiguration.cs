namespace WelriFen.Extension.Contracts
{
    /// <summary>
    /// 代理配置
    /// </summary>
    internal class ProxyConfiguration
    {
        /// <summary>
        /// 模式
        /// system | manual
        /// </summary>
        public string Mode { get; set; }

        /// <summary>
        /// 系统代理地址
        /// </summary>
        public string SystemProxyURL { get; set; }
        /// <summary>
        /// 自定义代理地址
        /// </summary>
        public string CustomerProxyURL { get; set; }
    }


    /// <summary>
    /// String constants for ProxyConfiguration.Mode. A compared value must match these exact
    /// lowercase strings.
    /// </summary>
    internal class ProxyConfigurationMode
    {
        /// <summary>
        /// 系统
        /// </summary>
        public const string System = "system";
        /// <summary>
        /// 手动
        /// </summary>
        public const string Manual = "manual";
    }
}
