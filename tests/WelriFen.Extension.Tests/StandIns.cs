using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace WelriFen.Extension.Tests
{
    /// <summary>
    /// The stand-ins' shared settings and the web-services stand-in (sign-in, downloads, collector),
    /// started as the tests need them.
    /// </summary>
    internal static class StandIns
    {
        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>
        /// stubs/stub-settings.json with the web-services stand-in on 127.0.0.1:port, written to dir.
        /// </summary>
        public static string WriteSettings(string dir, int port)
        {
            // The template sits in the WebServices folder next to the test assembly; only host and
            // port change, and every other setting comes from the template.
            var settings = JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WebServices", "stub-settings.json")));
            settings["host"] = "127.0.0.1";
            settings["webServicesPort"] = port;
            var path = Path.Combine(dir, "stub-settings.json");
            File.WriteAllText(path, settings.ToString());
            return path;
        }

        public static Process StartWebServices(string settingsPath, Action<string> onLine = null)
        {
            var stubDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WebServices");
            var webServices = new Process
            {
                StartInfo = new ProcessStartInfo(Path.Combine(stubDir, "WebServices.exe"), $"\"{settingsPath}\"")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                },
            };
            var listening = new ManualResetEventSlim();
            webServices.OutputDataReceived += (_, line) =>
            {
                if (line.Data != null) onLine?.Invoke(line.Data);
                // Lines reach onLine before this check, so the caller also sees the listening line
                // that releases the wait below.
                if (line.Data?.Contains("listening on") == true) listening.Set();
            };
            webServices.Start();
            webServices.BeginOutputReadLine();
            // There is no handler for standard error, so its lines are read and dropped.
            webServices.BeginErrorReadLine();
            // If no listening line arrives within 30 seconds, the assertion throws and the process
            // is not returned.
            Assert.True(listening.Wait(TimeSpan.FromSeconds(30)), "the web-services stand-in did not start");
            return webServices;
        }

        public static void Stop(Process process)
        {
            process.Kill();
            // Waits up to 5 seconds so the process has ended before the caller goes on, for
            // instance to delete its directory.
            process.WaitForExit(5000);
        }
    }
}
