using System;
using System.Collections.Generic;
using EvmeRen.Models;
using EvmeRen.Models.Pulse;
using EvmeRen.Services.Pulse;

namespace EvmeRen.Helpers.Pulse
{
    /// <summary>
    /// Offline PULSE ownership resolution: <see cref="PulseOwnership.Owned"/> /
    /// <see cref="PulseOwnership.InHistory"/> / <see cref="PulseOwnership.NotOwned"/> against
    /// the LOCAL game library and history only (no network, no AppId hydration, no fallback
    /// guessing — a miss is <see cref="PulseOwnership.NotOwned"/>).
    /// <para>
    /// Each entry is checked in order: Steam AppId (case-insensitive, Steam entries only), then
    /// exact normalized title (<see cref="PulseTitleKey.Normalize"/>), then the lenient base-game
    /// fallback (<see cref="PulseOwnershipMatch"/>). An entry that matches any of these is kept.
    /// </para>
    /// <para>
    /// Every matching copy is returned in <see cref="Resolution.AllCopies"/>, library copies first,
    /// then history copies, with one copy per distinct platform across both. Any library copy makes
    /// the overall resolution <c>Owned</c>; <c>InHistory</c> only when nothing in the library
    /// matched. Callers that need one representative copy read <see cref="Resolution.Primary"/>.
    /// </para>
    /// </summary>
    public static class PulseOwnershipResolver
    {
        /// <summary>
        /// The result of resolving one deal-strip title against local library/history data.
        /// <see cref="Primary"/> is the first library copy that matched (or, when nothing in the
        /// library matched, the first history copy). <see cref="AllCopies"/> is every copy that
        /// matched, in scan order: library copies first (in library list order), then history
        /// copies (in history list order), deduplicated by platform so the same platform only
        /// ever appears once; <see cref="Resolution.None"/> (nothing matched at all) has
        /// <c>Primary == null</c> and an empty <c>AllCopies</c>.
        /// </summary>
        public readonly struct Resolution
        {
            public Resolution(PulseOwnership ownership, GameData? primary, IReadOnlyList<GameData> allCopies)
            {
                Ownership = ownership;
                Primary = primary;
                AllCopies = allCopies;
            }

            public PulseOwnership Ownership { get; }
            public GameData? Primary { get; }
            public IReadOnlyList<GameData> AllCopies { get; }

            public static readonly Resolution None = new Resolution(PulseOwnership.NotOwned, null, Array.Empty<GameData>());
        }

        /// <summary>
        /// Passed by ref so SeenPlatforms is shared across the library and history scans.
        /// </summary>
        private struct MatchContext
        {
            public string AppId;
            public string ExactKey;
            public HashSet<string> BaseTokens;
            public HashSet<string> SeenPlatforms;
        }

        /// <summary>
        /// Resolves <paramref name="title"/>/<paramref name="steamAppId"/> against
        /// <paramref name="library"/> and <paramref name="history"/> (either may be null/empty —
        /// no match, no error). Copies are collected across library then history, keeping one
        /// copy per distinct platform.
        /// </summary>
        public static Resolution Resolve(string? title, string? steamAppId,
            IReadOnlyList<GameData>? library, IReadOnlyList<GameData>? history)
        {
            var ctx = new MatchContext
            {
                ExactKey = PulseTitleKey.Normalize(title),
                BaseTokens = PulseOwnershipMatch.CoreTokens(title),
                AppId = string.IsNullOrWhiteSpace(steamAppId) ? string.Empty : steamAppId!.Trim(),
            };
            // With no key, token or AppId nothing could match, so both scans are skipped.
            if (ctx.ExactKey.Length == 0 && ctx.BaseTokens.Count == 0 && ctx.AppId.Length == 0)
                return Resolution.None;

            var libraryHits = new List<GameData>();
            var historyHits = new List<GameData>();
            // Case-insensitive, so "steam" and "Steam" count as one platform.
            ctx.SeenPlatforms = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Library is scanned first so a library copy claims its platform before any history
            // copy of it.
            ScanInto(library, libraryHits, ref ctx);
            ScanInto(history, historyHits, ref ctx);

            if (libraryHits.Count > 0)
            {
                var all = new List<GameData>(libraryHits);
                all.AddRange(historyHits);
                // Owned wins whenever any library copy matched; history hits are appended after
                // library ones.
                return new Resolution(PulseOwnership.Owned, libraryHits[0], all);
            }

            if (historyHits.Count > 0)
                return new Resolution(PulseOwnership.InHistory, historyHits[0], historyHits);

            return Resolution.None;
        }

