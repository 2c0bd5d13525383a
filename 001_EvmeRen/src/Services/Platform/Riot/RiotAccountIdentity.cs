using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace EvmeRen.Services.Platform.Riot
{
    /// <summary>
    /// The Riot account signed in to the Riot Client on this PC, read from the client's local API
    /// (its lockfile gives the port and password; userinfo gives the Riot ID, country and account
    /// creation date). The last name found is remembered for the synchronous display name.
    /// </summary>
    public static class RiotAccountIdentity
    {
        public sealed class RiotAccount
        {
            public string DisplayName { get; init; } = string.Empty;
            public string CountryCode { get; init; } = string.Empty;
            public string MemberSince { get; init; } = string.Empty;
            public bool HasName => !string.IsNullOrWhiteSpace(DisplayName);
        }

        private static string _lastName = string.Empty;

        /// <summary>Raised when a resolve finds a different display name than before.</summary>
        public static event Action? NameUpdated;

        private static string LockfilePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Riot Games", "Riot Client", "Config", "lockfile");

        /// <summary>The signed-in account, or an empty account when the client isn't running or answers nothing.</summary>
        public static async Task<RiotAccount> ResolveAsync()
        {
            try
            {
                if (!File.Exists(LockfilePath)) return new RiotAccount();
                string lockText;
                using (var fs = new FileStream(LockfilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var sr = new StreamReader(fs)) lockText = await sr.ReadToEndAsync().ConfigureAwait(false);
                var parts = lockText.Trim().Split(':');
                if (parts.Length < 5) return new RiotAccount();
                string port = parts[2], password = parts[3], protocol = parts[4];

                // The client serves its local API over HTTPS with its own certificate, on this machine only.
                using var handler = new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, _, _, _) => true };
                using var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(5) };
                using var req = new HttpRequestMessage(HttpMethod.Get, $"{protocol}://localhost:{port}/riot-client-auth/v1/userinfo");
                req.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.ASCII.GetBytes("riot:" + password)));
                using var resp = await http.SendAsync(req).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode) return new RiotAccount();
                var account = ParseUserInfo(await resp.Content.ReadAsStringAsync().ConfigureAwait(false));
                if (account.HasName && !string.Equals(account.DisplayName, _lastName, StringComparison.Ordinal))
                {
                    _lastName = account.DisplayName;
                    try { NameUpdated?.Invoke(); } catch { }
                }
                return account;
            }
            catch { return new RiotAccount(); }
        }

        /// <summary>The last Riot ID seen, else the fallback, else "Riot Games".</summary>
        public static string ResolveDisplayName(string? fallback = null)
            => !string.IsNullOrWhiteSpace(_lastName) ? _lastName
             : !string.IsNullOrWhiteSpace(fallback) ? fallback!.Trim() : "Riot Games";

        /// <summary>False for a blank name or the "Riot Games" placeholder ResolveDisplayName falls back to.</summary>
        public static bool IsRealName(string? name)
            => !string.IsNullOrWhiteSpace(name) && !string.Equals(name.Trim(), "Riot Games", StringComparison.OrdinalIgnoreCase);

        /// <summary>userinfo: { "acct": { "game_name", "tag_line", "created_at" (ms) }, "country" }.</summary>
        public static RiotAccount ParseUserInfo(string json)
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            string name = string.Empty, since = string.Empty;
            if (root.TryGetProperty("acct", out var acct) && acct.ValueKind == JsonValueKind.Object)
            {
                string game = Str(acct, "game_name"), tag = Str(acct, "tag_line");
                name = tag.Length > 0 && game.Length > 0 ? game + "#" + tag : game;
                if (acct.TryGetProperty("created_at", out var created) && created.ValueKind == JsonValueKind.Number)
                    since = DateTimeOffset.FromUnixTimeMilliseconds(created.GetInt64()).UtcDateTime.ToString("MMMM d, yyyy", System.Globalization.CultureInfo.InvariantCulture);
            }
            return new RiotAccount { DisplayName = name, CountryCode = Str(root, "country").ToUpperInvariant(), MemberSince = since };
        }

        private static string Str(JsonElement o, string name)
            => o.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? (p.GetString() ?? string.Empty).Trim() : string.Empty;
    }
}
