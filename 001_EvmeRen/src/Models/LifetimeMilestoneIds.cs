/*
 * String ids for one-time lifetime milestones, written in upper snake case. First-time events come
 * first, then steps of library size at 10, 50, 100, 250, 500 and 1000 games.
 */
namespace EvmeRen.Models
{
    public static class LifetimeMilestoneIds
    {
        public const string FirstGameAdded = "FIRST_GAME_ADDED";
        public const string FirstPlatformConnected = "FIRST_PLATFORM_CONNECTED";
        public const string FirstGameLaunched = "FIRST_GAME_LAUNCHED";
        public const string FirstGameMarkedComplete = "FIRST_GAME_MARKED_COMPLETE";
        public const string FirstHourPlayed = "FIRST_HOUR_PLAYED";
        public const string First10HoursPlayed = "FIRST_10_HOURS_PLAYED";
        /// <summary>
        /// The id text leaves out "PLAYED" after "HOURS", unlike the constant name, so callers
        /// should match on this value and not on a string built from the name.
        /// </summary>
        public const string First100HoursPlayedSingleGame = "FIRST_100_HOURS_SINGLE_GAME";
        public const string FirstJournalEntryWritten = "FIRST_JOURNAL_ENTRY_WRITTEN";
        public const string FirstScreenshotCaptured = "FIRST_SCREENSHOT_CAPTURED";
        public const string FirstCustomThemeSaved = "FIRST_CUSTOM_THEME_SAVED";
        public const string FirstFriendAdded = "FIRST_FRIEND_ADDED";
        public const string FirstLeaderboardPlacement = "FIRST_LEADERBOARD_PLACEMENT";
        /// <summary>
        /// Being const, each value is copied into callers when they build, so another assembly sees
        /// a changed value only after that assembly is rebuilt.
        /// </summary>
        public const string LibrarySize10 = "LIBRARY_SIZE_10";
        public const string LibrarySize50 = "LIBRARY_SIZE_50";
        public const string LibrarySize100 = "LIBRARY_SIZE_100";
        public const string LibrarySize250 = "LIBRARY_SIZE_250";
        public const string LibrarySize500 = "LIBRARY_SIZE_500";
        public const string LibrarySize1000 = "LIBRARY_SIZE_1000";
    }
}
