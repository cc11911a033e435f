using Newtonsoft.Json;

namespace WelriFen.Extension.Contracts.Product
{
    /// <summary>
    /// 应用程序更新配置
    /// </summary>
    internal class UpdatesConfiguration
    {
        /// <summary> 下载产品配置 </summary>
        [JsonProperty("download")]
        public DownloadConfiguration Download { get; set; }

        /// <summary> 检查更新配置 </summary>
        [JsonProperty("checkVersion")]
        public CheckVersionConfiguration CheckVersion { get; set; }
    }

    /// <summary>
    /// Update download location; null when the "download" key is missing.
    /// </summary>
    internal class DownloadConfiguration
    {
        /// <summary> 下载url </summary>
        [JsonProperty("url")]
        public string Url { get; set; }
    }

    /// <summary>
    /// Version-check location; null when the "checkVersion" key is missing.
    /// </summary>
    internal class CheckVersionConfiguration
    {
        /// <summary> 更新url </summary>
        [JsonProperty("url")]
        public string Url { get; set; }
    }
}
