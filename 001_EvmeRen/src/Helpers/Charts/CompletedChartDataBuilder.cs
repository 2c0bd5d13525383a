using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Media;
using EvmeRen.Models;

namespace EvmeRen.Helpers.Charts
{
    /// <summary>
    /// Pure data shaping for the Completed-tab charts. Every member here is a
    /// side-effect-free LINQ aggregation over the passed collection, so the
    /// same calls can drive the UI bindings without touching any view state.
    /// </summary>
    public static class CompletedChartDataBuilder
    {
        /// <summary>Fixed slice palette; colors repeat once the list runs out.</summary>
        private static readonly string[] PaletteHex =
        {
            "#3FBF6F", "#FFD700", "#FF8C42", "#8FB0FF", "#E45B5B",
            "#4FC3F7", "#BA68C8", "#A1887F", "#90A4AE", "#7C7C7C"
        };

        // ======================================================== distributions

        /// <summary>Completion count per calendar day, sparse (no zero-fill),
        /// ordered by day.</summary>
        public static List<ChartDayCount> FinishesByDay(IEnumerable<CompletedGame> games) =>
            (games ?? Enumerable.Empty<CompletedGame>())
            .GroupBy(g => g.CompletedDate.Date)
            .Select(grp => new ChartDayCount { Day = grp.Key, Count = grp.Count() })
            .OrderBy(d => d.Day)
            .ToList();

        /// <summary>
        /// These are month bars with no zero-fill, so months without any completions are simply
        /// absent.
        /// </summary>
        public static List<ChartBar> CompletionsByMonth(IEnumerable<CompletedGame> games) =>
            (games ?? Enumerable.Empty<CompletedGame>())
            .GroupBy(g => new DateTime(g.CompletedDate.Year, g.CompletedDate.Month, 1))
            .OrderBy(grp => grp.Key)
            .Select(grp => new ChartBar { Label = DateDisplayHelper.MonthYear(grp.Key), Value = grp.Count() })
            .ToList();

        public static List<ChartBar> CompletionsByYear(IEnumerable<CompletedGame> games) =>
            (games ?? Enumerable.Empty<CompletedGame>())
            .GroupBy(g => g.CompletedDate.Year)
            .OrderBy(grp => grp.Key)
            .Select(grp => new ChartBar
            { Label = grp.Key.ToString(CultureInfo.InvariantCulture), Value = grp.Count() })
            .ToList();

        /// <summary>Rating histogram in ten 1-point buckets, each covering
        /// [lo, hi); ratings of 10 and above land in the last bucket. Unrated
        /// games are skipped so "no score" never reads as a zero rating.</summary>
        public static List<ChartBar> RatingDistribution(IEnumerable<CompletedGame> games)
        {
            var bars = new List<ChartBar>();
            var rated = (games ?? Enumerable.Empty<CompletedGame>())
                .Where(g => g.Rating.HasValue).ToList();
            for (int i = 0; i < 10; i++)
            {
                int lo = i;
                int hi = i + 1;
                // This rescans every rated game once per bucket, ten passes in all, so each game
                // is tested against all ten ranges.
                int n = rated.Count(g =>
                {
                    double r = g.Rating!.Value;
                    // Bucket i covers [i, i+1); the last bucket also takes 10 and above, so a
                    // rating of 9.5 and a rating of 10 both count in "9-10". Ratings below zero
                    // match no bucket and are dropped.
                    return (r >= lo && r < hi) || (i == 9 && r >= 10);
                });
                bars.Add(new ChartBar { Label = $"{lo}-{hi}", Value = n });
            }
            return bars;
        }

        public static List<ChartBar> CompletionsByYearAvgRating(IEnumerable<CompletedGame> games) =>
            (games ?? Enumerable.Empty<CompletedGame>())
            .Where(g => g.Rating.HasValue)
            .GroupBy(g => g.CompletedDate.Year)
            .OrderBy(grp => grp.Key)
            .Select(grp => new ChartBar
            {
                Label = grp.Key.ToString(CultureInfo.InvariantCulture),
                Value = System.Math.Round(grp.Average(g => g.Rating!.Value), 1)
            })
            .ToList();

        /// <summary>Game count per release decade. Games without a known release
        /// date are skipped rather than pooled into a misleading year-1 bucket.</summary>
        public static List<ChartBar> DecadeBreakdown(IEnumerable<CompletedGame> games) =>
            (games ?? Enumerable.Empty<CompletedGame>())
            .Where(g => g.ReleaseDate.Year > 1)
            .GroupBy(g => (g.ReleaseDate.Year / 10) * 10)
            .OrderBy(grp => grp.Key)
            .Select(grp => new ChartBar
            {
                Label = grp.Key.ToString(CultureInfo.InvariantCulture) + "s",
                Value = grp.Count()
            })
            .ToList();

