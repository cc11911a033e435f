// Stands in for the product's language server: the method table, the life cycle, the documents the client
// syncs, the product configuration, update checks, chat models, knowledge bases and telemetry.
// Sign-in is in SignIn.cs, completions and chat in Assist.cs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace Stubs.LanguageServer;

// The settings file shared with the other stand-ins (top-level host, webServicesPort, users); this
// server's own keys are under "languageServer". It is read again whenever it changes on disk.
internal sealed class SettingsFile
{
    private JObject m_root;
    private DateTime m_stamp;

    public SettingsFile(string path) => Path = path;
    public string Path { get; }
    public string Directory => System.IO.Path.GetDirectoryName(Path);

    public JObject Root
    {
        get
        {
            lock (this)
            {
                if (!File.Exists(Path))
                    throw new RpcException(RpcException.ServerError, "settings file not found: " + Path);
                var stamp = File.GetLastWriteTimeUtc(Path);
                if (m_root == null || stamp != m_stamp)
                    (m_root, m_stamp) = (JObject.Parse(File.ReadAllText(Path)), stamp);
                return m_root;
            }
        }
    }

    public JObject Section => Root["languageServer"] as JObject ?? new JObject();
    // Where the web-services stand-in listens, e.g. http://127.0.0.1:38123.
    public string BaseUrl => $"http://{(string)Root["host"] ?? "127.0.0.1"}:{(int?)Root["webServicesPort"] ?? 38123}";

    public JObject FindUser(string id) => string.IsNullOrEmpty(id) ? null
        : (Root["users"] as JArray ?? new JArray()).OfType<JObject>().FirstOrDefault(u => (string)u["id"] == id);
    // A copy of a settings value with "{base}" in its strings replaced by BaseUrl.
    public JToken WithBase(JToken token)
    {
        var copy = token.DeepClone();
        var all = copy is JContainer container ? container.DescendantsAndSelf() : new[] { copy };
        foreach (var value in all.OfType<JValue>().Where(v => v.Type == JTokenType.String).ToList())
            value.Value = ((string)value.Value).Replace("{base}", BaseUrl);
        return copy;
    }
}

internal sealed class HeldDocument
{
    public string Uri, LanguageId, Text;
    public long Version;
}

internal sealed class Server
{
    private readonly RpcConnection Rpc;
    private readonly SettingsFile Settings;
    private readonly Dictionary<string, HeldDocument> m_documents = new Dictionary<string, HeldDocument>();
    private readonly object m_lock = new object();
    private string m_clientVersion;
    private bool m_shutdown;
    private JArray m_models; // the product's models once telralio/setCurrentChatModel changed them

    public Server(RpcConnection rpc, SettingsFile settings)
    {
        Rpc = rpc;
        Settings = settings;
        var signIn = new SignIn(rpc, settings);
        var assist = new Assist(rpc, settings, this, signIn);

        rpc.OnRequest("initialize", Initialize);
        rpc.OnNotification("initialized", _ => AnnounceNewVersion());
        rpc.OnRequest("shutdown", _ =>
        {
            m_shutdown = true;
            Rpc.Log("INFO", "shutdown requested");
            return null;
        });
        rpc.OnNotification("exit", _ => Rpc.Stop(m_shutdown ? 0 : 1));
        rpc.OnNotification("textDocument/didOpen", DidOpen);
        rpc.OnNotification("textDocument/didChange", DidChange);
        rpc.OnNotification("textDocument/didClose", DidClose);
        rpc.OnNotification("textDocument/didFocus", p => Rpc.Log("INFO", $"focus on {Arg(p)["textDocument"]?["uri"]}"));
        rpc.OnNotification("telralio-notify/accept-completion", AcceptCompletion);
        rpc.OnRequest("telralio/product-configuration", ProductConfiguration);
        rpc.OnRequest("telralio/check_update", CheckUpdate);
        rpc.OnRequest("telralio/setCurrentChatModel", SetCurrentChatModel);
        rpc.OnRequest("telralio/fetchKnowledgeBaseList", FetchKnowledgeBaseList);
        rpc.OnRequest("telralio/searchKnowledgeBaseRetrievals", SearchKnowledgeBaseRetrievals);
        rpc.OnRequest("telralio-telemetry/rating", Rating);
        rpc.OnRequest("telralio-telemetry/chat-click-report", ChatClickReport);
        rpc.OnRequest("telralio/oauth-device-code", signIn.DeviceCode);
        rpc.OnRequest("telralio/oauth-device-token", signIn.DeviceTokenAsync);
        rpc.OnRequest("telralio/pkce-oauth", signIn.Pkce);
        rpc.OnRequest("telralio/authentication", signIn.Authenticate);
        rpc.OnRequest("telralio/logout", signIn.Logout);
        rpc.OnRequest("telralio/stream-completions", assist.StreamCompletions);
        rpc.OnRequest("telralio/chat", assist.ChatAsync);
    }

