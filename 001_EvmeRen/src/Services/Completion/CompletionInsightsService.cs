/*
 * Builds a CompletionInsights summary from a collection of completed games. Compute reads the
 * input into a list once and fills in totals, pace, busiest month and year, release lateness,
 * purist share, genre and platform variety, ratings, cost per hour, playtime against HLTB
 * estimates, time on the pile, the rarity profile and the most valuable title. It returns right
 * after setting TotalCompleted when there are no games. ComputeForSystem narrows the input to one
 * system and hands off to Compute. The helpers are static and stateless, and the only shared data
 * is the read-only set of difficulty labels.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using EvmeRen.Helpers;
using EvmeRen.Models;

namespace EvmeRen.Services.Completion
{
    public class CompletionInsightsService
    {
        /// <summary>
        /// Difficulty labels that count as hardest for the purist score; IsPurist trims the game's
        /// label first and matches it ignoring case.
        /// </summary>
        private static readonly HashSet<string> HardestDifficulties = new(StringComparer.OrdinalIgnoreCase)
        {
            "Hard",
            "Realistic",
            "Expert"
        };

        public CompletionInsights Compute(IEnumerable<CompletedGame> all)
        {
            // A null input is treated as empty, and the list means the sequence is enumerated only
            // once before the many queries below.
            List<CompletedGame> games = (all ?? Enumerable.Empty<CompletedGame>()).ToList();
            CompletionInsights result = new()
            {
                TotalCompleted = games.Count
            };

            if (games.Count == 0)
                return result;

            List<DateTime> dates = games.Select(g => g.CompletedDate).OrderBy(d => d).ToList();
            DateTime first = dates.First();
            DateTime last = dates.Last();
            // Counts months inclusively: a first date in March 2023 and a last in May 2024 give 12
            // + 2 + 1 = 15 months, so 30 games give 2.0 per month.
            int monthsSpan = (last.Year - first.Year) * 12 + (last.Month - first.Month) + 1;
            if (monthsSpan < 1)
                monthsSpan = 1;
            result.GamesPerMonth = Math.Round(games.Count / (double)monthsSpan, 2);

            // Each key is the display string for the first day of a month. OrderByDescending is
            // stable, so on a tie the month met first in the input wins.
            List<(string Key, int Count)> byMonth = games
                .GroupBy(g => DateDisplayHelper.MonthYear(new DateTime(g.CompletedDate.Year, g.CompletedDate.Month, 1)))
                .Select(grp => (Key: grp.Key, Count: grp.Count()))
                .OrderByDescending(x => x.Count)
                .ToList();
            if (byMonth.Count > 0)
            {
                result.BusiestMonth = byMonth[0].Key;
                result.BusiestMonthCount = byMonth[0].Count;
            }

            List<(int Year, int Count)> byYear = games
                .GroupBy(g => g.CompletedDate.Year)
                .Select(grp => (Year: grp.Key, Count: grp.Count()))
                .OrderByDescending(x => x.Count)
                .ToList();
            if (byYear.Count > 0)
            {
                result.BusiestYear = byYear[0].Year.ToString(CultureInfo.InvariantCulture);
                result.BusiestYearCount = byYear[0].Count;
            }

            // Only games with a known release date count toward lateness; with none,
            // AverageYearsLate is 0 and the oldest catch-up title is the dash.
            List<CompletedGame> knownRelease = games.Where(g => g.HasKnownReleaseDate).ToList();
            result.AverageYearsLate = knownRelease.Count > 0
                ? Math.Round(knownRelease.Average(g => g.YearsLate), 1)
                : 0;
            CompletedGame oldestCatchUp = knownRelease.Count > 0
                ? knownRelease.OrderByDescending(g => g.YearsLate).First()
                : null;
            // An em dash stands in for a missing or blank title here and in the other title fields
            // below.
            result.OldestCatchUpTitle = oldestCatchUp == null || string.IsNullOrWhiteSpace(oldestCatchUp.GameTitle)
                ? "—"
                : oldestCatchUp.GameTitle;
            result.OldestCatchUpYearsLate = oldestCatchUp?.YearsLate ?? 0;
            result.DayOneFinishes = knownRelease.Count(g => g.YearsLate == 0);

            int purist = games.Count(IsPurist);
            // For example, 3 purist games out of 8 give 37.5.
            result.PuristScorePercent = Math.Round(purist / (double)games.Count * 100, 1);

            result.GenreDiversityCount = games
                .Select(g => g.Genre)
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Count();
            result.PlatformDiversityCount = games
                .Select(g => g.System)
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Count();

            result.GenreDiversityIndex = ComputeGenreDiversityIndex(games);

            List<CompletedGame> rated = games.Where(g => g.Rating.HasValue).ToList();
            if (rated.Count > 0)
            {
                result.AverageRating = Math.Round(rated.Average(g => g.Rating!.Value), 1);
                CompletedGame best = rated.OrderByDescending(g => g.Rating!.Value).First();
                result.BestRatedTitle = string.IsNullOrWhiteSpace(best.GameTitle) ? "—" : best.GameTitle;
                result.BestRatedValue = best.Rating;
            }

            // Only games with both a positive value and positive playtime take part, so the
            // per-hour divisions below never divide by zero.
            List<CompletedGame> withValueAndTime = games.Where(g => g.Value > 0m && g.PlaytimeMinutes > 0).ToList();
            if (withValueAndTime.Count > 0)
            {
                decimal totalValue = withValueAndTime.Sum(g => g.Value);
                // The rate is pooled, not a mean of per-game rates: values of 30 and 10 over 600
                // and 120 minutes give 40 / 12 hours = 3.33.
                double totalHours = withValueAndTime.Sum(g => g.PlaytimeMinutes / 60.0);
                if (totalHours > 0)
                    result.ValuePerHour = Math.Round((double)totalValue / totalHours, 2);

                // The cheapest per hour wins: 30 over 10 hours (3.0) beats 10 over 2 hours (5.0).
                CompletedGame bestDeal = withValueAndTime
                    .OrderBy(g => (double)g.Value / (g.PlaytimeMinutes / 60.0))
                    .First();
                result.BestValuePerHourTitle = string.IsNullOrWhiteSpace(bestDeal.GameTitle) ? "—" : bestDeal.GameTitle;
            }

            List<CompletedGame> withPlaytimeAndHltb = games
                .Where(g => g.PlaytimeMinutes > 0 && g.HltbMainHours is > 0)
                .ToList();
            if (withPlaytimeAndHltb.Count > 0)
            {
                double avgDelta = withPlaytimeAndHltb.Average(g =>
                {
                    double actualHours = g.PlaytimeMinutes / 60.0;
                    double hltb = g.HltbMainHours!.Value;
                    // Playing 12 hours against an estimate of 10 gives +20; finishing faster gives
                    // a negative percent.
                    return (actualHours - hltb) / hltb * 100.0;
                });
                result.AvgHltbDeltaPercent = Math.Round(avgDelta, 1);
            }

            List<CompletedGame> withPile = games.Where(g => g.DaysOnPile.HasValue).ToList();
            if (withPile.Count > 0)
                result.AverageDaysOnPile = Math.Round(withPile.Average(g => g.DaysOnPile!.Value), 0);

            // Walking RarityTier.Order keeps the profile in tier order and leaves out tiers with
            // no games. Rarity values that match no tier, after trimming and ignoring case, are
            // not counted.
            foreach (string tier in RarityTier.Order)
            {
                int tierCount = games.Count(g => string.Equals(g.Rarity?.Trim(), tier, StringComparison.OrdinalIgnoreCase));
                if (tierCount <= 0)
                    continue;
                result.RarityProfile.Add(new RarityTierCount
                {
                    Tier = tier,
                    Count = tierCount,
                    Color = RarityTier.ColorFor(tier)
                });
            }

            // Ranks by the largest of the four values, with null treated as 0. A title is recorded
            // only when that maximum is above zero.
            CompletedGame mostValuable = games
                .OrderByDescending(MaxValue)
                .FirstOrDefault();
            if (mostValuable != null && MaxValue(mostValuable) > 0)
            {
                result.MostValuableTitle = string.IsNullOrWhiteSpace(mostValuable.GameTitle) ? "—" : mostValuable.GameTitle;
                result.MostValuableValue = MaxValue(mostValuable);
            }

            return result;
        }

        private static decimal MaxValue(CompletedGame g) =>
            Math.Max(g.Value, Math.Max(g.CiBValue ?? 0m, Math.Max(g.LooseValue ?? 0m, g.SealedValue ?? 0m)));

        public CompletionInsights ComputeForSystem(string system, IEnumerable<CompletedGame> all)
        {
            // Compares the system name ordinally, ignoring case. A null system matches only games
            // whose System is also null.
            IEnumerable<CompletedGame> filtered = (all ?? Enumerable.Empty<CompletedGame>())
                .Where(g => string.Equals(g.System, system, StringComparison.OrdinalIgnoreCase));
            return Compute(filtered);
        }

        /// <summary>
        /// A game is purist only if no cheats were used, save states and emulation are not flagged
        /// true (null passes), and the difficulty is one of the hardest labels.
        /// </summary>
        private static bool IsPurist(CompletedGame g)
        {
            if (g.CheatsUsed)
                return false;
            if (g.SaveStatesUsed == true)
                return false;
            if (g.Emulated == true)
                return false;
            if (string.IsNullOrWhiteSpace(g.Difficulty))
                return false;
            return HardestDifficulties.Contains(g.Difficulty.Trim());
        }

        private static double ComputeGenreDiversityIndex(List<CompletedGame> games)
        {
            // Gives one count per genre, grouped ignoring case, with blank genres skipped.
            List<int> genreCounts = games
                .Select(g => g.Genre)
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .GroupBy(s => s, StringComparer.OrdinalIgnoreCase)
                .Select(grp => grp.Count())
                .ToList();

            int totalDistinct = genreCounts.Count;
            // With zero or one genre the index is 0; this also avoids dividing by Log(1), which is
            // 0.
            if (totalDistinct <= 1)
                return 0;

            int totalGenreMentions = genreCounts.Sum();
            if (totalGenreMentions == 0)
                return 0;

            double entropy = 0;
            foreach (int count in genreCounts)
            {
                double p = count / (double)totalGenreMentions;
                if (p > 0)
                    entropy += -p * Math.Log(p);
            }

            // Divides the Shannon entropy by its maximum ln(k) to get a score from 0 to 1. Counts
            // of 2 and 2 give 1, so 100. Counts of 3 and 1 give 0.562 / 0.693 = 0.811, so 81.1.
            double normalized = entropy / Math.Log(totalDistinct);
            return Math.Round(Math.Clamp(normalized, 0, 1) * 100, 1);
        }
    }
}
