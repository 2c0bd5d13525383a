using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Helpers.Pulse;
using EvmeRen.Models;
using EvmeRen.Models.Pulse;
using EvmeRen.Services.GameAdding.Search;
using EvmeRen.Services.Server;

namespace EvmeRen.Services.Pulse
{
    /// <summary>
    /// News matcher for the Game window's news rail. Sources:
    /// <list type="number">
    /// <item><description><b>The Pulse wire, deep.</b> Pulls a window of wire stories and keeps every
    /// story whose headline names the game.</description></item>
    /// <item><description><b>Steam news for a Steam <c>appid</c>.</b> The appid can be resolved from the
    /// title via Steam's store search, then <see cref="PulseSteamGameNewsClient.GetNewsForAppAsync"/>
    /// supplies that game's own news.</description></item>
    /// <item><description><b>Server search.</b> Game news from
    /// <see cref="PulseFeedClient.GetGameNewsAsync"/>.</description></item>
    /// </list>
    /// </summary>
    public static class PulseGameSheetNewsFinder
    {
        /// <summary>
        /// Minimum length of the game's normalized title before the finder fires, so one-letter / empty
        /// titles never sweep the wire.
        /// </summary>
        public const int MinNameKeyLength = 3;

        /// <summary>
        /// Pull <paramref name="fetchDepth"/> wire stories and return every story with a link whose headline
        /// names the game (via numeral-insensitive <see cref="PulseHeadlineMatch.NamesGame"/>). Stories whose
        /// exact normalized <c>game_tags</c> entry equals the title rank first; each group is sorted
        /// newest-first.
        ///
        /// <para><b>Failure mode.</b> Soft-fails to an empty list when <c>PulseFeedClient.Current</c> is
        /// unset or the wire can't be reached.</para>
        /// </summary>
        public static async Task<List<PulseWireStory>> FindDeepAsync(string title, int fetchDepth)
        {
            var matched = new List<PulseWireStory>();
            string key = PulseTitleKey.Normalize(title);
            // The length floor is applied to the normalized key and again after numeral
            // canonicalization, since canonicalizing can shorten the key.
            if (key.Length < MinNameKeyLength) return matched;
            string matchKey = PulseNumeralKey.Canonicalize(key);
            if (matchKey.Length < MinNameKeyLength) return matched;

            var client = PulseFeedClient.Current;
            if (client == null) return matched;

            IReadOnlyList<PulseWireStory> wire;
            try
            {
                wire = await client.GetMoreStoriesAsync(fetchDepth).ConfigureAwait(false);
            }
            catch
            {
                return matched;
            }
            if (wire == null || wire.Count == 0) return matched;

            // Dedup by story id.
            var byId = new Dictionary<string, PulseWireStory>(StringComparer.Ordinal);
            foreach (PulseWireStory s in wire)
            {
                if (s == null) continue;
                string id = s.Id.ToString(CultureInfo.InvariantCulture);
                // The first story seen for an id wins. Later duplicates from the same pull are
                // ignored.
                if (!byId.ContainsKey(id)) byId[id] = s;
            }

            var scored = new List<(PulseWireStory Story, bool TagHit)>();
            foreach (var story in byId.Values)
            {
                if (story == null || string.IsNullOrWhiteSpace(story.Link)) continue;

                // Numeral-insensitive headline check.
                string headline = PulseNumeralKey.Canonicalize(PulseTitleKey.Normalize(story.Title));
                // Both sides go through the same normalize-then-canonicalize chain. A mismatch in
                // that chain would stop any headline from matching.
                if (!PulseHeadlineMatch.NamesGame(headline, matchKey)) continue;

                // Tag signal — exact normalized tag equality, not Contains, so a related game's title
                // doesn't count as a tag hit.
                bool tagged = story.GameTags != null &&
                              story.GameTags.Exists(t => string.Equals(t, key, StringComparison.Ordinal));

                scored.Add((story, tagged));
            }

            if (scored.Count == 0) return matched;

            // Tag hits first (newest-first), then headline-only hits (newest-first).
            scored.Sort((a, b) =>
            {
                if (a.TagHit != b.TagHit) return a.TagHit ? -1 : 1;
                // The arguments are reversed, b before a, so newer PublishedUtc sorts first within
                // each group.
                return b.Story.PublishedUtc.CompareTo(a.Story.PublishedUtc);
            });

            matched.AddRange(scored.Select(s => s.Story));
            return matched;
        }

