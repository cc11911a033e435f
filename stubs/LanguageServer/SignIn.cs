// Stands in for the product's language server: sign-in (device code, session renewal, token check,
// sign-out) for the users listed in the shared settings file.
//
// How a user confirms a device code: the verification URI is the web-services stand-in's page
// {base}/device?user_code=XXXX-XXXX, where the user picks an account; that stand-in then writes the
// approval to approvals.json beside the settings file as {"<userCode>": "<userId>"}. The client asks
// telralio/oauth-device-token once and waits (it does not poll), so the request is held here, reading that
// file every intervalMs, until the code is approved, expires, or the client cancels the request.
//
// Tokens are "<kind>.<user id, base64url>.<expiry, unix seconds>.<HMAC-SHA256 of the first three parts,
// hex>" with kind "at" (access) or "rt" (refresh), signed with languageServer.tokenSecret, so they survive
// restarts. telralio/authentication also accepts an access token the web-services stand-in issued (listed
// in its webservices-state.json beside the settings), as the real server would ask the sign-in service.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Stubs.LanguageServer;

internal sealed class SignIn
{
    private sealed class Grant
    {
        public string DeviceCode, UserCode;
        public DateTime Expires;
        public int IntervalMs;
    }

    private const string UserCodeLetters = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    private readonly RpcConnection Rpc;
    private readonly SettingsFile Settings;
    private readonly Dictionary<string, Grant> m_grants = new Dictionary<string, Grant>();
    private readonly RandomNumberGenerator m_random = RandomNumberGenerator.Create();
    private readonly byte[] m_fallbackSecret = new byte[32];
    private volatile JObject m_user;

    public SignIn(RpcConnection rpc, SettingsFile settings)
    {
        Rpc = rpc;
        Settings = settings;
        m_random.GetBytes(m_fallbackSecret);
    }

    private static JToken Arg(JToken @params) => RpcConnection.Arg(@params);
    private static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    private string ApprovalsPath => Path.Combine(Settings.Directory, "approvals.json");
    private TimeSpan AccessLifetime => TimeSpan.FromMinutes((double?)Settings.Section["tokenLifetimeMinutes"] ?? 720);

    // The signed-in user. Without one, completions and chat fail with the 401 text the client looks for,
    // unless languageServer.requireSignIn is false.
    public JObject RequireUser()
    {
        var user = m_user;
        if (user == null && (bool?)Settings.Section["requireSignIn"] != false)
            throw new RpcException(RpcException.ServerError, "AxiosError: Request failed with status code 401");
        return user;
    }

    public object DeviceCode(JToken @params)
    {
        var options = Settings.Section["deviceCode"];
        var grant = new Grant
        {
            DeviceCode = string.Concat(Enumerable.Range(0, 20).Select(_ => RandomByte().ToString("x2"))),
            UserCode = new string(Enumerable.Range(0, 8).Select(_ => UserCodeLetters[RandomByte() % UserCodeLetters.Length]).ToArray()).Insert(4, "-"),
            Expires = DateTime.UtcNow.AddSeconds((int?)options?["expiresInSeconds"] ?? 600),
            IntervalMs = (int?)options?["intervalMs"] ?? 1000,
        };
        lock (m_grants)
        {
            foreach (var old in m_grants.Values.Where(g => g.Expires < DateTime.UtcNow).ToList())
                m_grants.Remove(old.DeviceCode);
            m_grants[grant.DeviceCode] = grant;
        }
        var uri = $"{Settings.BaseUrl}/device?user_code={grant.UserCode}";
        Rpc.Log("INFO", $"device code issued (force={Arg(@params)["force"]}): user code {grant.UserCode}, confirm at {uri}");
        var expiresAt = (ulong)new DateTimeOffset(grant.Expires).ToUnixTimeMilliseconds();
        return new { deviceCode = grant.DeviceCode, userCode = grant.UserCode, verificationUri = uri, expiresAt, intervalMs = grant.IntervalMs };
    }

