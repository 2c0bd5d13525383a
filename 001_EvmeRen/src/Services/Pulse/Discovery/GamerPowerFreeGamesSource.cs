using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Helpers.Pulse;
using EvmeRen.Models.Pulse;

namespace EvmeRen.Services.Pulse.Discovery
{
    /// <summary>
    /// Free-to-keep game giveaways from the public GamerPower giveaway list. Only active game
    /// giveaways on a store Pulse knows are kept; a failed read gives an empty list.
    /// </summary>
    public static class GamerPowerFreeGamesSource
    {
        private const string Url = "https://www.gamerpower.com/api/giveaways?type=game";

        /// <summary>
        /// Giveaway rows get ids offset by this amount, apart from server rows and the Steam rows
        /// of <see cref="PulseFreeGameAggregator"/>.
        /// </summary>
        private const long IdOffset = 5000000000L;

        private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

        public static async Task<List<PulseFreeGame>> FetchAsync(CancellationToken ct)
        {
            try
            {
                using var resp = await Http.GetAsync(Url, ct).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode) return new List<PulseFreeGame>();
                string body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                return Parse(body);
            }
            catch { return new List<PulseFreeGame>(); }
        }

        /// <summary>
        /// Parses the giveaway array: {id, title, worth ("$19.99" or "N/A"), image,
        /// open_giveaway_url, platforms ("PC, Epic Games Store"), end_date ("yyyy-MM-dd HH:mm:ss"
        /// UTC or "N/A"), type, status}.
        /// </summary>
        public static List<PulseFreeGame> Parse(string body)
        {
            var list = new List<PulseFreeGame>();
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return list;
            foreach (var item in doc.RootElement.EnumerateArray())
            {
                string title = Str(item, "title");
                string url = Str(item, "open_giveaway_url");
                if (title.Length == 0 || url.Length == 0) continue;
                if (!string.Equals(Str(item, "type"), "Game", StringComparison.OrdinalIgnoreCase)) continue;
                string status = Str(item, "status");
                if (status.Length > 0 && !string.Equals(status, "Active", StringComparison.OrdinalIgnoreCase)) continue;
                string store = StoreOf(Str(item, "platforms"));
                if (store.Length == 0) continue;
                long id = item.TryGetProperty("id", out var idEl) && idEl.TryGetInt64(out long raw) ? raw : 0;

                list.Add(new PulseFreeGame
                {
                    Id = IdOffset + id,
                    Title = CleanTitle(title),
                    NormalizedTitle = PulseTitleKey.Normalize(CleanTitle(title)),
                    Store = store,
                    Kind = "keep",
                    Url = url,
                    ImageUrl = Str(item, "image"),
                    WorthCents = WorthCents(Str(item, "worth")),
                    EndsUtc = EndsUtc(Str(item, "end_date")),
                });
            }
            return list;
        }

        /// <summary>The first store token the platform list names; empty for anything else.</summary>
        private static string StoreOf(string platforms)
        {
            foreach (var raw in platforms.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                string p = raw.ToLowerInvariant();
                if (p.StartsWith("steam", StringComparison.Ordinal)) return "Steam";
                if (p.StartsWith("epic", StringComparison.Ordinal)) return "Epic";
                if (p.StartsWith("gog", StringComparison.Ordinal)) return "GOG";
                if (p.StartsWith("itch", StringComparison.Ordinal)) return "itch";
                if (p.StartsWith("ubisoft", StringComparison.Ordinal)) return "Ubisoft";
                if (p.StartsWith("ea ", StringComparison.Ordinal) || p == "origin") return "EA";
                if (p.StartsWith("battle", StringComparison.Ordinal)) return "Battlenet";
            }
            return string.Empty;
        }

        /// <summary>Giveaway titles carry a trailing "Giveaway" or "(Epic Games) Giveaway".</summary>
        private static string CleanTitle(string title)
        {
            string t = title.Trim();
            if (t.EndsWith(" Giveaway", StringComparison.OrdinalIgnoreCase)) t = t[..^" Giveaway".Length].TrimEnd();
            int paren = t.LastIndexOf(" (", StringComparison.Ordinal);
            if (paren > 0 && t.EndsWith(")", StringComparison.Ordinal)) t = t[..paren].TrimEnd();
            return t;
        }

        private static int? WorthCents(string worth)
        {
            string digits = worth.Replace("$", string.Empty).Trim();
            return decimal.TryParse(digits, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal value) && value > 0
                ? (int)Math.Round(value * 100m) : null;
        }

        private static DateTime? EndsUtc(string endDate) =>
            DateTime.TryParseExact(endDate, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var end) ? end : null;

        private static string Str(JsonElement el, string name) =>
            el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? (v.GetString() ?? string.Empty).Trim() : string.Empty;
    }
}