    private static JToken Arg(JToken @params) => RpcConnection.Arg(@params);

    private object Initialize(JToken @params)
    {
        var p = Arg(@params);
        var options = p["initializationOptions"];
        var editor = options?["clientInfo"]?["editor_info"];
        // The extension sends its own version as initializationOptions.version; the LSP clientInfo
        // names the host, so it is only the fallback.
        m_clientVersion = (string)options?["version"] ?? (string)p["clientInfo"]?["version"];
        Rpc.Ready = true;
        Rpc.Log("INFO", $"initialize: client version {m_clientVersion ?? "(none)"}, editor {editor?["product_name"]} {editor?["version"]}");
        return new
        {
            // The extension sends didOpen/didChange/didClose itself (LanguageClientManager), handled
            // whatever is advertised; asking the host's LSP client for changes as well would apply
            // every edit twice, so it is asked for open and close only.
            capabilities = new { textDocumentSync = new { openClose = true, change = 0 } },
            serverInfo = new { name = "language-server-stand-in", version = "0.1.0" },
        };
    }

    // Once initialized, the client hears of a newer version through telralio/new-version.
    private void AnnounceNewVersion()
    {
        try { CheckUpdate(new JObject()); }
        catch (RpcException ex) { Rpc.Log("WARN", "no update check after initialized: " + ex.Message); }
    }

    private static string Key(string uri) => Uri.UnescapeDataString(uri ?? "").ToLowerInvariant();

    public string DocumentText(string uri)
    {
        lock (m_lock)
            return m_documents.TryGetValue(Key(uri), out var doc) ? doc.Text : null;
    }

    private void DidOpen(JToken @params)
    {
        var item = Arg(@params)["textDocument"];
        var doc = new HeldDocument { Uri = (string)item?["uri"], LanguageId = (string)item?["languageId"], Version = (long?)item?["version"] ?? 0, Text = (string)item?["text"] ?? "" };
        lock (m_lock)
            m_documents[Key(doc.Uri)] = doc;
        Rpc.Log("INFO", $"opened {doc.Uri} ({doc.LanguageId}, version {doc.Version}, {TextLines.Starts(doc.Text).Count} lines)");
    }

    private void DidChange(JToken @params)
    {
        var p = Arg(@params);
        var uri = (string)p["textDocument"]?["uri"];
        lock (m_lock)
        {
            if (!m_documents.TryGetValue(Key(uri), out var doc))
            {
                Rpc.Log("WARN", $"change to {uri}, which is not open");
                return;
            }
            // Each change applies to the text the previous one left; the extension sends a
            // snapshot's changes last to first, so their ranges stay valid in that order.
            foreach (var change in p["contentChanges"] as JArray ?? new JArray())
                doc.Text = TextLines.Apply(doc.Text, change);
            doc.Version = (long?)p["textDocument"]?["version"] ?? doc.Version + 1;
        }
        Rpc.Log("INFO", $"changed {uri} to version {(long?)p["textDocument"]?["version"]}");
    }

    private void DidClose(JToken @params)
    {
        var uri = (string)Arg(@params)["textDocument"]?["uri"];
        lock (m_lock)
            m_documents.Remove(Key(uri));
        Rpc.Log("INFO", $"closed {uri}");
    }

    private void AcceptCompletion(JToken @params)
    {
        var p = Arg(@params);
        Rpc.Log("INFO", $"completion {p["completionId"]} accepted in {p["uri"]} at {p["position"]?["line"]}:{p["position"]?["character"]} ({((string)p["snippet"] ?? "").Length} characters)");
    }

