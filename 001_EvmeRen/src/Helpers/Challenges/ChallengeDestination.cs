/*
 * Maps each activity type to the rail page a challenge click should open, as a page token paired
 * with a localization key. Resolve is one switch expression in which many activities share a page
 * and the settings activities use "SETTINGS" as both token and key. Any activity not named falls
 * to the discard arm and yields null, so a new ActivityType value stays inert until an arm lists
 * it.
 */
using EvmeRen.Helpers.Localization;
using EvmeRen.Models;
using static EvmeRen.Models.ActivityType;

namespace EvmeRen.Helpers.Challenges;

/// <summary>
/// Holds no state, and Resolve builds a fresh Info on each call.
/// </summary>
public static class ChallengeDestination
{
    /// <summary>
    /// Being a record struct, two Info values with equal strings compare equal, so callers can
    /// compare results by value; for example, Resolve(GameRated) equals new Info("History",
    /// "Nav_History").
    /// </summary>
    public readonly record struct Info(string PageToken, string LocKey);

    /// <summary>
    /// Which rail page a challenge click should open. Activities with no natural
    /// home map to null and stay inert.
    /// </summary>
    public static Info? Resolve(ActivityType activity) => activity switch
    {
        GameLaunched or MetadataEdited or SearchPerformed or AchievementUnlocked
            or GameDetailsViewed or GamePlaytimeTickHour
            or GamePlaySessionStarted or GamePlaySessionEnded
            or FirstHourPlayedNewGame or GameActivePlayTick5Min
            or GamePlaytimeMilestone
            => new Info("PCGAMES", "Nav_PcGames"),
        HallOfFameToggled or GameReplayed
            or GameCompletedHistory or GameRated or GameReviewWritten or GameTagApplied
            => new Info("History", "Nav_History"),
        GameMarkedComplete or GameHundredPercented => new Info("Completed", "Nav_Completed"),
        JournalEntryCreated or StickyNoteCreated
            or JournalEntryWritten or MoodLogged => new Info("Journal", "Nav_Journal"),
        NewsLinkClicked or PulseArticleRead or PulseArticleBookmarked => new Info("Pulse", "Nav_Pulse"),
        ScreenshotCaptured or ScreenshotFavorited => new Info("Spotlight", "Nav_Spotlight"),
        SpeedrunRunCompleted => new Info("Speedrun", "Nav_Speedrun"),
        BacklogPageViewed => new Info("Backlog", "Nav_Backlog"),
        StorePageViewed => new Info("Store", "Nav_Store"),
        PlatformConnected => new Info("HOME", "Nav_Home"),
        SettingChanged or BackgroundChanged or AccentColorChanged
            => new Info("SETTINGS", "SETTINGS"),
        _ => null,
    };
}
