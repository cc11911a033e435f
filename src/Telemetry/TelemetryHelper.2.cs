using WelriFen.Extension.Auth;
using WelriFen.Extension.Contracts;
using WelriFen.Extension.ProductConfig;
using OpenTelemetry;
using OpenTelemetry.Exporter;
using OpenTelemetry.Resources;
using OpenTelemetry.Trace;
using System;
using System.Collections.Generic;

namespace WelriFen.Extension.Telemetry
{
    /// <summary>
    /// Process-wide lazy singleton that builds an OTLP trace exporter from the
    /// "trace-open-telemetry" configuration and rebuilds it on every sign-in change.
    /// </summary>
    internal class TelemetryHelper
    {
        IProductionConfigurationManager m_productConfigManager;
        IAuthenticationManager m_authenticationManager;
        TracerProvider m_provider;
        Tracer m_tracer;

        private static readonly Lazy<TelemetryHelper> Lazy =
            new Lazy<TelemetryHelper>(() => new TelemetryHelper());

        public static TelemetryHelper Instance => Lazy.Value;

        private TelemetryHelper()
        {
        }

        private string GetServiceName(string configName)
        {
            var serverName = "copilot-client";
            if (!string.IsNullOrEmpty(configName))
            {
                // Placeholders are filled in, e.g. "copilot-{ideType}" becomes
                // "copilot-visual-studio"; an empty name falls back to "copilot-client".
                serverName = configName.Replace("{ideType}", "visual-studio")
                    .Replace("{pluginVersion}", ThisAssembly.PackageVersion);
            }
            return serverName;
        }

        public void Init(IProductionConfigurationManager productConfigManager, IAuthenticationManager authenticationManager)
        {
            m_productConfigManager = productConfigManager;
            m_authenticationManager = authenticationManager;
            // Init must run once only; a second call subscribes OnAuthChange twice and rebuilds
            // the client twice per change.
            m_authenticationManager.AuthenticationStatusChange += OnAuthChange;
            InitClient();
        }

        private void OnAuthChange(object sender, bool isAuth)
        {
            // The provider is rebuilt so the user resource attributes match the new sign-in state.
            Shutdown();
            InitClient();
        }

        private void InitClient()
        {
            var telemetryConfig = m_productConfigManager?.GetTelemetry("trace-open-telemetry");
            // Without a collector URL no provider is built, and every span method returns null.
            if (telemetryConfig == null || string.IsNullOrWhiteSpace(telemetryConfig.Url))
            {
                return;
            }

            try
            {
                var serviceName = GetServiceName(telemetryConfig?.Attributes?.ServiceName);
                var serviceVersion = telemetryConfig?.Attributes?.TracerVersion ?? "1.0.0";
                var tpsTenantID = telemetryConfig?.Attributes?.TpsTenantId ?? "";
                var tracerName = telemetryConfig?.Attributes?.TracerName ?? "copilot-tracer";
                Dictionary<string, object> attributes = new Dictionary<string, object>();
                if (!string.IsNullOrEmpty(serviceName))
                {
                    attributes.Add("service.name", serviceName);
                }
                if (!string.IsNullOrEmpty(serviceVersion))
                {
                    attributes.Add("service.version", serviceVersion);
                }
                if (!string.IsNullOrEmpty(tpsTenantID))
                {
                    attributes.Add("tps.tenant.id", tpsTenantID);
                }
                // 非公有云
                if (!m_productConfigManager.IsGFAuth())
                {
                    attributes.Add("extVersion", ThisAssembly.PackageVersion ?? "");
                    attributes.Add("extAgentVersion", ThisAssembly.PackageVersion ?? "");
                    attributes.Add("ideVersion", ThisAssembly.IdeVersion ?? "");
                    attributes.Add("userId", ThisAssembly.Authentication?.UserId ?? "");
                    attributes.Add("username", ThisAssembly.Authentication?.Nickname ?? "");
                    attributes.Add("ideName", "Visual Studio");
                    attributes.Add("ideType", "visual-studio");
                }
                m_provider = Sdk.CreateTracerProviderBuilder()
                    .AddSource(tracerName)
                    .ConfigureResource(r => r.AddService(serviceName).AddAttributes(attributes))
                    .AddOtlpExporter(options =>
                    {
                        options.Endpoint = new Uri(telemetryConfig.Url);
                        options.Protocol = OtlpExportProtocol.HttpProtobuf;
                    }).Build();
                m_tracer = m_provider.GetTracer(tracerName);
            }
            catch
            {
                m_provider = null;
                m_tracer = null;
            }

        }

        public TelemetrySpan StartSpan(string spanName, TelemetrySpan parentSpan = null)
        {
            // Lazy retry: when the provider is missing, each span request tries to build it again,
            // so configuration loaded late still takes effect.
            if (m_provider == null || m_tracer == null)
            {
                InitClient();
            }
            // A null parent yields a default context, so StartActiveSpan picks the current active
            // span as parent.
            var parentContext = parentSpan?.Context ?? default;
            var span = m_tracer?.StartActiveSpan(spanName, SpanKind.Internal, parentContext);
            return span;
        }

        public TelemetrySpan StartRootSpan(string spanName)
        {
            if (m_provider == null || m_tracer == null)
            {
                InitClient();
            }
            // An explicit default context starts a new trace, ignoring any active span.
            return m_tracer?.StartActiveSpan(spanName, SpanKind.Internal, default(SpanContext));
        }

        public void EndSpan(TelemetrySpan span, TraceSpanStatus status = TraceSpanStatus.OK)
        {
            var resultStatus = OpenTelemetry.Trace.Status.Ok;
            if (status == TraceSpanStatus.ERROR)
            {
                resultStatus = OpenTelemetry.Trace.Status.Error;
            }
            span?.SetStatus(resultStatus);
            // Null spans are tolerated, so callers can pass whatever StartSpan returned.
            span?.End(DateTime.Now);
        }

        private void Shutdown()
        {
            if (m_provider != null)
            {
                m_provider.Dispose();
                m_provider = null;
            }
            if (m_tracer != null)
            {
                m_tracer = null;
            }
        }

        /// <summary>
        /// Returns an empty dictionary for a null span or any formatting failure; it never throws.
        /// </summary>
        public static Dictionary<string, string> GetTraceHeaders(TelemetrySpan traceSpan)
        {
            var headers = new Dictionary<string, string>();
            try
            {
                if (traceSpan != null)
                {
                    var parentSpanIdString = traceSpan.ParentSpanId.ToString();
                    headers.Add("X-Request-Id", $"{traceSpan.Context.TraceId}");
                    // B3 single header in the form trace-span-flags-parent; the parent is the
                    // span's recorded parent ID.
                    headers.Add("b3", $"{traceSpan.Context.TraceId}-{traceSpan.Context.SpanId}-{traceSpan.Context.TraceFlags}-{parentSpanIdString}");
                    headers.Add("X-B3-TraceId", $"{traceSpan.Context.TraceId}");
                    headers.Add("X-B3-ParentSpanId", parentSpanIdString);
                    headers.Add("X-B3-SpanId", $"{traceSpan.Context.SpanId}");
                    headers.Add("X-B3-Sampled", $"{traceSpan.Context.TraceFlags}");
                }
                return headers;
            }
            catch
            {
                return headers;
            }

        }

        public void Dispose()
        {
            Shutdown();
            if (m_authenticationManager != null)
            {
                m_authenticationManager.AuthenticationStatusChange -= OnAuthChange;
            }
        }
    }
}
