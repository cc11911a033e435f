// Stands in for the product's language server (Resources/language-server-win-x64.exe), which the extension
// starts and talks to with JSON-RPC over stdin/stdout, each message framed as "Content-Length: N\r\n\r\n{json}".
// This file holds the entry point and the transport; Server.cs, SignIn.cs and Assist.cs hold the methods.
// Settings come from the first argument, else WELRIFEN_STUB_SETTINGS, else stub-settings.json beside the exe.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Stubs.LanguageServer
{
    internal static class Program
    {
        static int Main(string[] args)
        {
            var path = args.Length > 0 ? args[0] : Environment.GetEnvironmentVariable("WELRIFEN_STUB_SETTINGS");
            if (string.IsNullOrEmpty(path))
            {
                path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "stub-settings.json");
            }
            var rpc = new RpcConnection(Console.OpenStandardInput(), Console.OpenStandardOutput());
            var settings = new SettingsFile(Path.GetFullPath(path));
            new Server(rpc, settings);
            rpc.Log("INFO", $"language server stand-in started, pid {System.Diagnostics.Process.GetCurrentProcess().Id}, settings {settings.Path}");
            return rpc.Run();
        }
    }

    /// <summary>
    /// A JSON-RPC error to send back; the standard codes are the constants.
    /// </summary>
    internal sealed class RpcException : Exception
    {
        public const int ParseError = -32700, InvalidRequest = -32600, MethodNotFound = -32601, InvalidParams = -32602,
            InternalError = -32603, ServerError = -32000, ServerNotInitialized = -32002, RequestCancelled = -32800;

        public int Code { get; }

        public RpcException(int code, string message) : base(message)
        {
            Code = code;
        }
    }

    /// <summary>
    /// Reads framed messages from the client, runs the registered handlers and writes replies and
    /// notifications. Notifications run in arrival order on the reading thread, so a document change is
    /// applied before any later request reads it; requests run on the thread pool and can be cancelled
    /// with $/cancelRequest.
    /// </summary>
    internal sealed class RpcConnection
    {
        private static readonly JsonSerializer Serializer = JsonSerializer.Create(new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });

        private readonly Stream m_input;
        private readonly Stream m_output;
        private readonly object m_writeLock = new object();
        private readonly Dictionary<string, Func<JToken, CancellationToken, Task<object>>> m_requests = new Dictionary<string, Func<JToken, CancellationToken, Task<object>>>();
        private readonly Dictionary<string, Action<JToken>> m_notifications = new Dictionary<string, Action<JToken>>();
        private readonly ConcurrentDictionary<string, CancellationTokenSource> m_pending = new ConcurrentDictionary<string, CancellationTokenSource>();
        // The client never reads this process's stderr (it subscribes to ErrorDataReceived without
        // BeginErrorReadLine), so a full pipe must not stall the server: lines go through a bounded queue
        // written by a background thread, and are dropped when the queue is full.
        private readonly BlockingCollection<string> m_stderr = new BlockingCollection<string>(1000);
        private int? m_exitCode;

        /// <summary>
        /// Until this is set, every request but initialize is refused and notifications are dropped.
        /// </summary>
        public bool Ready { get; set; }

        public RpcConnection(Stream input, Stream output)
        {
            m_input = new BufferedStream(input);
            m_output = output;
            var writer = new Thread(() =>
            {
                foreach (var line in m_stderr.GetConsumingEnumerable())
                {
                    try { Console.Error.WriteLine(line); } catch (IOException) { }
                }
            }) { IsBackground = true };
            writer.Start();
        }

        public void OnRequest(string method, Func<JToken, CancellationToken, Task<object>> handler) => m_requests[method] = handler;

        public void OnRequest(string method, Func<JToken, object> handler) => m_requests[method] = (p, ct) => Task.FromResult(handler(p));

        public void OnNotification(string method, Action<JToken> handler) => m_notifications[method] = handler;

        /// <summary>
        /// Ends the read loop after the current message; the process exits with this code.
        /// </summary>
        public void Stop(int exitCode) => m_exitCode = exitCode;

        public void Notify(string method, object @params)
        {
            Write(new JObject { ["jsonrpc"] = "2.0", ["method"] = method, ["params"] = ToToken(@params) });
        }

        /// <summary>
        /// Logs to stderr and, once initialize has arrived, to the client's output window through
        /// telralio/server-log, whose one positional argument is the line (the client receives it as an
        /// event of type string).
        /// </summary>
        public void Log(string level, string message)
        {
            var line = $"[{level}] {message}";
            m_stderr.TryAdd($"{DateTime.Now:HH:mm:ss.fff} {line}");
            if (Ready)
            {
                Notify("telralio/server-log", new JArray(line));
            }
        }

        /// <summary>
        /// Methods take one argument. A client may send it alone (named parameters) or as the first of
        /// positional ones, which is how the extension's StreamJsonRpc proxy sends its requests.
        /// </summary>
        public static JToken Arg(JToken @params)
        {
            if (@params is JArray array)
            {
                return array.Count > 0 ? array[0] : new JObject();
            }
            return @params == null || @params.Type == JTokenType.Null ? new JObject() : @params;
        }

        public int Run()
        {
            while (m_exitCode == null)
            {
                string body;
                try
                {
                    body = ReadMessage();
                }
                catch (IOException)
                {
                    body = null;
                }
                if (body == null)
                {
                    break;
                }
                JObject message;
                try
                {
                    message = JObject.Parse(body);
                }
                catch (JsonException ex)
                {
                    WriteError(null, RpcException.ParseError, "Parse error: " + ex.Message);
                    continue;
                }
                Dispatch(message);
            }
            m_stderr.CompleteAdding();
            Thread.Sleep(100);
            return m_exitCode ?? 0;
        }

        private void Dispatch(JObject message)
        {
            var method = (string)message["method"];
            var id = message["id"];
            var @params = message["params"];
            if (method == null)
            {
                // A response: this server sends no requests, so there is nothing waiting for it.
                return;
            }
            if (id == null)
            {
                RunNotification(method, @params);
                return;
            }
            if (!m_requests.TryGetValue(method, out var handler))
            {
                Log("WARN", $"unknown request {method}");
                WriteError(id, RpcException.MethodNotFound, $"Unhandled method {method}");
                return;
            }
            if (!Ready && method != "initialize")
            {
                WriteError(id, RpcException.ServerNotInitialized, "Server not initialized");
                return;
            }
            var key = id.ToString(Formatting.None);
            var cts = new CancellationTokenSource();
            m_pending[key] = cts;
            Task.Run(async () =>
            {
                try
                {
                    var result = await handler(@params, cts.Token);
                    Write(new JObject { ["jsonrpc"] = "2.0", ["id"] = id, ["result"] = ToToken(result) });
                }
                catch (OperationCanceledException) when (cts.IsCancellationRequested)
                {
                    Log("INFO", $"{method} ({key}) cancelled by the client");
                    WriteError(id, RpcException.RequestCancelled, "CanceledError: canceled");
                }
                catch (RpcException ex)
                {
                    WriteError(id, ex.Code, ex.Message);
                }
                catch (Exception ex)
                {
                    Log("ERROR", $"{method} failed: {ex}");
                    WriteError(id, RpcException.InternalError, ex.Message);
                }
                finally
                {
                    m_pending.TryRemove(key, out _);
                    cts.Dispose();
                }
            });
        }

        private void RunNotification(string method, JToken @params)
        {
            if (method == "$/cancelRequest")
            {
                var key = Arg(@params)["id"]?.ToString(Formatting.None);
                if (key != null && m_pending.TryGetValue(key, out var cts))
                {
                    try { cts.Cancel(); } catch (ObjectDisposedException) { }
                }
                return;
            }
            if (!m_notifications.TryGetValue(method, out var handler))
            {
                Log("INFO", $"ignored notification {method}");
                return;
            }
            if (!Ready && method != "exit")
            {
                return;
            }
            try
            {
                handler(@params);
            }
            catch (Exception ex)
            {
                Log("ERROR", $"{method} failed: {ex.Message}");
            }
        }

        private void WriteError(JToken id, int code, string message)
        {
            Write(new JObject
            {
                ["jsonrpc"] = "2.0",
                ["id"] = id ?? JValue.CreateNull(),
                ["error"] = new JObject { ["code"] = code, ["message"] = message },
            });
        }

        private static JToken ToToken(object value) => value == null ? JValue.CreateNull() : value as JToken ?? JToken.FromObject(value, Serializer);

        private void Write(JObject message)
        {
            var body = Encoding.UTF8.GetBytes(message.ToString(Formatting.None));
            var header = Encoding.ASCII.GetBytes($"Content-Length: {body.Length}\r\n\r\n");
            lock (m_writeLock)
            {
                try
                {
                    m_output.Write(header, 0, header.Length);
                    m_output.Write(body, 0, body.Length);
                    m_output.Flush();
                }
                catch (IOException)
                {
                    // The client went away; the read loop ends when stdin closes.
                }
            }
        }

        /// <summary>
        /// Reads the header lines up to the blank one, then exactly Content-Length bytes of UTF-8.
        /// Returns null at the end of input.
        /// </summary>
        private string ReadMessage()
        {
            int length = -1;
            while (true)
            {
                var line = ReadHeaderLine();
                if (line == null)
                {
                    return null;
                }
                if (line.Length == 0)
                {
                    if (length >= 0)
                    {
                        break;
                    }
                    continue;
                }
                var colon = line.IndexOf(':');
                if (colon > 0 && line.Substring(0, colon).Trim().Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                {
                    int.TryParse(line.Substring(colon + 1).Trim(), out length);
                }
            }
            var buffer = new byte[length];
            for (int read = 0; read < length;)
            {
                int n = m_input.Read(buffer, read, length - read);
                if (n <= 0)
                {
                    return null;
                }
                read += n;
            }
            return Encoding.UTF8.GetString(buffer);
        }

        private string ReadHeaderLine()
        {
            var bytes = new List<byte>();
            while (true)
            {
                int b = m_input.ReadByte();
                if (b < 0)
                {
                    return null;
                }
                if (b == '\n')
                {
                    return Encoding.ASCII.GetString(bytes.ToArray()).TrimEnd('\r');
                }
                bytes.Add((byte)b);
            }
        }
    }
}
