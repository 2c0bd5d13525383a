using EvmeRen.Services;

namespace EvmeRen.Services.Career;

/// <summary>
/// Achievement-progress signal emitters that live OUTSIDE the achievement
/// service itself. The sampling loops and process detection in
/// <see cref="LocalActivityCounterService"/> cover playtime, launches, scans,
/// and friend-sync activity; these cover the remaining achievement signals
/// that are discrete user/library actions. All calls are best-effort and
/// never throw.
/// </summary>
public static class AchievementProgressSignals
{
    private static LocalActivityCounterService? Counters
    {
        get
        {
            // Resolution failures become null, which turns every signal into a no-op instead of
            // throwing into the caller.
            try { return App.Services?.GetService<LocalActivityCounterService>(); }
            catch { return null; }
        }
    }

    private static void Bump(string key)
    {
        // Fire-and-forget: the returned task is not awaited, so this only catches synchronous
        // throws and never waits for the write.
        try { Counters?.IncrementAsync(key, 1L); } catch { }
    }

    private static void BumpDaily(string key)
    {
        try { Counters?.IncrementDailyAsync(key, 1L); } catch { }
    }

    /// <summary>A game was removed from the library.</summary>
    public static void GameUninstalled()
    {
        // The session counter and the lifetime counter are bumped separately, so a failure in one
        // still lets the other advance.
        try { Counters?.IncrementSession("GamesUninstalledThisSession", 1L); } catch { }
        Bump("GamesUninstalled");
    }

    /// <summary>A title was added to the want-to-play backlog.</summary>
    public static void BacklogItemAdded() => Bump("BacklogGamesAdded");

    /// <summary>A backlog title was marked as completed (day-scoped).</summary>
    public static void BacklogItemCompleted() => BumpDaily("BacklogGamesCompletedToday");

    /// <summary>The user applied / cycled a theme.</summary>
    public static void ThemeApplied()
    {
        try { Counters?.IncrementSession("ThemesChangedThisSession", 1L); } catch { }
        Bump("ThemesApplied");
    }

    /// <summary>A library import or manual-import operation completed.</summary>
    public static void ImportPerformed() => Bump("ImportOperations");

    /// <summary>A career share/export was performed.</summary>
    public static void ExportPerformed() => Bump("ExportsPerformed");

    /// <summary>A store browse / purchase action happened.</summary>
    public static void StorePurchase() => Bump("StorePurchases");

    /// <summary>A live search was performed.</summary>
    public static void SearchPerformed() => Bump("SearchesPerformed");

    /// <summary>
    /// A game was added via scan / import. Pass the platform so only the matching
    /// per-platform counter advances.
    /// </summary>
    public static void GameAdded(string? platform)
    {
        try { Counters?.RecordGameAddedForBurst(); } catch { }

        // A null or blank platform still counts toward the burst above but advances no
        // per-platform counter.
        if (string.IsNullOrWhiteSpace(platform)) return;
        // Substring match, case-insensitive, checked in this order; a platform string containing
        // both "steam" and "epic" bumps only the Steam counter, and unmatched platforms bump
        // nothing.
        if (platform.Contains("steam", StringComparison.OrdinalIgnoreCase)) Bump("SteamGamesAdded");
        else if (platform.Contains("epic", StringComparison.OrdinalIgnoreCase)) Bump("EpicGamesAdded");
        else if (platform.Contains("gog", StringComparison.OrdinalIgnoreCase)) Bump("GogGamesAdded");
    }
}
