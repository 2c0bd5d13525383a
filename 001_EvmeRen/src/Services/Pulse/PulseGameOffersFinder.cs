using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Helpers.Pulse;
using EvmeRen.Models;
using EvmeRen.Models.Pulse;
using EvmeRen.ViewModels.Pages;

namespace EvmeRen.Services.Pulse
{
    /// <summary>
    /// Finds current Deals and Free Games that belong to the same title key the user just opened in the
    /// Game window.
    /// </summary>
    /// <remarks>
    /// <para>The front-page rows already loaded on <see cref="PulseViewModel.FrontPage"/> are filtered
    /// first, so a look-up is usually just a filter pass.</para>
    /// <para><b>Fallback (no match in FrontPage):</b> when the front-page filter comes up empty we run one
    /// <see cref="PulseViewModel.GetAllDealsAsync"/> or <see cref="PulseViewModel.GetAllFreeGamesAsync"/>
    /// pass (the latter built through <see cref="PulseFreeGameAggregator"/>) and re-apply the same title
    /// filter.</para>
    /// </remarks>
    public sealed class PulseGameOffersFinder
    {
        /// <summary>
        /// Caps each result list. Fill checks it before every add, so a caller never gets more than
        /// four tiles even when the loose pass matches many rows.
        /// </summary>
        private const int MaxTiles = 4;

        private readonly PulseViewModel _vm;

        public PulseGameOffersFinder(PulseViewModel vm) => _vm = vm;

        /// <summary>
        /// Returns up to <see cref="MaxTiles"/> deal tiles whose title matches <paramref name="title"/>.
        /// Returns an empty list when cancelled or when the look-up fails.
        /// </summary>
        public async Task<List<PulseDealTile>> DealsForAsync(string title, CancellationToken ct)
        {
            var found = new List<PulseDealTile>();
            string key = PulseTitleKey.Normalize(title);
            string looseKey = LooseKey(title);
            // The key is checked before the cancellation token. An empty normalized title returns
            // an empty list and never fires the slower fallback fetch.
            if (key.Length == 0 || _vm == null) return found;

            try
            {
                // A fault while reading the front page is not fatal. The list is cleared so a
                // partial fill can't block the fallback pass.
                Fill(found, _vm.FrontPage.Deals, key, looseKey, static d => d.Title);
            }
            catch
            {
                found.Clear();
            }

            if (found.Count > 0) return found;
            // Cancellation is checked after the cheap pass and before every await. A cancelled
            // look-up returns a new empty list, never partial tiles.
            if (ct.IsCancellationRequested) return new List<PulseDealTile>();

            try
            {
                // ConfigureAwait(true) resumes on the calling context, because BuildDealTiles and
                // the caller work with view-model state afterwards.
                var all = await _vm.GetAllDealsAsync().ConfigureAwait(true);
                if (ct.IsCancellationRequested) return new List<PulseDealTile>();
                var wider = new List<PulseDealTile>();
                Fill(wider, _vm.BuildDealTiles(all), key, looseKey, static d => d.Title);
                // The token is checked once more after the tiles are built. A cancel that lands
                // during the filter still yields an empty result.
                return ct.IsCancellationRequested ? new List<PulseDealTile>() : wider;
            }
            catch
            {
                return new List<PulseDealTile>();
            }
        }

        /// <summary>
        /// Returns up to <see cref="MaxTiles"/> Free-Game tiles whose title matches
        /// <paramref name="title"/>. If <paramref name="readLibrary"/> is supplied, the library/history
        /// snapshot it returns is passed on when the fallback tiles are built.
        /// </summary>
        public async Task<List<PulseFreeGameTile>> FreeForAsync(
            string title,
            Func<(IReadOnlyList<GameData> Library, IReadOnlyList<GameData> History)>? readLibrary,
            CancellationToken ct)
        {
            var found = new List<PulseFreeGameTile>();
            string key = PulseTitleKey.Normalize(title);
            string looseKey = LooseKey(title);
            if (key.Length == 0 || _vm == null) return found;

            try
            {
                Fill(found, _vm.FrontPage.FreeGames, key, looseKey, static f => f.Title);
            }
            catch
            {
                found.Clear();
            }

            if (found.Count > 0) return found;
            if (ct.IsCancellationRequested) return new List<PulseFreeGameTile>();

            try
            {
                var serverAll = await _vm.GetAllFreeGamesAsync().ConfigureAwait(true);
                if (ct.IsCancellationRequested) return new List<PulseFreeGameTile>();
                // The server list is passed through the aggregator before tiles are built.
                // forceRefresh false lets it reuse what it already holds.
                var all = await PulseFreeGameAggregator.Instance
                    .BuildAsync(serverAll, ct, force: false)
                    .ConfigureAwait(true);
                if (ct.IsCancellationRequested) return new List<PulseFreeGameTile>();

                IReadOnlyList<GameData>? library = null;
                IReadOnlyList<GameData>? history = null;
                if (readLibrary != null)
                {
                    // A failing library reader only drops the library and history context. The
                    // free-game tiles are still built with null for both.
                    try
                    {
                        var m = readLibrary();
                        library = m.Library;
                        history = m.History;
                    }
                    catch
                    {
                        library = null;
                        history = null;
                    }
                }

                var wider = new List<PulseFreeGameTile>();
                Fill(wider, _vm.BuildFreeGameTiles(all, library, history), key, looseKey, static f => f.Title);
                return ct.IsCancellationRequested ? new List<PulseFreeGameTile>() : wider;
            }
            catch
            {
                return new List<PulseFreeGameTile>();
            }
        }

