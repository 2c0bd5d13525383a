using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace EvmeRen.Helpers
{
    /// <summary>
    /// Store details and news for a Steam app from Steam's public (keyless) endpoints: the store
    /// search to find an app by title, appdetails for the store page facts and GetNewsForApp for
    /// the latest announcement and press article.
    /// </summary>
    public static class SteamMetadataHelper
    {
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

        /// <summary>What the store and news feeds say about one app. Blank strings and default dates mean unknown.</summary>
        public sealed class SteamGameDetails
        {
            public string AppId { get; set; } = string.Empty;
            public string Name { get; set; } = string.Empty;
            public string Type { get; set; } = string.Empty;
            public string Description { get; set; } = string.Empty;
            public string Developer { get; set; } = string.Empty;
            public string Publisher { get; set; } = string.Empty;
            public string Genre { get; set; } = string.Empty;
            public string ReleaseDate { get; set; } = string.Empty;
            public string MetacriticScore { get; set; } = string.Empty;
            public string MetacriticUrl { get; set; } = string.Empty;
            public string GamePrice { get; set; } = string.Empty;
            public string GameWebsite { get; set; } = string.Empty;
            public string ControllerSupport { get; set; } = string.Empty;
            public string GameMode { get; set; } = string.Empty;
            public string GameModes { get; set; } = string.Empty;
            public bool SupportsPlayingTogether { get; set; }
            public string HeaderImageUrl { get; set; } = string.Empty;
            public string BackgroundImageUrl { get; set; } = string.Empty;
            public int TotalAchievements { get; set; }
            public string NewsHeadline { get; set; } = string.Empty;
            public string NewsLink { get; set; } = string.Empty;
            public string LatestNewsDescription { get; set; } = string.Empty;
            public DateTime NewsDate { get; set; }
            public string LatestArticleHeadline { get; set; } = string.Empty;
            public string LatestArticleLink { get; set; } = string.Empty;
            public string LatestArticleDescription { get; set; } = string.Empty;
            public DateTime LatestArticleDate { get; set; }
        }

        /// <summary>
        /// Finds the app whose store name best matches the title and returns its details with
        /// news; null for a blank title, no store hit or a failed lookup.
        /// </summary>
        public static async Task<SteamGameDetails?> FetchSteamDetailsAsync(string? gameTitle)
        {
            if (string.IsNullOrWhiteSpace(gameTitle)) return null;
            string? appId = await FindAppIdAsync(gameTitle).ConfigureAwait(false);
            if (string.IsNullOrEmpty(appId)) return null;
            var details = await FetchByAppIdAsync(appId).ConfigureAwait(false);
            if (details != null) await FillNewsAsync(appId, details).ConfigureAwait(false);
            return details;
        }

        /// <summary>The app id of the store search hit whose name matches the title best; null when none is close.</summary>
        public static async Task<string?> FindAppIdAsync(string gameTitle)
        {
            try
            {
                string url = "https://store.steampowered.com/api/storesearch/?term=" + Uri.EscapeDataString(gameTitle.Trim()) + "&l=english&cc=US";
                string json = await Http.GetStringAsync(url).ConfigureAwait(false);
                using var doc = JsonDocument.Parse(json);
                if (!doc.RootElement.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Array) return null;
                string wanted = Compact(gameTitle);
                string? prefix = null;
                foreach (var item in items.EnumerateArray())
                {
                    if (!item.TryGetProperty("id", out var idEl) || !item.TryGetProperty("name", out var nameEl)) continue;
                    string id = idEl.ValueKind == JsonValueKind.Number ? idEl.GetInt64().ToString(CultureInfo.InvariantCulture) : idEl.GetString() ?? string.Empty;
                    string name = Compact(nameEl.GetString());
                    if (id.Length == 0 || name.Length == 0) continue;
                    if (name == wanted) return id;
                    if (prefix == null && (name.StartsWith(wanted, StringComparison.Ordinal) || wanted.StartsWith(name, StringComparison.Ordinal))) prefix = id;
                }
                return prefix;
            }
            catch { return null; }
        }

        /// <summary>appdetails for one app, parsed; null when the store has no entry.</summary>
        public static async Task<SteamGameDetails?> FetchByAppIdAsync(string appId)
        {
            if (string.IsNullOrWhiteSpace(appId)) return null;
            try
            {
                string url = "https://store.steampowered.com/api/appdetails?appids=" + Uri.EscapeDataString(appId.Trim()) + "&l=english&cc=us";
                string json = await Http.GetStringAsync(url).ConfigureAwait(false);
                return ParseAppDetails(json, appId.Trim());
            }
            catch { return null; }
        }

        /// <summary>Parses an appdetails response body for the app id; null when it reports no success.</summary>
        public static SteamGameDetails? ParseAppDetails(string json, string appId)
        {
            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty(appId, out var entry)) return null;
            if (!entry.TryGetProperty("success", out var ok) || ok.ValueKind != JsonValueKind.True) return null;
            if (!entry.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Object) return null;

            var d = new SteamGameDetails { AppId = appId };
            d.Name = Str(data, "name");
            d.Type = Str(data, "type");
            d.Description = UtilityHelpers.StripHtmlTags(Str(data, "short_description"));
            d.Developer = JoinStrings(data, "developers");
            d.Publisher = JoinStrings(data, "publishers");
            d.Genre = JoinDescriptions(data, "genres");
            d.GameWebsite = Str(data, "website");
            d.HeaderImageUrl = Str(data, "header_image");
            d.BackgroundImageUrl = Str(data, "background_raw") is { Length: > 0 } raw ? raw : Str(data, "background");
            if (data.TryGetProperty("release_date", out var rd) && rd.ValueKind == JsonValueKind.Object)
            {
                string date = Str(rd, "date");
                if (date.Length > 0) d.ReleaseDate = UtilityHelpers.NormalizeDateFormat(date);
            }
            if (data.TryGetProperty("metacritic", out var mc) && mc.ValueKind == JsonValueKind.Object)
            {
                if (mc.TryGetProperty("score", out var score) && score.ValueKind == JsonValueKind.Number)
                    d.MetacriticScore = score.GetInt32().ToString(CultureInfo.InvariantCulture);
                d.MetacriticUrl = Str(mc, "url");
            }
            if (data.TryGetProperty("is_free", out var free) && free.ValueKind == JsonValueKind.True) d.GamePrice = "Free";
            else if (data.TryGetProperty("price_overview", out var price) && price.ValueKind == JsonValueKind.Object)
                d.GamePrice = Str(price, "final_formatted");
            string controller = Str(data, "controller_support");
            d.ControllerSupport = controller == "full" ? "FULL" : controller == "partial" ? "PARTIAL" : string.Empty;
            if (data.TryGetProperty("categories", out var cats) && cats.ValueKind == JsonValueKind.Array)
            {
                var facts = new GameModeFacts();
                foreach (var cat in cats.EnumerateArray())
                {
                    if (!cat.TryGetProperty("id", out var idEl) || idEl.ValueKind != JsonValueKind.Number) continue;
                    facts.ReadSteamCategory(idEl.GetInt32(), Str(cat, "description"));
                }
                if (!facts.IsEmpty)
                {
                    d.GameMode = facts.ToDisplayToken();
                    d.GameModes = facts.ToDetailTokens();
                    d.SupportsPlayingTogether = facts.PlaysTogether;
                }
            }
            if (data.TryGetProperty("achievements", out var ach) && ach.ValueKind == JsonValueKind.Object
                && ach.TryGetProperty("total", out var total) && total.ValueKind == JsonValueKind.Number)
                d.TotalAchievements = total.GetInt32();
            return d;
        }

        /// <summary>
        /// Fills the latest official announcement (News*) and the latest outside article
        /// (LatestArticle*) from GetNewsForApp. Failures leave the fields as they were.
        /// </summary>
        public static async Task FillNewsAsync(string appId, SteamGameDetails details)
        {
            if (string.IsNullOrWhiteSpace(appId) || details == null) return;
            try
            {
                string url = "https://api.steampowered.com/ISteamNews/GetNewsForApp/v2/?appid=" + Uri.EscapeDataString(appId.Trim()) + "&count=10&maxlength=400&format=json";
                string json = await Http.GetStringAsync(url).ConfigureAwait(false);
                ParseNews(json, details);
            }
            catch { }
        }

        public static void ParseNews(string json, SteamGameDetails details)
        {
            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("appnews", out var appnews)
                || !appnews.TryGetProperty("newsitems", out var items) || items.ValueKind != JsonValueKind.Array) return;
            bool haveNews = false, haveArticle = false;
            foreach (var item in items.EnumerateArray())
            {
                bool external = item.TryGetProperty("is_external_url", out var ext) && ext.ValueKind == JsonValueKind.True
                                && !string.Equals(Str(item, "feedname"), "steam_community_announcements", StringComparison.OrdinalIgnoreCase);
                DateTime date = item.TryGetProperty("date", out var dt) && dt.ValueKind == JsonValueKind.Number
                    ? DateTimeOffset.FromUnixTimeSeconds(dt.GetInt64()).UtcDateTime : default;
                string title = Str(item, "title"), link = Str(item, "url"), text = UtilityHelpers.StripHtmlTags(Str(item, "contents"));
                if (!external && !haveNews)
                {
                    details.NewsHeadline = title; details.NewsLink = link; details.LatestNewsDescription = text; details.NewsDate = date;
                    haveNews = true;
                }
                else if (external && !haveArticle)
                {
                    details.LatestArticleHeadline = title; details.LatestArticleLink = link; details.LatestArticleDescription = text; details.LatestArticleDate = date;
                    haveArticle = true;
                }
                if (haveNews && haveArticle) break;
            }
        }

        private static string Str(JsonElement obj, string name)
            => obj.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? (p.GetString() ?? string.Empty).Trim() : string.Empty;

        private static string JoinStrings(JsonElement obj, string name)
            => obj.TryGetProperty(name, out var arr) && arr.ValueKind == JsonValueKind.Array
                ? string.Join(", ", arr.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.String).Select(e => e.GetString()).Where(s => !string.IsNullOrWhiteSpace(s)))
                : string.Empty;

        private static string JoinDescriptions(JsonElement obj, string name)
            => obj.TryGetProperty(name, out var arr) && arr.ValueKind == JsonValueKind.Array
                ? string.Join(", ", arr.EnumerateArray().Select(e => Str(e, "description")).Where(s => s.Length > 0))
                : string.Empty;

        private static string Compact(string? s)
        {
            if (string.IsNullOrEmpty(s)) return string.Empty;
            var chars = s.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray();
            return new string(chars);
        }
    }
}
