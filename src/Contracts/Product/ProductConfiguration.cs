using System.Collections.Generic;
using Newtonsoft.Json;

namespace WelriFen.Extension.Contracts.Product
{
    /// <summary>
    /// 应用程序的产品配置
    /// </summary>
    internal class ProductConfiguration
    {
        /// <summary> debug mode </summary>
        [JsonProperty("debug")]
        public bool IsDebug { get; set; }

        /// <summary> product name </summary>
        [JsonProperty("productName")]
        public string ProductName { get; set; }

        /// <summary> product name in short </summary>
        [JsonProperty("productNameShort")]
        public string ProductNameShort { get; set; }

        /// <summary> app enviroment: Production、Staging、Test </summary>
        [JsonProperty("productChannel")]
        public string ProductChannel { get; set; }

        /// <summary> 应用程序端点URL地址</summary>
        [JsonProperty("endpoint")]
        public string Endpoint { get; set; }

        /// <summary> 身份验证方式 </summary>
        [JsonProperty("authentication")]
        public AuthenticationConfiguration Authentication { get; set; }

        /// <summary> 产品升级配置 </summary>
        [JsonProperty("updates")]
        public UpdatesConfiguration Updates { get; set; }

        /// <summary> 聊天配置 </summary>
        [JsonProperty("chat")]
        public ChatConfiguration Chat { get; set; }

        /// <summary> 遥测配置 </summary>
        [JsonProperty("telemetry")]
        public List<TelemetryConfiguration> Telemetry { get; set; }

        /// <summary> webview 配置 </summary>
        [JsonProperty("webview")]
        public WebviewConfiguration Webview { get; set; }

        /// <summary> 产品特性配置 </summary>
        [JsonProperty("productFeatures")]
        public ProductFeaturesConfiguration ProductFeatures { get; set; }

        /// <summary> 功能特性配置 </summary>
        [JsonProperty("featureToggles")]
        public FeatureTogglesConfiguration FeatureToggles { get; set; }

        /// <summary> 提示信息配置 </summary>
        [JsonProperty("promptMessages")]
        public PromptMessagesConfiguration PromptMessages { get; set; }

        /// <summary> 链接配置 </summary>
        [JsonProperty("links")]
        public LinksConfiguration Links { get; set; }

        /// <summary> 模型配置 </summary>
        [JsonProperty("models")]
        public List<ModelConfiguration> Models { get; set; }
    }
}
