// Stands in for the product's language server: inline completions and chat, computed from the request and
// the documents the client synced (no model behind them), and the line arithmetic both need.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Stubs.LanguageServer;

// Lines as the editor counts them: a line ends at \r\n, \r, \n or a Unicode line separator, and a
// position is a zero-based line and a UTF-16 offset in it.
internal static class TextLines
{
    private static readonly char[] Breaks = { '\r', '\n', '\u0085', '\u2028', '\u2029' };

    public static List<int> Starts(string text)
    {
        var starts = new List<int> { 0 };
        for (int i = 0; i < text.Length; i++)
        {
            if (text[i] == '\r' && i + 1 < text.Length && text[i + 1] == '\n')
                i++;
            if (Array.IndexOf(Breaks, text[i]) >= 0)
                starts.Add(i + 1);
        }
        return starts;
    }

    public static string Line(string text, List<int> starts, int line)
    {
        int end = line + 1 < starts.Count ? starts[line + 1] : text.Length;
        return text.Substring(starts[line], end - starts[line]).TrimEnd(Breaks);
    }

    // A character past the end of its line stops at the next line's start.
    private static int Offset(string text, List<int> starts, JToken position)
    {
        int line = (int?)position?["line"] ?? 0, character = Math.Max(0, (int?)position?["character"] ?? 0);
        if (line >= starts.Count)
            return text.Length;
        return Math.Min(starts[line] + character, line + 1 < starts.Count ? starts[line + 1] : text.Length);
    }

    // One LSP content change: the whole text when it has no range, else the range replaced.
    public static string Apply(string text, JToken change)
    {
        var range = change["range"];
        var newText = (string)change["text"] ?? "";
        if (range == null || range.Type == JTokenType.Null)
            return newText;
        var starts = Starts(text);
        int start = Offset(text, starts, range["start"]), end = Offset(text, starts, range["end"]);
        return text.Substring(0, Math.Min(start, end)) + newText + text.Substring(Math.Max(start, end));
    }
}

internal sealed class Assist
{
    private readonly RpcConnection Rpc;
    private readonly SettingsFile Settings;
    private readonly Server Server;
    private readonly SignIn SignIn;

    public Assist(RpcConnection rpc, SettingsFile settings, Server server, SignIn signIn)
    {
        Rpc = rpc;
        Settings = settings;
        Server = server;
        SignIn = signIn;
    }

    private static string OneLine(string text, int max)
    {
        var line = Regex.Replace(text ?? "", @"\s+", " ").Trim();
        return line.Length > max ? line.Substring(0, max) + "..." : line;
    }

    // Continues the line at the caret the way an earlier line did: the nearest line above whose text
    // starts with what was typed before the caret (indentation aside) gives its rest; text after the
    // caret must end that rest and is left out of it. No such line, no completion.
    public object StreamCompletions(JToken @params)
    {
        var p = RpcConnection.Arg(@params);
        SignIn.RequireUser();
        string uri = (string)p["uri"], trace = (string)p["trace"], rest = null;
        var none = new { prompt = "", completions = new object[0], trace };
        var text = Server.DocumentText(uri);
        if (text == null)
        {
            Rpc.Log("WARN", $"completion asked for {uri}, which is not open");
            return none;
        }
        var starts = TextLines.Starts(text);
        int lineNo = (int?)p["position"]?["line"] ?? 0, from = -1;
        if (lineNo >= starts.Count)
            return none;
        var line = TextLines.Line(text, starts, lineNo);
        int caret = Math.Min((int?)p["position"]?["character"] ?? 0, line.Length);
        string typed = line.Substring(0, caret).TrimStart(), after = line.Substring(caret).Trim();
        for (int i = lineNo - 1; i >= 0 && rest == null && typed.Trim().Length > 0; i--)
        {
            var earlier = TextLines.Line(text, starts, i).Trim();
            if (earlier.Length > typed.Length + after.Length && earlier.StartsWith(typed, StringComparison.Ordinal) && earlier.EndsWith(after, StringComparison.Ordinal))
            {
                rest = earlier.Substring(typed.Length, earlier.Length - typed.Length - after.Length);
                from = i;
            }
        }
        Rpc.Log("INFO", $"completion at {lineNo}:{caret} in {uri} ({p["triggerSource"]}): " + (rest == null ? "no earlier line continues it" : $"continued from line {from}"));
        if (rest == null)
            return none;
        var position = new { line = lineNo, character = caret };
        var filePath = Uri.TryCreate(uri, UriKind.Absolute, out var parsed) && parsed.IsFile ? parsed.LocalPath : uri;
        // An answer for typed text named in completionDelayMs is sent that many milliseconds after it is made,
        // even when cancelled meanwhile (an answer already on its way): answers can come back out of order.
        Thread.Sleep((int?)Settings.Section["completionDelayMs"]?[typed] ?? 0);
        return new
        {
            prompt = typed,
            completions = new[] { new { id = Guid.NewGuid().ToString(), insertText = rest, range = new { start = position, end = position }, filePath } },
            trace,
        };
    }

