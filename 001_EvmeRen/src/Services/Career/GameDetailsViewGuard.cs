namespace EvmeRen.Services.Career;

/// <summary>
/// Local-day guard for the "view game details" challenge. A diligent user on one game's screen
/// would otherwise fire ActivityType.GameDetailsViewed on every dialog open and blow the
/// "view N games" count on one title. Only call this for an ACTUAL details view.
/// </summary>
public static class GameDetailsViewGuard
{
    private static readonly object _lock = new();
    private static DateTime _dayStamp = DateTime.MinValue;
    private static readonly HashSet<string> _viewedToday = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>True if this key counts (first view of that game today); false = repeat view.</summary>
    public static bool TryMarkViewedToday(string gameKey)
    {
        // Blank keys never count; keys are trimmed and case-insensitive, so "Halo" and " halo" are
        // one view.
        if (string.IsNullOrWhiteSpace(gameKey)) return false;
        var key = gameKey.Trim();
        lock (_lock)
        {
            // Uses local midnight, so the set resets when the first call of a new day comes in,
            // not at the exact moment of the rollover.
            var today = DateTime.Now.Date;
            if (today != _dayStamp)
            {
                _dayStamp = today;
                _viewedToday.Clear();
            }
            return _viewedToday.Add(key);
        }
    }
}
