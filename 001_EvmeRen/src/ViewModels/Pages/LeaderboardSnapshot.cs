/*
 * Immutable record for one leaderboard view: the top rows, the viewer's optional rank, value and
 * percentile, and filter strings where Period defaults to "all" and Scope to "global".
 */
using System.Collections.Generic;

namespace EvmeRen.ViewModels.Pages;

public sealed record LeaderboardSnapshot(
    string Key,
    string Title,
    IReadOnlyList<LeaderboardRow> Top,
    long? YourRank,
    string YourValueDisplay,
    double? YourPercentile = null,
    IReadOnlyList<LeaderboardRow>? Nearby = null,
    string Period = "all",
    string Scope = "global",
    string Category = "",
    long? YourLeaderboardScore = null,
    long? YourValue = null)
{
    /// <summary>
    /// Redeclaring Nearby replaces the generated property, so a null argument becomes an empty
    /// array and readers never see null.
    /// </summary>
    public IReadOnlyList<LeaderboardRow> Nearby { get; init; } = Nearby ?? System.Array.Empty<LeaderboardRow>();
}
