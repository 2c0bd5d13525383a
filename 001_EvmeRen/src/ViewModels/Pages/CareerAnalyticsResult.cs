/*
 * Immutable result of career analytics over a day range. It holds per-day economy points, earned
 * and spent breakdowns by reason, several per-day time series, activity and day-of-week/hour
 * grids, top games, and scan metadata. As a record, it compares by member values, and its lists
 * compare by reference.
 */
namespace EvmeRen.ViewModels.Pages;

public sealed record CareerAnalyticsResult(
    int RangeDays,
    IReadOnlyList<EconomyDayPoint> EconomyByDay,
    IReadOnlyList<ReasonSlice> EarnedByReason,
    IReadOnlyList<ReasonSlice> SpentByReason,
    IReadOnlyList<TimeSeriesPoint> XpByDay,
    IReadOnlyList<TimeSeriesPoint> GsByDay,
    IReadOnlyList<TimeSeriesPoint> CrCumulativeByDay,
    IReadOnlyList<TimeSeriesPoint> LevelByDay,
    IReadOnlyList<TimeSeriesPoint> AchievementVelocity,
    IReadOnlyList<HeatCell> ActivityHeat,
    IReadOnlyList<DowHourCell> DowHour,
    IReadOnlyList<TopGameBar> TopGames,
    bool Truncated,
    int EntriesScanned)
{
    /// <summary>
    /// Every list is an empty array, Truncated is false and EntriesScanned is 0, but rangeDays is
    /// kept so the requested range can still be shown.
    /// </summary>
    public static CareerAnalyticsResult Empty(int rangeDays) => new(
        rangeDays,
        Array.Empty<EconomyDayPoint>(),
        Array.Empty<ReasonSlice>(), Array.Empty<ReasonSlice>(),
        Array.Empty<TimeSeriesPoint>(), Array.Empty<TimeSeriesPoint>(),
        Array.Empty<TimeSeriesPoint>(), Array.Empty<TimeSeriesPoint>(),
        Array.Empty<TimeSeriesPoint>(),
        Array.Empty<HeatCell>(), Array.Empty<DowHourCell>(), Array.Empty<TopGameBar>(),
        Truncated: false, EntriesScanned: 0);
}
