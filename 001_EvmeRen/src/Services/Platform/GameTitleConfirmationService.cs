/*
 * Decides whether a game title is real by searching three storefront services and accepting the
 * first result name that fuzzily matches closely enough. ConfirmAsync walks the candidate titles
 * in order, consults a per-instance cache, and calls TryMatchAsync for each title. TryMatchAsync
 * tries the spellings built by BuildQueryVariants and queries all three stores in parallel for
 * each spelling. A store failure is reported as transient, so a negative answer is cached only
 * when every store actually answered.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Helpers;
using EvmeRen.Models;
using EvmeRen.Services.GameAdding.Search;

namespace EvmeRen.Services.Platform
{
    public class GameTitleConfirmationService
    {
        /// <summary>
        /// One client shared by every instance built with the parameterless constructor; its 12
        /// second timeout sits above the 10 second per-lookup cancel, so the per-lookup limit
        /// normally fires first.
        /// </summary>
        private static readonly HttpClient SharedHttp = CreateHttpClient();
        private static readonly TimeSpan PerLookupTimeout = TimeSpan.FromSeconds(10);

        /// <summary>
        /// Each pair is tried both ways: the word replaced by the symbol, and the symbol spelled
        /// out as the word.
        /// </summary>
        private static readonly (string Word, string Symbol)[] SymbolEquivalents =
        [
            ("delta", "Δ"), ("and", "&"), ("plus", "+"),
        ];

        private readonly SteamStoreSearchService _steam;
        private readonly EpicStoreSearchService _epic;
        private readonly GogStoreSearchService _gog;
        /// <summary>
        /// Keyed by the trimmed candidate title, case-insensitive; holds confirmed hits and
        /// definite misses, never outcomes where a store failed.
        /// </summary>
        private readonly ConcurrentDictionary<string, (bool Confirmed, string Matched)> _cache =
            new(StringComparer.OrdinalIgnoreCase);

        public GameTitleConfirmationService()
            : this(new SteamStoreSearchService(SharedHttp),
                   new EpicStoreSearchService(SharedHttp),
                   new GogStoreSearchService(SharedHttp))
        {
        }

        public GameTitleConfirmationService(SteamStoreSearchService steam, EpicStoreSearchService epic, GogStoreSearchService gog)
        {
            _steam = steam ?? throw new ArgumentNullException(nameof(steam));
            _epic = epic ?? throw new ArgumentNullException(nameof(epic));
            _gog = gog ?? throw new ArgumentNullException(nameof(gog));
        }

        private static HttpClient CreateHttpClient()
        {
            var http = new HttpClient { Timeout = TimeSpan.FromSeconds(12) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("EvmeRen/1.0");
            return http;
        }

        public async Task<(bool Confirmed, string Matched)> ConfirmAsync(
            IReadOnlyList<string> candidateTitles,
            CancellationToken ct = default)
        {
            if (candidateTitles == null) return (false, "");

            var tried = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var raw in candidateTitles)
            {
                var title = (raw ?? "").Trim();
                // Titles shorter than two characters and case-insensitive repeats are skipped.
                if (title.Length < 2) continue;
                if (!tried.Add(title)) continue;

                if (_cache.TryGetValue(title, out var cached))
                {
                    // A cached miss moves on to the next candidate instead of ending the search.
                    if (!cached.Confirmed) continue;
                    return cached;
                }

                var (matched, transient) = await TryMatchAsync(title, ct).ConfigureAwait(false);
                if (!string.IsNullOrEmpty(matched))
                {
                    var hit = (true, matched);
                    _cache[title] = hit;
                    return hit;
                }
                // A miss is remembered only when no store failed, so network errors or timeouts
                // get retried on a later call.
                if (!transient) _cache[title] = (false, "");
            }

            return (false, "");
        }

        private async Task<(string Matched, bool Transient)> TryMatchAsync(string title, CancellationToken ct)
        {
            var anyTransient = false;
            foreach (var query in BuildQueryVariants(title))
            {
                // Each spelling gets a fresh 10 second limit linked to the caller's token, and
                // cancelling either one stops all three searches for that spelling.
                using var timeout = new CancellationTokenSource(PerLookupTimeout);
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, timeout.Token);

                var steamTask = SafeSearch(() => _steam.SearchAsync(query, linked.Token));
                var epicTask = SafeSearch(() => _epic.SearchAsync(query, linked.Token));
                var gogTask = SafeSearch(() => _gog.SearchAsync(query, linked.Token));
                await Task.WhenAll(steamTask, epicTask, gogTask).ConfigureAwait(false);

                // Results are checked in Steam, Epic, GOG order, so the Steam hit wins when
                // several stores match; because SafeSearch also catches cancellation, a cancelled
                // caller token shows up here as a transient failure, not an exception.
                foreach (var (hits, ok) in new[] { steamTask.Result, epicTask.Result, gogTask.Result })
                {
                    if (!ok) { anyTransient = true; continue; }
                    foreach (var hit in hits)
                    {
                        if (string.IsNullOrWhiteSpace(hit.Name)) continue;
                        if (FuzzyMatch.IsStrongMatch(title, hit.Name, 0.8))
                            return (hit.Name, false);
                    }
                }
            }
            return (null, anyTransient);
        }

        private static IReadOnlyList<string> BuildQueryVariants(string title)
        {
            // Example: 'Star Wars: Delta Squad' yields 'Star Wars: Delta Squad', 'Star Wars: Δ
            // Squad' and 'Star Wars'; the spelled-out form equals the original and is dropped as a
            // duplicate.
            var variants = new List<string>();
            Add(title);
            foreach (var (word, symbol) in SymbolEquivalents)
            {
                Add(ReplaceWholeWord(title, word, symbol));
                Add(CollapseSpaces((title ?? "").Replace(symbol, " " + word + " ")));
            }
            var core = CoreTitle(title);
            if (!string.IsNullOrWhiteSpace(core) &&
                !string.Equals(core, CollapseSpaces(title), StringComparison.OrdinalIgnoreCase))
                Add(core);
            return variants;

            // Normalises spaces, drops results under two characters and skips case-insensitive
            // duplicates, keeping first-seen order.
            void Add(string s)
            {
                s = CollapseSpaces(s ?? "");
                if (s.Length < 2) return;
                foreach (var existing in variants)
                    if (string.Equals(existing, s, StringComparison.OrdinalIgnoreCase)) return;
                variants.Add(s);
            }
        }

        private static string ReplaceWholeWord(string input, string word, string symbol)
        {
            if (string.IsNullOrEmpty(input) || string.IsNullOrEmpty(word)) return input ?? "";
            try
            {
                // The lookarounds require no letter or digit on either side, so 'Island and Sea'
                // becomes 'Island & Sea' while the 'and' inside 'Island' stays.
                return Regex.Replace(
                    input,
                    @"(?<![A-Za-z0-9])" + Regex.Escape(word) + @"(?![A-Za-z0-9])",
                    symbol,
                    RegexOptions.IgnoreCase);
            }
            catch { return input; }
        }

        /// <summary>
        /// Cuts at the first colon, then at a spaced hyphen, en dash or em dash, each only when it
        /// sits past index 1; 'Game - Deluxe Edition' gives 'Game'.
        /// </summary>
        private static string CoreTitle(string title)
        {
            var s = (title ?? "").Trim();
            var colon = s.IndexOf(':');
            if (colon > 1) s = s[..colon];
            foreach (var sep in new[] { " - ", " – ", " — " })
            {
                var idx = s.IndexOf(sep, StringComparison.Ordinal);
                if (idx > 1) s = s[..idx];
            }
            return CollapseSpaces(s);
        }

        private static string CollapseSpaces(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return "";
            // Splits on space, tab, CR and LF and rejoins the pieces with single spaces; blank
            // input gives an empty string.
            var parts = s.Split([' ', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries);
            return string.Join(" ", parts);
        }

        /// <summary>
        /// Turns any exception, cancellation included, into an empty hit list with Ok false.
        /// </summary>
        private static async Task<(IReadOnlyList<GameSearchHit> Hits, bool Ok)> SafeSearch(Func<Task<IReadOnlyList<GameSearchHit>>> search)
        {
            try { return (await search().ConfigureAwait(false), true); }
            catch { return (Array.Empty<GameSearchHit>(), false); }
        }
    }
}
