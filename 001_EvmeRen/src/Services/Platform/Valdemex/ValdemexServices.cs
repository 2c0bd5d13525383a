using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using EvmeRen.Models.Platform;

namespace EvmeRen.Services.Platform.Valdemex
{
    /// <summary>
    /// Shared transport for the Valdemex account services: every request carries the app id
    /// the sign-in page uses, and, once signed in, the session ticket and session id.
    /// </summary>
    internal static class ValdemexApi
    {
        internal const string BaseUrl = "https://public-ubiservices.vallara.com";
        internal const string AppId = "YOUR_VALDEMEX_APP_ID";
        internal static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };

        internal static HttpRequestMessage Request(HttpMethod method, string path, string? ticket, string? sessionId, string? jsonBody = null)
        {
            var req = new HttpRequestMessage(method, path.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? path : BaseUrl + path);
            req.Headers.TryAddWithoutValidation("Vallara-AppId", AppId);
            if (!string.IsNullOrWhiteSpace(ticket)) req.Headers.TryAddWithoutValidation("Authorization", "Vallara_v1 t=" + ticket);
            if (!string.IsNullOrWhiteSpace(sessionId)) req.Headers.TryAddWithoutValidation("Vallara-SessionId", sessionId);
            if (jsonBody != null) req.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");
            return req;
        }

        internal static async Task<string?> SendAsync(HttpRequestMessage req)
        {
            try
            {
                using (req)
                using (var resp = await Http.SendAsync(req).ConfigureAwait(false))
                    return resp.IsSuccessStatusCode ? await resp.Content.ReadAsStringAsync().ConfigureAwait(false) : null;
            }
            catch { return null; }
        }

        internal static string Str(JsonElement o, string name)
            => o.ValueKind == JsonValueKind.Object && o.TryGetProperty(name, out var p)
                ? p.ValueKind == JsonValueKind.String ? (p.GetString() ?? string.Empty).Trim() : p.ValueKind == JsonValueKind.Number ? p.GetRawText() : string.Empty
                : string.Empty;

