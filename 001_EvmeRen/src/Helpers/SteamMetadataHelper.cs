using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Services.Core;

namespace EvmeRen.Helpers
{
    /// <summary>
    /// Store metadata for a game title from Steam's public store API: the title is looked up with
    /// the store search, then the app's details (genre, studios, description, modes, price,
    /// Metacritic score) and its latest news are read. Any failure gives null or leaves the field
    /// blank, so callers fall back to other sources.
    /// </summary>
    public static class SteamMetadataHelper
    {
        private const string SearchUrl = "https://store.steampowered.com/api/storesearch/?term={0}&l=english&cc=US";
        private const string DetailsUrl = "https://store.steampowered.com/api/appdetails?appids={0}&l=english&cc=us";
        private const string NewsUrl = "https://api.steampowered.com/ISteamNews/GetNewsForApp/v0002/?appid={0}&count=10&maxlength=300&format=json";

        /// <summary>What the store knows about one game; strings are blank when Steam has nothing.</summary>
        public sealed class SteamGameDetails
        {
            public string AppId { get; set; } = string.Empty;
            public string Genre { get; set; } = string.Empty;
            public string Developer { get; set; } = string.Empty;
            public string Publisher { get; set; } = string.Empty;
            public string Description { get; set; } = string.Empty;
            public string ReleaseDate { get; set; } = string.Empty;
            public string MetacriticScore { get; set; } = string.Empty;
            public string GamePrice { get; set; } = string.Empty;
            public string GameWebsite { get; set; } = string.Empty;
            public string ControllerSupport { get; set; } = string.Empty;
            /// <summary>The single mode badge (GameModeFacts.ToDisplayToken).</summary>
            public string GameMode { get; set; } = string.Empty;
            /// <summary>All mode tokens, comma-joined (GameModeFacts.ToDetailTokens).</summary>
            public string GameModes { get; set; } = string.Empty;
            public bool SupportsPlayingTogether { get; set; }
            /// <summary>Latest developer announcement.</summary>
            public string NewsHeadline { get; set; } = string.Empty;
            public string NewsLink { get; set; } = string.Empty;
            public string LatestNewsDescription { get; set; } = string.Empty;
            public DateTime NewsDate { get; set; }
            /// <summary>Latest press article about the game.</summary>
            public string LatestArticleHeadline { get; set; } = string.Empty;
            public string LatestArticleLink { get; set; } = string.Empty;
            public string LatestArticleDescription { get; set; } = string.Empty;
            public DateTime LatestArticleDate { get; set; }
        }

        public static async Task<SteamGameDetails?> FetchSteamDetailsAsync(string? gameTitle, CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(gameTitle)) return null;
            string? appId = await FindAppIdAsync(gameTitle, ct).ConfigureAwait(false);
            if (appId == null) return null;

            string detailsJson = await HttpClientService.Client
                .GetStringAsync(string.Format(DetailsUrl, appId), ct).ConfigureAwait(false);
            using var doc = JsonDocument.Parse(detailsJson);
            if (!doc.RootElement.TryGetProperty(appId, out var entry)
                || !entry.TryGetProperty("success", out var ok) || ok.ValueKind != JsonValueKind.True
                || !entry.TryGetProperty("data", out var data))
                return null;

            var details = ReadDetails(data);
            details.AppId = appId;
            try { await ReadNewsAsync(appId, details, ct).ConfigureAwait(false); }
            catch { /* news is optional */ }
            return details;
        }

