/*
 * Builds an OpenTelemetry tracer that sends spans over OTLP HTTP/protobuf to the URL in the
 * product's "trace-open-telemetry" telemetry configuration, and hands out spans and B3 trace
 * headers from it. Init keeps the configuration and authentication managers, subscribes to
 * authentication status changes and builds the client; each change tears the provider down and
 * rebuilds it, so the resource attributes are read again. If the configuration or its URL is
 * missing, or building throws, provider and tracer stay null. StartSpan and StartRootSpan then try
 * to build again on every call and return null while that keeps failing. EndSpan and
 * GetTraceHeaders accept a null span.
 */
using System;
using System.Collections.Generic;
using WelriFen.Extension.Auth;
using WelriFen.Extension.Contracts.Product;
using WelriFen.Extension.ProductConfig;
using OpenTelemetry;
using OpenTelemetry.Exporter;
using OpenTelemetry.Resources;
using OpenTelemetry.Trace;

namespace WelriFen.Extension.Telemetry
{
    internal class TelemetryHelper
    {
        private IProductionConfigurationManager m_productConfigManager;
        private IAuthenticationManager m_authenticationManager;

        private TracerProvider m_provider;
        private Tracer m_tracer;

        private static readonly Lazy<TelemetryHelper> LazyInstance = new Lazy<TelemetryHelper>(() =>
        {
            return new TelemetryHelper();
        });

        public static TelemetryHelper Instance
        {
            get { return LazyInstance.Value; }
        }

        private TelemetryHelper() { }

        /// <summary>
        /// Fills placeholders in the configured name: "copilot-{ideType}-{pluginVersion}" becomes
        /// "copilot-visual-studio-" followed by the package version, while a null or empty name
        /// gives "copilot-client".
        /// </summary>
        private string GetServiceName(string configName)
        {
            var serviceName = "copilot-client";
            if (!string.IsNullOrEmpty(configName))
            {
                serviceName = configName.Replace("{ideType}", "visual-studio").Replace("{pluginVersion}", ThisAssembly.PackageVersion);
            }

            return serviceName;
        }

        public void Init(IProductionConfigurationManager productConfigManager, IAuthenticationManager authenticationManager)
        {
            // A second Init (the language server restarted) replaces the first: its provider ends and its
            // subscription goes.
            Dispose();
            m_productConfigManager = productConfigManager;
            m_authenticationManager = authenticationManager;
            m_authenticationManager.AuthenticationStatusChange += OnAuthChange;
            // Built now and not on the first span, so a missing configuration only costs a retry
            // later.
            InitClient();
        }

        /// <summary>
        /// The flag is ignored: login and logout both rebuild the client.
        /// </summary>
        private void OnAuthChange(object sender, bool isAuth)
        {
            Shutdown();
            InitClient();
        }

        private void InitClient()
        {
            // Before Init the manager is null, so this yields null and the method returns with no
            // client.
            TelemetryConfiguration telemetryConfig = m_productConfigManager?.GetTelemetry("trace-open-telemetry");
            if (telemetryConfig == null || string.IsNullOrWhiteSpace(telemetryConfig.Url))
            {
                return;
            }

            try
            {
                var serviceName = GetServiceName(telemetryConfig?.Attributes?.ServiceName);
                // Fallbacks when attributes are absent: version "1.0.0", no tenant, tracer name
                // "copilot-tracer".
                var serviceVersion = telemetryConfig?.Attributes?.TracerVersion ?? "1.0.0";
                var tpsTenantId = telemetryConfig?.Attributes?.TpsTenantId ?? "";
                var tracerName = telemetryConfig?.Attributes?.TracerName ?? "copilot-tracer";

                var attributes = new Dictionary<string, object>();
                // Each attribute is added only when it has a value, so an empty tenant id leaves
                // "tps.tenant.id" out of the resource.
                if (!string.IsNullOrEmpty(serviceName))
                {
                    attributes.Add("service.name", serviceName);
                }

                if (!string.IsNullOrEmpty(serviceVersion))
                {
                    attributes.Add("service.version", serviceVersion);
                }

                if (!string.IsNullOrEmpty(tpsTenantId))
                {
                    attributes.Add("tps.tenant.id", tpsTenantId);
                }

                // When IsGFAuth returns false the resource also carries extension, IDE and user
                // identity values; otherwise only the service and tenant attributes are sent.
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

                // AddSource registers tracerName, and GetTracer below uses the same name, so spans
                // are recorded only through that tracer. The service version is passed as null
                // here because it travels as the "service.version" attribute instead.
                m_provider = Sdk.CreateTracerProviderBuilder()
                    .AddSource(tracerName)
                    .SetResourceBuilder(
                        ResourceBuilder.CreateDefault()
                            .AddService(serviceName: serviceName, serviceVersion: null, autoGenerateServiceInstanceId: true)
                            .AddAttributes(attributes))
                    .AddOtlpExporter(options =>
                    {
                        // A malformed URL throws here, which the catch turns into a null provider
                        // and tracer.
                        options.Endpoint = new Uri(telemetryConfig.Url);
                        //https://github.com/open-telemetry/opentelemetry-dotnet/issues/4828
                        options.Protocol = OtlpExportProtocol.HttpProtobuf;
                    })
                    .Build();

                m_tracer = m_provider.GetTracer(tracerName);
            }
            catch
            {
                // Failure only leaves both fields null; callers see null spans rather than an
                // exception.
                m_provider = null;
                m_tracer = null;
            }
        }

