using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Models;

namespace EvmeRen.Services.Platform.GOG
{
    internal static class GogHttp
    {
        internal static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };

        internal static async Task<string?> GetAsync(string url, string? bearer, CancellationToken ct)
        {
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, url);
                if (!string.IsNullOrWhiteSpace(bearer)) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
                using var resp = await Http.SendAsync(req, ct).ConfigureAwait(false);
                return resp.IsSuccessStatusCode ? await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false) : null;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch { return null; }
        }

        internal static string Str(JsonElement o, string name)
            => o.ValueKind == JsonValueKind.Object && o.TryGetProperty(name, out var p)
                ? p.ValueKind == JsonValueKind.String ? (p.GetString() ?? string.Empty).Trim() : p.ValueKind == JsonValueKind.Number ? p.GetRawText() : string.Empty
                : string.Empty;
    }

    /// <summary>The GOG Galaxy user id behind an access token (userData.json's galaxyUserId); empty when unknown.</summary>
    public static class GogTokenUser
    {
        public static async Task<string> ResolveAsync(string accessToken, CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(accessToken)) return string.Empty;
            string? json = await GogHttp.GetAsync("https://embed.gog.com/userData.json", accessToken, ct).ConfigureAwait(false);
            if (json == null) return string.Empty;
            try
            {
                using var doc = JsonDocument.Parse(json);
                return GogHttp.Str(doc.RootElement, "galaxyUserId");
            }
            catch { return string.Empty; }
        }
    }

    /// <summary>
    /// A GOG game's achievements for a Galaxy user (gameplay service, keyed by the game's Galaxy
    /// client id), and the lookup of that client id from the game's build manifest.
    /// </summary>
    public sealed class GogAchievementProgressClient
    {
        public sealed class ProgressResult
        {
            public bool Ok { get; init; }
            public int Total { get; init; }
            public int Unlocked { get; init; }
        }

        public sealed class EntriesResult
        {
            public bool Ok { get; init; }
            public List<GameAchievementEntry> Entries { get; init; } = new();
        }

        /// <summary>The Galaxy client id in the newest Windows build's manifest; null when none is found.</summary>
        public async Task<string?> ResolveClientIdAsync(string productId, CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(productId)) return null;
            string? builds = await GogHttp.GetAsync("https://content-system.gog.com/products/" + Uri.EscapeDataString(productId.Trim()) + "/os/windows/builds?generation=2", null, ct).ConfigureAwait(false);
            if (builds == null) return null;
            try
            {
                string link;
                using (var doc = JsonDocument.Parse(builds))
                {
                    if (!doc.RootElement.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Array || items.GetArrayLength() == 0) return null;
                    link = GogHttp.Str(items[0], "link");
                }
                if (link.Length == 0) return null;
                byte[] raw = await GogHttp.Http.GetByteArrayAsync(link, ct).ConfigureAwait(false);
                using var manifest = JsonDocument.Parse(Inflate(raw));
                string id = GogHttp.Str(manifest.RootElement, "clientId");
                return id.Length > 0 ? id : null;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch { return null; }
        }

        public async Task<ProgressResult> FetchAsync(string clientId, string userId, string accessToken, CancellationToken ct = default)
        {
            var entries = await FetchEntriesAsync(clientId, userId, accessToken, ct).ConfigureAwait(false);
            return entries.Ok
                ? new ProgressResult { Ok = true, Total = entries.Entries.Count, Unlocked = entries.Entries.Count(e => e.IsEarned) }
                : new ProgressResult { Ok = false };
        }

        public async Task<EntriesResult> FetchEntriesAsync(string clientId, string userId, string accessToken, CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(clientId) || string.IsNullOrWhiteSpace(userId) || string.IsNullOrWhiteSpace(accessToken))
                return new EntriesResult { Ok = false };
            string? json = await GogHttp.GetAsync("https://gameplay.gog.com/clients/" + Uri.EscapeDataString(clientId) + "/users/" + Uri.EscapeDataString(userId) + "/achievements", accessToken, ct).ConfigureAwait(false);
            return json == null ? new EntriesResult { Ok = false } : ParseEntries(json);
        }

        public static EntriesResult ParseEntries(string json)
        {
            try
            {
                using var doc = JsonDocument.Parse(json);
                if (!doc.RootElement.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Array) return new EntriesResult { Ok = false };
                var list = new List<GameAchievementEntry>();
                foreach (var a in items.EnumerateArray())
                {
                    string unlocked = GogHttp.Str(a, "date_unlocked");
                    DateTime? when = DateTime.TryParse(unlocked, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var d) ? d : null;
                    list.Add(new GameAchievementEntry
                    {
                        Id = GogHttp.Str(a, "achievement_key") is { Length: > 0 } key ? key : GogHttp.Str(a, "achievement_id"),
                        Name = GogHttp.Str(a, "name"),
                        Description = GogHttp.Str(a, "description"),
                        EarnedIconUrl = GogHttp.Str(a, "image_url_unlocked"),
                        LockedIconUrl = GogHttp.Str(a, "image_url_locked"),
                        IsEarned = when.HasValue,
                        UnlockedAt = when,
                        IsHidden = a.TryGetProperty("visible", out var v) && v.ValueKind == JsonValueKind.False,
                    });
                }
                return new EntriesResult { Ok = true, Entries = list };
            }
            catch { return new EntriesResult { Ok = false }; }
        }

        /// <summary>Build manifests are zlib-compressed JSON; plain JSON passes through.</summary>
        private static string Inflate(byte[] raw)
        {
            if (raw.Length > 1 && raw[0] == 0x78)
            {
                using var input = new MemoryStream(raw);
                using var z = new ZLibStream(input, CompressionMode.Decompress);
                using var reader = new StreamReader(z);
                return reader.ReadToEnd();
            }
            return System.Text.Encoding.UTF8.GetString(raw);
        }
    }

    /// <summary>A Galaxy user's total playtime in a game (gameplay service, keyed by client id).</summary>
    public sealed class GogPlaytimeProgressClient
    {
        public sealed class MinutesResult
        {
            public bool Ok { get; init; }
            public int Minutes { get; init; }
        }

        public async Task<MinutesResult> FetchMinutesAsync(string clientId, string userId, string accessToken, CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(clientId) || string.IsNullOrWhiteSpace(userId) || string.IsNullOrWhiteSpace(accessToken))
                return new MinutesResult { Ok = false };
            string? json = await GogHttp.GetAsync("https://gameplay.gog.com/clients/" + Uri.EscapeDataString(clientId) + "/users/" + Uri.EscapeDataString(userId) + "/sessions", accessToken, ct).ConfigureAwait(false);
            return json == null ? new MinutesResult { Ok = false } : ParseMinutes(json);
        }

        /// <summary>"time_played" (minutes) when present, else the sum of the sessions' durations (seconds).</summary>
        public static MinutesResult ParseMinutes(string json)
        {
            try
            {
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                if (root.TryGetProperty("time_played", out var tp) && tp.ValueKind == JsonValueKind.Number)
                    return new MinutesResult { Ok = true, Minutes = tp.GetInt32() };
                if (!root.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Array) return new MinutesResult { Ok = false };
                long seconds = 0;
                foreach (var s in items.EnumerateArray())
                    if (s.TryGetProperty("duration", out var d) && d.ValueKind == JsonValueKind.Number) seconds += d.GetInt64();
                return new MinutesResult { Ok = true, Minutes = (int)(seconds / 60) };
            }
            catch { return new MinutesResult { Ok = false }; }
        }
    }

    /// <summary>Whether the store lists the Achievements feature for a product; null when unknown.</summary>
    public sealed class GogGameFeatureClient
    {
        public async Task<bool?> HasAchievementsAsync(string productId, CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(productId)) return null;
            string? json = await GogHttp.GetAsync("https://api.gog.com/v2/games/" + Uri.EscapeDataString(productId.Trim()) + "?locale=en-US", null, ct).ConfigureAwait(false);
            if (json == null) return null;
            try
            {
                using var doc = JsonDocument.Parse(json);
                if (!doc.RootElement.TryGetProperty("_embedded", out var emb) || !emb.TryGetProperty("features", out var features) || features.ValueKind != JsonValueKind.Array) return false;
                return features.EnumerateArray().Any(f => GogHttp.Str(f, "id").Equals("achievements", StringComparison.OrdinalIgnoreCase));
            }
            catch { return null; }
        }
    }
}