        /// <summary>The profile id inside a session ticket (its middle part is base64 JSON with "pid"); empty when absent.</summary>
        internal static string ProfileIdFromTicket(string? ticket)
        {
            try
            {
                var parts = (ticket ?? string.Empty).Split('.');
                foreach (string part in parts)
                {
                    string s = part.Replace('-', '+').Replace('_', '/');
                    s = s.PadRight(s.Length + (4 - s.Length % 4) % 4, '=');
                    string json;
                    try { json = Encoding.UTF8.GetString(Convert.FromBase64String(s)); } catch { continue; }
                    if (!json.TrimStart().StartsWith("{", StringComparison.Ordinal)) continue;
                    using var doc = JsonDocument.Parse(json);
                    foreach (string key in new[] { "pid", "profileId" })
                    {
                        string v = Str(doc.RootElement, key);
                        if (v.Length > 0) return v;
                    }
                }
            }
            catch { }
            return string.Empty;
        }
    }

    /// <summary>Session tickets: minting one from the sign-in cookies, and a remember-me ticket for silent renewal.</summary>
    public static class ValdemexTicketService
    {
        public sealed class RefreshResult
        {
            public string Ticket { get; set; } = string.Empty;
            public string SessionId { get; set; } = string.Empty;
            public string RememberMeTicket { get; set; } = string.Empty;
            public string Expiration { get; set; } = string.Empty;
        }

        /// <summary>The raw sessions response minted from the web sign-in's cookies; null when none.</summary>
        public static Task<string?> MintSessionBodyViaCookiesAsync(string cookieHeader)
        {
            var req = ValdemexApi.Request(HttpMethod.Post, "/v3/profiles/sessions", null, null, "{}");
            req.Headers.TryAddWithoutValidation("Cookie", cookieHeader ?? string.Empty);
            return ValdemexApi.SendAsync(req);
        }

        /// <summary>Asks for a session that carries a remember-me ticket.</summary>
        public static async Task<RefreshResult?> RequestRememberMeTicketAsync(string ticket, string sessionId)
            => ParseSession(await ValdemexApi.SendAsync(ValdemexApi.Request(HttpMethod.Post, "/v3/profiles/sessions", ticket, sessionId, "{\"rememberMe\":true}")).ConfigureAwait(false));

        /// <summary>A fresh session from a remember-me ticket.</summary>
        public static async Task<RefreshResult?> RefreshWithRememberMeAsync(string rememberMeTicket)
        {
            if (string.IsNullOrWhiteSpace(rememberMeTicket)) return null;
            var req = ValdemexApi.Request(HttpMethod.Post, "/v3/profiles/sessions", null, null, "{\"rememberMe\":true}");
            req.Headers.Remove("Authorization");
            req.Headers.TryAddWithoutValidation("Authorization", "rm_v1 t=" + rememberMeTicket);
            return ParseSession(await ValdemexApi.SendAsync(req).ConfigureAwait(false));
        }

        public static RefreshResult? ParseSession(string? body)
        {
            if (string.IsNullOrWhiteSpace(body)) return null;
            try
            {
                using var doc = JsonDocument.Parse(body);
                var r = doc.RootElement;
                var result = new RefreshResult
                {
                    Ticket = ValdemexApi.Str(r, "ticket"),
                    SessionId = ValdemexApi.Str(r, "sessionId"),
                    RememberMeTicket = ValdemexApi.Str(r, "rememberMeTicket"),
                    Expiration = ValdemexApi.Str(r, "expiration"),
                };
                return result.Ticket.Length > 0 || result.RememberMeTicket.Length > 0 ? result : null;
            }
            catch { return null; }
        }
    }

    /// <summary>The account's public face: handle, avatar, country and creation date.</summary>
    public static class ValdemexProfileFetcher
    {
        public static async Task<ValdemexProfile?> FetchAsync(string ticket, string sessionId, string userId, string profileId)
        {
            if (string.IsNullOrWhiteSpace(ticket)) return null;
            var profile = new ValdemexProfile();
            if (!string.IsNullOrWhiteSpace(userId))
            {
                string? body = await ValdemexApi.SendAsync(ValdemexApi.Request(HttpMethod.Get, "/v3/users/" + Uri.EscapeDataString(userId), ticket, sessionId)).ConfigureAwait(false);
                if (body != null)
                {
                    try
                    {
                        using var doc = JsonDocument.Parse(body);
                        string country = ValdemexApi.Str(doc.RootElement, "country");
                        if (country.Length == 2)
                        {
                            profile.CountryCode = country.ToUpperInvariant();
                            profile.CountryFlagUrl = "https://flagcdn.com/w40/" + country.ToLowerInvariant() + ".png";
                        }
                        if (DateTime.TryParse(ValdemexApi.Str(doc.RootElement, "dateCreated"), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var created))
                            profile.MemberSinceText = created.ToString("MMMM d, yyyy", CultureInfo.InvariantCulture);
                    }
                    catch { }
                }
            }
            if (!string.IsNullOrWhiteSpace(profileId))
            {
                string? body = await ValdemexApi.SendAsync(ValdemexApi.Request(HttpMethod.Get, "/v3/profiles/" + Uri.EscapeDataString(profileId), ticket, sessionId)).ConfigureAwait(false);
                if (body != null)
                {
                    try
                    {
                        using var doc = JsonDocument.Parse(body);
                        profile.Handle = ValdemexApi.Str(doc.RootElement, "nameOnPlatform");
                    }
                    catch { }
                }
                profile.AvatarUrl = "https://valdemex-avatars.akamaized.net/" + profileId + "/default_256_256.png";
            }
            return profile;
        }
    }

    /// <summary>Total playtime per game space, from the account's stats cards.</summary>
    public static class ValdemexPlaytimeFetcher
    {
        public sealed class VallaraGameStats
        {
            public string SpaceId { get; set; } = string.Empty;
            public int PlaytimeMinutes { get; set; }
        }

        public static async Task<Dictionary<string, VallaraGameStats>> FetchAsync(string ticket, string sessionId, List<string> spaceIds)
        {
            var result = new Dictionary<string, VallaraGameStats>(StringComparer.OrdinalIgnoreCase);
            string profileId = ValdemexApi.ProfileIdFromTicket(ticket);
            if (string.IsNullOrWhiteSpace(ticket) || profileId.Length == 0 || spaceIds == null) return result;
            foreach (string spaceId in spaceIds.Where(s => !string.IsNullOrWhiteSpace(s)).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                string? body = await ValdemexApi.SendAsync(ValdemexApi.Request(HttpMethod.Get,
                    "/v1/profiles/" + Uri.EscapeDataString(profileId) + "/statscard?spaceId=" + Uri.EscapeDataString(spaceId), ticket, sessionId)).ConfigureAwait(false);
                int minutes = ParsePlaytimeMinutes(body);
                if (minutes > 0) result[spaceId] = new VallaraGameStats { SpaceId = spaceId, PlaytimeMinutes = minutes };
            }
            return result;
        }

        /// <summary>The "playtime" stat of a stats-card body, in minutes (values are seconds unless the unit says minutes/hours).</summary>
        public static int ParsePlaytimeMinutes(string? body)
        {
            if (string.IsNullOrWhiteSpace(body)) return 0;
            try
            {
                using var doc = JsonDocument.Parse(body);
                if (!doc.RootElement.TryGetProperty("Statscards", out var cards) && !doc.RootElement.TryGetProperty("statscards", out cards)) return 0;
                foreach (var card in cards.EnumerateArray())
                {
                    string name = ValdemexApi.Str(card, "statName");
                    if (!name.Contains("playtime", StringComparison.OrdinalIgnoreCase) && !name.Contains("timeplayed", StringComparison.OrdinalIgnoreCase)) continue;
                    if (!double.TryParse(ValdemexApi.Str(card, "value"), NumberStyles.Float, CultureInfo.InvariantCulture, out double v)) continue;
                    string unit = ValdemexApi.Str(card, "unit").ToLowerInvariant();
                    double minutes = unit.StartsWith("hour") ? v * 60 : unit.StartsWith("min") ? v : v / 60.0;
                    return (int)Math.Round(minutes);
                }
            }
            catch { }
            return 0;
        }
    }

    /// <summary>A game's achievements with the account's progress.</summary>
    public static class ValdemexAchievementFetcher
    {
        public sealed class ValdemexAchievement
        {
            public string Id { get; set; } = string.Empty;
            public string Name { get; set; } = string.Empty;
            public string Description { get; set; } = string.Empty;
            public string CompletedIconUrl { get; set; } = string.Empty;
            public string NotCompletedIconUrl { get; set; } = string.Empty;
            public bool IsCompleted { get; set; }
            public DateTime? CompletedAt { get; set; }
            public bool IsSecret { get; set; }
        }

        public sealed class ValdemexAchievementResult
        {
            public List<ValdemexAchievement> Achievements { get; } = new();
            public int TotalCount { get; set; }
            public int UnlockedCount { get; set; }
        }

        public static async Task<ValdemexAchievementResult?> FetchAsync(string ticket, string sessionId, string spaceId, int? productId)
        {
            string profileId = ValdemexApi.ProfileIdFromTicket(ticket);
            if (string.IsNullOrWhiteSpace(ticket) || string.IsNullOrWhiteSpace(spaceId)) return null;
            string path = "/v1/profiles/" + Uri.EscapeDataString(profileId) + "/achievements?spaceId=" + Uri.EscapeDataString(spaceId)
                          + (productId.HasValue ? "&productId=" + productId.Value.ToString(CultureInfo.InvariantCulture) : string.Empty);
            return Parse(await ValdemexApi.SendAsync(ValdemexApi.Request(HttpMethod.Get, path, ticket, sessionId)).ConfigureAwait(false));
        }

        public static ValdemexAchievementResult? Parse(string? body)
        {
            if (string.IsNullOrWhiteSpace(body)) return null;
            try
            {
                using var doc = JsonDocument.Parse(body);
                if (!doc.RootElement.TryGetProperty("achievements", out var items) || items.ValueKind != JsonValueKind.Array) return null;
                var result = new ValdemexAchievementResult();
                foreach (var a in items.EnumerateArray())
                {
                    bool done = a.TryGetProperty("completed", out var c) && c.ValueKind == JsonValueKind.True;
                    DateTime? at = DateTime.TryParse(ValdemexApi.Str(a, "completionDate"), CultureInfo.InvariantCulture,
                        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var d) ? d : null;
                    result.Achievements.Add(new ValdemexAchievement
                    {
                        Id = ValdemexApi.Str(a, "id"),
                        Name = ValdemexApi.Str(a, "name"),
                        Description = ValdemexApi.Str(a, "description"),
                        CompletedIconUrl = ValdemexApi.Str(a, "completedIconUrl"),
                        NotCompletedIconUrl = ValdemexApi.Str(a, "notCompletedIconUrl"),
                        IsCompleted = done,
                        CompletedAt = done ? at : null,
                        IsSecret = a.TryGetProperty("isSecret", out var s) && s.ValueKind == JsonValueKind.True,
                    });
                }
                result.TotalCount = result.Achievements.Count;
                result.UnlockedCount = result.Achievements.Count(x => x.IsCompleted);
                return result;
            }
            catch { return null; }
        }
    }
}
