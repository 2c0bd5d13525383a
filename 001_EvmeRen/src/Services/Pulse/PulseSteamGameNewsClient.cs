using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Models.Pulse;

namespace EvmeRen.Services.Pulse
{
    /// <summary>
    /// A game's own news from the public Steam Web API (ISteamNews/GetNewsForApp), newest first.
    /// Items without a title or link are dropped.
    /// </summary>
    public static class PulseSteamGameNewsClient
    {
        private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

        public static async Task<IReadOnlyList<PulseSteamNewsItem>> GetNewsForAppAsync(string appId, int max, CancellationToken ct)
        {
            string id = (appId ?? string.Empty).Trim();
            if (id.Length == 0 || max <= 0) return Array.Empty<PulseSteamNewsItem>();
            string url = "https://api.steampowered.com/ISteamNews/GetNewsForApp/v0002/?appid=" + Uri.EscapeDataString(id)
                         + "&count=" + max.ToString(CultureInfo.InvariantCulture) + "&maxlength=500";
            using var resp = await Http.GetAsync(url, ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) return Array.Empty<PulseSteamNewsItem>();
            string body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            return Parse(body, max);
        }

        /// <summary>Parses appnews.newsitems: {gid, title, url, contents, feedlabel, date (unix seconds)}.</summary>
        public static List<PulseSteamNewsItem> Parse(string body, int max)
        {
            var list = new List<PulseSteamNewsItem>();
            using var doc = JsonDocument.Parse(body);
            if (!doc.RootElement.TryGetProperty("appnews", out var news)
                || !news.TryGetProperty("newsitems", out var items)
                || items.ValueKind != JsonValueKind.Array) return list;
            foreach (var item in items.EnumerateArray())
            {
                if (list.Count >= max) break;
                string title = Str(item, "title").Trim();
                string link = Str(item, "url").Trim();
                if (title.Length == 0 || link.Length == 0) continue;
                var entry = new PulseSteamNewsItem
                {
                    Id = Str(item, "gid"),
                    Title = title,
                    Link = link,
                    Contents = Str(item, "contents"),
                    SourceName = Str(item, "feedlabel"),
                };
                if (item.TryGetProperty("date", out var date) && date.TryGetInt64(out long unix) && unix > 0)
                {
                    entry.PublishedUtc = DateTimeOffset.FromUnixTimeSeconds(unix).UtcDateTime;
                    entry.HasPublishDate = true;
                }
                list.Add(entry);
            }
            list.Sort((a, b) => b.PublishedUtc.CompareTo(a.PublishedUtc));
            return list;
        }

        private static string Str(JsonElement el, string name) =>
            el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? string.Empty : string.Empty;
    }
}