        /// <summary>The id of the search hit whose name equals the title (letters and digits only), else the first hit.</summary>
        private static async Task<string?> FindAppIdAsync(string title, CancellationToken ct)
        {
            string json = await HttpClientService.Client
                .GetStringAsync(string.Format(SearchUrl, Uri.EscapeDataString(title)), ct).ConfigureAwait(false);
            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Array)
                return null;
            string wanted = Normalize(title);
            string? first = null;
            foreach (var item in items.EnumerateArray())
            {
                if (!item.TryGetProperty("id", out var idEl)) continue;
                string id = idEl.ToString();
                first ??= id;
                if (item.TryGetProperty("name", out var name) && Normalize(name.GetString()) == wanted) return id;
            }
            return first;
        }

        private static SteamGameDetails ReadDetails(JsonElement data)
        {
            var d = new SteamGameDetails
            {
                Genre = JoinDescriptions(data, "genres"),
                Developer = JoinStrings(data, "developers"),
                Publisher = JoinStrings(data, "publishers"),
                Description = PlainText(Str(data, "short_description")),
                GameWebsite = Str(data, "website"),
                ControllerSupport = Str(data, "controller_support"),
            };
            if (data.TryGetProperty("release_date", out var rd)) d.ReleaseDate = Str(rd, "date");
            if (data.TryGetProperty("metacritic", out var mc) && mc.TryGetProperty("score", out var score))
                d.MetacriticScore = score.ToString();
            if (data.TryGetProperty("is_free", out var free) && free.ValueKind == JsonValueKind.True)
                d.GamePrice = "Free";
            else if (data.TryGetProperty("price_overview", out var price))
                d.GamePrice = Str(price, "final_formatted");

            var facts = new GameModeFacts();
            if (data.TryGetProperty("categories", out var cats) && cats.ValueKind == JsonValueKind.Array)
            {
                foreach (var c in cats.EnumerateArray())
                {
                    int id = c.TryGetProperty("id", out var idEl) && idEl.TryGetInt32(out var n) ? n : 0;
                    facts.ReadSteamCategory(id, Str(c, "description"));
                }
            }
            if (!facts.IsEmpty)
            {
                d.GameMode = facts.ToDisplayToken();
                d.GameModes = facts.ToDetailTokens();
                d.SupportsPlayingTogether = facts.PlaysTogether;
            }
            return d;
        }

        /// <summary>Steam feed_type 1 items are the developer's announcements; the others are press articles.</summary>
        private static async Task ReadNewsAsync(string appId, SteamGameDetails d, CancellationToken ct)
        {
            string json = await HttpClientService.Client
                .GetStringAsync(string.Format(NewsUrl, appId), ct).ConfigureAwait(false);
            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("appnews", out var news)
                || !news.TryGetProperty("newsitems", out var items) || items.ValueKind != JsonValueKind.Array)
                return;
            foreach (var item in items.EnumerateArray().OrderByDescending(i => i.TryGetProperty("date", out var t) ? t.GetInt64() : 0))
            {
                bool announcement = item.TryGetProperty("feed_type", out var ft) && ft.TryGetInt32(out var f) && f == 1;
                DateTime date = item.TryGetProperty("date", out var t) ? DateTimeOffset.FromUnixTimeSeconds(t.GetInt64()).UtcDateTime : default;
                if (announcement && d.NewsHeadline.Length == 0)
                {
                    d.NewsHeadline = Str(item, "title");
                    d.NewsLink = Str(item, "url");
                    d.LatestNewsDescription = PlainText(Str(item, "contents"));
                    d.NewsDate = date;
                }
                else if (!announcement && d.LatestArticleHeadline.Length == 0)
                {
                    d.LatestArticleHeadline = Str(item, "title");
                    d.LatestArticleLink = Str(item, "url");
                    d.LatestArticleDescription = PlainText(Str(item, "contents"));
                    d.LatestArticleDate = date;
                }
            }
        }

        private static string Str(JsonElement el, string name)
            => el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? string.Empty : string.Empty;

        private static string JoinStrings(JsonElement el, string name)
            => el.TryGetProperty(name, out var arr) && arr.ValueKind == JsonValueKind.Array
                ? string.Join(", ", arr.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()))
                : string.Empty;

        private static string JoinDescriptions(JsonElement el, string name)
            => el.TryGetProperty(name, out var arr) && arr.ValueKind == JsonValueKind.Array
                ? string.Join(", ", arr.EnumerateArray().Select(x => Str(x, "description")).Where(s => s.Length > 0))
                : string.Empty;

        private static string PlainText(string html)
            => string.IsNullOrEmpty(html) ? string.Empty : WebUtility.HtmlDecode(Regex.Replace(html, "<[^>]+>", " ")).Trim();

        private static string Normalize(string? value)
            => new string((value ?? string.Empty).Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
    }
}
