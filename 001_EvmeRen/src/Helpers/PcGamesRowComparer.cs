/*
 * Non-generic comparer for sorting game rows in a list view. Objects that are not GameData sort
 * last, and pinned games come before unpinned ones. Next comes the key chosen by the sort mode,
 * and an ascending case-insensitive name breaks any remaining tie. Each mode turns a game into a
 * nullable double key, and a missing key sorts after present ones in both directions. Launch and
 * achievement counts come from an optional totals object when one is given.
 */
using System;
using System.Collections;
using System.Globalization;
using EvmeRen.Models;

namespace EvmeRen.Helpers
{
    public sealed class PcGamesRowComparer : IComparer
    {
        private readonly PcGamesSortMode _mode;
        /// <summary>
        /// When this is null, launch and achievement counts are read from each game itself.
        /// </summary>
        private readonly GameTitleTotals? _totals;

        public PcGamesRowComparer(PcGamesSortMode mode, GameTitleTotals? totals = null)
        {
            _mode = mode;
            _totals = totals;
        }

        public PcGamesSortMode Mode => _mode;

        public int Compare(object? x, object? y)
        {
            if (ReferenceEquals(x, y)) return 0;
            var a = x as GameData;
            var b = y as GameData;
            if (a is null && b is null) return 0;
            // Nulls and non-GameData objects go after every game.
            if (a is null) return 1;
            if (b is null) return -1;

            // Pinning outranks the sort mode and its direction, so pinned games stay on top even
            // in descending sorts.
            if (a.IsPinned != b.IsPinned)
                return a.IsPinned ? -1 : 1;

            var c = CompareByMode(a, b);
            if (c != 0) return c;

            // Games tied on the mode's key fall back to ascending name order, whichever direction
            // the key was sorted.
            return CompareByName(a, b);
        }

        private int CompareByMode(GameData a, GameData b)
        {
            // An unrecognized mode sorts by ascending name.
            return _mode switch
            {
                PcGamesSortMode.NameAsc => CompareByName(a, b),
                PcGamesSortMode.NameDesc => -CompareByName(a, b),
                PcGamesSortMode.SizeDesc => CompareKeys(SizeKey(a), SizeKey(b), descending: true),
                PcGamesSortMode.SizeAsc => CompareKeys(SizeKey(a), SizeKey(b), descending: false),
                PcGamesSortMode.ReleaseDesc => CompareKeys(ReleaseKey(a), ReleaseKey(b), descending: true),
                PcGamesSortMode.ReleaseAsc => CompareKeys(ReleaseKey(a), ReleaseKey(b), descending: false),
                PcGamesSortMode.AddedDesc => CompareKeys(AddedKey(a), AddedKey(b), descending: true),
                PcGamesSortMode.AddedAsc => CompareKeys(AddedKey(a), AddedKey(b), descending: false),
                PcGamesSortMode.PriceDesc => CompareKeys(PriceKey(a), PriceKey(b), descending: true),
                PcGamesSortMode.PriceAsc => CompareKeys(PriceKey(a), PriceKey(b), descending: false),
                PcGamesSortMode.MetacriticDesc => CompareKeys(MetacriticKey(a), MetacriticKey(b), descending: true),
                PcGamesSortMode.MetacriticAsc => CompareKeys(MetacriticKey(a), MetacriticKey(b), descending: false),
                PcGamesSortMode.LaunchesDesc => CompareKeys(LaunchesKey(a), LaunchesKey(b), descending: true),
                PcGamesSortMode.LaunchesAsc => CompareKeys(LaunchesKey(a), LaunchesKey(b), descending: false),
                PcGamesSortMode.AchievementsDesc => CompareKeys(AchievementsKey(a), AchievementsKey(b), descending: true),
                PcGamesSortMode.AchievementsAsc => CompareKeys(AchievementsKey(a), AchievementsKey(b), descending: false),
                _ => CompareByName(a, b),
            };
        }

        private static int CompareByName(GameData a, GameData b) =>
            string.Compare(a.Name ?? string.Empty, b.Name ?? string.Empty, StringComparison.OrdinalIgnoreCase);