        /// <summary>
        /// Resolves a Steam <c>appid</c> by searching Steam's store with the game title and accepting the
        /// first Steam hit with an all-digits id whose name normalizes to the same key. Caches the result
        /// (including the empty / not-on-Steam case) in <see cref="SteamAppIdByTitleCache"/> so re-opens
        /// are free.
        /// </summary>
        public static async Task<string> ResolveSteamAppIdByTitleAsync(string title, CancellationToken ct)
        {
            string wantedKey = PulseNumeralKey.Canonicalize(PulseTitleKey.Normalize(title));
            if (wantedKey.Length < MinNameKeyLength) return string.Empty;
            // The lock is released during the network call. Two concurrent look-ups for the same
            // title may both search, and the last write wins.
            lock (SteamAppIdByTitleLock)
            {
                if (SteamAppIdByTitleCache.TryGetValue(wantedKey, out string? cached)) return cached;
            }

            string resolved = await ResolveSteamAppIdByTitleUncachedAsync(title, wantedKey, ct).ConfigureAwait(false);
            // An empty result is cached too, so a title that isn't on Steam is never searched
            // again in this process.
            lock (SteamAppIdByTitleLock) { SteamAppIdByTitleCache[wantedKey] = resolved; }
            return resolved;
        }

        private static async Task<string> ResolveSteamAppIdByTitleUncachedAsync(string title, string wantedKey, CancellationToken ct)
        {
            // A missing search service returns empty, and that empty result is then cached for the
            // title.
            var search = App.Services?.GetService<SteamStoreSearchService>();
            if (search == null) return string.Empty;
            IReadOnlyList<GameSearchHit> hits;
            try { hits = await search.SearchAsync(title ?? string.Empty, ct).ConfigureAwait(false); }
            catch { return string.Empty; }
            if (hits == null || hits.Count == 0) return string.Empty;
            foreach (GameSearchHit hit in hits)
            {
                if (ct.IsCancellationRequested) return string.Empty;
                if (hit == null || hit.Storefront != GameStorefront.Steam) continue;
                string id = (hit.ExternalId ?? string.Empty).Trim();
                // Only non-empty, ASCII all-digit ids are accepted as appids. Other external ids
                // are skipped.
                if (id.Length == 0 || !IsAllDigits(id)) continue;
                string hitKey = PulseNumeralKey.Canonicalize(PulseTitleKey.Normalize(hit.Name));
                // The first Steam hit with an exactly equal canonical name wins. A hit whose name
                // is only similar is rejected.
                if (string.Equals(hitKey, wantedKey, StringComparison.Ordinal)) return id;
            }
            return string.Empty;
        }

        private static bool IsAllDigits(string s)
        {
            if (s.Length == 0) return false;
            foreach (var c in s) if (c < '0' || c > '9') return false;
            return true;
        }

        // Process-lifetime memo of "title" → "resolved Steam appid (empty when not on Steam)". Keys are the
        // normalized, numeral-canonicalized title.
        private static readonly Dictionary<string, string> SteamAppIdByTitleCache = new(StringComparer.Ordinal);
        private static readonly object SteamAppIdByTitleLock = new();

        /// <summary>
        /// Pull the game's own Steam news feed when its <c>appid</c> is known, up to
        /// <paramref name="max"/> items via <see cref="PulseSteamGameNewsClient"/>. The appid is the only
        /// match rule, so the headline never needs to name the game. Returns empty when the appid is empty,
        /// <paramref name="max"/> is not positive, or the Steam call fails.
        /// </summary>
        public static async Task<IReadOnlyList<PulseSteamNewsItem>> FindFromSteamAsync(string steamAppId, int max, CancellationToken ct)
        {
            string appId = (steamAppId ?? string.Empty).Trim();
            if (appId.Length == 0 || max <= 0) return Array.Empty<PulseSteamNewsItem>();
            try { return await PulseSteamGameNewsClient.GetNewsForAppAsync(appId, max, ct).ConfigureAwait(false); }
            catch { return Array.Empty<PulseSteamNewsItem>(); }
        }

        /// <summary>
        /// Game news for the open Game page from <see cref="PulseFeedClient.GetGameNewsAsync"/>, requested
        /// with <paramref name="max"/>. Soft-fails to an empty list when the client is unset or
        /// unreachable.
        /// </summary>
        public static async Task<List<PulseServerGameNewsItem>> FindFromServerSearchAsync(string title, int max, CancellationToken ct)
        {
            var empty = new List<PulseServerGameNewsItem>();
            if (string.IsNullOrWhiteSpace(title) || max <= 0) return empty;
            string key = PulseTitleKey.Normalize(title);
            // Only the length floor uses the normalized key. The raw title is what gets sent to
            // the server.
            if (key.Length < MinNameKeyLength) return empty; // same 3-char floor as the other matching passes
            var client = PulseFeedClient.Current;
            if (client == null) return empty;
            try
            {
                var items = await client.GetGameNewsAsync(title, max, ct).ConfigureAwait(false);
                return items == null ? empty : new List<PulseServerGameNewsItem>(items);
            }
            catch { return empty; }
        }
    }
}
