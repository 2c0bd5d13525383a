/*
 * Collects the economy tuning numbers: credit rewards per activity, matching cap counts, rollover
 * limits, action fee values, achievement and trophy tier rewards, and a sliding scale for the
 * game-added reward. The values are compile-time constants, so code in other assemblies bakes them
 * in at build time and needs a rebuild to see a change. GetGameAddedSlidingScaleCR is the only
 * logic. ActivitiesExemptFromDailyCap matches activity names by exact, case-sensitive text.
 */
using System.Collections.Generic;

namespace EvmeRen.Services.Economy;

public static class EconomyConstants
{
    /// <summary>
    /// Ceiling on credits earned from activities; the names in ActivitiesExemptFromDailyCap sit
    /// outside it. For scale, the 5-minute active-play tick alone reaches 10 × 48 = 480 of these
    /// 500.
    /// </summary>
    public const long DailyCRActivityCap = 500L;
    /// <summary>
    /// The held maximum of 1000 is four times the daily inflow limit of 250 and ten times the daily
    /// payout limit of 100.
    /// </summary>
    public const long RolloverMaxInflowPerDay = 250L;
    public const long RolloverMaxBalance = 1000L;
    public const long RolloverMaxPayoutPerDay = 100L;
    /// <summary>
    /// The only double here; every other value is a whole-number long or int.
    /// </summary>
    public const double RolloverDecayRate = 0.25;
    public const long RolloverDrainThreshold = 10L;
    /// <summary>
    /// Credit reward per activity. Several are 0 (the three page views, ClickBatch and
    /// JournalEntryWritten), so those activities earn nothing at these values.
    /// </summary>
    public const long CR_BacklogItemAdded = 12L;
    public const long CR_BacklogItemCompleted = 20L;
    public const long CR_BacklogItemMoved = 6L;
    public const long CR_BacklogPrioritySet = 10L;
    public const long CR_BacklogNotesAdded = 14L;
    public const long CR_GameUninstalled = 4L;
    public const long CR_GameLaunched = 5L;
    public const long CR_GameCompletedHistory = 30L;
    public const long CR_GameReplayed = 8L;
    public const long CR_MetadataEdited = 6L;
    public const long CR_HallOfFameToggled = 5L;
    public const long CR_FilterApplied = 4L;
    public const long CR_AppOpened = 15L;
    public const long CR_SettingChanged = 4L;
    public const long CR_ThemeApplied = 5L;
    public const long CR_BackgroundChanged = 5L;
    public const long CR_ImportPerformed = 8L;
    public const long CR_ExportPerformed = 5L;
    public const long CR_PlatformConnected = 25L;
    public const long CR_StorePurchase = 8L;
    public const long CR_FeatureUnlocked = 5L;
    public const long CR_BacklogPageViewed = 0L;
    public const long CR_StorePageViewed = 0L;
    public const long CR_CareerPageViewed = 0L;
    public const long CR_ChallengeCompleted = 50L;
    public const long CR_SocialInteraction = 10L;
    public const long CR_AchievementUnlocked = 100L;
    public const long CR_DailyRewardClaimed = 200L;
    public const long CR_SearchPerformed = 3L;
    public const long CR_GameDetailsViewed = 2L;
    public const long CR_NewsLinkClicked = 5L;
    public const long CR_ClickBatch = 0L;
    public const long CR_ChallengeProgressUpdated = 2L;
    public const long CR_GameMarkedComplete = 50L;
    public const long CR_GameHundredPercented = 150L;
    public const long CR_GamePlaytimeTickHour = 30L;
    public const long CR_GamePlaySessionStarted = 5L;
    public const long CR_GamePlaySessionEnded = 5L;
    public const long CR_FirstHourPlayedNewGame = 50L;
    public const long CR_GameActivePlayTickHour = 100L;
    /// <summary>
    /// The 5-minute tick pays 10, so at its cap of 48 it pays 480. That covers the same four hours
    /// as the hourly active tick, which pays 4 × 100 = 400.
    /// </summary>
    public const long CR_GameActivePlayTick5Min = 10L;
    /// <summary>
    /// This tick pays 1 GS and 520 XP, not credits. At its cap of 24 that comes to 24 GS and 12,480
    /// XP.
    /// </summary>
    public const long GS_GameActivePlayTick10Min = 1L;
    public const long XP_GameActivePlayTick10Min = 520L;
    public const long CR_GamePlaytimeMilestone = 100L;
    public const long CR_GameRated = 8L;
    public const long CR_GameReviewWritten = 20L;
    public const long CR_GameTagApplied = 2L;
    public const long CR_ScreenshotCaptured = 3L;
    public const long CR_ScreenshotFavorited = 5L;
    public const long CR_JournalEntryWritten = 0L;
    public const long CR_MoodLogged = 3L;
    public const long CR_ProfileFieldUpdated = 5L;
    public const long CR_CustomThemeCreated = 25L;
    public const long CR_BackgroundCustomized = 10L;
    /// <summary>
    /// Periodic and timed bonuses; each one pairs with a cap of 1 further down.
    /// </summary>
    public const long CR_WeeklyActiveBonus = 250L;
    public const long CR_MonthlyActiveBonus = 1000L;
    public const long CR_QuarterlyActiveBonus = 5000L;
    public const long CR_WeekendBonusClaim = 100L;
    public const long CR_MorningClaim = 25L;
    public const long CR_EveningClaim = 25L;
    /// <summary>
    /// Leaderboard rewards rise from 1000 for top ten to 2500 for top three and 5000 for first
    /// place.
    /// </summary>
    public const long CR_FriendInviteAccepted = 500L;
    public const long CR_LeaderboardTopTen = 1000L;
    public const long CR_LeaderboardTopThree = 2500L;
    public const long CR_LeaderboardFirstPlace = 5000L;
    /// <summary>
    /// One-time first-of-kind rewards. The playtime ones step up from 50 for the first hour to 250
    /// for ten hours and 1000 for a hundred hours in one game.
    /// </summary>
    public const long CR_FirstGameAdded = 50L;
    public const long CR_FirstPlatformConnected = 100L;
    public const long CR_FirstGameLaunched = 50L;
    public const long CR_FirstGameMarkedComplete = 500L;
    public const long CR_FirstHourPlayed = 50L;
    public const long CR_First10HoursPlayed = 250L;
    public const long CR_First100HoursPlayedSingleGame = 1000L;
    public const long CR_FirstJournalEntryWritten = 100L;
    public const long CR_FirstScreenshotCaptured = 50L;
    public const long CR_FirstCustomThemeSaved = 100L;
    public const long CR_FirstFriendAdded = 250L;
    public const long CR_FirstLeaderboardPlacement = 500L;
    /// <summary>
    /// Library-size milestones pay 50 each from 10 to 500 games and 100 at 1000, so all six
    /// together pay 350.
    /// </summary>
    public const long CR_LibrarySize10 = 50L;
    public const long CR_LibrarySize50 = 50L;
    public const long CR_LibrarySize100 = 50L;
    public const long CR_LibrarySize250 = 50L;
    public const long CR_LibrarySize500 = 50L;
    public const long CR_LibrarySize1000 = 100L;
    /// <summary>
    /// Caps pair by name with the CR_ rewards of the same suffix. Reward × cap is the most one name
    /// can pay in its window, e.g. BacklogItemAdded gives 12 × 15 = 180. Names ending in _Weekly or
    /// _Lifetime state their window; the rest name none.
    /// </summary>
    public const int Cap_BacklogItemAdded = 15;
    public const int Cap_BacklogItemCompleted = 8;
    public const int Cap_BacklogItemMoved = 15;
    public const int Cap_BacklogPrioritySet = 10;
    public const int Cap_BacklogNotesAdded = 8;
    public const int Cap_GameUninstalled = 20;
    public const int Cap_GameLaunched = 20;
    public const int Cap_GameCompletedHistory = 5;
    public const int Cap_GameReplayed = 5;
    public const int Cap_MetadataEdited = 10;
    public const int Cap_HallOfFameToggled = 10;
    public const int Cap_FilterApplied = 10;
    /// <summary>
    /// A cap of 1 allows a single award, so AppOpened pays at most 15 and DailyRewardClaimed at
    /// most 200 per window.
    /// </summary>
    public const int Cap_AppOpened = 1;
    public const int Cap_SettingChanged_Weekly = 3;
    public const int Cap_ThemeApplied_Weekly = 5;
    public const int Cap_BackgroundChanged_Weekly = 5;
    public const int Cap_ImportPerformed_Weekly = 3;
    public const int Cap_ExportPerformed_Weekly = 3;
    public const int Cap_PlatformConnected = 1;
    public const int Cap_StorePurchase = 10;
    public const int Cap_FeatureUnlocked = 5;
    /// <summary>
    /// The three page-viewed caps are 0, matching their 0 rewards.
    /// </summary>
    public const int Cap_BacklogPageViewed = 0;
    public const int Cap_StorePageViewed = 0;
    public const int Cap_CareerPageViewed = 0;
    public const int Cap_ChallengeCompleted = 3;
    public const int Cap_SocialInteraction = 5;
    public const int Cap_SearchPerformed = 10;
    public const int Cap_GameDetailsViewed = 10;
    public const int Cap_NewsLinkClicked = 5;
    public const int Cap_ClickBatch = 10;
    public const int Cap_ChallengeProgressUpdated = 20;
    public const int Cap_GameMarkedComplete = 5;
    public const int Cap_GameHundredPercented = 5;
    public const int Cap_DailyRewardClaimed = 1;
    public const int Cap_GamePlaytimeTickHour = 6;
    public const int Cap_GamePlaySessionStarted = 10;
    public const int Cap_GamePlaySessionEnded = 10;
    public const int Cap_FirstHourPlayedNewGame = 3;
    public const int Cap_GameActivePlayTickHour = 4;
    /// <summary>Daily cap on 5-minute active-play ticks: 48 ticks = 4 hours of active play.</summary>
    public const int Cap_GameActivePlayTick5Min = 48;
    /// <summary>Daily cap on 10-minute active-play ticks: 24 ticks = 4 hours of active play.</summary>
    public const int Cap_GameActivePlayTick10Min = 24;
    public const int Cap_GameRated = 10;
    public const int Cap_GameReviewWritten = 5;
    public const int Cap_GameTagApplied = 25;
    public const int Cap_ScreenshotCaptured = 20;
    public const int Cap_ScreenshotFavorited = 10;
    public const int Cap_JournalEntryWritten = 5;
    public const int Cap_MoodLogged = 1;
    /// <summary>
    /// Capped over the whole lifetime, not per period, so profile field updates pay at most 5 × 5 =
    /// 25 credits in all.
    /// </summary>
    public const int Cap_ProfileFieldUpdated_Lifetime = 5;
    public const int Cap_CustomThemeCreated_Weekly = 3;
    public const int Cap_BackgroundCustomized_Weekly = 7;
    public const int Cap_WeeklyActiveBonus = 1;
    public const int Cap_MonthlyActiveBonus = 1;
    public const int Cap_QuarterlyActiveBonus = 1;
    public const int Cap_WeekendBonusClaim = 1;
    public const int Cap_MorningClaim = 1;
    public const int Cap_EveningClaim = 1;
    /// <summary>
    /// These repeat the fallback prices in ActionFeeService one for one, but that class uses its
    /// own literals. Editing one of these alone doesn't change what is charged.
    /// </summary>
    public const long Fee_CreateJournalEntry = 2L;
    public const long Fee_DuplicateJournalEntry = 5L;
    public const long Fee_AddImageToJournal = 1L;
    public const long Fee_CreateStickyNote = 2L;
    public const long Fee_ChangeStickyColor = 1L;
    public const long Fee_PopOutStickyNote = 2L;
    public const long Fee_ChangeSpineColor = 1L;
    public const long Fee_AddToBacklog = 1L;
    public const long Fee_PickRandomBacklog = 1L;
    public const long Fee_ExportBacklog = 10L;
    public const long Fee_EditCoverArt = 5L;
    public const long Fee_EditLogo = 5L;
    public const long Fee_EditGameTitle = 1L;
    public const long Fee_TranslateDescription = 25L;
    public const long Fee_FetchNewDescription = 5L;
    public const long Fee_DeleteGame = 10L;
    public const long Fee_ImportRetroGame = 1L;
    public const long Fee_MarkComplete = 250L;
    public const long Fee_EditCompletion = 5L;
    public const long Fee_RemoveCompletion = 50L;
    public const long Fee_UndoCompletion = 50L;
    public const long Fee_RerollDailyChallenge = 100L;
    public const long Fee_BoostXP24h = 1000L;
    public const long Fee_BoostXP7d = 5000L;
    public const long Fee_RenameProfile = 50L;
    public const long Fee_PromoteSpotlightClip = 100L;
    public const long Fee_CustomBadge = 500L;
    public const long Fee_ProfileFrame = 500L;
    public const long Fee_EmotePack = 250L;
    /// <summary>
    /// Achievement tiers run 100, 250, 750, 1500 and 5000; trophy tiers run 10, 25, 50 and 100.
    /// </summary>
    public const long Achievement_Common = 100L;
    public const long Achievement_Uncommon = 250L;
    public const long Achievement_Rare = 750L;
    public const long Achievement_Epic = 1500L;
    public const long Achievement_Legendary = 5000L;
    public const long Trophy_Bronze = 10L;
    public const long Trophy_Silver = 25L;
    public const long Trophy_Gold = 50L;
    public const long Trophy_Platinum = 100L;
    /// <summary>
    /// Pays less as the lifetime award count grows, in bands that double in width. Below 20 pays
    /// 20, below 40 pays CR_AppOpened (15), below 80 pays CR_BacklogItemAdded (12), then 8, 5, 3
    /// and 2, and 1 from 1280 on. For example, a count of 100 returns 8 and a negative count
    /// returns 20. Two bands reuse other constants, so changing CR_AppOpened or CR_BacklogItemAdded
    /// also changes this scale.
    /// </summary>
    public static long GetGameAddedSlidingScaleCR(long lifetimeAwardedCount)
    {
        if (lifetimeAwardedCount < 20)
            return 20L;
        if (lifetimeAwardedCount < 40)
            return CR_AppOpened;
        if (lifetimeAwardedCount < 80)
            return CR_BacklogItemAdded;
        if (lifetimeAwardedCount < 160)
            return 8L;
        if (lifetimeAwardedCount < 320)
            return 5L;
        if (lifetimeAwardedCount < 640)
            return 3L;
        if (lifetimeAwardedCount < 1280)
            return 2L;
        return 1L;
    }
    /// <summary>
    /// Activities exempt from the daily CR earn cap (<see cref="DailyCRActivityCap"/>).
    /// </summary>
    public static readonly HashSet<string> ActivitiesExemptFromDailyCap = new HashSet<string> { "DailyRewardClaimed", "WeeklyActiveBonus", "MonthlyActiveBonus", "QuarterlyActiveBonus", "WeekendBonusClaim", "LevelUp", "AchievementUnlocked", "ChallengeCompleted", "LifetimeMilestone", "GameAdded", "GamePlaytimeMilestone" };
}