        /// <summary>
        /// Convenience shape for existing render call sites (News/Deals/Free Games tiles): the
        /// platform-labeled copies for the matched game, by <see cref="Resolve(string?, string?, IReadOnlyList{GameData}?, IReadOnlyList{GameData}?)"/>
        /// — library copies first, then history copies, one copy per distinct platform (see
        /// <see cref="BuildOwnedCopies"/>). Empty list when nothing matches, so callers simply
        /// don't bind the header block.
        /// </summary>
        public static IReadOnlyList<PulseOwnedCopy> ResolveOwnedCopies(string? title, string? steamAppId,
            IReadOnlyList<GameData>? library, IReadOnlyList<GameData>? history)
        {
            var resolution = Resolve(title, steamAppId, library, history);
            return BuildOwnedCopies(title, resolution);
        }

        /// <summary>
        /// Turns every copy of <paramref name="resolution"/> into a <see cref="PulseOwnedCopy"/>:
        /// its title, its platform pill label ("PC" when the entry has no platform), and whether
        /// its title is an exact match for <paramref name="title"/>
        /// (<see cref="PulseTitleKey.SameTitle"/>).
        /// </summary>
        public static IReadOnlyList<PulseOwnedCopy> BuildOwnedCopies(string? title, Resolution resolution)
        {
            // Covers Resolution.None and its empty AllCopies.
            if (resolution.AllCopies.Count == 0) return Array.Empty<PulseOwnedCopy>();
            var copies = new List<PulseOwnedCopy>(resolution.AllCopies.Count);
            foreach (var g in resolution.AllCopies)
            {
                // Null entries are skipped, so the result can be shorter than AllCopies.
                if (g == null) continue;
                copies.Add(new PulseOwnedCopy
                {
                    Title = g.Name ?? string.Empty,
                    Platform = string.IsNullOrWhiteSpace(g.Platform) ? "PC" : g.PlatformPillLabel,
                    IsExactTitleMatch = PulseTitleKey.SameTitle(g.Name, title),
                });
            }
            return copies;
        }

        /// <summary>
        /// AppId (Steam entries only), exact normalized title, or — as a last resort — a lenient
        /// base-game token match (<see cref="PulseOwnershipMatch.SameBaseGame(HashSet{string}, HashSet{string})"/>)
        /// → add the entry to <paramref name="into"/> unless its platform ("PC" when blank) was
        /// already recorded during this <see cref="Resolve"/> call, in either source.
        /// </summary>
        private static void ScanInto(IReadOnlyList<GameData>? source, List<GameData> into, ref MatchContext ctx)
        {
            if (source == null) return;
            foreach (var g in source)
            {
                if (g == null) continue;

                // An AppId match needs a Steam-platform entry; the same AppId on another platform
                // is ignored.
                var appIdHit = ctx.AppId.Length > 0
                    && string.Equals(g.Platform, "Steam", StringComparison.OrdinalIgnoreCase)
                    && string.Equals((g.AppId ?? string.Empty).Trim(), ctx.AppId, StringComparison.OrdinalIgnoreCase);

                // Each later check runs only when the earlier missed, so the costlier token match
                // is computed last.
                var titleHit = !appIdHit && ctx.ExactKey.Length > 0
                    && PulseTitleKey.Normalize(g.Name) == ctx.ExactKey;

                var fallback = false;
                if (!appIdHit && !titleHit && ctx.BaseTokens.Count > 0)
                    fallback = PulseOwnershipMatch.SameBaseGame(ctx.BaseTokens, PulseOwnershipMatch.CoreTokens(g.Name));

                if (!appIdHit && !titleHit && !fallback) continue;

                // Blank platforms share the "PC" key, so they dedup against entries labelled "PC".
                var platformKey = string.IsNullOrWhiteSpace(g.Platform) ? "PC" : g.Platform;
                // First match per platform wins; later copies on that platform are dropped even if
                // they matched more exactly.
                if (ctx.SeenPlatforms.Add(platformKey))
                    into.Add(g);
            }
        }
    }
}
