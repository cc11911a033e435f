using Newtonsoft.Json;

namespace WelriFen.Extension.Contracts.Product
{
    /// <summary>
    /// Webview 配置
    /// </summary>
    internal class WebviewConfiguration
    {
        /// <summary> webview iframe use proxy iframe </summary>
        [JsonProperty("proxyCspOrigin")]
        public string ProxyCspOrigin { get; set; }

        /// <summary> CDN域名 </summary>
        [JsonProperty("cdnOrigin")]
        public string CdnOrigin { get; set; }
    }
}