        /// <summary>Region split, shaped as the same pie the other
        /// distributions use.</summary>
        public static List<ChartSlice> RegionBreakdown(IEnumerable<CompletedGame> games, int topN = 8) =>
            CategoryBreakdown(games, g => g.Region, topN);

        public static List<ChartSlice> GenreBreakdown(IEnumerable<CompletedGame> games, int topN = 8) =>
            CategoryBreakdown(games, g => g.Genre, topN);

        /// <summary>Platform pie using the short localized label so the legend
        /// reads "PS2" not "SONY PLAYSTATION 2".</summary>
        public static List<ChartSlice> ConsoleBreakdown(IEnumerable<CompletedGame> games, int topN = 8)
        {
            var slices = CategoryBreakdown(games, g => g.System, topN);
            // Labels are rewritten after grouping and counting, so two systems that share a short
            // name remain separate slices.
            foreach (var s in slices)
                s.Label = EvmeRen.Helpers.Retro.RetroPlatformDisplayName.ShortLocalized(s.Label);
            return slices;
        }

        /// <summary>
        /// Top-N categorical pie slices with an "Other" tail. Blanks are dropped
        /// before grouping, grouping ignores case, slices are ordered by count
        /// and the colors come from a fixed palette.
        /// </summary>
        private static List<ChartSlice> CategoryBreakdown(
            IEnumerable<CompletedGame> games,
            Func<CompletedGame, string> selector,
            int topN)
        {
            var counts = (games ?? Enumerable.Empty<CompletedGame>())
                .Select(selector)
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .GroupBy(s => s, StringComparer.OrdinalIgnoreCase)
                .Select(grp => new { Label = grp.Key, Count = grp.Count() })
                .OrderByDescending(x => x.Count)
                .ToList();

            int total = counts.Sum(x => x.Count);
            var slices = new List<ChartSlice>();
            // With no non-blank values, return an empty list before dividing by total.
            if (total == 0) return slices;

            // Take and Skip follow the descending count order, so the tail folds the smallest
            // categories into "Other". A topN of zero or less puts every category into "Other".
            var head = counts.Take(topN).ToList();
            int otherSum = counts.Skip(topN).Sum(x => x.Count);

            int i = 0;
            foreach (var x in head)
            {
                slices.Add(new ChartSlice
                {
                    Label = x.Label,
                    Value = x.Count,
                    Color = PaletteBrush(i++),
                    Percent = System.Math.Round((double)x.Count / total * 100.0, 1)
                });
            }
            if (otherSum > 0)
            {
                slices.Add(new ChartSlice
                {
                    Label = EvmeRen.Helpers.Localization.LocalizationManager.Tr("Other"),
                    Value = otherSum,
                    Color = PaletteBrush(i),
                    Percent = System.Math.Round((double)otherSum / total * 100.0, 1)
                });
            }
            return slices;
        }

        /// <summary>
        /// The user's home region: the most frequent non-blank region,
        /// ties broken alphabetically. Empty when no game has a region.
        /// </summary>
        public static string HomeRegion(IEnumerable<CompletedGame> games)
        {
            var home = (games ?? Enumerable.Empty<CompletedGame>())
                .Select(g => g.Region)
                .Where(r => !string.IsNullOrWhiteSpace(r))
                .GroupBy(r => r, StringComparer.OrdinalIgnoreCase)
                .OrderByDescending(grp => grp.Count())
                .ThenBy(grp => grp.Key, StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault();
            return home?.Key ?? string.Empty;
        }

        /// <summary>Completions whose region is set and differs from the given
        /// home region; zero when no home region is known.</summary>
        public static int ImportCompletions(IEnumerable<CompletedGame> games, string homeRegion)
        {
            if (string.IsNullOrWhiteSpace(homeRegion)) return 0;
            return (games ?? Enumerable.Empty<CompletedGame>()).Count(
                g => !string.IsNullOrWhiteSpace(g.Region)
                     && !string.Equals(g.Region, homeRegion, System.StringComparison.OrdinalIgnoreCase));
        }

        private static Brush PaletteBrush(int i)
        {
            var b = new SolidColorBrush((System.Windows.Media.Color)
                System.Windows.Media.ColorConverter.ConvertFromString(PaletteHex[i % PaletteHex.Length]));
            // Freezing makes the brush read-only. A frozen brush can be used by bindings on other
            // threads and needs no change tracking.
            b.Freeze();
            return b;
        }
    }

    public class ChartDayCount
    {
        public DateTime Day { get; set; }
        public int Count { get; set; }
    }

    public class ChartBar
    {
        public string Label { get; set; } = string.Empty;
        public double Value { get; set; }
    }

    public class ChartSlice
    {
        public string Label { get; set; } = string.Empty;
        public double Value { get; set; }
        public Brush? Color { get; set; }
        public double Percent { get; set; }
    }
}
