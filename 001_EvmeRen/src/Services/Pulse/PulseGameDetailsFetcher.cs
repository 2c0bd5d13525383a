using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Helpers.Pulse;
using EvmeRen.Models.Pulse;

namespace EvmeRen.Services.Pulse
{
    /// <summary>
    /// Store-page details for a game sheet that search left incomplete, read from Steam's public
    /// app-details endpoint. Without an app id the title is looked up in the store's search
    /// first, and only an exact title match is taken. Null when nothing could be read.
    /// </summary>
    public static class PulseGameDetailsFetcher
    {
        private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(12) };

        public static async Task<PulseGameDetails?> FetchAsync(string title, string steamAppId, CancellationToken ct = default)
        {
            try
            {
                string appId = (steamAppId ?? string.Empty).Trim();
                if (appId.Length == 0) appId = await FindAppIdAsync(title, ct).ConfigureAwait(false);
                if (appId.Length == 0) return null;
                var data = await AppDataAsync(appId, ct).ConfigureAwait(false);
                return data.HasValue ? ParseDetails(appId, data.Value) : null;
            }
            catch { return null; }
        }

        /// <summary>The "data" object of one app's details; null when the store has no record.</summary>
        internal static async Task<JsonElement?> AppDataAsync(string appId, CancellationToken ct)
        {
            string url = "https://store.steampowered.com/api/appdetails?appids=" + Uri.EscapeDataString(appId) + "&l=english&cc=us";
            using var resp = await Http.GetAsync(url, ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) return null;
            string body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            return AppData(body, appId);
        }

        /// <summary>Picks the app's "data" out of an app-details body; null when success is false.</summary>
        public static JsonElement? AppData(string body, string appId)
        {
            using var doc = JsonDocument.Parse(body);
            if (!doc.RootElement.TryGetProperty(appId, out var app)) return null;
            if (!app.TryGetProperty("success", out var ok) || ok.ValueKind != JsonValueKind.True) return null;
            return app.TryGetProperty("data", out var data) ? data.Clone() : null;
        }

        public static PulseGameDetails ParseDetails(string appId, JsonElement data)
        {
            var details = new PulseGameDetails
            {
                Developer = Join(data, "developers"),
                Publisher = Join(data, "publishers"),
                Description = WebUtility.HtmlDecode(Str(data, "short_description")).Trim(),
                StoreUrl = "https://store.steampowered.com/app/" + appId + "/",
            };
            if (data.TryGetProperty("genres", out var genres) && genres.ValueKind == JsonValueKind.Array)
                details.Genre = string.Join(", ", genres.EnumerateArray().Select(g => Str(g, "description")).Where(g => g.Length > 0));
            if (data.TryGetProperty("release_date", out var release)
                && DateTime.TryParse(Str(release, "date"), CultureInfo.GetCultureInfo("en-US"),
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var date))
                details.ReleaseDate = date;
            return details;
        }

        /// <summary>The app id of the store-search hit whose title is the same game; empty otherwise.</summary>
        private static async Task<string> FindAppIdAsync(string title, CancellationToken ct)
        {
            string key = PulseTitleKey.Normalize(title);
            if (key.Length == 0) return string.Empty;
            string url = "https://store.steampowered.com/api/storesearch/?term=" + Uri.EscapeDataString(title.Trim()) + "&l=english&cc=US";
            using var resp = await Http.GetAsync(url, ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) return string.Empty;
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
            if (!doc.RootElement.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Array) return string.Empty;
            foreach (var item in items.EnumerateArray())
            {
                if (PulseTitleKey.Normalize(Str(item, "name")) != key) continue;
                if (item.TryGetProperty("id", out var id) && id.TryGetInt64(out long n) && n > 0)
                    return n.ToString(CultureInfo.InvariantCulture);
            }
            return string.Empty;
        }

        private static string Join(JsonElement el, string name)
        {
            if (!el.TryGetProperty(name, out var arr) || arr.ValueKind != JsonValueKind.Array) return string.Empty;
            var parts = new List<string>();
            foreach (var v in arr.EnumerateArray())
                if (v.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(v.GetString())) parts.Add(v.GetString()!.Trim());
            return string.Join(", ", parts);
        }

        private static string Str(JsonElement el, string name) =>
            el.ValueKind == JsonValueKind.Object && el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
                ? v.GetString() ?? string.Empty : string.Empty;
    }
}
