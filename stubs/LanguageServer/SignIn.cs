// Stands in for the product's language server: sign-in (device code, PKCE session refresh, token check,
// sign-out) for the users listed in the shared settings file.
//
// How a user confirms a device code: the verification URI is the web-services stand-in's page
// {base}/device?user_code=XXXX-XXXX. There the user picks an account, and that stand-in writes the approval
// to approvals.json beside the settings file as {"<userCode>": "<userId>"}. telralio/oauth-device-token
// holds the client's request (the client asks once and waits, it does not poll) and reads that file every
// intervalMs until the code is approved, expires, or the client cancels the request.
//
// Tokens are "<kind>.<user id, base64url>.<expiry, unix seconds>.<HMAC-SHA256 of the first three parts,
// hex>" with kind "at" (access) or "rt" (refresh), signed with languageServer.tokenSecret, so they stay
// valid across restarts. telralio/authentication also accepts an access token that the web-services
// stand-in issued (its webservices-state.json beside the settings), as the real server would ask the
// sign-in service.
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

namespace Stubs.LanguageServer
{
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

        /// <summary>
        /// The signed-in user. Completions and chat answer 401 in the text the client looks for when
        /// nobody is signed in, unless languageServer.requireSignIn is false.
        /// </summary>
        public JObject RequireUser()
        {
            var user = m_user;
            if (user == null && (bool?)Settings.Section["requireSignIn"] != false)
            {
                throw new RpcException(RpcException.ServerError, "AxiosError: Request failed with status code 401");
            }
            return user;
        }

        #region Device code

        public object DeviceCode(JToken @params)
        {
            var options = Settings.Section["deviceCode"];
            var grant = new Grant
            {
                DeviceCode = RandomHex(20),
                UserCode = new string(Enumerable.Range(0, 8).Select(_ => UserCodeLetters[RandomByte() % UserCodeLetters.Length]).ToArray()).Insert(4, "-"),
                Expires = DateTime.UtcNow.AddSeconds((int?)options?["expiresInSeconds"] ?? 600),
                IntervalMs = (int?)options?["intervalMs"] ?? 1000,
            };
            lock (m_grants)
            {
                foreach (var old in m_grants.Values.Where(g => g.Expires < DateTime.UtcNow).ToList())
                {
                    m_grants.Remove(old.DeviceCode);
                }
                m_grants[grant.DeviceCode] = grant;
            }
            var uri = $"{Settings.BaseUrl}/device?user_code={grant.UserCode}";
            Rpc.Log("INFO", $"device code issued (force={Arg(@params)["force"]}): user code {grant.UserCode}, confirm at {uri}");
            return new
            {
                deviceCode = grant.DeviceCode,
                userCode = grant.UserCode,
                verificationUri = uri,
                expiresAt = (ulong)new DateTimeOffset(grant.Expires).ToUnixTimeMilliseconds(),
                intervalMs = grant.IntervalMs,
            };
        }

        public async Task<object> DeviceTokenAsync(JToken @params, CancellationToken cancellationToken)
        {
            var p = Arg(@params);
            Grant grant;
            lock (m_grants)
            {
                m_grants.TryGetValue((string)p["deviceCode"] ?? "", out grant);
            }
            if (grant == null || (p["userCode"] != null && (string)p["userCode"] != grant.UserCode))
            {
                Rpc.Log("WARN", $"device token refused: unknown device code for user code {p["userCode"]}");
                throw new RpcException(RpcException.InvalidParams, "invalid_grant: unknown device code");
            }
            Rpc.Log("INFO", $"user code {grant.UserCode}: authorization pending, waiting for {ApprovalsPath}");
            while (true)
            {
                var userId = ReadApproval(grant.UserCode);
                if (userId != null)
                {
                    bool fresh;
                    lock (m_grants)
                    {
                        fresh = m_grants.Remove(grant.DeviceCode);
                    }
                    var user = Settings.FindUser(userId);
                    if (!fresh || user == null || (bool?)user["disabled"] == true)
                    {
                        var why = !fresh ? "the code was already used" : user == null ? $"unknown user {userId}" : $"user {userId} is disabled";
                        Rpc.Log("WARN", $"user code {grant.UserCode} refused: {why}");
                        throw new RpcException(RpcException.ServerError, "access_denied: " + why);
                    }
                    Rpc.Log("INFO", $"user code {grant.UserCode} approved for {userId}");
                    return new { accessToken = IssueToken("at", userId, AccessLifetime), username = (string)user["name"] ?? userId };
                }
                if (DateTime.UtcNow >= grant.Expires)
                {
                    lock (m_grants)
                    {
                        m_grants.Remove(grant.DeviceCode);
                    }
                    Rpc.Log("WARN", $"user code {grant.UserCode} expired before it was approved");
                    throw new RpcException(RpcException.ServerError, "expired_token: the device code expired");
                }
                await Task.Delay(grant.IntervalMs, cancellationToken);
            }
        }

        /// <summary>
        /// The user id approved for a user code, matched without case or dashes; null while there is
        /// none (or while the web-services stand-in is rewriting the file).
        /// </summary>
        private string ReadApproval(string userCode)
        {
            string Plain(string code) => code.Replace("-", "").Trim().ToUpperInvariant();
            try
            {
                if (!File.Exists(ApprovalsPath))
                {
                    return null;
                }
                var approvals = JObject.Parse(File.ReadAllText(ApprovalsPath));
                return (string)approvals.Properties().FirstOrDefault(a => Plain(a.Name) == Plain(userCode))?.Value;
            }
            catch (Exception ex) when (ex is IOException || ex is JsonException || ex is UnauthorizedAccessException)
            {
                return null;
            }
        }

        #endregion

        #region Sessions

