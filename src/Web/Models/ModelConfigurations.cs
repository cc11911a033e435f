/*
 * Defines the JSON shape of the locally stored model settings: a deepseek section with an official
 * and a compatible variant, and an ollama section. Each variant holds model, apiKey and baseUri.
 * Also defines the name and provider strings that LspModelsWithModelSettingsHelper puts into
 * ChatModelConfig.
 */
using Newtonsoft.Json;
using System;

namespace WelriFen.Extension.Web.Models
{
    /// <summary>
    /// store detailed settings, used locally
    /// </summary>
    internal class ModelSettings
    {
        [JsonProperty("deepseek")]
        public DeepseekModelSetting Deepseek { get; set; }
        [JsonProperty("ollama")]
        public ModelSetting Ollama { get; set; }
    }

    internal class DeepseekModelSetting
    {
        /// <summary>
        /// LspModelsWithModelSettingsHelper does not read Type. It decides which Deepseek entries
        /// to include from each variant's own fields.
        /// </summary>
        [JsonProperty("type")]
        public string Type { get; set; }
        [JsonProperty("deepseek")]
        public ModelSetting Deepseek { get; set; }
        [JsonProperty("deepseek-3rd")]
        public ModelSetting Deepseek3rd { get; set; }
    }

    internal class DeepseekType
    {
        public const string Deepseek = "deepseek";
        public const string Deepseek3rd = "deepseek-3rd";
    }

    internal class DeepseekApiProvider
    {
        public const string Official = "official";
        public const string Compatible = "compatible";
    }

    internal class OllamaApiProvider
    {
        public const string Ollama = "ollama";
    }

    // 模型对象模型名字支持
    internal class ModelName
    {
        public const string Deepseek = "deepseek";
        public const string Ollama = "ollama";
    }

    /// <summary>
    /// This one shape serves both Deepseek variants and Ollama. Which fields must be filled is
    /// decided by the helper, not by this class.
    /// </summary>
    internal class ModelSetting
    {
        [JsonProperty("model")]
        public string Model { get; set; }
        [JsonProperty("apiKey")]
        public string ApiKey { get; set; }
        [JsonProperty("baseUri")]
        public string BaseUri { get; set; }
    }
}
