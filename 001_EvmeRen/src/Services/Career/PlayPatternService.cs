/*
 * Builds PlayPatterns statistics from GamePlaytimeService's sessions over a day range, where
 * rangeDays of 0 or less means all sessions. It loads the store, filters sessions by start time,
 * and then makes one pass. That pass sums active seconds per local hour and weekday, counts
 * sessions with at least 3h of active time, finds the longest session by total seconds, and sorts
 * active minutes into eight length bands. A week-over-week trend comes last. A missing service, a
 * load failure or no sessions returns a default PlayPatterns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using EvmeRen.Models.Playtime;
using EvmeRen.Services.Economy;

namespace EvmeRen.Services.Career;

/// <summary>Derives the Playtime speedometers/heatmap from the session store
/// read by GamePlaytimeService.</summary>
public class PlayPatternService
{
    // "binge" = session with at least 3h of active time.
    private const long BingeSecondsThreshold = 3 * 3600;

    public async Task<PlayPatterns> BuildAsync(int rangeDays)
    {
        var result = new PlayPatterns();

        var ps = App.Services?.GetService<GamePlaytimeService>();
        if (ps is null) return result;

        try
        {
            await ps.LoadAsync();
        }
        catch
        {
            return result;
        }

        var all = ps.GetAllSessions();
        if (all is null || all.Count == 0) return result;   // empty state, not failure

        var now = DateTime.UtcNow;

        // Range scope (all/7/14/30/90/365). Bucketing is LOCAL time: playhours are
        // shaped for the user, not the UTC server.
        IEnumerable<GamePlaySession> scoped = all.Where(s => s != null);
        if (rangeDays > 0)
        {
            // The cutoff is a UTC instant compared with StartedUtc, so a 7-day range keeps
            // sessions started in the last 168 hours rather than whole calendar days.
            DateTime cutoff = now.AddDays(-rangeDays);
            scoped = scoped.Where(s => s!.StartedUtc >= cutoff);
        }
        var sessions = scoped.ToList();
        if (sessions.Count == 0) return result;

        var hour = new int[24];
        var dow = new int[7];      // DayOfWeek: Sunday=0 .. Saturday=6
        int binge = 0;
        long longestSec = 0;
        string? longestGame = null;

        // Session-length buckets by ACTIVE minutes.
        // Edges in minutes of the chart's columns: <30m, 30-60m, then hourly to 6h+.
        int[] edges = { 30, 60, 120, 180, 240, 300, 360 };
        var counts = new int[edges.Length + 1];

        foreach (var s in sessions)
        {
            // Histograms use ActiveSeconds, clamped to the int range.
            int act = (int)Math.Max(0, Math.Min(s.ActiveSeconds, int.MaxValue));

            DateTime startLocal = s.StartedUtc.ToLocalTime();

            int h = startLocal.Hour;
            if (h >= 0 && h < 24) hour[h] += act;

            int d = (int)startLocal.DayOfWeek; // 0=Sunday..6=Saturday
            if (d >= 0 && d < 7) dow[d] += act;

            if (s.ActiveSeconds >= BingeSecondsThreshold) binge++;

            // The longest session is measured by TotalSeconds, while everything else uses
            // ActiveSeconds; the strict > keeps the first one on ties, and the name is resolved
            // each time a new maximum appears.
            if (s.TotalSeconds > longestSec)
            {
                longestSec = s.TotalSeconds;
                longestGame = ResolveName(s.GameId);
            }

            // The bucket is the number of edges that mins reaches: 45 minutes passes only 30,
            // giving 1 (30-60m); exactly 60 gives 2; 400 passes all seven, giving 7 (SixPlus).
            double mins = s.ActiveSeconds / 60.0;
            int bucket = 0;
            while (bucket < edges.Length && mins >= edges[bucket]) bucket++;
            counts[bucket]++;
        }

        result.HourHistogram = hour;
        result.DayOfWeekHistogram = dow;
        result.BingeSessionCount = binge;
        result.LongestSessionSeconds = longestSec;
        result.LongestSessionGameName = longestGame;

        result.SessionDistribution = new List<PlayPatterns.SessionLengthBucket>
        {
            new(PlayPatterns.SessionLengthBucket.UnderThirtyMin, counts[0]),
            new(PlayPatterns.SessionLengthBucket.ThirtyMinToOne, counts[1]),
            new(PlayPatterns.SessionLengthBucket.OneToTwo,       counts[2]),
            new(PlayPatterns.SessionLengthBucket.TwoToThree,     counts[3]),
            new(PlayPatterns.SessionLengthBucket.ThreeToFour,    counts[4]),
            new(PlayPatterns.SessionLengthBucket.FourToFive,     counts[5]),
            new(PlayPatterns.SessionLengthBucket.FiveToSix,      counts[6]),
            new(PlayPatterns.SessionLengthBucket.SixPlus,        counts[7]),
        };

        double thisWk = ActiveHoursBetween(sessions, now.AddDays(-7),  now);
        double lastWk = ActiveHoursBetween(sessions, now.AddDays(-14), now.AddDays(-7));
        // Last week's hours are floored at 1 in the divisor: 5h against 0h gives 500%, and 6h
        // against 4h gives 50%. Both weeks use the range-filtered list, so with rangeDays 7 last
        // week is always empty.
        result.WeekOverWeekTrendPct = ((thisWk - lastWk) / Math.Max(lastWk, 1)) * 100.0;
        return result;
    }

    /// <summary>Active seconds of the sessions started within [start,end) → hours.</summary>
    private static double ActiveHoursBetween(List<GamePlaySession> sessions, DateTime startUtc, DateTime endUtc)
    {
        long sec = 0;
        foreach (var s in sessions)
            if (s.StartedUtc >= startUtc && s.StartedUtc < endUtc) sec += s.ActiveSeconds;
        return sec / 3600.0;
    }

    // GameId is the internal id (InternalIdHelper), not the name: resolve via the
    // live rows; if not found fall back to the id.
    private static string? ResolveName(string? gameId)
    {
        if (string.IsNullOrEmpty(gameId)) return null;
        try
        {
            string? name = null;
            // Games lives on the UI thread's view model, so the search runs synchronously through
            // Dispatcher.Invoke; with no application or window, name stays null and the id is
            // returned.
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            dispatcher?.Invoke(() =>
            {
                var mw = System.Windows.Application.Current?.MainWindow as EvmeRen.MainWindow;
                var games = mw?.ViewModel?.Games;
                if (games != null)
                {
                    foreach (var g in games)
                    {
                        if (g == null) continue;
                        // Each game's internal id is recomputed and compared ignoring case; the
                        // first match supplies the name.
                        var token = EvmeRen.Services.Economy.InternalIdHelper.ComputeInternalId(g);
                        if (string.Equals(token, gameId, StringComparison.OrdinalIgnoreCase))
                        {
                            name = g.Name;
                            break;
                        }
                    }
                }
            });
            return string.IsNullOrEmpty(name) ? gameId : name;
        }
        catch
        {
            return gameId;
        }
    }
}
