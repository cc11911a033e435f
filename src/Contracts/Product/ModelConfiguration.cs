using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace WelriFen.Extension.Contracts.Product
{
    /// <summary>
    /// Model entry read from the product configuration JSON. The nullable flags keep a missing key
    /// (null) apart from an explicit false. RequestHeader and RequestBody stay null when their keys
    /// are omitted, so readers must check them.
    /// </summary>
    internal class ModelConfiguration
    {
        /// <summary> model name </summary>
        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary> model type, available values: chat, completion </summary>
        [JsonProperty("type")]
        public string Type { get; set; }

        /// <summary> model is configurable </summary>
        [JsonProperty("configurable")]
        public bool? Configurable { get; set; }

        /// <summary> model is configured </summary>
        [JsonProperty("configured")]
        public bool? Configured { get; set; }

        /// <summary> model api provider </summary>
        [JsonProperty("apiProvider")]
        public string ApiProvider { get; set; }

        /// <summary> model isDefault </summary>
        [JsonProperty("isDefault")]
        public bool? IsDefault { get; set; }

        /// <summary> model endpoint </summary>
        [JsonProperty("endpoint")]
        public string Endpoint { get; set; }

        /// <summary> context additional mode </summary>
        [JsonProperty("contextAdditionalMode")]
        public string ContextAdditionalMode { get; set; }

        /// <summary> request header and value, Authorization is needed </summary>
        [JsonProperty("requestHeader")]
        public Dictionary<string, string> RequestHeader { get; set; }

        /// <summary> request body and value </summary>
        [JsonProperty("requestBody")]
        public ModelRequestBody RequestBody { get; set; }

        /// <summary> request path, e.g. /chat/completions or /claude </summary>
        [JsonProperty("requestPath")]
        public string RequestPath { get; set; }

        /// <summary> cancel path </summary>
        [JsonProperty("cancelPath")]
        public string CancelPath { get; set; }
    }

    /// <summary>
    /// The available values for model type
    /// </summary>
    internal class ModelType
    {
        /// <summary>
        /// Expected values of ModelConfiguration.Type. Type is a plain string, so a model with any
        /// other type still deserializes; comparisons against these constants are exact and
        /// case-sensitive.
        /// </summary>
        public const string CHAT = "chat";
        public const string COMPLETION = "completion";
    }
}
