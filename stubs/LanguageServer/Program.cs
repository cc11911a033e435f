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

namespace Stubs.LanguageServer;

internal static class Program
{
    static int Main(string[] args)
    {
        var path = args.Length > 0 ? args[0] : Environment.GetEnvironmentVariable("WELRIFEN_STUB_SETTINGS");
        var settings = new SettingsFile(Path.GetFullPath(string.IsNullOrEmpty(path) ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "stub-settings.json") : path));
        var rpc = new RpcConnection(Console.OpenStandardInput(), Console.OpenStandardOutput());
        new Server(rpc, settings);
        rpc.Log("INFO", $"language server stand-in started, pid {System.Diagnostics.Process.GetCurrentProcess().Id}, settings {settings.Path}");
        return rpc.Run();
    }
}

// A JSON-RPC error to send back.
internal sealed class RpcException : Exception
{
    public const int ParseError = -32700, MethodNotFound = -32601, InvalidParams = -32602, InternalError = -32603,
        ServerError = -32000, ServerNotInitialized = -32002;

    public int Code { get; }

    public RpcException(int code, string message) : base(message) => Code = code;
}

// Reads framed messages, runs the registered handlers and writes replies and notifications. Notifications
// run in arrival order on the reading thread, so a document change is applied before any later request
// reads it; requests run on the thread pool, and $/cancelRequest cancels them.
internal sealed class RpcConnection
{
    private static readonly JsonSerializer Serializer = JsonSerializer.Create(new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });

    private readonly Stream m_input;
    private readonly Stream m_output;
    private readonly object m_writeLock = new object();
    private readonly Dictionary<string, Func<JToken, CancellationToken, Task<object>>> m_requests = new Dictionary<string, Func<JToken, CancellationToken, Task<object>>>();
    private readonly Dictionary<string, Action<JToken>> m_notifications = new Dictionary<string, Action<JToken>>();
    private readonly ConcurrentDictionary<string, CancellationTokenSource> m_pending = new ConcurrentDictionary<string, CancellationTokenSource>();
    private int? m_exitCode;

    public RpcConnection(Stream input, Stream output)
    {
        m_input = new BufferedStream(input);
        m_output = output;
    }

    // Until initialize sets this, other requests are refused and notifications dropped.
    public bool Ready { get; set; }

    public void OnRequest(string method, Func<JToken, CancellationToken, Task<object>> handler) => m_requests[method] = handler;
    public void OnRequest(string method, Func<JToken, object> handler) => m_requests[method] = (p, ct) => Task.FromResult(handler(p));
    public void OnNotification(string method, Action<JToken> handler) => m_notifications[method] = handler;

    // Ends the read loop after the current message; the process exits with this code.
    public void Stop(int exitCode) => m_exitCode = exitCode;

    public void Notify(string method, object @params) => Write(new JObject { ["jsonrpc"] = "2.0", ["method"] = method, ["params"] = ToToken(@params) });

    // Logs to the client's output window through telralio/server-log once initialized, whose one
    // positional argument is the line (the client's event takes a string); before that, to stderr.
    public void Log(string level, string message)
    {
        var line = $"[{level}] {message}";
        if (Ready)
            Notify("telralio/server-log", new JArray(line));
        else
            Console.Error.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {line}");
    }

    // Methods take one argument, sent alone (named parameters) or as the first positional one, which is
    // how the extension's StreamJsonRpc proxy sends its requests.
    public static JToken Arg(JToken @params) => @params is JArray array ? (array.Count > 0 ? array[0] : new JObject())
        : @params == null || @params.Type == JTokenType.Null ? new JObject() : @params;

    public int Run()
    {
        while (m_exitCode == null)
        {
            string body;
            try { body = ReadMessage(); } catch (IOException) { body = null; }
            if (body == null)
            {
                // End of input: answer what is still running (a waiting sign-in gives up), then leave.
                SpinWait.SpinUntil(() => m_pending.IsEmpty, 5000);
                break;
            }
            JObject message = null;
            try { message = JObject.Parse(body); }
            catch (JsonException ex) { WriteError(null, RpcException.ParseError, "Parse error: " + ex.Message); }
            if (message != null)
                Dispatch((string)message["method"], message["id"], message["params"]);
        }
        return m_exitCode ?? 0;
    }

    private void Dispatch(string method, JToken id, JToken @params)
    {
        if (method == null)
            return; // a response: this server sends no requests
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
        var cts = m_pending[key] = new CancellationTokenSource();
        var task = Task.Run(async () =>
        {
            try
            {
                var result = await handler(@params, cts.Token);
                Write(new JObject { ["jsonrpc"] = "2.0", ["id"] = id, ["result"] = ToToken(result) });
            }
            catch (OperationCanceledException) when (cts.IsCancellationRequested)
            {
                // Not -32800: StreamJsonRpc turns that code into a bare TaskCanceledException, while the
                // extension (ConversationManager) recognizes a cancelled chat by this text.
                Log("INFO", $"{method} ({key}) cancelled by the client");
                WriteError(id, RpcException.InternalError, "CanceledError: canceled");
            }
            catch (RpcException ex) { WriteError(id, ex.Code, ex.Message); }
            catch (Exception ex)
            {
                Log("ERROR", $"{method} failed: {ex}");
                WriteError(id, RpcException.InternalError, ex.Message);
            }
            finally { m_pending.TryRemove(key, out _); cts.Dispose(); }
        });
        if (method == "initialize")
            task.Wait(); // whatever the client sends next must find the server initialized
    }

    private void RunNotification(string method, JToken @params)
    {
        if (method == "$/cancelRequest")
        {
            var key = Arg(@params)["id"]?.ToString(Formatting.None);
            if (key != null && m_pending.TryGetValue(key, out var cts))
                try { cts.Cancel(); } catch (ObjectDisposedException) { }
        }
        else if (!m_notifications.TryGetValue(method, out var handler))
            Log("INFO", $"ignored notification {method}");
        else if (Ready || method == "exit")
            try { handler(@params); } catch (Exception ex) { Log("ERROR", $"{method} failed: {ex.Message}"); }
    }

    private void WriteError(JToken id, int code, string message) =>
        Write(new JObject { ["jsonrpc"] = "2.0", ["id"] = id ?? JValue.CreateNull(), ["error"] = new JObject { ["code"] = code, ["message"] = message } });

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

    // Reads header lines up to the blank one, then Content-Length bytes of UTF-8; null at the end of input.
    private string ReadMessage()
    {
        int length = -1;
        for (var line = ReadHeaderLine(); line == null || line.Length > 0 || length < 0; line = ReadHeaderLine())
        {
            if (line == null)
                return null;
            var colon = line.IndexOf(':');
            if (colon > 0 && line.Substring(0, colon).Trim().Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                int.TryParse(line.Substring(colon + 1).Trim(), out length);
        }
        var buffer = new byte[length];
        for (int read = 0, n; read < length; read += n)
            if ((n = m_input.Read(buffer, read, length - read)) <= 0)
                return null;
        return Encoding.UTF8.GetString(buffer);
    }

    private string ReadHeaderLine()
    {
        var bytes = new List<byte>();
        for (int b = m_input.ReadByte(); b != '\n'; b = m_input.ReadByte())
        {
            if (b < 0)
                return null;
            bytes.Add((byte)b);
        }
        return Encoding.ASCII.GetString(bytes.ToArray()).TrimEnd('\r');
    }
}
