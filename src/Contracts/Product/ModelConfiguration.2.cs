using Newtonsoft.Json;
using System;

namespace WelriFen.Extension.Contracts.Product
{
    /// <summary>
    /// 大模型配置
    /// </summary>
    internal class ModelConfiguration
    {
        /// <summary>
        /// 模型名称
        /// </summary>
        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>
        /// 请求的路径
        /// </summary>
        [JsonProperty("requestPath")]
        public string RequestPath { get; set; }

        /// <summary>
        /// 类型
        /// </summary>
        [JsonProperty("type")]
        public string Type { get; set; }

        /// <summary>
        /// 是否默认
        /// </summary>
        [JsonProperty("isDefault")]
        public bool IsDefault { get; set; }

        /// <summary>
        /// 端点
        /// </summary>
        [JsonProperty("endpoint")]
        public string Endpoint { get; set; }

        /// <summary>
        /// 附加上下文模式
        /// </summary>
        [JsonProperty("contextAdditionalMode")]
        public string ContextAdditionalMode { get; set; }

        /// <summary>
        /// 请求体
        /// </summary>
        [JsonProperty("requestBody")]
        public ModelRequestBody RequestBody { get; set; }
    }
    /// <summary>
    /// 模型请求体
    /// </summary>
    internal class ModelRequestBody
    {
        /// <summary>
        /// 频率惩罚
        /// </summary>
        [JsonProperty("frequency_penalty")]
        public int? FrequencyPenalty { get; set; }

        /// <summary>
        /// 存在惩罚
        /// </summary>
        [JsonProperty("presence_penalty")]
        public int? PresencePenalty { get; set; }

        /// <summary>
        /// 最大数量的分词
        /// </summary>
        [JsonProperty("max_tokens")]
        public int? MaxTokens { get; set; }

        /// <summary>
        /// 跳过特殊分词
        /// </summary>
        [JsonProperty("skip_special_tokens")]
        public bool? SkipSpecialTokens { get; set; }

        /// <summary>
        /// 温度
        /// </summary>
        [JsonProperty("temperature")]
        public decimal? Temperature { get; set; }

        /// <summary>
        /// 前p
        /// </summary>
        [JsonProperty("top_p")]
        public int? TopP { get; set; }

        /// <summary>
        /// 模型
        /// </summary>
        [JsonProperty("model")]
        public string Model { get; set; }
    }
}
