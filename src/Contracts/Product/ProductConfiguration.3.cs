using Newtonsoft.Json;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace WelriFen.Extension.Contracts.Product
{
    /// <summary>
    /// 产品配置
    /// </summary>
    internal class ProductConfiguration
    {
        /// <summary>
        /// debug
        /// </summary>
        [JsonProperty("debug")]
        public bool IsDebug { get; set; }
        /// <summary>
        /// 产品名称
        /// </summary>
        [JsonProperty("productName")]
        public string ProductName { get; set; }

        /// <summary>
        /// 产品简称
        /// </summary>
        [JsonProperty("productNameShort")]
        public string ProductNameShort { get; set; }

        /// <summary>
        /// 产品通道
        /// </summary>
        [JsonProperty("productChannel")]
        public string ProductChannel { get; set; }

        /// <summary>
        /// 端
        /// </summary>
        [JsonProperty("endpoint")]
        public string Endpoint { get; set; }

        /// <summary>
        /// 鉴权配置
        /// </summary>
        [JsonProperty("authentication")]
        public AuthenticationConfiguration Authentication { get; set; }

        /// <summary>
        /// 更新
        /// </summary>
        [JsonProperty("updates")]
        public UpdatesConfiguration Updates { get; set; }

        /// <summary>
        /// 对话
        /// </summary>
        [JsonProperty("chat")]
        public ChatConfiguration Chat { get; set; }

        /// <summary>
        /// 遥测
        /// </summary>
        [JsonProperty("telemetry")]
        public List<TelemetryConfiguration>  Telemetry { get; set; }

        /// <summary>
        /// web视图
        /// </summary>
        [JsonProperty("webview")]
        public WebviewConfiguration Webview { get; set; }

        /// <summary>
        /// 产品功能
        /// </summary>
        [JsonProperty("productFeatures")]
        public ProductFeaturesConfiguration ProductFeatures { get; set; }

        /// <summary>
        /// 功能开关
        /// </summary>
        [JsonProperty("featureToggles")]
        public FeatureTogglesConfiguration FeatureToggles { get; set; }

        /// <summary>
        /// 提示信息
        /// </summary>
        [JsonProperty("promptMessages")]
        public PromptMessagesConfiguration PromptMessages { get; set; }

        /// <summary>
        /// 链接
        /// </summary>
        [JsonProperty("links")]
        public LinksConfiguration Links { get; set; }

        /// <summary>
        /// 模型配置
        /// </summary>
        [JsonProperty("models")]
        public List<ModelConfiguration> Models { get; set; }

    }
}
