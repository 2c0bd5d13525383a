using EvmeRen.Models.Playtime;
using EvmeRen.Services.Server;

namespace EvmeRen.Services.Career;

/// <summary>
/// The longest in-a-row, same-game run in a play history. "In a row" is relative to the
/// filtered qualifying-session stream, not raw session adjacency: a short session of another
/// game between two sessions of the same game doesn't reset the streak; a sufficiently long
/// session for a different game still does.
/// </summary>
public sealed record FocusRun(string GameKey, long TotalSeconds, int SessionCount);

/// <summary>
/// Pure, clock-independent evaluation of the longest continuous focus run from a server pull of
/// <see cref="GamePlaySession"/> rows.
/// </summary>
public static class FocusRunEvaluator
{
    /// <summary>
    /// A session of a different game shorter than this is not treated as a switch away: it is held
    /// back instead of resetting the current streak, and folded in if a later run starts with that
    /// game. A different-game session at or above this threshold starts a fresh streak.
    /// </summary>
    public const long IncidentalSessionSeconds = 30 * 60;

    /// <summary>
    /// Each qualifying session is clamped into <c>[0, MaxSessionSeconds]</c> before it contributes to
    /// a run's total, so a single out-of-range session cannot blow up the run total.
    /// </summary>
    public const long MaxSessionSeconds = 8L * 60 * 60;

    public static FocusRun? BestQualifyingRun(IEnumerable<GamePlaySession>? sessions)
    {
        if (sessions == null) return null;

        // Sessions with no game id are dropped; the rest are sorted by start time, since streaks
        // depend on order rather than input order.
        var ordered = sessions
            .Where(s => s is not null && !string.IsNullOrEmpty(s.GameId))
            .OrderBy(s => s.StartedUtc)
            .ToList();

        FocusRun? best = null;
        string? currentKey = null;
        long currentSeconds = 0;
        int currentCount = 0;

        // Sub-threshold sessions of OTHER games seen while currentKey's run is active.
        // When a genuine, threshold-clearing switch starts a new run, the new game's deferred
        // sessions are folded into it and the rest are discarded.
        var deferredIncidental = new Dictionary<string, (long Seconds, int Count)>(StringComparer.OrdinalIgnoreCase);

        foreach (var s in ordered)
        {
            var key = EvmeRenTimeClient.BuildGameKey(s);
            // Negative durations count as 0 and anything over 8 hours as 8 hours.
            var seconds = Math.Clamp(s.TotalSeconds, 0L, MaxSessionSeconds);

            if (currentKey != null && string.Equals(key, currentKey, StringComparison.OrdinalIgnoreCase))
            {
                currentSeconds += seconds;
                currentCount++;
            }
            else if (currentKey != null && seconds < IncidentalSessionSeconds)
            {
                // A different game's session, but too short to be a genuine switch on its own:
                // defer it rather than discarding it, so a later run for that game can still
                // absorb it.
                deferredIncidental.TryGetValue(key, out var existing);
                // Deferred sessions are keyed per game, so two short visits to the same other game
                // add up (10 + 15 minutes = 25 minutes, 2 sessions). They still do not count as a
                // switch, even when the total passes the threshold.
                deferredIncidental[key] = (existing.Seconds + seconds, existing.Count + 1);
                // Skipping the best-run check is fine because the current run has not changed.
                continue;
            }
            else
            {
                // First qualifying session at all, or a session long enough to be a genuine
                // switch away from the current game: the previous run (if any) ends here, and
                // this session starts a new one. Deferred sessions of the game we're *starting*
                // are folded in; all other deferred sessions are discarded.
                deferredIncidental.TryGetValue(key, out var absorbed);

                currentKey = key;
                // A 40-minute session of B after 20 deferred B minutes starts B's run at 60
                // minutes and 2 sessions.
                currentSeconds = seconds + absorbed.Seconds;
                currentCount = 1 + absorbed.Count;

                // Deferred sessions of other games are discarded, since they fell inside a run
                // that has now ended.
                deferredIncidental.Clear();
            }

            // Strictly greater, so on equal totals the earliest run is kept.
            if (best == null || currentSeconds > best.TotalSeconds)
            {
                best = new FocusRun(currentKey!, currentSeconds, currentCount);
            }
        }

        return best;
    }

    /// <summary>
    /// No sessions, or none with a game id, gives 0.
    /// </summary>
    public static long BestQualifyingRunSeconds(IEnumerable<GamePlaySession>? sessions) =>
        BestQualifyingRun(sessions)?.TotalSeconds ?? 0;
}
