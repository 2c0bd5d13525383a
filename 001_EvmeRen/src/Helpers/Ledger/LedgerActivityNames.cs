/*
 * Turns the ledger's raw activity constants into short English labels for display. Resolve trims
 * the input and looks it up in a case-insensitive dictionary; a miss falls back to
 * SplitPascalCase, so a constant missing from the map still reads as words. A separate
 * case-insensitive set lists the activities whose Detail is a game's internal id, and
 * IsGameBearing lets the caller decide whether to look up a game title. The two collections are
 * independent, so adding an activity to the map does not mark it game-bearing. Nothing here
 * translates; the caller does that.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace EvmeRen.Helpers.Ledger;

/// <summary>
/// Maps the ledger's raw Activity strings to plain English names.
///
/// The ledger stores engine constants (<c>GameLaunched</c>, <c>GameAdded</c>,
/// <c>AchievementUnlocked</c>, …). Known constants resolve through a curated map; unknown
/// values fall through to a readable de-camelled rendering rather than being shown verbatim.
/// The map's values are English; the caller translates the final string.
/// </summary>
public static class LedgerActivityNames
{
    /// <summary>Engine constant → human name (OrdinalIgnoreCase so a lower/upper variant still resolves).</summary>
    private static readonly Dictionary<string, string> Map = new(StringComparer.OrdinalIgnoreCase)
    {
        // ── play ──
        ["GameLaunched"] = "Started playing",
        ["GamePlaySessionStarted"] = "Play session started",
        ["GamePlaySessionEnded"] = "Play session finished",
        ["GameActivePlayTick5Min"] = "5 minutes of play",
        ["GameActivePlayTick10Min"] = "10 minutes of play",
        ["GameActivePlayTickHour"] = "1 hour of play",
        ["GamePlaytimeTickHour"] = "1 hour of playtime",
        ["GamePlaytimeMilestone"] = "Playtime milestone reached",
        ["FirstHourPlayedNewGame"] = "First hour in a new game",
        ["GameReplayed"] = "Went back to an old favourite",
        ["MarathonSession"] = "Marathon play session",

        // ── library ──
        ["GameAdded"] = "Game added to your library",
        ["GameUninstalled"] = "Game uninstalled",
        ["GameDetailsViewed"] = "Looked at a game's details",
        ["MetadataEdited"] = "Game details edited",
        ["GameRated"] = "Rated a game",
        ["GameReviewWritten"] = "Wrote a game review",
        ["GameTagApplied"] = "Tagged a game",
        ["HallOfFameToggled"] = "Updated your Hall of Fame",
        ["ImportPerformed"] = "Library imported",
        ["ExportPerformed"] = "Library exported",
        ["SearchPerformed"] = "Searched your library",
        ["FilterApplied"] = "Filtered your library",

        // ── completion ──
        ["GameMarkedComplete"] = "Game marked as complete",
        ["GameCompletedHistory"] = "Game added to your history",
        ["GameHundredPercented"] = "Game completed 100%",

        // ── backlog ──
        ["BacklogItemAdded"] = "Game added to your backlog",
        ["BacklogItemCompleted"] = "Backlog game finished",
        ["BacklogItemMoved"] = "Backlog reordered",
        ["BacklogPrioritySet"] = "Backlog priority set",
        ["BacklogNotesAdded"] = "Notes added to a backlog game",
        ["BacklogPageViewed"] = "Visited your Backlog",

        // ── credits ──
        ["AchievementUnlocked"] = "Achievement unlocked",
        ["LevelUp"] = "Levelled up",
        ["FeatureUnlocked"] = "New feature unlocked",
        ["LifetimeMilestone"] = "Lifetime milestone reached",
        ["DailyRewardClaimed"] = "Daily reward claimed",
        ["StorePurchase"] = "Store purchase",
        ["StorePageViewed"] = "Visited the Store",
        ["ChallengeCompleted"] = "Challenge completed",
        ["ChallengeProgressUpdated"] = "Challenge progress",
        ["RolloverBankPayout"] = "Saved-up credits paid out",

        // ── activity bonus ──
        ["AppOpened"] = "Opened EvmeRen",
        ["WeeklyActiveBonus"] = "Weekly activity bonus",
        ["MonthlyActiveBonus"] = "Monthly activity bonus",
        ["QuarterlyActiveBonus"] = "Quarterly activity bonus",
        ["WeekendBonusClaim"] = "Weekend bonus",
        ["MorningClaim"] = "Morning bonus",
        ["EveningClaim"] = "Evening bonus",

        // ── career & profile ──
        ["CareerPageViewed"] = "Visited your Career page",
        ["ProfileFieldUpdated"] = "Profile updated",
        ["IdentityUpdated"] = "Profile identity updated",
        ["PlatformConnected"] = "Store account connected",

        // ── instrumentation ──
        ["ScreenshotCaptured"] = "Screenshot captured",
        ["ScreenshotFavorited"] = "Screenshot favourited",
        ["CaptureTagged"] = "Screenshot tagged",
        ["JournalEntryCreated"] = "Journal entry written",
        ["JournalEntryWritten"] = "Journal entry written",
        ["StickyNoteCreated"] = "Sticky note created",
        ["MoodLogged"] = "Gaming mood logged",
        ["SaveBackupCreated"] = "Save file backed up",
        ["SaveBackupRestored"] = "Save file restored",

        // ── personalisation ──
        ["ThemeApplied"] = "Theme applied",
        ["BackgroundChanged"] = "Background changed",
        ["BackgroundCustomized"] = "Background customised",
        ["CustomThemeCreated"] = "Custom theme created",
        ["AccentColorChanged"] = "Accent colour changed",
        ["SettingChanged"] = "Setting changed",
        ["LoadoutConfigured"] = "Loadout configured",

        // ── pulse / discovery / atlas ──
        ["PulseArticleRead"] = "Read a Pulse story",
        ["PulseArticleBookmarked"] = "Bookmarked a Pulse story",
        ["PulseNewsViewed"] = "Visited Pulse",
        ["NewsLinkClicked"] = "Opened a news story",
        ["DiscoverySwipe"] = "Browsed Discovery",
        ["DiscoveryLaunched"] = "Launched a game from Discovery",
        ["AtlasExplored"] = "Explored the Atlas",
        ["TimeMachineViewed"] = "Visited the Time Machine",
        ["SessionReplayViewed"] = "Watched a session replay",
        ["WrappedGenerated"] = "Year in Review created",
        ["ClickBatch"] = "App activity",
        ["SocialInteraction"] = "Social activity",

        // ── social / competitive ──
        ["FriendInviteAccepted"] = "Friend invite accepted",
        ["LeaderboardTopTen"] = "Reached a leaderboard top ten",
        ["LeaderboardTopThree"] = "Reached a leaderboard top three",
        ["LeaderboardFirstPlace"] = "Took first place on a leaderboard",
        ["SpeedrunRunCompleted"] = "Speedrun completed",
    };

    /// <summary>
    /// Activities whose Detail is a game's internal id — Career resolves those
    /// to the game's display name. Everything else stays on the friendly map.
    /// </summary>
    private static readonly HashSet<string> GameBearing = new(StringComparer.OrdinalIgnoreCase)
    {
        "GameLaunched", "GamePlaySessionStarted", "GamePlaySessionEnded",
        "GameActivePlayTick5Min", "GameActivePlayTick10Min", "GameActivePlayTickHour",
        "GamePlaytimeTickHour", "GamePlaytimeMilestone", "FirstHourPlayedNewGame",
        "GameReplayed", "MarathonSession",
        "GameAdded", "GameUninstalled", "GameMarkedComplete", "GameCompletedHistory",
        "GameHundredPercented", "GameRated", "GameReviewWritten", "GameTagApplied",
        "GameDetailsViewed", "BacklogItemAdded", "BacklogItemCompleted",
        "SaveBackupCreated", "SaveBackupRestored", "ScreenshotCaptured",
        "DiscoveryLaunched",
        "SpeedrunRunCompleted",
    };

    /// <summary>
    /// True when the engine constant's Detail is a game's internal id (so the caller can
    /// resolve it to the game's display name).
    /// </summary>
    public static bool IsGameBearing(string? activityName) => !string.IsNullOrWhiteSpace(activityName)
        && GameBearing.Contains(activityName!.Trim());

    /// <summary>
    /// Engine constant → human label. Unknown constants are rendered readably
    /// (de-camelled) rather than leaked verbatim; null/whitespace → "Activity".
    /// </summary>
    public static string Resolve(string? activityName)
    {
        // Null, empty and whitespace-only input all return the generic label, so SplitPascalCase
        // never receives an empty string.
        if (string.IsNullOrWhiteSpace(activityName)) return "Activity";
        // Trimming lets padded values still hit the map. Case is already handled by the map's
        // OrdinalIgnoreCase comparer, so "gamelaunched" resolves like "GameLaunched".
        var key = activityName.Trim();
        if (Map.TryGetValue(key, out var friendly)) return friendly;
        // An unmapped constant is rendered readably rather than shown verbatim, e.g. "GameFooBar"
        // becomes "Game foo bar".
        return SplitPascalCase(key);
    }

    /// <summary>
    /// Builds the string in one left-to-right pass. Underscores and hyphens become spaces, and a
    /// space is inserted before a word-starting capital. Every character after the first appended
    /// one is lower-cased, so the result reads as a sentence rather than in Title Case.
    /// </summary>
    private static string SplitPascalCase(string s)
    {
        // The extra capacity only leaves room for the inserted spaces; the builder grows past it
        // if needed.
        var sb = new StringBuilder(s.Length + 8);
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            // A separator becomes a space and is never copied, so "FOO_BAR" splits at the
            // underscore.
            if (c == '_' || c == '-') { sb.Append(' '); continue; }
            // A capital starts a new word when the previous character is not upper-case, or when
            // it is the last capital of an acronym before a lower-case letter. Trace of
            // "HTTPServer": the inner T, T and P have an upper-case neighbour before them and no
            // lower-case letter after, so they stay joined. S has "e" after it, so a space goes
            // before it, giving "Http server".
            if (i > 0 && char.IsUpper(c) && (!char.IsUpper(s[i - 1]) || (i + 1 < s.Length && char.IsLower(s[i + 1]))))
                sb.Append(' ');
            // Only the very first appended character is upper-cased. If the input begins with a
            // separator, that first character is a space, so the following letter is lower-cased
            // here and restored by the final capitalisation below.
            sb.Append(sb.Length == 0 ? char.ToUpperInvariant(c) : char.ToLowerInvariant(c));
        }
        // A separator followed by a capital emits two spaces (one for the separator, one for the
        // word break), e.g. "FOO_BAR" gives "Foo  bar". This replacement collapses that pair to
        // one space, and Trim removes spaces left at either end by leading or trailing separators.
        var result = sb.ToString().Replace("  ", " ").Trim();
        // Input made only of separators, such as "__", trims to empty and falls back to the
        // generic label. Otherwise the first letter is re-capitalised, so "_Foo" becomes " foo",
        // then "foo", then "Foo".
        return result.Length == 0 ? "Activity" : char.ToUpperInvariant(result[0]) + result.Substring(1);
    }
}
