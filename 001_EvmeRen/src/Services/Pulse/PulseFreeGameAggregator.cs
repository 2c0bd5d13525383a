/*
 * Builds the free-game list from server rows first, then adds GamerPower giveaway rows and then
 * Steam's currently-free titles, skipping any row whose title key was already seen. ExternalAsync
 * gathers the external rows and returns them from a two-minute cache unless force is set. Steam
 * rows become PulseFreeGame rows with an offset Id, a "keep" kind and an end time looked up from
 * promo deadlines. Each external source is fetched inside its own try, so one failing source does
 * not drop the other.
 */
using EvmeRen.Models.Pulse;
using EvmeRen.Services.Pulse.Discovery;

namespace EvmeRen.Services.Pulse
{
    /// <summary>
    /// Merges the server's free-game rows with giveaway rows and Steam's currently-free titles,
    /// fetched directly from their sources. Rows are de-duplicated by normalized title; the external
    /// results are cached for a short while.
    /// </summary>
    public sealed class PulseFreeGameAggregator
    {
        public static PulseFreeGameAggregator Instance { get; } = new PulseFreeGameAggregator();
        private readonly object _lock = new object();
        private List<PulseFreeGame> _cached;
        private DateTime _cachedAtUtc = DateTime.MinValue;
        private static readonly TimeSpan CacheTtl = TimeSpan.FromMinutes(2);
        /// <summary>
        /// Added to the Steam app id to form the row Id; app 730 becomes 4000000730.
        /// </summary>
        private const long SteamIdOffset = 4000000000L;

        /// <summary>
        /// Server rows win title clashes because they are merged first, so a server "Foo" and a
        /// giveaway "Foo" yield only the server row.
        /// </summary>
        public async Task<List<PulseFreeGame>> BuildAsync(IEnumerable<PulseFreeGame> serverRows, CancellationToken ct = default, bool force = false)
        {
            var merged = new List<PulseFreeGame>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            Merge(merged, seen, serverRows);
            List<PulseFreeGame> extra = await ExternalAsync(ct, force).ConfigureAwait(false);
            Merge(merged, seen, extra);
            return merged;
        }

        private async Task<List<PulseFreeGame>> ExternalAsync(CancellationToken ct, bool force = false)
        {
            if (!force)
            {
                lock (_lock)
                {
                    // The cached list is returned while it is younger than CacheTtl, unless force
                    // bypasses it.
                    if (_cached != null && (DateTime.UtcNow - _cachedAtUtc) < CacheTtl) return _cached;
                }
            }

            var found = new List<PulseFreeGame>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            try
            {
                // Giveaways are merged before Steam rows, so a giveaway beats a Steam title with
                // the same key.
                List<PulseFreeGame> giveaways = await GamerPowerFreeGamesSource.FetchAsync(ct).ConfigureAwait(false);
                Merge(found, seen, giveaways);
            }
            catch { }
            try
            {
                List<PulseDiscoveredGame> steamFree = await SteamStoreDiscoverySource.FreeRightNowAsync(ct).ConfigureAwait(false);
                // force is also passed to the deadline source.
                IReadOnlyDictionary<string, DateTime> deadlines = await SteamPromoDeadlineSource.DeadlinesAsync(ct, force).ConfigureAwait(false);
                Merge(found, seen, FromDiscovered(steamFree, deadlines));
            }
            catch { }

            // An empty result is not cached, so the next call tries the sources again instead of
            // holding an empty list for two minutes.
            if (found.Count > 0)
            {
                lock (_lock)
                {
                    _cached = found;
                    _cachedAtUtc = DateTime.UtcNow;
                }
            }
            return found;
        }

        private static List<PulseFreeGame> FromDiscovered(List<PulseDiscoveredGame> rows, IReadOnlyDictionary<string, DateTime> deadlines)
        {
            var list = new List<PulseFreeGame>();
            if (rows == null) return list;
            foreach (var d in rows)
            {
                // Skips rows with an empty app id or title, and rows not marked free.
                if (d == null || d.SteamAppId.Length == 0 || d.Title.Length == 0) continue;
                if (!d.IsFree) continue;
                list.Add(new PulseFreeGame
                {
                    Id = SteamIdOffset + SafeAppId(d.SteamAppId),
                    Title = d.Title,
                    NormalizedTitle = d.NormalizedTitle.Length > 0 ? d.NormalizedTitle : Helpers.Pulse.PulseTitleKey.Normalize(d.Title),
                    Store = "Steam",
                    Kind = "keep",
                    Url = d.StorePageUrl,
                    ImageUrl = d.BestImageUrl,
                    SteamAppId = d.SteamAppId,
                    WorthCents = null,
                    EndsUtc = DeadlineFor(deadlines, d.SteamAppId)
                });
            }
            return list;
        }

        private static DateTime? DeadlineFor(IReadOnlyDictionary<string, DateTime> deadlines, string appId)
        {
            // Returns null when there are no deadlines or no entry for the trimmed app id.
            if (deadlines == null || deadlines.Count == 0 || string.IsNullOrWhiteSpace(appId)) return null;
            return deadlines.TryGetValue(appId.Trim(), out DateTime utc) ? utc : (DateTime?)null;
        }

        private static long SafeAppId(string appId)
        {
            // A positive numeric id is used as is. Anything else falls back to the string's hash
            // code, cast to long before Math.Abs so int.MinValue cannot overflow.
            if (long.TryParse(appId, out long parsed) && parsed > 0) return parsed;
            return Math.Abs((long)appId.GetHashCode());
        }

        private static void Merge(List<PulseFreeGame> into, HashSet<string> seen, IEnumerable<PulseFreeGame> rows)
        {
            if (rows == null) return;
            foreach (var row in rows)
            {
                if (row == null || string.IsNullOrWhiteSpace(row.Title)) continue;
                // The key is NormalizedTitle when present, otherwise Normalize(Title), and the
                // lowercased trimmed title if that is empty. The first row for a key wins.
                string key = string.IsNullOrWhiteSpace(row.NormalizedTitle) ? Helpers.Pulse.PulseTitleKey.Normalize(row.Title) : row.NormalizedTitle;
                if (key.Length == 0) key = row.Title.Trim().ToLowerInvariant();
                if (!seen.Add(key)) continue;
                into.Add(row);
            }
        }
    }
}
