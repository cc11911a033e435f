// Stand-in for the product's sign-in HTTP service (device/QR sign-in, browser sign-in with a state, accounts,
// enterprise login, token refresh), its update download and its telemetry (OTLP/HTTP) collector.
// A plain HttpListener on 127.0.0.1 that computes every reply from the request and its own state.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Stubs.WebServices
{
    internal sealed class Reply
    {
        public int Status = 200; public string Type = "application/json; charset=utf-8"; public byte[] Body = new byte[0];
        public Dictionary<string, string> Headers = new Dictionary<string, string>();
    }

    /// <summary>A pending sign-in: a device code (QR flow) or a state (browser flow).</summary>
    internal sealed class Flow
    {
        public string Id, UserCode, Kind, Url; public int Status = Codes.Initialized; public DateTime Expires; public TokenRec Token;
    }

    internal sealed class TokenRec
    {
        public string Access, Refresh, UserId, EnterpriseId, Session, State; public long AccessExp, RefreshExp; // unix seconds
    }

    internal sealed class Store
    {
        public List<TokenRec> Tokens = new List<TokenRec>();
        public Dictionary<string, string> LastEnterprise = new Dictionary<string, string>();
    }

    internal sealed class User
    {
        public string Id, Name, Nickname; public List<KeyValuePair<string, string>> Enterprises = new List<KeyValuePair<string, string>>();
    }

    /// <summary>Reply codes. 0 is success; 11213..11215 are the pending codes the client's poll understands.</summary>
    internal static class Codes
    {
        public const int Ok = 0, Initialized = 11213, Received = 11214, Scanned = 11215, UnknownFlow = 11216, Expired = 11217;
        public const int BadRequest = 400, Unauthorized = 401, Forbidden = 403, NotFound = 404, NotMember = 40301;
    }

    internal static class Program
    {
        static string settingsPath, baseUrl, statePath, approvalsPath;
        static readonly object gate = new object();
        static readonly Dictionary<string, Flow> flows = new Dictionary<string, Flow>();
        static Store store = new Store();
        static readonly Otlp traces = new Otlp();

        static int Main(string[] args)
        {
            settingsPath = Path.GetFullPath(args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "stub-settings.json"));
            var dir = Path.GetDirectoryName(settingsPath);
            statePath = Path.Combine(dir, "webservices-state.json");
            approvalsPath = Path.Combine(dir, "approvals.json");
            var s = Settings();
            string host = (string)s["host"] ?? "127.0.0.1";
            int port = (int?)s["webServicesPort"] ?? 38123;
            if (host != "127.0.0.1" && host != "localhost") { Console.Error.WriteLine("host must be a loopback address"); return 2; }
            if (File.Exists(statePath)) store = JsonConvert.DeserializeObject<Store>(File.ReadAllText(statePath)) ?? new Store();
            baseUrl = $"http://{host}:{port}";
            var listener = new HttpListener();
            listener.Prefixes.Add(baseUrl + "/");
            try { listener.Start(); }
            catch (Exception e) { Console.Error.WriteLine($"cannot listen on {baseUrl}/: {e.Message}"); return 1; }
            Console.WriteLine($"WebServices stand-in listening on {baseUrl}/ (settings {settingsPath})");
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); } catch (HttpListenerException) { break; }
                ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
            }
            return 0;
        }

        static JObject Settings() => JObject.Parse(File.ReadAllText(settingsPath));
        static JToken Ws(string key) => Settings()["webServices"]?[key];
        static string Domain => (string)Ws("domain") ?? "127.0.0.1";
        static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        static List<User> Users() => (Settings()["users"] as JArray ?? new JArray()).OfType<JObject>().Select(u =>
        {
            var user = new User { Id = (string)u["id"], Name = (string)u["name"] ?? "", Nickname = (string)u["nickname"] ?? (string)u["name"] ?? "" };
            if (u["enterprises"] is JArray ents)
                user.Enterprises = ents.OfType<JObject>().Select(e => new KeyValuePair<string, string>((string)e["id"], (string)e["name"] ?? "")).ToList();
            else if (!string.IsNullOrEmpty((string)u["enterpriseId"]))
                user.Enterprises.Add(new KeyValuePair<string, string>((string)u["enterpriseId"], (string)u["enterpriseName"] ?? ""));
            return user;
        }).ToList();

        static User FindUser(string id) => id == null ? null : Users().FirstOrDefault(u => u.Id == id);

        static void Handle(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            Reply r;
            try { r = Route(req); }
            catch (Exception e) { r = Json(500, Codes.BadRequest + 100, e.Message, null); }
            Console.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}] {req.HttpMethod} {req.Url.PathAndQuery} -> {r.Status} ({r.Body.Length} bytes)");
            try
            {
                ctx.Response.StatusCode = r.Status;
                ctx.Response.ContentType = r.Type;
                foreach (var h in r.Headers) ctx.Response.Headers[h.Key] = h.Value;
                ctx.Response.ContentLength64 = r.Body.Length;
                ctx.Response.OutputStream.Write(r.Body, 0, r.Body.Length);
                ctx.Response.Close();
            }
            catch (Exception e) { Console.WriteLine("  write failed: " + e.Message); }
        }

        static Reply Route(HttpListenerRequest req)
        {
            string path = req.Url.AbsolutePath.TrimEnd('/');
            if (path.StartsWith("/plugin/", StringComparison.Ordinal)) path = path.Substring("/plugin".Length);
            string m = req.HttpMethod;
            string q(string k) => req.QueryString[k];
            switch (path)
            {
                case "": return Text(200, "text/plain", "Sign-in / download / telemetry stand-in. Endpoints: /auth/device /auth/qrcode /auth/token "
                    + "/auth/token/refresh /auth/state /accounts /login/enterprise/{id} /login/account /device /download/{file} /v1/traces /v1/traces/summary\n");
                case "/auth/device": return NewDevice();
                case "/auth/state": return NewState(q("platform"));
                case "/auth/qrcode": return QrCode(q("deviceCode"), q("verificationUriComplete"), q("user"), q("enterprise"));
                case "/auth/token": return PollToken(m == "GET" ? q("state") : q("deviceCode") ?? q("state"));
                case "/auth/token/refresh": return RefreshToken(req.Headers["X-Refresh-Token"] ?? q("refreshToken"));
                case "/accounts": return WithToken(req, rec => Ok(AccountsOf(rec.UserId)));
                case "/login/account": return WithToken(req, rec => LoginAccount(rec, q("state")));
                case "/device": return DevicePage(q("user_code"), q("state"), q("user"), q("enterprise"));
                case "/v1/traces":
                    if (m != "POST") break;
                    var body = ReadBody(req);
                    // Every body is parsed as protobuf, whatever its Content-Type, and a malformed
                    // body surfaces as a 500 from Handle. A real OTLP/HTTP collector also accepts
                    // JSON and answers undecodable data with 400.
                    var names = traces.Add(body);
                    Console.WriteLine($"received {names.Count} spans: {string.Join(", ", names)}");
                    return new Reply { Type = "application/x-protobuf" };
                case "/v1/traces/summary":
                    if (m == "DELETE") traces.Reset();
                    return Text(200, "application/json; charset=utf-8", JsonConvert.SerializeObject(traces.Summary()));
            }
            if (path.StartsWith("/login/enterprise", StringComparison.Ordinal))
            {
                string ent = path.Length > "/login/enterprise/".Length ? Uri.UnescapeDataString(path.Substring("/login/enterprise/".Length)) : req.Headers["X-Enterprise-Id"];
                return WithToken(req, rec => LoginEnterprise(rec, ent, req.Headers["X-Refresh-Token"]));
            }
            if (path.StartsWith("/download/", StringComparison.Ordinal) && (m == "GET" || m == "HEAD"))
            {
                string file = Uri.UnescapeDataString(path.Substring("/download/".Length));
                var r = new Reply { Type = "application/octet-stream", Body = Download.Make(file) };
                r.Headers["Content-Disposition"] = "attachment; filename=\"" + Path.GetFileName(file) + "\"";
                return r;
            }
            return Json(404, Codes.NotFound, "no such endpoint: " + m + " " + req.Url.AbsolutePath, null);
        }

        // ---- sign-in flows ----

        static string Random(int bytes)
        {
            var b = new byte[bytes];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
            return Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        static string NewUserCode()
        {
            const string alphabet = "BCDFGHJKLMNPQRSTVWXZ";
            var b = new byte[8];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
            var s = new string(b.Select(x => alphabet[x % alphabet.Length]).ToArray());
            return s.Substring(0, 4) + "-" + s.Substring(4);
        }

        static Flow NewFlow(string kind)
        {
            var f = new Flow { Id = Random(24), UserCode = NewUserCode(), Kind = kind, Expires = DateTime.UtcNow.AddSeconds((int?)Ws("deviceExpiresIn") ?? 300) };
            f.Url = kind == "device" ? $"{baseUrl}/device?user_code={f.UserCode}" : $"{baseUrl}/device?state={Uri.EscapeDataString(f.Id)}";
            Console.WriteLine($"  new {kind} sign-in {f.UserCode}: confirm at {f.Url}&user=<userId>");
            lock (gate)
            {
                foreach (var old in flows.Values.Where(x => x.Expires < DateTime.UtcNow.AddMinutes(-30)).ToList()) flows.Remove(old.Id);
                flows[f.Id] = f;
            }
            return f;
        }

        static Reply NewDevice()
        {
            var f = NewFlow("device");
            return Ok(new JObject
            {
                ["deviceCode"] = f.Id, ["userCode"] = f.UserCode, ["verificationUri"] = baseUrl + "/device",
                ["VerificationUriComplete"] = f.Url, ["expiresIn"] = (long)(f.Expires - DateTime.UtcNow).TotalSeconds, ["interval"] = 2,
            });
        }

        static Reply NewState(string platform)
        {
            var f = NewFlow("state");
            Console.WriteLine($"  (browser sign-in for platform '{platform}')");
            return Ok(new JObject { ["state"] = f.Id, ["authUrl"] = f.Url });
        }

        /// <summary>For tests (a person would see the QR code or the opened browser): unconfirmed, unexpired flows, newest first.</summary>
        static Flow FindFlow(string idOrUserCode)
        {
            if (string.IsNullOrEmpty(idOrUserCode)) return null;
            lock (gate)
                return flows.TryGetValue(idOrUserCode, out var f) ? f
                    : flows.Values.FirstOrDefault(x => string.Equals(x.UserCode, idOrUserCode, StringComparison.OrdinalIgnoreCase));
        }

        static Reply QrCode(string deviceCode, string uri, string user, string enterprise)
        {
            var f = FindFlow(deviceCode);
            if (f == null && string.IsNullOrEmpty(uri)) return Json(404, Codes.UnknownFlow, "unknown device code", null);
            if (f != null)
            {
                lock (gate) if (f.Status == Codes.Initialized) f.Status = Codes.Received;
                if (!string.IsNullOrEmpty(user)) { var err = Confirm(f, user, enterprise); if (err != null) return Json(400, Codes.BadRequest, err, null); }
            }
            return new Reply { Type = "image/png", Body = Png.DrawCode(Encoding.UTF8.GetBytes(string.IsNullOrEmpty(uri) ? f.Url : uri)) };
        }

        /// <summary>The user confirmed a flow (as the browser page would after sign-in): issue its token.</summary>
        static string Confirm(Flow f, string userId, string enterpriseId)
        {
            var user = FindUser(userId);
            if (user == null) return "unknown user: " + userId;
            if (DateTime.UtcNow > f.Expires) return "this sign-in request has expired";
            if (!string.IsNullOrEmpty(enterpriseId) && user.Enterprises.All(e => e.Key != enterpriseId)) return "user is not a member of " + enterpriseId;
            lock (gate)
            {
                if (f.Token != null) return f.Token.UserId == userId ? null : "already confirmed by another user";
                f.Token = Issue(user.Id, !string.IsNullOrEmpty(enterpriseId) ? enterpriseId : DefaultEnterprise(user), f.Id);
                f.Status = Codes.Ok;
            }
            Console.WriteLine($"  sign-in {f.Kind} {f.UserCode} confirmed by {user.Id}");
            return null;
        }

        static Reply PollToken(string id)
        {
            if (string.IsNullOrEmpty(id)) return Json(400, Codes.BadRequest, "deviceCode or state required", null);
            var f = FindFlow(id);
            if (f == null) return Json(200, Codes.UnknownFlow, "unknown device code or state", null);
            lock (gate)
            {
                if (f.Token != null) return Ok(TokenJson(f.Token));
                if (DateTime.UtcNow > f.Expires) return Json(200, Codes.Expired, "expired", null);
                return Json(200, f.Status, f.Status == Codes.Scanned ? "scanned, waiting for confirmation" : f.Status == Codes.Received ? "received" : "authorization pending", null);
            }
        }

        static Reply DevicePage(string userCode, string state, string userId, string enterpriseId)
        {
            var code = userCode ?? state;
            if (string.IsNullOrEmpty(code)) return Html(400, "<p>Missing user_code or state.</p>");
            var f = FindFlow(code);
            var sb = new StringBuilder();
            if (!string.IsNullOrEmpty(userId))
            {
                var user = FindUser(userId);
                if (user == null) return Html(400, $"<p>Unknown user {WebUtility.HtmlEncode(userId)}.</p>");
                if (f != null)
                {
                    var err = Confirm(f, userId, enterpriseId);
                    if (err != null) return Html(400, "<p>" + WebUtility.HtmlEncode(err) + "</p>");
                }
                else if (userCode != null) Approve(userCode, userId);
                else return Html(404, "<p>Unknown sign-in request.</p>");
                return Html(200, $"<h1>Signed in</h1><p>{WebUtility.HtmlEncode(user.Name)} approved code {WebUtility.HtmlEncode(f?.UserCode ?? userCode)}. You can close this page.</p>");
            }
            if (f != null) lock (gate) if (f.Token == null) f.Status = Codes.Scanned;
            sb.Append($"<h1>Sign in</h1><p>Code {WebUtility.HtmlEncode(f?.UserCode ?? userCode ?? "")}. Choose an account:</p><ul>");
            string key = userCode != null ? "user_code=" + Uri.EscapeDataString(userCode) : "state=" + Uri.EscapeDataString(state);
            foreach (var u in Users())
                sb.Append($"<li><a href=\"/device?{key}&amp;user={Uri.EscapeDataString(u.Id)}\">{WebUtility.HtmlEncode(u.Name)} ({WebUtility.HtmlEncode(u.Nickname)})</a></li>");
            return Html(200, sb.Append("</ul>").ToString());
        }

        /// <summary>Records a device-flow approval for the language-server stand-in (approvals.json beside the settings).</summary>
        static void Approve(string userCode, string userId)
        {
            lock (gate)
            {
                var o = File.Exists(approvalsPath) ? JObject.Parse(File.ReadAllText(approvalsPath)) : new JObject();
                o[userCode] = userId;
                var tmp = approvalsPath + ".tmp";
                File.WriteAllText(tmp, o.ToString());
                if (File.Exists(approvalsPath)) File.Delete(approvalsPath);
                File.Move(tmp, approvalsPath);
            }
            Console.WriteLine($"  approved device code {userCode} for {userId} ({approvalsPath})");
        }

        // ---- tokens and accounts ----

        static string DefaultEnterprise(User u) =>
            store.LastEnterprise.TryGetValue(u.Id, out var e) && u.Enterprises.Any(x => x.Key == e) ? e : u.Enterprises.Select(x => x.Key).FirstOrDefault() ?? "";

        static TokenRec Issue(string userId, string enterpriseId, string state)
        {
            var rec = new TokenRec
            {
                Access = Random(32), Refresh = Random(32), UserId = userId, EnterpriseId = enterpriseId ?? "", Session = Guid.NewGuid().ToString(), State = state,
                AccessExp = Now + ((long?)Ws("tokenExpiresIn") ?? 3600), RefreshExp = Now + ((long?)Ws("refreshExpiresIn") ?? 604800),
            };
            lock (gate) { store.Tokens.RemoveAll(t => t.RefreshExp < Now || (t.Refresh == "" && t.AccessExp < Now)); store.Tokens.Add(rec); Save(); }
            return rec;
        }

        static void Save() => File.WriteAllText(statePath, JsonConvert.SerializeObject(store, Formatting.Indented));

        static JObject TokenJson(TokenRec t) => new JObject
        {
            ["accessToken"] = t.Access, ["expiresIn"] = Math.Max(0, t.AccessExp - Now), ["refreshExpiresIn"] = Math.Max(0, t.RefreshExp - Now),
            ["refreshToken"] = t.Refresh, ["tokenType"] = "Bearer", ["sessionState"] = t.Session, ["notBeforePolicy"] = "0",
            ["scope"] = "openid profile", ["expireAt"] = t.AccessExp * 1000, ["domain"] = Domain,
        };

        static JObject Account(User u, string enterpriseId, string lastLogin)
        {
            var ent = u.Enterprises.FirstOrDefault(e => e.Key == enterpriseId);
            return new JObject
            {
                ["uid"] = u.Id, ["nickname"] = u.Nickname, ["type"] = string.IsNullOrEmpty(enterpriseId) ? "personal" : "enterprise",
                ["enterpriseId"] = enterpriseId ?? "", ["enterpriseName"] = ent.Value ?? "", ["enterpriseLogo"] = "",
                ["enterpriseUserName"] = u.Name, ["pluginEnabled"] = true, ["lastLogin"] = (enterpriseId ?? "") == lastLogin,
                ["expireAt"] = (Now + 365L * 86400) * 1000,
            };
        }

        static JObject AccountsOf(string userId)
        {
            var u = FindUser(userId) ?? new User { Id = userId, Name = "", Nickname = "" };
            string last;
            lock (gate) last = DefaultEnterprise(u);
            var ids = u.Enterprises.Count > 0 ? u.Enterprises.Select(e => e.Key).ToList() : new List<string> { "" };
            return new JObject { ["uid"] = u.Id, ["nickname"] = u.Nickname, ["accounts"] = new JArray(ids.Select(id => Account(u, id, last))) };
        }

        static Reply WithToken(HttpListenerRequest req, Func<TokenRec, Reply> then)
        {
            string auth = req.Headers["Authorization"] ?? "";
            if (!auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) || auth.Length <= 7)
                return Json(401, Codes.Unauthorized, "missing bearer token", null);
            string token = auth.Substring(7).Trim(), domain = req.Headers["X-Domain"];
            if (!string.IsNullOrEmpty(domain) && domain != Domain) return Json(400, Codes.BadRequest, "unknown domain: " + domain, null);
            TokenRec rec;
            lock (gate) rec = store.Tokens.FirstOrDefault(t => t.Access == token);
            if (rec == null) return Json(401, Codes.Unauthorized, "invalid token", null);
            if (rec.AccessExp < Now) return Json(403, Codes.Forbidden, "token expired", null);
            return then(rec);
        }

        static Reply LoginAccount(TokenRec rec, string state)
        {
            if (!string.IsNullOrEmpty(state))
            {
                var f = FindFlow(state);
                if (f == null || f.Token == null) return Json(200, Codes.UnknownFlow, "unknown or unconfirmed state", null);
                if (f.Token.UserId != rec.UserId) return Json(200, Codes.Forbidden, "state belongs to another user", null);
            }
            var u = FindUser(rec.UserId);
            if (u == null) return Json(200, Codes.NotFound, "user no longer exists", null);
            lock (gate) { store.LastEnterprise[u.Id] = rec.EnterpriseId; Save(); }
            return Ok(Account(u, rec.EnterpriseId, rec.EnterpriseId));
        }

        static Reply LoginEnterprise(TokenRec rec, string enterpriseId, string refresh)
        {
            var u = FindUser(rec.UserId);
            if (u == null) return Json(200, Codes.NotFound, "user no longer exists", null);
            if (string.IsNullOrEmpty(enterpriseId) || u.Enterprises.All(e => e.Key != enterpriseId))
                return Json(200, Codes.NotMember, $"user {u.Id} is not a member of enterprise '{enterpriseId}'", null);
            if (!string.IsNullOrEmpty(refresh))
                lock (gate)
                    if (!store.Tokens.Any(t => t.Refresh == refresh && t.UserId == u.Id))
                        return Json(200, Codes.Unauthorized, "refresh token does not belong to this user", null);
            var t2 = Issue(u.Id, enterpriseId, rec.State);
            lock (gate) { store.LastEnterprise[u.Id] = enterpriseId; Save(); }
            return Ok(TokenJson(t2));
        }

        static Reply RefreshToken(string refresh)
        {
            TokenRec old;
            lock (gate) old = string.IsNullOrEmpty(refresh) ? null : store.Tokens.FirstOrDefault(t => t.Refresh == refresh);
            if (old == null || old.RefreshExp < Now) return Json(401, Codes.Unauthorized, old == null ? "invalid refresh token" : "refresh token expired", null);
            lock (gate) old.Refresh = ""; // refresh tokens rotate: the old one stops working, its access token lives on until it expires
            return Ok(TokenJson(Issue(old.UserId, old.EnterpriseId, old.State)));
        }

        // ---- replies ----

        static Reply Ok(JToken data) => Json(200, Codes.Ok, null, data);

        static Reply Json(int status, int code, string msg, JToken data)
        {
            var o = new JObject { ["code"] = code, ["data"] = data, ["requestId"] = Guid.NewGuid().ToString("N") };
            if (msg != null) o["msg"] = msg;
            return Text(status, "application/json; charset=utf-8", o.ToString(Formatting.None));
        }

        static Reply Html(int status, string body) =>
            Text(status, "text/html; charset=utf-8", "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>Sign in</title></head><body>" + body + "</body></html>");

        static Reply Text(int status, string type, string s) => new Reply { Status = status, Type = type, Body = Encoding.UTF8.GetBytes(s) };

        static byte[] ReadBody(HttpListenerRequest req)
        {
            using (var ms = new MemoryStream())
            {
                req.InputStream.CopyTo(ms);
                var b = ms.ToArray();
                if ((req.Headers["Content-Encoding"] ?? "").Contains("gzip"))
                    using (var gz = new System.IO.Compression.GZipStream(new MemoryStream(b), System.IO.Compression.CompressionMode.Decompress))
                    using (var o = new MemoryStream()) { gz.CopyTo(o); b = o.ToArray(); }
                return b;
            }
        }
    }
}