    public async Task<object> DeviceTokenAsync(JToken @params, CancellationToken cancellationToken)
    {
        var p = Arg(@params);
        Grant grant;
        lock (m_grants)
            m_grants.TryGetValue((string)p["deviceCode"] ?? "", out grant);
        if (grant == null || (p["userCode"] != null && (string)p["userCode"] != grant.UserCode))
        {
            Rpc.Log("WARN", $"device token refused: unknown device code for user code {p["userCode"]}");
            throw new RpcException(RpcException.InvalidParams, "invalid_grant: unknown device code");
        }
        Rpc.Log("INFO", $"user code {grant.UserCode}: authorization pending, waiting for {ApprovalsPath}");
        string approved;
        while ((approved = ReadApproval(grant.UserCode)) == null)
        {
            if (DateTime.UtcNow >= grant.Expires)
            {
                lock (m_grants)
                    m_grants.Remove(grant.DeviceCode);
                Rpc.Log("WARN", $"user code {grant.UserCode} expired before it was approved");
                throw new RpcException(RpcException.ServerError, "expired_token: the device code expired");
            }
            await Task.Delay(grant.IntervalMs, cancellationToken);
        }
        bool fresh;
        lock (m_grants)
            fresh = m_grants.Remove(grant.DeviceCode);
        string reason = fresh ? null : "the code was already used";
        var user = fresh ? UsableUser(approved, ref reason) : null;
        Rpc.Log(user != null ? "INFO" : "WARN", $"user code {grant.UserCode} " + (user != null ? $"approved for {approved}" : "refused: " + reason));
        if (user == null)
            throw new RpcException(RpcException.ServerError, "access_denied: " + reason);
        return new { accessToken = IssueToken("at", approved, AccessLifetime), username = (string)user["name"] ?? approved };
    }

    // The user id approved for a user code (matched without case or dashes); null while there is none or
    // while the file is being rewritten.
    private string ReadApproval(string userCode)
    {
        string Plain(string code) => code.Replace("-", "").Trim().ToUpperInvariant();
        try
        {
            var approvals = File.Exists(ApprovalsPath) ? JObject.Parse(File.ReadAllText(ApprovalsPath)) : new JObject();
            return (string)approvals.Properties().FirstOrDefault(a => Plain(a.Name) == Plain(userCode))?.Value;
        }
        catch (Exception ex) when (ex is IOException || ex is JsonException || ex is UnauthorizedAccessException)
        {
            return null;
        }
    }

    // With a refresh (or access) token this server issued, renews the session. With none it answers
    // empty (this stand-in offers no browser sign-in), and the client falls back to the device flow.
    public object Pkce(JToken @params)
    {
        var p = Arg(@params);
        string refresh = (string)p["refreshToken"], access = (string)p["token"], reason;
        if (string.IsNullOrEmpty(refresh) && string.IsNullOrEmpty(access))
        {
            Rpc.Log("INFO", "pkce-oauth without a stored session: no browser sign-in here, use the device flow");
            return new JObject();
        }
        var user = m_user = !string.IsNullOrEmpty(refresh) ? CheckToken(refresh, "rt", out reason) : CheckToken(access, "at", out reason);
        var id = (string)user?["id"];
        Rpc.Log(user != null ? "INFO" : "WARN", user != null ? $"pkce-oauth renewed the session of {id}" : $"pkce-oauth refused for {p["user"]}: {reason}");
        if (user == null)
            return new JObject();
        var refreshLifetime = TimeSpan.FromDays((double?)Settings.Section["refreshLifetimeDays"] ?? 30);
        return new { username = (string)user["name"] ?? id, token = IssueToken("at", id, AccessLifetime), refreshToken = IssueToken("rt", id, refreshLifetime) };
    }

