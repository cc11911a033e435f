using System;
using Newtonsoft.Json;

namespace WelriFen.Extension.Contracts.Product
{
    /// <summary>
    /// 遥测配置
    /// </summary>
    internal class TelemetryConfiguration
    {
        /// <summary> 跟踪类型 </summary>
        [JsonProperty("type")]
        public string Type { get; set; }

        /// <summary> 配置名称 </summary>
        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary> 是否禁用 </summary>
        [JsonProperty("disabled")]
        public bool IsDisabled { get; set; }

        /// <summary> Tps上报端点URL地址 </summary>
        [JsonProperty("url")]
        public string Url { get; set; }

        /// <summary> 遥测属性配置 </summary>
        [JsonProperty("attributes")]
        public TelemetryAttributes Attributes { get; set; }
    }

    /// <summary>
    /// Known values of TelemetryConfiguration.Type.
    /// </summary>
    internal class TelemetryType
    {
        /// <summary>
        /// TelemetryHelper looks its configuration up with the literal "trace-open-telemetry", so
        /// that string and this constant must change together.
        /// </summary>
        public const string TraceOpenTelemetry = "trace-open-telemetry";
    }

    /// <summary>
    /// TelemetryHelper fills in gaps: ServiceName may hold {ideType} and {pluginVersion}
    /// placeholders, a missing TracerVersion becomes "1.0.0", and a missing TracerName becomes
    /// "copilot-tracer".
    /// </summary>
    internal class TelemetryAttributes
    {
        /// <summary> tps 的 key </summary>
        [JsonProperty("appKey")]
        public string AppKey { get; set; }

        /// <summary> topic </summary>
        [JsonProperty("topic")]
        public string Topic { get; set; }

        /// <summary> 租户ID </summary>
        [JsonProperty("tpsTenantId")]
        public string TpsTenantId { get; set; }

        /// <summary> 平台 </summary>
        [JsonProperty("platform")]
        public string Platform { get; set; }

        /// <summary> 遥测服务名称 </summary>
        [JsonProperty("serviceName")]
        public string ServiceName { get; set; }

        /// <summary> 追踪器名称 </summary>
        [JsonProperty("tracerName")]
        public string TracerName { get; set; }

        /// <summary> 追踪器版本 </summary>
        [JsonProperty("tracerVersion")]
        public string TracerVersion { get; set; }
    }
}
