/*
 * Pairs a trophy metric with a numeric threshold in an immutable record.
 */
namespace EvmeRen.Models.Career
{
    public sealed record TrophyEarnCondition(TrophyEarnMetric Metric, double Threshold)
    {
        /// <summary>
        /// Shared instance for untracked metrics, with threshold zero.
        /// </summary>
        public static readonly TrophyEarnCondition NotTracked = new(TrophyEarnMetric.NotYetTracked, 0);
    }
}
