using System.Collections.Generic;

namespace EvmeRen.Models
{
    /// <summary>
    /// The Stats tab's figures over a set of completions (CompletionInsightsService.Compute); titles
    /// read "—" and numbers stay 0 when there is nothing to show.
    /// </summary>
    public class CompletionInsights
    {
        public int TotalCompleted { get; set; }
        public double GamesPerMonth { get; set; }
        public string BusiestMonth { get; set; } = string.Empty;
        public int BusiestMonthCount { get; set; }
        public string BusiestYear { get; set; } = string.Empty;
        public int BusiestYearCount { get; set; }
        public double AverageYearsLate { get; set; }
        public string OldestCatchUpTitle { get; set; } = "—";
        public int OldestCatchUpYearsLate { get; set; }
        public int DayOneFinishes { get; set; }
        public double PuristScorePercent { get; set; }
        public int GenreDiversityCount { get; set; }
        public int PlatformDiversityCount { get; set; }
        public double GenreDiversityIndex { get; set; }
        public double AverageRating { get; set; }
        public string BestRatedTitle { get; set; } = "—";
        public double? BestRatedValue { get; set; }
        public double ValuePerHour { get; set; }
        public string BestValuePerHourTitle { get; set; } = "—";
        public double AvgHltbDeltaPercent { get; set; }
        public double AverageDaysOnPile { get; set; }
        public List<RarityTierCount> RarityProfile { get; set; } = new List<RarityTierCount>();
        public string MostValuableTitle { get; set; } = "—";
        public decimal MostValuableValue { get; set; }
        /// <summary>When the backlog runs out at the current pace, as text (set by the Stats view model).</summary>
        public string BacklogBurndownProjection { get; set; } = string.Empty;
    }
}
