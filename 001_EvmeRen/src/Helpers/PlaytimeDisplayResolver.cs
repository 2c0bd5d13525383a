using System;
using System.Collections.Generic;
using System.Linq;
using EvmeRen.Models;
using EvmeRen.Models.Playtime;
using EvmeRen.Models.Retro;
using EvmeRen.Services.Career;
using EvmeRen.Services.Data;
using EvmeRen.Services.Economy;
using EvmeRen.Services.Retro;

namespace EvmeRen.Helpers;

/// <summary>
/// Resolves the playtime number the tracking UI means by "session time" / "SESSION TIME"
/// and "time played" (per-game, per-ROM, or console total).
///
/// <para>Each <see cref="GameData"/> has up to three sources in flight at any moment:</para>
/// <list type="number">
/// <item><see cref="GameData.PlaytimeMinutes"/> — tick-persisted total (snapshot, folder scans, etc.)</item>
/// <item><see cref="GamePlaytimeRecord"/> aggregated from closed <see cref="GamePlaySession"/> rows</item>
/// <item><see cref="GameSessionCoordinator"/> uncommitted seconds for an active emulator run</item>
/// </list>
/// <para>UI reads must use <see cref="EffectiveGameMinutes"/> (or <see cref="GroupTotalMinutes"/>
/// for shared-group PC cards), never <see cref="GameData.PlaytimeMinutes"/> alone.</para>
/// </summary>
public static class PlaytimeDisplayResolver
{
    /// <summary>
    /// True tracked minutes for one library row: max(snapshot, app-session aggregate +
    /// live uncommitted session). Never replaced by 0 when a session is still running.
    /// </summary>
    public static double EffectiveGameMinutes(GameData? game)
    {
        if (game == null) return 0;
        // Max rather than sum: the snapshot and app tracking can count the same play, e.g.
        // snapshot 120 and app 90 gives 120, not 210.
        var snapshot = Math.Max(0, game.PlaytimeMinutes);
        var app = AppTrackedMinutes(game);
        return Math.Max(snapshot, app);
    }

    /// <summary>
    /// Sum of <see cref="EffectiveGameMinutes"/> for every member of a shared SuprDeck /
    /// Watcher Custom multi-folder group ("Time Played" on that card). Falls back to
    /// <see cref="EffectiveGameMinutes"/> for single-folder rows.
    /// </summary>
    public static double GroupTotalMinutes(GameData? game)
    {
        if (game == null) return 0;
        try
        {
            var members = game.GroupMembers;
            if (members == null || members.Count == 0)
                return EffectiveGameMinutes(game);

            double total = 0;
            // Duplicates are found by reference, so the same object listed twice is counted once.
            var seen = new List<GameData>(members.Count + 1);
            foreach (var m in members)
            {
                if (m == null) continue;
                bool skip = false;
                foreach (var s in seen)
                    if (ReferenceEquals(s, m)) { skip = true; break; }
                if (skip) continue;
                seen.Add(m);
                total += EffectiveGameMinutes(m);
            }

            bool anchorSeen = false;
            foreach (var s in seen)
                if (ReferenceEquals(s, game)) { anchorSeen = true; break; }
            // The card's own row is added if it is not among the members, so it is always counted
            // exactly once.
            if (!anchorSeen)
                total += EffectiveGameMinutes(game);

            return total;
        }
        catch
        {
            return EffectiveGameMinutes(game);
        }
    }

