using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace EvmeRen.Services.Platform.Ea
{
    /// <summary>
    /// The EA app's account services: the OAuth token endpoint of accounts.ea.com (the EA app's
    /// public client, JUNO_PC_CLIENT) and its GraphQL service for owned games, playtime and
    /// achievements. Every call answers null / empty on a failure instead of throwing.
    /// </summary>
    public sealed class EaJunoClient
    {
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        private const string TokenUrl = "https://accounts.ea.com/connect/token";
        private const string GraphQlUrl = "https://service-aggregation-layer.juno.ea.com/graphql";
        private const string ClientId = "JUNO_PC_CLIENT";
        private const string RedirectUri = "qrc:///html/login_successful.html";

        public sealed class EaToken
        {
            public string AccessToken { get; set; } = string.Empty;
            public string RefreshToken { get; set; } = string.Empty;
            public int ExpiresIn { get; set; }
        }

        public sealed class EaOwnedGame
        {
            public string OfferId { get; set; } = string.Empty;
            public string GameSlug { get; set; } = string.Empty;
            public string Name { get; set; } = string.Empty;
        }

        public sealed class EaPlaytime
        {
            public string GameSlug { get; set; } = string.Empty;
            public int Minutes { get; set; }
        }

        public sealed class EaAchievementProgress
        {
            public string OfferId { get; set; } = string.Empty;
            public int Unlocked { get; set; }
            public int Total { get; set; }
        }

        public sealed class EaAchievementDetail
        {
            public string Id { get; set; } = string.Empty;
            public string Name { get; set; } = string.Empty;
            public string? Description { get; set; }
            public string? IconUrl { get; set; }
            public bool IsHidden { get; set; }
            public bool IsUnlocked { get; set; }
            public DateTime? UnlockedUtc { get; set; }
        }

        /// <summary>The app's client secret, supplied like the other API keys (environment); empty when not configured.</summary>
        private static string ClientSecret => Environment.GetEnvironmentVariable("EVMEREN_EA_CLIENT_SECRET") ?? string.Empty;

        public Task<EaToken?> ExchangeCodeAsync(string code)
            => RequestTokenAsync(new Dictionary<string, string>
            {
                ["grant_type"] = "authorization_code",
                ["code"] = code ?? string.Empty,
                ["redirect_uri"] = RedirectUri,
            });

        public Task<EaToken?> RefreshTokenAsync(string refreshToken)
            => RequestTokenAsync(new Dictionary<string, string>
            {
                ["grant_type"] = "refresh_token",
                ["refresh_token"] = refreshToken ?? string.Empty,
            });

        private static async Task<EaToken?> RequestTokenAsync(Dictionary<string, string> form)
        {
            try
            {
                form["client_id"] = ClientId;
                if (ClientSecret.Length > 0) form["client_secret"] = ClientSecret;
                using var resp = await Http.PostAsync(TokenUrl, new FormUrlEncodedContent(form)).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode) return null;
                using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync().ConfigureAwait(false));
                var root = doc.RootElement;
                string access = Str(root, "access_token");
                if (access.Length == 0) return null;
                return new EaToken
                {
                    AccessToken = access,
                    RefreshToken = Str(root, "refresh_token"),
                    ExpiresIn = root.TryGetProperty("expires_in", out var e) && e.ValueKind == JsonValueKind.Number ? e.GetInt32() : 0,
                };
            }
            catch { return null; }
        }

        /// <summary>True when the GraphQL service accepts the token (a minimal query answers without an auth error).</summary>
        public async Task<bool> ProbeTokenValidAsync(string accessToken)
        {
            var (status, _) = await PostAsync(accessToken, "query { me { player { pd } } }").ConfigureAwait(false);
            return status == HttpStatusCode.OK;
        }

        public async Task<List<EaOwnedGame>> GetOwnedGamesAsync(string accessToken)
        {
            const string query = "query { me { ownedGameProducts(locale: \"en\", entitlementEnabled: true, storefronts: [EA, STEAM, EPIC], type: [DIGITAL_FULL_GAME, PACKAGED_FULL_GAME, DIGITAL_EXTRA_CONTENT], platforms: [PC]) { items { originOfferId product { name gameSlug } } } } }";
            var (status, body) = await PostAsync(accessToken, query).ConfigureAwait(false);
            return status == HttpStatusCode.OK ? ParseOwnedGames(body) : new List<EaOwnedGame>();
        }

        public static List<EaOwnedGame> ParseOwnedGames(string body)
        {
            var list = new List<EaOwnedGame>();
            try
            {
                using var doc = JsonDocument.Parse(body);
                if (!TryPath(doc.RootElement, out var items, "data", "me", "ownedGameProducts", "items") || items.ValueKind != JsonValueKind.Array) return list;
                foreach (var item in items.EnumerateArray())
                {
                    var g = new EaOwnedGame { OfferId = Str(item, "originOfferId") };
                    if (item.TryGetProperty("product", out var product) && product.ValueKind == JsonValueKind.Object)
                    {
                        g.Name = Str(product, "name");
                        g.GameSlug = Str(product, "gameSlug");
                    }
                    if (g.OfferId.Length > 0) list.Add(g);
                }
            }
            catch { }
            return list;
        }

        public async Task<List<EaPlaytime>> GetPlaytimeAsync(string accessToken, List<string> gameSlugs)
        {
            var result = new List<EaPlaytime>();
            if (gameSlugs == null || gameSlugs.Count == 0) return result;
            string slugs = string.Join(", ", gameSlugs.Where(s => !string.IsNullOrWhiteSpace(s)).Distinct().Select(s => JsonSerializer.Serialize(s)));
            string query = "query { me { recentGames(gameSlugs: [" + slugs + "]) { items { gameSlug totalPlayTimeSeconds } } } }";
            var (status, body) = await PostAsync(accessToken, query).ConfigureAwait(false);
            if (status != HttpStatusCode.OK) return result;
            try
            {
                using var doc = JsonDocument.Parse(body);
                if (!TryPath(doc.RootElement, out var items, "data", "me", "recentGames", "items") || items.ValueKind != JsonValueKind.Array) return result;
                foreach (var item in items.EnumerateArray())
                {
                    long seconds = item.TryGetProperty("totalPlayTimeSeconds", out var s) && s.ValueKind == JsonValueKind.Number ? s.GetInt64() : 0;
                    result.Add(new EaPlaytime { GameSlug = Str(item, "gameSlug"), Minutes = (int)(seconds / 60) });
                }
            }
            catch { }
            return result;
        }

        public async Task<List<EaAchievementProgress>> GetOwnedAchievementProgressAsync(string accessToken, List<string> offerIds, string personaId)
        {
            var result = new List<EaAchievementProgress>();
            foreach (string offerId in (offerIds ?? new List<string>()).Where(o => !string.IsNullOrWhiteSpace(o)).Distinct())
            {
                var details = await GetGameAchievementDetailsAsync(accessToken, offerId, personaId).ConfigureAwait(false);
                if (details.Count == 0) continue;
                result.Add(new EaAchievementProgress { OfferId = offerId, Total = details.Count, Unlocked = details.Count(d => d.IsUnlocked) });
            }
            return result;
        }

        public async Task<IReadOnlyList<EaAchievementDetail>> GetGameAchievementDetailsAsync(string accessToken, string offerId, string personaId)
        {
            if (string.IsNullOrWhiteSpace(offerId)) return Array.Empty<EaAchievementDetail>();
            string query = "query { achievements(offerId: " + JsonSerializer.Serialize(offerId) + ", playerPsd: " + JsonSerializer.Serialize(personaId ?? string.Empty)
                           + ", showHidden: true) { achievements { id name description awardCount date hidden icons { size url } } } }";
            var (status, body) = await PostAsync(accessToken, query).ConfigureAwait(false);
            return status == HttpStatusCode.OK ? ParseAchievements(body) : Array.Empty<EaAchievementDetail>();
        }

        public static IReadOnlyList<EaAchievementDetail> ParseAchievements(string body)
        {
            var list = new List<EaAchievementDetail>();
            try
            {
                using var doc = JsonDocument.Parse(body);
                if (!TryPath(doc.RootElement, out var sets, "data", "achievements")) return list;
                IEnumerable<JsonElement> groups = sets.ValueKind == JsonValueKind.Array ? sets.EnumerateArray() : new[] { sets };
                foreach (var group in groups)
                {
                    if (!group.TryGetProperty("achievements", out var items) || items.ValueKind != JsonValueKind.Array) continue;
                    foreach (var a in items.EnumerateArray())
                    {
                        int awards = a.TryGetProperty("awardCount", out var ac) && ac.ValueKind == JsonValueKind.Number ? ac.GetInt32() : 0;
                        DateTime? when = DateTime.TryParse(Str(a, "date"), System.Globalization.CultureInfo.InvariantCulture,
                            System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var d) ? d : null;
                        string icon = string.Empty;
                        if (a.TryGetProperty("icons", out var icons) && icons.ValueKind == JsonValueKind.Array)
                            icon = icons.EnumerateArray().Select(i => Str(i, "url")).LastOrDefault(u => u.Length > 0) ?? string.Empty;
                        list.Add(new EaAchievementDetail
                        {
                            Id = Str(a, "id"),
                            Name = Str(a, "name"),
                            Description = Str(a, "description"),
                            IconUrl = icon,
                            IsHidden = a.TryGetProperty("hidden", out var h) && h.ValueKind == JsonValueKind.True,
                            IsUnlocked = awards > 0,
                            UnlockedUtc = awards > 0 ? when : null,
                        });
                    }
                }
            }
            catch { }
            return list;
        }

        private static async Task<(HttpStatusCode Status, string Body)> PostAsync(string accessToken, string query)
        {
            if (string.IsNullOrWhiteSpace(accessToken)) return (HttpStatusCode.Unauthorized, string.Empty);
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Post, GraphQlUrl)
                {
                    Content = new StringContent(JsonSerializer.Serialize(new { query }), Encoding.UTF8, "application/json"),
                };
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                using var resp = await Http.SendAsync(req).ConfigureAwait(false);
                string body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                // GraphQL reports auth failures in the body with a 200.
                if (resp.IsSuccessStatusCode && body.Contains("\"UNAUTHENTICATED\"", StringComparison.Ordinal))
                    return (HttpStatusCode.Unauthorized, body);
                return (resp.StatusCode, body);
            }
            catch { return (HttpStatusCode.ServiceUnavailable, string.Empty); }
        }

        private static bool TryPath(JsonElement root, out JsonElement found, params string[] path)
        {
            found = root;
            foreach (string p in path)
            {
                if (found.ValueKind != JsonValueKind.Object || !found.TryGetProperty(p, out found)) return false;
            }
            return true;
        }

        private static string Str(JsonElement o, string name)
            => o.ValueKind == JsonValueKind.Object && o.TryGetProperty(name, out var p)
                ? p.ValueKind == JsonValueKind.String ? (p.GetString() ?? string.Empty).Trim() : p.ValueKind == JsonValueKind.Number ? p.GetRawText() : string.Empty
                : string.Empty;
    }
}