        /// <summary>
        /// With a refresh (or access) token this server issued, renews the session; with none it offers
        /// no browser sign-in and answers empty, so the client falls back to the device flow.
        /// </summary>
        public object Pkce(JToken @params)
        {
            var p = Arg(@params);
            var refresh = (string)p["refreshToken"];
            var access = (string)p["token"];
            if (string.IsNullOrEmpty(refresh) && string.IsNullOrEmpty(access))
            {
                Rpc.Log("INFO", "pkce-oauth without a stored session: no browser sign-in here, use the device flow");
                return new JObject();
            }
            string reason;
            var user = !string.IsNullOrEmpty(refresh) ? CheckToken(refresh, "rt", out reason) : CheckToken(access, "at", out reason);
            m_user = user;
            if (user == null)
            {
                Rpc.Log("WARN", $"pkce-oauth refused for {p["user"]}: {reason}");
                return new JObject();
            }
            var id = (string)user["id"];
            Rpc.Log("INFO", $"pkce-oauth renewed the session of {id}");
            var refreshDays = (double?)Settings.Section["refreshLifetimeDays"] ?? 30;
            return new { username = (string)user["name"] ?? id, token = IssueToken("at", id, AccessLifetime), refreshToken = IssueToken("rt", id, TimeSpan.FromDays(refreshDays)) };
        }

        public object Authenticate(JToken @params)
        {
            var p = Arg(@params);
            var token = (string)p["token"];
            var user = CheckToken(token, "at", out var reason) ?? WebServicesTokenUser(token, ref reason);
            var claimed = (string)p["user"];
            if (user != null && !string.IsNullOrEmpty(claimed) && new[] { "id", "name", "nickname" }.All(k => (string)user[k] != claimed))
            {
                reason = $"the token belongs to {user["id"]}, not {claimed}";
                user = null;
            }
            m_user = user;
            Rpc.Log(user != null ? "INFO" : "WARN", user != null ? $"authenticated {user["id"]} ({user["name"]})" : $"authentication refused for {claimed}: {reason}");
            return new
            {
                authenticated = user != null,
                permissions = user == null ? new JArray() : user["permissions"] as JArray ?? new JArray("chat", "completion"),
            };
        }

        public object Logout(JToken @params)
        {
            Rpc.Log("INFO", $"signed out {m_user?["id"] ?? "(nobody)"}");
            m_user = null;
            return new { result = true };
        }

        #endregion

        #region Tokens

        private TimeSpan AccessLifetime => TimeSpan.FromMinutes((double?)Settings.Section["tokenLifetimeMinutes"] ?? 720);

        private string IssueToken(string kind, string userId, TimeSpan lifetime)
        {
            var payload = $"{kind}.{Base64Url(Encoding.UTF8.GetBytes(userId))}.{DateTimeOffset.UtcNow.Add(lifetime).ToUnixTimeSeconds()}";
            return payload + "." + Sign(payload);
        }

        /// <summary>
        /// The user of a token this server issued, of this kind, unexpired and still in the settings;
        /// otherwise null and the reason.
        /// </summary>
        private JObject CheckToken(string token, string kind, out string reason)
        {
            var parts = (token ?? "").Split('.');
            reason = null;
            if (parts.Length != 4 || parts[0] != kind)
            {
                reason = "not a token of this server";
                return null;
            }
            var expected = Encoding.ASCII.GetBytes(Sign(string.Join(".", parts, 0, 3)));
            var given = Encoding.ASCII.GetBytes(parts[3]);
            if (expected.Length != given.Length || expected.Zip(given, (a, b) => a ^ b).Aggregate(0, (x, y) => x | y) != 0)
            {
                reason = "bad signature";
                return null;
            }
            if (!long.TryParse(parts[2], out var expires) || expires < Now)
            {
                reason = "expired";
                return null;
            }
            string userId;
            try
            {
                userId = Encoding.UTF8.GetString(FromBase64Url(parts[1]));
            }
            catch (FormatException)
            {
                reason = "malformed";
                return null;
            }
            return UsableUser(userId, ref reason);
        }

        private JObject UsableUser(string userId, ref string reason)
        {
            var user = Settings.FindUser(userId);
            if (user == null || (bool?)user["disabled"] == true)
            {
                reason = user == null ? $"user {userId} is not in the settings" : $"user {userId} is disabled";
                return null;
            }
            return user;
        }

        private JObject WebServicesTokenUser(string token, ref string reason)
        {
            var path = Path.Combine(Settings.Directory, "webservices-state.json");
            try
            {
                if (string.IsNullOrEmpty(token) || !File.Exists(path))
                {
                    return null;
                }
                var record = (JObject.Parse(File.ReadAllText(path))["Tokens"] as JArray ?? new JArray()).OfType<JObject>()
                    .FirstOrDefault(t => (string)t["Access"] == token);
                if (record == null)
                {
                    return null;
                }
                if (((long?)record["AccessExp"] ?? 0) < Now)
                {
                    reason = "expired";
                    return null;
                }
                return UsableUser((string)record["UserId"], ref reason);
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
            {
                return string.Concat(hmac.ComputeHash(Encoding.UTF8.GetBytes(payload)).Select(b => b.ToString("x2")));
            }
        }

        private static string Base64Url(byte[] bytes) => Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        private static byte[] FromBase64Url(string text)
        {
            var s = text.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(s + new string('=', (4 - s.Length % 4) % 4));
        }

        private byte RandomByte()
        {
            var one = new byte[1];
            lock (m_random)
            {
                m_random.GetBytes(one);
            }
            return one[0];
        }

        private string RandomHex(int bytes) => string.Concat(Enumerable.Range(0, bytes).Select(_ => RandomByte().ToString("x2")));

        #endregion
    }
}