    // Streams a reply made from the request through $/progress notifications carrying the request's
    // partialResultToken (the client appends each value's content), then returns the whole reply as
    // the ChatResponse.
    public async Task<object> ChatAsync(JToken @params, CancellationToken cancellationToken)
    {
        var p = RpcConnection.Arg(@params);
        var user = SignIn.RequireUser();
        var token = (string)p["partialResultToken"] ?? (string)p["messageId"];
        var parts = Compose(p, user);
        var delay = (int?)Settings.Section["chatChunkDelayMs"] ?? 40;
        Rpc.Log("INFO", $"chat {p["messageId"]} in conversation {p["conversationId"]}: {parts.Count} parts through $/progress {token}");
        var reply = new StringBuilder();
        foreach (var part in parts)
        {
            cancellationToken.ThrowIfCancellationRequested();
            Rpc.Notify("$/progress", new { token, value = new { role = "assistant", content = part } });
            reply.Append(part);
            await Task.Delay(delay, cancellationToken);
        }
        return new { choices = new[] { new { role = "assistant", content = reply.ToString() } } };
    }

    private List<string> Compose(JToken p, JObject user)
    {
        var messages = (p["messages"] as JArray ?? new JArray()).OfType<JObject>().ToList();
        var extra = p["chatExtra"];
        var question = (string)extra?["user_input"];
        if (string.IsNullOrWhiteSpace(question))
            question = (string)messages.LastOrDefault(m => (string)m["role"] == "user")?["content"];
        var parts = new List<string> { $"You asked: \"{OneLine(question, 160)}\". " };
        if (!string.IsNullOrEmpty((string)p["instruction"]))
            parts.Add($"Command: /{p["instruction"]}. ");

        // The selection travels as chatExtra.active_selections, else in a messagesV3 extra, else as a reference.
        var selection = (extra?["active_selections"] as JArray)?.OfType<JObject>().FirstOrDefault(s => !string.IsNullOrEmpty((string)s["text"]));
        var config = (p["messagesV3"] as JArray)?.OfType<JObject>().LastOrDefault(m => !string.IsNullOrEmpty((string)m["extra"]?["code"]));
        var reference = (p["references"] as JArray)?.OfType<JObject>().FirstOrDefault(r => !string.IsNullOrEmpty((string)r["content"]));
        var code = (string)selection?["text"] ?? (string)config?["extra"]?["code"] ?? (string)reference?["content"];
        var file = (string)selection?["filename"] ?? (string)config?["extra"]?["path"] ?? (string)reference?["fileName"];
        var language = (string)selection?["language"] ?? (string)reference?["language"] ?? (string)extra?["language"];
        if (string.IsNullOrEmpty(code))
        {
            parts.Add("No code was selected. ");
        }
        else
        {
            var lines = code.TrimEnd('\r', '\n').Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None);
            parts.Add($"The selection{(string.IsNullOrEmpty(file) ? "" : " from " + file)}{(string.IsNullOrEmpty(language) ? "" : $" ({language})")} has {lines.Length} line(s) and {code.Length} characters. ");
            parts.Add($"It starts with `{OneLine(lines.FirstOrDefault(l => l.Trim().Length > 0), 80)}`. ");
            var names = Regex.Matches(code, @"[A-Za-z_][A-Za-z0-9_]{2,}").Cast<Match>().GroupBy(m => m.Value)
                .OrderByDescending(g => g.Count()).ThenBy(g => g.Key, StringComparer.Ordinal).Take(3).Select(g => $"{g.Key} ({g.Count()})").ToList();
            if (names.Count > 0)
                parts.Add($"The names it uses most are {string.Join(", ", names)}. ");
        }
        var cited = messages.Where(m => (string)m["role"] == "system").Sum(m => Regex.Matches((string)m["content"] ?? "", @"(?m)^\[\d+\]\r?$").Count);
        if (cited > 0)
            parts.Add($"The request cites {cited} knowledge passage(s). ");
        var roles = messages.GroupBy(m => (string)m["role"] ?? "?").Select(g => $"{g.Count()} {g.Key}");
        parts.Add($"The request carried {messages.Count} message(s) ({string.Join(", ", roles)}) ");
        parts.Add($"for {(string)user?["name"] ?? "a guest"}, answered by the stand-in for {(string)p["engine"] ?? Server.DefaultChatModel() ?? "the default model"}.");
        return parts;
    }
}
