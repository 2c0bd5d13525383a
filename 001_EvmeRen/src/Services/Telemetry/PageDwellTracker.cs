namespace EvmeRen.Services.Telemetry;

/// <summary>
/// Times how long each page stays open: entering a page ends the dwell on the one before, which is counted
/// through <see cref="UsageTelemetry"/> as "page.dwell KEY BUCKET". A null key is a page that is not
/// tracked; it still ends the dwell before it.
/// </summary>
public static class PageDwellTracker
{
    private static readonly object Gate = new();
    private static string? _page;
    private static DateTime _enteredUtc;

    public static void EnterPage(string? pageKey)
    {
        string? left;
        TimeSpan dwell;
        lock (Gate)
        {
            // Re-entering the open page keeps its timer running.
            if (_page != null && string.Equals(_page, pageKey, StringComparison.Ordinal)) return;
            left = _page;
            dwell = DateTime.UtcNow - _enteredUtc;
            _page = pageKey;
            _enteredUtc = DateTime.UtcNow;
        }
        if (left != null) _ = UsageTelemetry.Action($"page.dwell {left} {Bucket(dwell)}");
    }

    private static string Bucket(TimeSpan dwell) => dwell.TotalSeconds switch
    {
        < 10 => "<10s",
        < 60 => "10-60s",
        < 300 => "1-5m",
        < 1800 => "5-30m",
        _ => "30m+"
    };
}