        private static int CompareKeys(double? ka, double? kb, bool descending)
        {
            if (!ka.HasValue && !kb.HasValue) return 0;
            // A missing key returns 1 or -1 before the descending flip is applied, so games
            // without a value always go last. For example, ka null and kb 5 gives 1, which puts a
            // after b.
            if (!ka.HasValue) return 1;
            if (!kb.HasValue) return -1;
            var r = ka.Value.CompareTo(kb.Value);
            return descending ? -r : r;
        }

        /// <summary>
        /// A size of zero or less counts as unknown rather than smallest.
        /// </summary>
        private static double? SizeKey(GameData g) => g.SizeBytes <= 0 ? null : g.SizeBytes;

        private static double? ReleaseKey(GameData g)
        {
            var asDate = TryParseLooseDate(g.ReleaseDate);
            if (asDate.HasValue) return asDate.Value.Ticks;

            // Used only when the full date fails to parse. A year from 1950 to 2200 becomes
            // January 1 of that year, so " 1998 " sorts as 1998-01-01.
            if (int.TryParse((g.ReleaseYear ?? string.Empty).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var year) && year >= 1950 && year <= 2200)
                return new DateTime(year, 1, 1).Ticks;

            return null;
        }

        private static double? AddedKey(GameData g)
        {
            // DateAddedUtc takes priority; otherwise the loosely parsed install date is used.
            if (g.DateAddedUtc.HasValue) return g.DateAddedUtc.Value.Ticks;

            var fromInstalled = TryParseLooseDate(g.DateInstalled);
            return fromInstalled?.Ticks;
        }

        private static double? PriceKey(GameData g)
        {
            var raw = g.GamePrice ?? string.Empty;
            if (string.IsNullOrWhiteSpace(raw)) return null;

            // Free titles get 0 so they sort with the cheapest, and unparseable prices count as
            // missing.
            if (PriceParser.IsFree(raw)) return 0d;

            return PriceParser.TryParse(raw, out var amount) ? amount : null;
        }

        private static double? MetacriticKey(GameData g)
        {
            var s = MetacriticScore.Parse(g.MetacriticScore);
            return s.HasValue ? s.Value : null;
        }

        /// <summary>
        /// Without totals, counts of zero or less become 0 rather than missing, so unplayed games
        /// sort among the numbers instead of last.
        /// </summary>
        private double? LaunchesKey(GameData g) =>
            _totals != null ? _totals.LaunchesFor(g) : (g.LaunchCount > 0 ? g.LaunchCount : 0d);

        private double? AchievementsKey(GameData g) =>
            _totals != null ? _totals.AchievementsFor(g) : (g.UnlockedAchievements > 0 ? g.UnlockedAchievements : 0d);

        /// <summary>
        /// Tries the exact formats, then an invariant parse, then a current-culture parse, and
        /// finally a bare four-digit year. MM/dd is listed before dd/MM, so "03/04/2001" reads as
        /// March 4.
        /// </summary>
        private static DateTime? TryParseLooseDate(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return null;
            var text = raw.Trim();

            if (DateTime.TryParseExact(text, new[] { "MM/dd/yyyy", "M/d/yyyy", "yyyy-MM-dd", "dd/MM/yyyy", "yyyy/MM/dd" },
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var exact))
                return exact;

            if (DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out var inv))
                return inv;

            if (DateTime.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.None, out var curr))
                return curr;

            // Looks for a run of exactly four digits with no digit on either side. "Released Q3
            // 1999" yields 1999-01-01, while "12345" is skipped because a fifth digit follows.
            for (var i = 0; i + 4 <= text.Length; i++)
            {
                if (!char.IsDigit(text[i])) continue;
                if (i > 0 && char.IsDigit(text[i - 1])) continue;
                if (i + 4 < text.Length && char.IsDigit(text[i + 4])) continue;
                if (char.IsDigit(text[i + 1]) && char.IsDigit(text[i + 2]) && char.IsDigit(text[i + 3])
                    && int.TryParse(text.AsSpan(i, 4), NumberStyles.Integer, CultureInfo.InvariantCulture, out var y)
                    && y >= 1950 && y <= 2200)
                {
                    return new DateTime(y, 1, 1);
                }
            }

            return null;
        }
    }
}
