/*
 * Works out which feature entitlement a challenge needs before it can be offered. Activity types
 * map to fixed feature keys, and an explicit key on the challenge itself takes priority over that
 * mapping.
 */
using EvmeRen.Models;

namespace EvmeRen.Services.Career;

public static class ChallengeGating
{
    public static string? RequiredEntitlementFor(ActivityType type)
    {
        // Several activity types share one key. For example, GameRated and GameTagApplied both
        // return "history_page_unlocked". Any type not listed returns null, which means no
        // entitlement is needed.
        return type switch
        {
            ActivityType.MetadataEdited or ActivityType.HallOfFameToggled or ActivityType.GameReplayed
                or ActivityType.GameCompletedHistory or ActivityType.GameRated or ActivityType.GameReviewWritten
                or ActivityType.GameTagApplied
                => "history_page_unlocked",
            ActivityType.JournalEntryCreated or ActivityType.JournalEntryWritten or ActivityType.MoodLogged
                => "journal_page_unlocked",
            ActivityType.GameMarkedComplete or ActivityType.GameHundredPercented
                => "completed_page_unlocked",
            ActivityType.SpeedrunRunCompleted => "speedrun_page_unlocked",
            ActivityType.ScreenshotCaptured => "spotlight_page_unlocked",
            ActivityType.BackgroundChanged or ActivityType.AccentColorChanged => "theme_upgrade",
            _ => null,
        };
    }

    /// <summary>
    /// The explicit key is used only when it is non-empty. An empty string falls back to the
    /// activity mapping.
    /// </summary>
    public static string? EffectiveKey(Challenge c)
        => !string.IsNullOrEmpty(c.RequiredEntitlementKey)
            ? c.RequiredEntitlementKey
            : RequiredEntitlementFor(c.RequiredActivity);
}
