using EvmeRen.Models;
using EvmeRen.Services.Server;

namespace EvmeRen.Services.Career;

/// <summary>
/// Single chokepoint for "the user launched a game" signals.
/// Every launch path (library card, achievements panel, history, etc.)
/// must call this instead of emitting GameLaunched directly, because
/// a launch can come through several code paths seconds apart — without
/// deduplication the server event and the challenge progress both fire
/// twice for the same launch.
/// </summary>
public static class GameLaunchRecorder
{
    private const int DedupeWindowMinutes = 10;
    private const int PruneThreshold = 512;

    private static readonly object _lock = new();
    private static readonly Dictionary<string, DateTime> _lastRecordedUtc = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Fires once per dedupe-accepted launch, after the challenge/XP pipeline. Args:
    /// gameId, title, platform (platform may be null). Subscriber exceptions are swallowed.
    /// </summary>
    public static event Action<string, string, string>? LaunchRecorded;

    /// <summary>
    /// Records a game launch exactly once per dedupe window (10 minutes per gameId).
    /// Sends the server launch event, the challenge-progress GameLaunched activity,
    /// the easter-egg launch registration and raises <see cref="LaunchRecorded"/>
    /// only when this is a NEW launch, not a re-record of the same one.
    /// </summary>
    /// <returns>True if this was a fresh launch that was recorded; false if deduped.</returns>
    public static bool RecordLaunch(string gameId, string? title, string? platform, bool awardEconomy = true)
    {
        if (string.IsNullOrWhiteSpace(gameId)) return false;

        var now = DateTime.UtcNow;

        lock (_lock)
        {
            // The window is per gameId and case-insensitive; a launch exactly 10 minutes later
            // counts again.
            if (_lastRecordedUtc.TryGetValue(gameId, out var last)
                && (now - last).TotalMinutes < DedupeWindowMinutes)
            {
                return false;
            }

            // The timestamp is stored under the lock before side effects, so a concurrent second
            // call is deduped even while the first is still sending.
            _lastRecordedUtc[gameId] = now;

            // Pruning runs only past 512 entries, and only drops entries older than the window, so
            // recent launches still dedupe.
            if (_lastRecordedUtc.Count > PruneThreshold)
                PruneExpired(now);
        }

        var t = string.IsNullOrWhiteSpace(title) ? string.Empty : title;

        // 1) Companion telemetry.
        try { ActivityEvents.RecordGameLaunched(gameId, t); } catch { }

        if (awardEconomy)
        {
            // Challenge progress.
            try
            {
                App.Services?.GetService<ActivityTracker>()?.Track(
                    ActivityType.GameLaunched,
                    context: t,
                    platform: platform);
            }
            catch { }

            // Easter-egg launch registration, behind the same NEW-launch guard.
            try
            {
                App.Services?.GetService<EvmeRen.Services.EasterEggs.EasterEggService>()
                    ?.RegisterGameLaunchAsync(platform);
            }
            catch { }
        }

        // Raised after challenge tracking, so subscribers see progress already applied; a null
        // platform is passed through as-is.
        try { LaunchRecorded?.Invoke(gameId, t, platform!); } catch { }

        return true;
    }

    /// <summary>Drop entries older than the dedupe window so the dictionary doesn't grow forever.</summary>
    private static void PruneExpired(DateTime now)
    {
        var expired = new List<string>();
        foreach (var kv in _lastRecordedUtc)
        {
            if ((now - kv.Value).TotalMinutes >= DedupeWindowMinutes)
                expired.Add(kv.Key);
        }

        foreach (var key in expired)
            _lastRecordedUtc.Remove(key);
    }
}
