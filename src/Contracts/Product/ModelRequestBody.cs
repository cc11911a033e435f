using System.Collections.Generic;
using Newtonsoft.Json;

namespace WelriFen.Extension.Contracts.Product
{
    /// <summary>
    /// Request parameters sent to a model, keyed by their JSON names. Every field is nullable, so
    /// an omitted key stays null instead of becoming 0 or false.
    /// </summary>
    internal class ModelRequestBody
    {
        /// <summary> frequency_penalty </summary>
        [JsonProperty("frequency_penalty")]
        public decimal? FrequencyPenalty { get; set; }

        /// <summary> presence_penalty </summary>
        [JsonProperty("presence_penalty")]
        public decimal? PresencePenalty { get; set; }

        /// <summary> max_tokens </summary>
        [JsonProperty("max_tokens")]
        public int? MaxTokens { get; set; }

        /// <summary> skip_special_tokens </summary>
        [JsonProperty("skip_special_tokens")]
        public bool? SkipSpecialTokens { get; set; }

        /// <summary> temperature </summary>
        [JsonProperty("temperature")]
        public decimal? Temperature { get; set; }

        /// <summary> top_p </summary>
        [JsonProperty("top_p")]
        public decimal? TopP { get; set; }

        /// <summary> model </summary>
        [JsonProperty("model")]
        public string Model { get; set; }

        /// <summary> n </summary>
        [JsonProperty("n")]
        public int? N { get; set; }

        /// <summary> extra request body properties </summary>
        [JsonProperty("extra")]
        public Dictionary<string, string> Extra { get; set; }
    }
}
