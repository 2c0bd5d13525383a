using System;
using System.Linq;
using EvmeRen.Models;
using EvmeRen.Services.Career;

namespace EvmeRen.Helpers;

/// <summary>Completion-specific stats the recap needs beyond what <see cref="CompletedGame"/> stores.</summary>
public sealed class CompletionStats
{
    public double TotalMinutes { get; set; }
    public double LongestSessionMinutes { get; set; }
    public int AchievementsEarned { get; set; }
    public int AchievementsTotal { get; set; }
}

/// <summary>
/// Resolves total playtime / achievements / longest session for a completion.
/// This matches back to the originating library card (for lifetime playtime and
/// achievement counts) and to raw session history (for the all-time longest single session).
/// Best-effort: every value falls back to 0, never an exception.
/// </summary>
public static class CompletionStatsLookup
{
    /// <summary>
    /// Returns all zeros when game is null. Any exception is logged as a breadcrumb and swallowed,
    /// and whatever fields were already set stay in the result.
    /// </summary>
    public static CompletionStats For(CompletedGame game)
    {
        var s = new CompletionStats();
        if (game == null) return s;

        try
        {
            var gd = FindLibraryRecord(game);
            if (gd != null)
            {
                // Negative values from the library record are clamped to 0.
                s.TotalMinutes = Math.Max(0, gd.EffectivePlaytimeMinutes);
                s.AchievementsEarned = Math.Max(0, gd.UnlockedAchievements);
                s.AchievementsTotal = Math.Max(0, gd.TotalAchievements);
                s.LongestSessionMinutes = Math.Max(0, gd.RetroBestSessionMinutes);
            }
            else
            {
                // With no matching library card, the playtime stored on the completion is used.
                // Achievements then stay at 0.
                s.TotalMinutes = Math.Max(0, game.PlaytimeMinutes);
            }

            // The longest session is the larger of two values: the card's best-session figure and
            // the longest session found in the raw history.
            s.LongestSessionMinutes = Math.Max(
                s.LongestSessionMinutes, LongestSessionMinutes(game, gd));
        }
        catch (Exception ex)
        {
            CrashLogger.Breadcrumb($"CompletionStatsLookup (suppressed): {ex.Message}");
        }

        return s;
    }

    private static GameData? FindLibraryRecord(CompletedGame game)
    {
        if (string.IsNullOrWhiteSpace(game.SourceGameId)) return null;

        // The main window's view model is read through UiDispatch with a label, so the lookup can
        // be called from a thread other than the UI thread.
        return UiDispatch.Read<GameData?>(() =>
        {
            var win = System.Windows.Application.Current?.MainWindow as MainWindow;
            var vm = win?.ViewModel;
            if (vm == null) return null;

            bool matches(GameData gd) =>
                string.Equals(gd.ID, game.SourceGameId, StringComparison.OrdinalIgnoreCase)
                || string.Equals(gd.AppId, game.SourceGameId, StringComparison.OrdinalIgnoreCase);

            // Live library games are searched before historical ones, so when both match, the live
            // card wins.
            return vm.Games.FirstOrDefault(matches) ?? vm.HistoricalGames.FirstOrDefault(matches);
        }, "completion stats: originating library record");
    }

    /// <summary>
    /// All-time longest single session. Prefers the stable store id recorded on the completion;
    /// falls back to the originating card's id or app id.
    /// </summary>
    private static double LongestSessionMinutes(CompletedGame game, GameData? gd)
    {
        try
        {
            var svc = App.Services?.GetService<GamePlaytimeService>();
            var all = svc?.GetAllSessions();
            if (all == null || all.Count == 0) return 0;

            bool belongs(Models.Playtime.GamePlaySession? s)
            {
                if (s == null || string.IsNullOrEmpty(s.GameId)) return false;

                // 1. Exact stable store id recorded at completion time (library ids can change
                //    across rebuilds, so this is the primary match).
                if (!string.IsNullOrWhiteSpace(game.SourceGameId) &&
                    string.Equals(s.GameId, game.SourceGameId, StringComparison.OrdinalIgnoreCase)) return true;

                if (gd == null) return false;

                // 2. Otherwise match the originating card's id or app id.
                return string.Equals(s.GameId, gd.ID, StringComparison.OrdinalIgnoreCase)
                       || (!string.IsNullOrEmpty(gd.AppId) &&
                           string.Equals(s.GameId, gd.AppId, StringComparison.OrdinalIgnoreCase));
            }

            // Sessions with a zero or negative length are skipped. DefaultIfEmpty stops Max from
            // throwing when no session matches, so the result is 0.
            var seconds = all.Where(s => s != null && s.TotalSeconds > 0 && belongs(s))
                .Select(s => s.TotalSeconds)
                .DefaultIfEmpty(0L)
                .Max();

            // TotalSeconds is long, so dividing by 60.0 keeps the fraction. For example, 5430
            // seconds gives 90.5 minutes.
            return seconds / 60.0;
        }
        catch (Exception ex)
        {
            CrashLogger.Breadcrumb($"CompletionStatsLookup sessions (suppressed): {ex.Message}");
            return 0;
        }
    }
}