    // languageServer.productConfiguration as written ("{base}" replaced), with the endpoint, the
    // update download and the current models filled in.
    private object ProductConfiguration(JToken @params)
    {
        var config = (JObject)Settings.WithBase(Settings.Section["productConfiguration"] as JObject ?? new JObject());
        config["endpoint"] = config["endpoint"] ?? Settings.BaseUrl;
        var latest = LatestVersion();
        if (config["updates"] == null && latest != null)
            config["updates"] = new JObject { ["download"] = new JObject { ["url"] = latest.Item2 } };
        config["models"] = CurrentModels();
        Rpc.Log("INFO", $"product configuration for {Arg(@params)["workspaceUri"]}: auth type {config["authentication"]?["type"]}, {((JArray)config["models"]).Count} model(s)");
        return config;
    }

    // (version, download URL) from languageServer.latestVersion; null when none is set.
    private Tuple<string, string> LatestVersion()
    {
        var latest = Settings.Section["latestVersion"];
        var version = (string)latest?["version"];
        if (string.IsNullOrEmpty(version))
            return null;
        var file = (string)latest["file"] ?? $"extension-{version}.vsix";
        return Tuple.Create(version, $"{Settings.BaseUrl}/download/{Uri.EscapeDataString(file)}");
    }

    // Compares dotted versions number by number (1.10.0 is newer than 1.9.3); a missing part counts
    // as 0 and anything after '-' or '+' is ignored.
    private static int CompareVersions(string a, string b)
    {
        int[] Parts(string v) => Regex.Split((v ?? "").Split('-', '+')[0], @"\D+").Where(s => s.Length > 0).Select(s => int.TryParse(s, out var n) ? n : 0).ToArray();
        int[] x = Parts(a), y = Parts(b);
        for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
        {
            int c = (i < x.Length ? x[i] : 0).CompareTo(i < y.Length ? y[i] : 0);
            if (c != 0)
                return c;
        }
        return 0;
    }

    private object CheckUpdate(JToken @params)
    {
        var latest = LatestVersion();
        if (latest == null || string.IsNullOrEmpty(m_clientVersion))
        {
            var why = latest == null ? "no languageServer.latestVersion in the settings" : "initialize carried no client version";
            Rpc.Log("WARN", "update check failed: " + why);
            if ((bool?)Arg(@params)["rejectOnError"] == true)
                throw new RpcException(RpcException.ServerError, "update check failed: " + why);
            return new { result = false };
        }
        var newer = CompareVersions(latest.Item1, m_clientVersion) > 0;
        Rpc.Log("INFO", $"update check: client {m_clientVersion}, latest {latest.Item1}: {(newer ? "update available" : "up to date")}");
        if (newer)
            Rpc.Notify("telralio/new-version", new { version = latest.Item1, distUrl = latest.Item2 });
        return new { result = newer };
    }

    private JArray CurrentModels()
    {
        lock (m_lock)
        {
            if (m_models != null)
                return (JArray)m_models.DeepClone();
        }
        return (JArray)Settings.WithBase(Settings.Section["productConfiguration"]?["models"] as JArray ?? new JArray());
    }

    // The chat model a request that names none is answered with: the product's default one.
    public string DefaultChatModel() => CurrentModels().OfType<JObject>().Where(m => (string)m["type"] == "chat")
        .OrderByDescending(m => (bool?)m["isDefault"] == true).Select(m => (string)m["name"]).FirstOrDefault();

    // Marks the configurable models the user set up as configured (adding those the product does not
    // list) and returns the whole list. API keys are only checked for presence, never logged.
    private object SetCurrentChatModel(JToken @params)
    {
        var models = CurrentModels();
        foreach (var model in models.OfType<JObject>().Where(m => (bool?)m["configurable"] == true))
            model["configured"] = false;
        foreach (var info in (Arg(@params)["configInfos"] as JArray ?? new JArray()).OfType<JObject>())
        {
            string name = (string)info["name"], provider = (string)info["apiProvider"];
            var model = models.OfType<JObject>().FirstOrDefault(m => (string)m["name"] == name && ((string)m["apiProvider"] == null || (string)m["apiProvider"] == provider));
            if (model == null)
                models.Add(model = new JObject { ["name"] = name, ["type"] = "chat", ["apiProvider"] = provider, ["configurable"] = true, ["isDefault"] = false });
            model["configured"] = true;
            Rpc.Log("INFO", $"chat model {name} ({provider}): model id {info["modelId"]} at {info["baseURL"]}, api key {(string.IsNullOrEmpty((string)info["apiKey"]) ? "not set" : "set")}");
        }
        lock (m_lock)
            m_models = models;
        return new { models };
    }