    public object Authenticate(JToken @params)
    {
        var p = Arg(@params);
        string token = (string)p["token"], claimed = (string)p["user"];
        var user = CheckToken(token, "at", out var reason) ?? WebServicesTokenUser(token, ref reason);
        if (user != null && !string.IsNullOrEmpty(claimed) && new[] { "id", "name", "nickname" }.All(k => (string)user[k] != claimed))
        {
            reason = $"the token belongs to {user["id"]}, not {claimed}";
            user = null;
        }
        m_user = user;
        Rpc.Log(user != null ? "INFO" : "WARN", user != null ? $"authenticated {user["id"]} ({user["name"]})" : $"authentication refused for {claimed}: {reason}");
        return new { authenticated = user != null, permissions = user == null ? new JArray() : user["permissions"] as JArray ?? new JArray("chat", "completion") };
    }

    public object Logout(JToken @params)
    {
        Rpc.Log("INFO", $"signed out {m_user?["id"] ?? "(nobody)"}");
        m_user = null;
        return new { result = true };
    }

    private string IssueToken(string kind, string userId, TimeSpan lifetime)
    {
        var id = Convert.ToBase64String(Encoding.UTF8.GetBytes(userId)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var payload = $"{kind}.{id}.{DateTimeOffset.UtcNow.Add(lifetime).ToUnixTimeSeconds()}";
        return payload + "." + Sign(payload);
    }

    // The user of a token this server issued, of this kind, unexpired and still in the settings; otherwise
    // null and the reason.
    private JObject CheckToken(string token, string kind, out string reason)
    {
        var parts = (token ?? "").Split('.');
        reason = parts.Length != 4 || parts[0] != kind ? "not a token of this server"
            : !FixedTimeEquals(Sign(string.Join(".", parts, 0, 3)), parts[3]) ? "bad signature"
            : !long.TryParse(parts[2], out var expires) || expires < Now ? "expired" : null;
        if (reason != null)
            return null;
        var id = parts[1].Replace('-', '+').Replace('_', '/');
        return UsableUser(Encoding.UTF8.GetString(Convert.FromBase64String(id + new string('=', (4 - id.Length % 4) % 4))), ref reason);
    }

    private JObject UsableUser(string userId, ref string reason)
    {
        var user = Settings.FindUser(userId);
        if (user == null || (bool?)user["disabled"] == true)
            reason = user == null ? $"user {userId} is not in the settings" : $"user {userId} is disabled";
        return reason == null ? user : null;
    }

    private JObject WebServicesTokenUser(string token, ref string reason)
    {
        var path = Path.Combine(Settings.Directory, "webservices-state.json");
        try
        {
            var record = string.IsNullOrEmpty(token) || !File.Exists(path) ? null
                : (JObject.Parse(File.ReadAllText(path))["Tokens"] as JArray ?? new JArray()).OfType<JObject>().FirstOrDefault(t => (string)t["Access"] == token);
            if (record == null)
                return null;
            reason = ((long?)record["AccessExp"] ?? 0) < Now ? "expired" : null;
            return reason == null ? UsableUser((string)record["UserId"], ref reason) : null;
        }
        catch (Exception ex) when (ex is IOException || ex is JsonException)
        {
            return null;
        }
    }

    private string Sign(string payload)
    {
        var secret = (string)Settings.Section["tokenSecret"];
        using (var hmac = new HMACSHA256(string.IsNullOrEmpty(secret) ? m_fallbackSecret : Encoding.UTF8.GetBytes(secret)))
            return string.Concat(hmac.ComputeHash(Encoding.UTF8.GetBytes(payload)).Select(b => b.ToString("x2")));
    }

    private static bool FixedTimeEquals(string a, string b) => a.Length == b.Length && a.Zip(b, (x, y) => x ^ y).Aggregate(0, (acc, d) => acc | d) == 0;

    private byte RandomByte()
    {
        var one = new byte[1];
        lock (m_random)
            m_random.GetBytes(one);
        return one[0];
    }
}