    /// <summary>
    /// App-side tracked seconds only (persisted session records + live uncommitted),
    /// converted to minutes.
    /// </summary>
    public static double AppTrackedMinutes(GameData? game)
    {
        if (game == null) return 0;
        try
        {
            var internalId = InternalIdHelper.ComputeInternalId(game);
            if (string.IsNullOrEmpty(internalId)) return 0;

            double seconds = 0;
            var playtime = App.Services?.GetService<GamePlaytimeService>();
            var rec = playtime?.GetRecord(internalId);
            if (rec != null) seconds += rec.TotalSeconds;

            var coord = App.Services?.GetService<GameSessionCoordinator>();
            // Live seconds are added on top of the saved record so a running session shows up
            // before it is committed.
            if (coord != null) seconds += coord.GetUncommittedSeconds(internalId);

            return seconds / 60.0;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Most recent session start for a library game (persisted rows preferred, else
    /// <see cref="GameData.LastPlaySessionDate"/>), UTC — for idle / "last played" ages
    /// that should survive app restarts.
    /// </summary>
    public static DateTime? LastPlayedUtc(GameData? game)
    {
        if (game == null) return null;
        try
        {
            var internalId = InternalIdHelper.ComputeInternalId(game);
            if (!string.IsNullOrEmpty(internalId))
            {
                var rec = App.Services?.GetService<GamePlaytimeService>()?.GetRecord(internalId);
                // A default LastPlayedUtc counts as never played and falls through to the stored
                // date string.
                if (rec != null && rec.LastPlayedUtc != default)
                    return rec.LastPlayedUtc;
            }
        }
        catch { /* ignore */ }

        try
        {
            if (DateTime.TryParse(game.LastPlaySessionDate, out var parsed)
                && parsed != default)
            {
                // An unspecified or local parsed time is treated as local and converted to UTC.
                return parsed.Kind == DateTimeKind.Utc
                    ? parsed
                    : DateTime.SpecifyKind(parsed, DateTimeKind.Local).ToUniversalTime();
            }
        }
        catch { /* ignore */ }

        return null;
    }

    /// <summary>
    /// Total tracked minutes for one emulated ROM title (persisted + live session).
    /// </summary>
    public static double EffectiveRetroMinutes(RetroGame? rom)
    {
        if (rom == null) return 0;
        double minutes = Math.Max(0, rom.TotalPlaytimeMinutes);
        // No Max against a snapshot here: the ROM total and live seconds are added together.
        minutes += LiveRetroSessionSeconds(rom.Id) / 60.0;
        return minutes;
    }

    /// <summary>
    /// Console shelf total: sum of every ROM title's effective minutes on that platform.
    /// </summary>
    public static double ConsolePlaytimeMinutes(string? platformId)
    {
        if (string.IsNullOrEmpty(platformId)) return 0;
        try
        {
            var lib = App.Services?.GetService<IRomLibraryService>();
            if (lib == null) return 0;
            double minutes = 0;
            foreach (var g in lib.Games)
            {
                if (g == null) continue;
                if (!string.Equals(g.PlatformId, platformId, StringComparison.OrdinalIgnoreCase))
                    continue;
                minutes += Math.Max(0, g.TotalPlaytimeMinutes);
                minutes += LiveRetroSessionSeconds(g.Id) / 60.0;
            }
            return minutes;
        }
        catch
        {
            return 0;
        }
    }

    private static long LiveRetroSessionSeconds(string? romId)
    {
        if (string.IsNullOrEmpty(romId)) return 0;
        try
        {
            var coord = App.Services?.GetService<GameSessionCoordinator>();
            // Retro sessions use ids with a "retro:" prefix, unlike library games, which use the
            // internal id.
            return coord?.GetUncommittedSeconds("retro:" + romId) ?? 0;
        }
        catch
        {
            return 0;
        }
    }

    public static string FormatHoursMinutes(double minutes)
    {
        if (minutes < 0 || double.IsNaN(minutes)) minutes = 0;
        // Rounds before splitting, e.g. 119.6 becomes 120, giving "2h 0m" rather than "1h 60m".
        long total = (long)Math.Round(minutes);
        long h = total / 60;
        long m = total % 60;
        return h > 0 ? $"{h}h {m}m" : $"{m}m";
    }

    /// <summary>
    /// Smart tracked-time display for UI cards:
    /// 0m ... 59m below one hour, then one decimal hour above one hour.
    /// </summary>
    public static string FormatSmart(double minutes)
    {
        if (minutes < 0 || double.IsNaN(minutes)) minutes = 0;
        if (minutes < 60)
        {
            long rounded = (long)Math.Round(minutes);
            // Values above 0 that round to 0, e.g. 0.3, show "<1m" so some play is visible.
            return rounded > 0 ? $"{rounded}m" : (minutes > 0 ? "<1m" : "0m");
        }

        // Uses the current culture, e.g. 90 minutes shows "1.5H"; 59.6 minutes stays on the minute
        // path and shows "60m".
        return $"{minutes / 60.0:N1}H";
    }

    /// <summary>
    /// Rolling-interval playtime breakdown for a library game:
    /// this week → this month → this year → all-time total, from persisted
    /// <see cref="GamePlaySession"/> rows plus the current live seconds for this game.
    ///
    /// <para>Returns minutes per bucket; the UI formats them via <see cref="FormatSmart"/>.</para>
    /// </summary>
    public static (double Week, double Month, double Year, double GameTotal) GameIntervalBreakdown(GameData? game)
    {
        double totalMinutes = EffectiveGameMinutes(game);
        if (game == null) return (0, 0, 0, totalMinutes);

        try
        {
            var internalId = InternalIdHelper.ComputeInternalId(game);
            if (string.IsNullOrEmpty(internalId)) return (0, 0, 0, totalMinutes);

            DateTime now = DateTime.Now;
            DateTime todayStart = now.Date;
            // The week starts on Sunday at local midnight; on a Wednesday it goes back 3 days.
            DateTime weekStart  = todayStart.AddDays(-(int)now.DayOfWeek); // Sunday = 0
            DateTime monthStart = new DateTime(now.Year, now.Month, 1);
            DateTime yearStart  = new DateTime(now.Year, 1, 1);

            double weekSec   = 0;
            double monthSec  = 0;
            double yearSec   = 0;

            var playtime = App.Services?.GetService<GamePlaytimeService>();
            if (playtime != null)
            {
                foreach (var sess in playtime.GetAllSessions())
                {
                    if (sess == null || sess.TotalSeconds <= 0) continue;
                    if (!string.Equals(sess.GameId, internalId, StringComparison.OrdinalIgnoreCase))
                        continue;

                    // Bucket by session END (when time was actually spent).
                    DateTime when    = sess.EndedUtc == default ? sess.StartedUtc : sess.EndedUtc;
                    DateTime whenLoc = when.Kind == DateTimeKind.Utc ? when.ToLocalTime() : when;

                    if (whenLoc >= yearStart) yearSec +=  sess.TotalSeconds;
                    if (whenLoc >= monthStart) monthSec += sess.TotalSeconds;
                    if (whenLoc >= weekStart)  weekSec  += sess.TotalSeconds;
                }
            }

            // Add live seconds — these are spent, just not yet persisted as a
            // closed GamePlaySession row. Always counted in week / month / year.
            var coord = App.Services?.GetService<GameSessionCoordinator>();
            // This uses GetTotalSeconds, unlike the GetUncommittedSeconds call in
            // AppTrackedMinutes.
            double live = coord?.GetTotalSeconds(internalId) ?? 0;
            weekSec   += live;
            monthSec  += live;
            yearSec   += live;

            double weekMin  = weekSec   / 60.0;
            double monthMin = monthSec  / 60.0;
            double yearMin  = yearSec   / 60.0;

            // Each bucket >= every smaller bucket
            // so the slot order week <= month <= year always reads sensibly.
            monthMin = Math.Max(monthMin, weekMin);
            // The Max steps force week <= month <= year even when live seconds or kind conversions
            // would break that order.
            yearMin  = Math.Max(yearMin,  monthMin);

            // The all-time total is never smaller than the year.
            totalMinutes = Math.Max(totalMinutes, yearMin);

            return (weekMin, monthMin, yearMin, totalMinutes);
        }
        catch
        {
            return (0, 0, 0, totalMinutes);
        }
    }
}
