using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Helpers.Pulse;
using EvmeRen.Models.Pulse;

namespace EvmeRen.Services.Pulse.Discovery
{
    /// <summary>
    /// Reads Steam's public store lists (top sellers, new releases, specials) from the store's
    /// featured-categories endpoint, and store records from its app-details endpoint. The lists
    /// are cached for a short while; a failed read gives empty lists.
    /// </summary>
    public static class SteamStoreDiscoverySource
    {
        private const string FeaturedUrl = "https://store.steampowered.com/api/featuredcategories?cc=us&l=english";
        private static readonly TimeSpan CacheTtl = TimeSpan.FromMinutes(15);
        private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

        private static readonly object Lock = new();
        private static Dictionary<SteamDiscoveryPool, List<PulseDiscoveredGame>>? _pools;
        private static Dictionary<string, DateTime>? _deadlines;
        private static DateTime _fetchedUtc = DateTime.MinValue;

        /// <summary>One store list, in the store's order.</summary>
        public static async Task<List<PulseDiscoveredGame>> PoolAsync(SteamDiscoveryPool pool, CancellationToken ct, bool force = false)
        {
            await EnsureFetchedAsync(ct, force).ConfigureAwait(false);
            lock (Lock)
                return _pools != null && _pools.TryGetValue(pool, out var list) ? new List<PulseDiscoveredGame>(list) : new List<PulseDiscoveredGame>();
        }

        /// <summary>Every listed game, each once, in pool order (top sellers, new releases, specials).</summary>
        public static async Task<List<PulseDiscoveredGame>> AllAsync(CancellationToken ct)
        {
            var all = new List<PulseDiscoveredGame>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (SteamDiscoveryPool pool in Enum.GetValues(typeof(SteamDiscoveryPool)))
                foreach (var g in await PoolAsync(pool, ct).ConfigureAwait(false))
                    if (seen.Add(g.SteamAppId)) all.Add(g);
            return all;
        }

        /// <summary>Listed games whose price is zero right now (a 100% discount).</summary>
        public static async Task<List<PulseDiscoveredGame>> FreeRightNowAsync(CancellationToken ct)
            => (await AllAsync(ct).ConfigureAwait(false)).Where(g => g.IsFree).ToList();

        /// <summary>Sale end times of the listed games, by app id.</summary>
        internal static async Task<IReadOnlyDictionary<string, DateTime>> DeadlinesAsync(CancellationToken ct, bool force)
        {
            await EnsureFetchedAsync(ct, force).ConfigureAwait(false);
            lock (Lock)
                return _deadlines == null ? new Dictionary<string, DateTime>() : new Dictionary<string, DateTime>(_deadlines);
        }

        private static async Task EnsureFetchedAsync(CancellationToken ct, bool force)
        {
            lock (Lock)
                if (!force && _pools != null && DateTime.UtcNow - _fetchedUtc < CacheTtl) return;
            try
            {
                using var resp = await Http.GetAsync(FeaturedUrl, ct).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode) return;
                string body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                var (pools, deadlines) = ParseFeatured(body);
                lock (Lock)
                {
                    _pools = pools;
                    _deadlines = deadlines;
                    _fetchedUtc = DateTime.UtcNow;
                }
            }
            catch { /* an outage leaves the previous lists */ }
        }

        /// <summary>
        /// Parses the featured-categories body: the "top_sellers", "new_releases" and "specials"
        /// sections, each with an "items" array of {id, name, final_price, discount_percent,
        /// header_image, large_capsule_image, discount_expiration}.
        /// </summary>
        public static (Dictionary<SteamDiscoveryPool, List<PulseDiscoveredGame>> Pools, Dictionary<string, DateTime> Deadlines)
            ParseFeatured(string body)
        {
            var pools = new Dictionary<SteamDiscoveryPool, List<PulseDiscoveredGame>>();
            var deadlines = new Dictionary<string, DateTime>(StringComparer.Ordinal);
            using var doc = JsonDocument.Parse(body);
            foreach (var (pool, key) in new[]
                     {
                         (SteamDiscoveryPool.TopSellers, "top_sellers"),
                         (SteamDiscoveryPool.NewReleases, "new_releases"),
                         (SteamDiscoveryPool.Specials, "specials"),
                     })
            {
                var list = new List<PulseDiscoveredGame>();
                pools[pool] = list;
                if (!doc.RootElement.TryGetProperty(key, out var section)
                    || !section.TryGetProperty("items", out var items)
                    || items.ValueKind != JsonValueKind.Array) continue;
                foreach (var item in items.EnumerateArray())
                {
                    var game = ParseItem(item);
                    if (game == null || list.Any(g => g.SteamAppId == game.SteamAppId)) continue;
                    list.Add(game);
                    if (item.TryGetProperty("discount_expiration", out var exp) && exp.ValueKind == JsonValueKind.Number
                        && exp.TryGetInt64(out long unix) && unix > 0)
                        deadlines[game.SteamAppId] = DateTimeOffset.FromUnixTimeSeconds(unix).UtcDateTime;
                }
            }
            return (pools, deadlines);
        }

        private static PulseDiscoveredGame? ParseItem(JsonElement item)
        {
            if (!item.TryGetProperty("id", out var idEl) || !idEl.TryGetInt64(out long id) || id <= 0) return null;
            string name = Str(item, "name");
            if (name.Length == 0) return null;
            string appId = id.ToString(CultureInfo.InvariantCulture);
            int? price = item.TryGetProperty("final_price", out var p) && p.ValueKind == JsonValueKind.Number && p.TryGetInt32(out int cents)
                ? cents : null;
            int discount = item.TryGetProperty("discount_percent", out var d) && d.ValueKind == JsonValueKind.Number ? d.GetInt32() : 0;
            string image = Str(item, "header_image");
            if (image.Length == 0) image = Str(item, "large_capsule_image");
            return new PulseDiscoveredGame
            {
                Title = name,
                NormalizedTitle = PulseTitleKey.Normalize(name),
                SteamAppId = appId,
                StorePageUrl = "https://store.steampowered.com/app/" + appId + "/",
                BestImageUrl = image,
                PriceCents = price,
                DiscountPercent = discount,
                // Only a paid game marked down to nothing counts; a free-to-play listing has no discount.
                IsFree = price == 0 && discount >= 100,
            };
        }

        private static string Str(JsonElement el, string name) =>
            el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? (v.GetString() ?? string.Empty).Trim() : string.Empty;
    }

    /// <summary>When each Steam promotion on the store lists ends, by app id.</summary>
    public static class SteamPromoDeadlineSource
    {
        public static Task<IReadOnlyDictionary<string, DateTime>> DeadlinesAsync(CancellationToken ct, bool force = false)
            => SteamStoreDiscoverySource.DeadlinesAsync(ct, force);
    }
}
