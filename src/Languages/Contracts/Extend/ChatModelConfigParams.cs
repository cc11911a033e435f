/*
 * JSON shapes for chat-model settings. ChatModelConfigParams sends a list of ChatModelConfig
 * entries, each with a name, provider, base URL, key and model id.
 */
using WelriFen.Extension.Contracts.Product;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace WelriFen.Extension.Languages.Contracts.Extend
{
    internal class ChatModelConfigParams
    {
        [JsonProperty("configInfos")]
        public List<ChatModelConfig> ConfigInfos { get; set; }
    }

    internal class ChatModelConfig
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("apiProvider")]
        public string ApiProvider { get; set; }

        [JsonProperty("baseURL")]
        public string BaseURL { get; set; }

        [JsonProperty("apiKey")]
        public string ApiKey { get; set; }

        [JsonProperty("modelId")]
        public string ModelId { get; set; }
    }

    /// <summary>
    /// The response list uses the ModelConfiguration type instead of ChatModelConfig, so the
    /// request and response shapes differ.
    /// </summary>
    internal class ChatModelConfigResponse
    {
        [JsonProperty("models")]
        public List<ModelConfiguration> Models { get; set; }
    }
}