        public TelemetrySpan StartSpan(string spanName, TelemetrySpan parentSpan = null)
        {
            // Retries each call while unbuilt, re-reading the configuration every time.
            if (m_provider == null || m_tracer == null)
            {
                InitClient();
            }

            // A default context means the new span nests under the span currently active on this
            // thread, if there is one.
            SpanContext parentContext = parentSpan?.Context ?? default;
            // StartActiveSpan makes the new span current, so spans started afterwards with no
            // parent nest under it.
            return m_tracer?.StartActiveSpan(spanName, SpanKind.Internal, parentContext);
        }

        public TelemetrySpan StartRootSpan(string spanName)
        {
            if (m_provider == null || m_tracer == null)
            {
                InitClient();
            }

            // A root span has no parent: the span active on this thread is set aside first.
            System.Diagnostics.Activity.Current = null;
            return m_tracer?.StartActiveSpan(spanName, SpanKind.Internal);
        }

        public void EndSpan(TelemetrySpan span, TraceSpanStatus status = TraceSpanStatus.OK)
        {
            // Every status except ERROR, OK included, maps to Ok.
            var spanStatus = OpenTelemetry.Trace.Status.Ok;
            if (status == TraceSpanStatus.ERROR)
            {
                spanStatus = OpenTelemetry.Trace.Status.Error;
            }

            span?.SetStatus(spanStatus);
            // The end time is read from the local clock at this call.
            span?.End(DateTime.Now);
        }

        /// <summary>
        /// Disposing the provider stops its exporter; the tracer came from it and is dropped too.
        /// </summary>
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
        /// Example b3 value: "{traceId}-{spanId}-1-{parentSpanId}": the trace flags go as 1 when
        /// sampled and 0 when not. A null span gives an empty dictionary, and an exception returns
        /// whatever headers were added so far.
        /// </summary>
        public static Dictionary<string, string> GetTraceHeaders(TelemetrySpan traceSpan)
        {
            var traceHeaders = new Dictionary<string, string>();
            try
            {
                if (traceSpan != null)
                {
                    var spanContext = traceSpan.Context;
                    string parentSpanId = traceSpan.ParentSpanId.ToString();

                    // The trace id doubles as the request id, so the server's request id matches
                    // the trace.
                    traceHeaders.Add("X-Request-Id", $"{spanContext.TraceId}");
                    traceHeaders.Add("b3", $"{spanContext.TraceId}-{spanContext.SpanId}-{(int)spanContext.TraceFlags}-{parentSpanId}");
                    traceHeaders.Add("X-B3-TraceId", $"{spanContext.TraceId}");
                    traceHeaders.Add("X-B3-ParentSpanId", $"{parentSpanId}");
                    traceHeaders.Add("X-B3-SpanId", $"{spanContext.SpanId}");
                    // The trace flags go out as an integer; for example, a span with only the
                    // sampled flag set sends "1".
                    traceHeaders.Add("X-B3-Sampled", $"{(int)spanContext.TraceFlags}");
                }

                return traceHeaders;
            }
            catch
            {
                return traceHeaders;
            }
        }

        /// <summary>
        /// dispose
        /// </summary>
        public void Dispose()
        {
            Shutdown();
            if (m_authenticationManager != null)
            {
                // After this, authentication changes no longer rebuild the client.
                m_authenticationManager.AuthenticationStatusChange -= OnAuthChange;
            }
        }
    }
}
