using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Language.Proposals;
using Newtonsoft.Json.Linq;
using WelriFen.Extension.Auth;
using WelriFen.Extension.Contracts;
using WelriFen.Extension.Contracts.Product;
using WelriFen.Extension.Languages.Contracts.Extend;
using WelriFen.Extension.ProductConfig;
using WelriFen.Extension.Telemetry;
using Xunit;

namespace WelriFen.Extension.Tests
{
    public class TelemetryTests
    {
        /// <summary>
        /// Never signed in, and most members throw if called; HasListener lets the test see whether
        /// any handler is still attached to AuthenticationStatusChange.
        /// </summary>
        private class SignedOut : IAuthenticationManager
        {
            public bool IsAuthenticated => false;
            public event EventHandler<bool> AuthenticationStatusChange;
            public event EventHandler<bool> AuthenticationFromLocalCompleted { add { } remove { } }
            public Task<bool> TryRestoreAuthenticationFromLocalAsync() => throw new NotSupportedException();
            public Task ShowSignInInfoBarAsync() => throw new NotSupportedException();
            public Task<bool> ConfirmDeviceAuthAsync(OAuthDeviceTokenParams confirmParams, CancellationToken cancellationToken) => throw new NotSupportedException();
            public Task<AuthenticationContext> GetCurrentSessionAsync() => throw new NotSupportedException();
            public void DoLogin() => throw new NotSupportedException();
            public Task<bool> DoLogoutAsync() => throw new NotSupportedException();
            public Task<bool> DoAuthTencentCloudAsync(string userId, string userName, string nickName, string enterpriseId, string enterpriseName, string accessToken, string refreshToken, string domain) => throw new NotSupportedException();
            public Task<string> GetAuthDomainAsync() => throw new NotSupportedException();
            public bool HasListener => AuthenticationStatusChange != null;
        }

        [Fact]
        public void SpansReachTheCollectorConfiguredForOpenTelemetryTraces()
        {
            var port = StandIns.FreePort();
            var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "telemetry-" + Guid.NewGuid().ToString("N"))).FullName;
            var collector = StandIns.StartWebServices(StandIns.WriteSettings(dir, port));
            var config = new ProductConfigurationManager();
            // m_configuration is private, and setting it directly skips LoadProductConfigAsync and
            // the language server; only the second entry, of the OpenTelemetry trace type, carries
            // the collector's port.
            typeof(ProductConfigurationManager).GetField("m_configuration", BindingFlags.NonPublic | BindingFlags.Instance)
                .SetValue(config, new ProductConfiguration
                {
                    Telemetry = new List<TelemetryConfiguration>
                    {
                        new TelemetryConfiguration { Type = "report", Url = "http://127.0.0.1:9/v1/traces" },
                        new TelemetryConfiguration
                        {
                            Type = TelemetryType.TraceOpenTelemetry,
                            Url = $"http://127.0.0.1:{port}/v1/traces",
                            Attributes = new TelemetryAttributes { ServiceName = "{ideType}-{pluginVersion}", TracerName = "welrifen-tracer" },
                        },
                    },
                });
            var auth = new SignedOut();
            var telemetry = TelemetryHelper.Instance;
            try
            {
                // The final HasListener check expects no handler to remain on the authentication
                // manager once the helper is disposed.
                telemetry.Init(config, auth);
                var root = telemetry.StartRootSpan("fetch chat completion");
                var child = telemetry.StartSpan("request processor", parentSpan: root);
                // A root span started while another is active begins a trace of its own.
                var next = telemetry.StartRootSpan("stream completion");
                Assert.NotEqual(root.Context.TraceId, next.Context.TraceId);
                // Spans end in the order next, child, root, and the expected names further down
                // follow this end order, not the start order.
                telemetry.EndSpan(next);
                telemetry.EndSpan(child);
                // Only root ends with the ERROR status; the other two use EndSpan's default.
                telemetry.EndSpan(root, TraceSpanStatus.ERROR);
                Assert.NotNull(root);
                Assert.Equal(root.Context.TraceId, child.Context.TraceId);
                var headers = TelemetryHelper.GetTraceHeaders(child);
                // The B3 single header is traceId-spanId-sampled-parentSpanId, so child's header
                // carries its own ids, the sampled flag 1 and root's span id as the parent, and
                // X-B3-Sampled is 1.
                Assert.Equal(($"{child.Context.TraceId}-{child.Context.SpanId}-1-{root.Context.SpanId}", "1"), (headers["b3"], headers["X-B3-Sampled"]));
                telemetry.Dispose(); // flushes the exporter

                // The summary endpoint answers with JSON whose names array lists the spans the
                // collector received.
                var summary = JObject.Parse(new WebClient().DownloadString($"http://127.0.0.1:{port}/v1/traces/summary"));
                Assert.Equal(new[] { "stream completion", "request processor", "fetch chat completion" }, summary["names"].ToObject<string[]>());
                Assert.False(auth.HasListener);
            }
            finally
            {
                // On success this runs after the Dispose in the try block, so the helper is
                // disposed twice.
                telemetry.Dispose();
                StandIns.Stop(collector);
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public async Task AfterARestartOfTheServerEachSpanReachesTheCollectorOnce()
        {
            // Uses the shared running client with a signed-in session, since a completion is
            // requested below.
            await RunningClient.SignedInAsync();
            // A collector of its own: what earlier tests left behind sends to the shared one.
            var port = StandIns.FreePort();
            var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "telemetry-" + Guid.NewGuid().ToString("N"))).FullName;
            var collector = StandIns.StartWebServices(StandIns.WriteSettings(dir, port));
            // The returned copy of the server section as it was lets the finally block put the
            // original telemetry list back.
            var before = RunningClient.EditServerSettings(s => s["productConfiguration"]["telemetry"][0]["url"] = $"http://127.0.0.1:{port}/v1/traces");
            try
            {
                // The first restart's Init reads this collector's address; the second's would add a second exporter to it.
                await RunningClient.RestartServerAsync();
                await RunningClient.RestartServerAsync();
                // Typing "o" in an open file and asking the completion source for proposals is
                // what the wait below expects to yield a "stream completion" span.
                var file = new OpenFile("Telemetry.cs");
                var source = InlineCompletionTests.Source(file);
                file.StartSecondTotal();
                file.Type("o");
                var caret = file.View.Caret.Position.VirtualBufferPosition;
                Assert.NotNull(VisualStudioHost.Instance.MainThread.Run(() => source.RequestProposalsAsync(caret, null, ProposalScenario.TypeChar, 'o', CancellationToken.None)));

                string[] Names() => JObject.Parse(new WebClient().DownloadString($"http://127.0.0.1:{port}/v1/traces/summary"))["names"].ToObject<string[]>();
                // After the first export, it waits a further 6 seconds; a second exporter attached
                // by the repeated restart would send the same span again, and the exact-array
                // check would then fail.
                await VisualStudioHost.WaitUntilAsync(() => Names().Contains("stream completion"), "the span's export");
                await Task.Delay(6000); // every tracer provider's exporter sends within 5 s
                Assert.Equal(new[] { "stream completion" }, Names());
            }
            finally
            {
                // Restores the original telemetry list and restarts once more, so the server runs
                // with the restored settings again before the collector stops.
                RunningClient.EditServerSettings(s => s["productConfiguration"]["telemetry"] = before["productConfiguration"]["telemetry"]);
                await RunningClient.RestartServerAsync();
                StandIns.Stop(collector);
                Directory.Delete(dir, true);
            }
        }
    }
}