    private IEnumerable<JObject> KnowledgeBases => (Settings.Section["knowledgeBases"] as JArray ?? new JArray()).OfType<JObject>();

    // The bases of the enterprise (or of none) offered on the asking IDE: "platforms" holds tags such
    // as visual-studio or all, and no list means everywhere.
    private object FetchKnowledgeBaseList(JToken @params)
    {
        var p = Arg(@params);
        string enterpriseId = (string)p["enterpriseId"], ideTag = (string)p["ide_tag"];
        var list = KnowledgeBases
            .Where(kb => string.IsNullOrEmpty((string)kb["enterpriseId"]) || (string)kb["enterpriseId"] == enterpriseId)
            .Where(kb => string.IsNullOrEmpty(ideTag) || !(kb["platforms"] is JArray tags) || tags.Any(t => (string)t == ideTag || (string)t == "all"))
            .Select(kb => new JObject { ["id"] = kb["id"], ["name"] = kb["name"], ["description"] = kb["description"] })
            .ToList();
        Rpc.Log("INFO", $"knowledge bases for enterprise '{enterpriseId}' on {ideTag}: {list.Count}");
        return new JObject { ["Knowledge_bases"] = new JArray(list) };
    }

    private static HashSet<string> Words(string text) =>
        new HashSet<string>(Regex.Matches((text ?? "").ToLowerInvariant(), @"[\p{L}\p{N}_]+").Cast<Match>().Select(m => m.Value).Where(w => w.Length > 1));

    // Scores the entries of the chosen bases by how many of the query's words they contain and
    // returns the best five that contain any.
    private object SearchKnowledgeBaseRetrievals(JToken @params)
    {
        var p = Arg(@params);
        var query = Words((string)p["query"]);
        var chosen = (p["items"] as JArray ?? new JArray()).OfType<JObject>().ToList();
        bool IsChosen(JObject kb) => chosen.Any(c => (string)c["id"] != null ? (string)c["id"] == (string)kb["id"] : (string)c["name"] == (string)kb["name"]);
        var hits = KnowledgeBases.Where(IsChosen)
            .SelectMany(kb => (kb["entries"] as JArray ?? new JArray()).OfType<JObject>()
                .Select(e => new { Base = kb, Entry = e, Score = Words((string)e["title"] + " " + (string)e["text"]).Count(query.Contains) }))
            .Where(h => h.Score > 0).OrderByDescending(h => h.Score).Take(5)
            .Select(h => new JObject
            {
                ["knowledgeBaseId"] = h.Base["id"], ["knowledgeBaseName"] = h.Base["name"],
                ["title"] = h.Entry["title"], ["chunk"] = h.Entry["text"], ["score"] = h.Score,
            })
            .ToList();
        Rpc.Log("INFO", $"knowledge search '{p["query"]}' in {chosen.Count} base(s) for message {p["messageId"]}: {hits.Count} passage(s)");
        return new { items = hits };
    }

    private object Rating(JToken @params)
    {
        var p = Arg(@params);
        Rpc.Log("INFO", $"rating {p["score"]} for message {p["messageId"]} in conversation {p["conversationId"]} ({((string)p["response"]?["content"] ?? "").Length} characters rated)");
        return true;
    }

    private object ChatClickReport(JToken @params)
    {
        var p = Arg(@params);
        var content = (string)p["content"] ?? "";
        Rpc.Log("INFO", $"chat click on message {p["messageId"]} in conversation {p["conversationId"]}: {(content.Length > 80 ? content.Substring(0, 80) + "..." : content)}");
        return null;
    }
}
