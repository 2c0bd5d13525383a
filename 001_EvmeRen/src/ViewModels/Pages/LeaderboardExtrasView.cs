/*
 * Holds one immutable set of extra leaderboard figures, covering storage, recent titles,
 * completion, XP, credits, play time and retro achievement counts.
 */
namespace EvmeRen.ViewModels.Pages
{
    /// <summary>
    /// Only Kind is required; any omitted count is zero, LastTitle and Trend are null, and both
    /// dates are empty. Record equality compares Trend by list reference, not by contents.
    /// </summary>
    public sealed record LeaderboardExtrasView(
        string Kind,
        int PcGames = 0,
        int Roms = 0,
        int Installed = 0,
        double DiskUsedGb = 0,
        string LastTitle = null,
        System.Nullable<System.DateTime> LastUtc = default,
        int HundredPercent = 0,
        int CompletedTotal = 0,
        long CompletedMinutes = 0,
        long Xp = 0,
        System.Nullable<System.DateTime> MemberSinceUtc = default,
        long CrEarned = 0,
        long CrSpent = 0,
        long PlayTotalMinutes = 0,
        long PlayWeekMinutes = 0,
        long PlayMonthMinutes = 0,
        System.Collections.Generic.IReadOnlyList<int> Trend = null,
        long RetroPoints = 0,
        int RetroHardcore = 0,
        int RetroGamesPlayed = 0,
        int RetroAchievements = 0);
}
