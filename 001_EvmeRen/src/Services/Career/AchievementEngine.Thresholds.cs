using EvmeRen.Models;
using EvmeRen.Models.StatsInsights;

namespace EvmeRen.Services.Career;

public partial class AchievementEngine
{
    /// <summary>
    /// Ascending level milestones, each paired with the achievement key it unlocks. A level at or
    /// above a threshold qualifies for that key, so reaching level 30 covers LEVEL_5, LEVEL_10 and
    /// LEVEL_25.
    /// </summary>
    private static readonly (int Threshold, string Key)[] LevelThresholds = new[]
    {
        (5, "LEVEL_5"), (10, "LEVEL_10"), (25, "LEVEL_25"),
        (50, "LEVEL_50"), (100, "LEVEL_100"), (200, "LEVEL_200"), (500, "LEVEL_500"),
    };

    // Serializes level-threshold firings. Without this, two concurrent
    // improvement events (re-import finishing while a backfill also runs,
    // or rapid user actions) can both call after-count on a stale snapshot
    // while two others call before-count, crossing the threshold twice and
    // firing two identical celebration notifications. The gate doesn't fix
    // the deeper stale-snapshot race; it just ensures only one celebration
    // pass is actually writing to the read-modify-write at a time.
    private static readonly SemaphoreSlim _thresholdFireGate = new(1, 1);

    // Live Xbox/PSN console achievements are announced by
    // LiveAchievementOverlayService ("just happened now"), so these moments are
    // excluded from the backfill celebration queue to avoid a duplicate.
    private static readonly string[] LiveConsoleMomentKeys = { "XBOX_LIVE_ACHIEVEMENT", "PSN_LIVE_TROPHY" };

    /// <summary>
    /// True while the popup traffic controller is busy or a blocker is on screen, so callers can
    /// hold celebrations back rather than stack them over a full-screen view.
    /// </summary>
    internal static bool IsFullScreenBlockerShowing()
        => EvmeRen.Services.Core.PopupTrafficController.IsBusy
        || EvmeRen.Services.Core.PopupTrafficController.IsBlockerShowing;
}