        /// <summary>
        /// Two passes: first <c>PulseTitleKey.Normalize</c> equality, then <see cref="Matches"/> (loose
        /// containment). Exact normalized rows go first so the loose pass can't fill all
        /// <see cref="MaxTiles"/> slots ahead of a true match.
        /// </summary>
        private static void Fill<T>(List<T> into, IEnumerable<T> source, string normalizedTitle, string looseTitle, Func<T, string> titleOf)
            where T : class
        {
            if (into == null || source == null || titleOf == null) return;
            if (normalizedTitle.Length == 0) return;

            foreach (var d in source)
            {
                // The cap is checked before each add in both passes. A source with ten exact
                // matches stops at four.
                if (into.Count >= MaxTiles) return;
                if (d is null) continue;
                if (PulseTitleKey.Normalize(titleOf(d)) != normalizedTitle) continue;
                // Contains guards against the same instance appearing twice in the source.
                if (!into.Contains(d)) into.Add(d);
            }

            foreach (var d in source)
            {
                if (into.Count >= MaxTiles) return;
                if (d is null) continue;
                // Rows already taken by the exact pass are skipped, so one tile never appears
                // twice.
                if (into.Contains(d)) continue;
                if (!Matches(titleOf(d), normalizedTitle, looseTitle)) continue;
                into.Add(d);
            }
        }

        private static bool Matches(string? candidate, string normalizedTitle, string looseTitle)
        {
            if (normalizedTitle.Length == 0) return false;
            string cand = PulseTitleKey.Normalize(candidate);
            // The first test is containment on the strict key. For example, a search for "portal"
            // also matches "portal 2".
            if (cand.Length > 0 && cand.Contains(normalizedTitle, StringComparison.Ordinal)) return true;
            // The loose key keeps word boundaries as single spaces. It is the second chance when
            // strict normalization drops too much or too little.
            if (looseTitle.Length == 0) return false;
            string looseCand = LooseKey(candidate);
            return looseCand.Length > 0 && looseCand.Contains(looseTitle, StringComparison.Ordinal);
        }

        /// <summary>
        /// The loose key lowercases the title and folds runs of whitespace and hyphen or dash
        /// characters into one space. It also drops the listed punctuation and trademark signs. For
        /// example, "Half-Life: Alyx™" becomes "half life alyx".
        /// </summary>
        private static string LooseKey(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return string.Empty;
            var sb = new StringBuilder(raw.Length);
            // Starting as true suppresses a leading separator. The final Trim removes a trailing
            // one.
            bool lastSpace = true;
            foreach (char c in raw)
            {
                bool isSep = char.IsWhiteSpace(c) || c == '-' || c == '\u2013' || c == '\u2014';
                if (isSep)
                {
                    if (!lastSpace) { sb.Append(' '); lastSpace = true; }
                    continue;
                }
                switch (c)
                {
                    case ':':
                    case '\'':
                    case '\u2018':
                    case '\u2019':
                    case '\u201C':
                    case '\u201D':
                    case '.':
                    case ',':
                    case '!':
                    case '?':
                    case '"':
                    case '\u2122':
                    case '\u00AE':
                    case '\u00A9':
                        continue;
                }
                sb.Append(char.ToLowerInvariant(c));
                lastSpace = false;
            }
            return sb.ToString().Trim();
        }
    }
}
