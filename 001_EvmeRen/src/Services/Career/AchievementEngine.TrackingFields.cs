/*
 * Resolves achievement tracking field names to counter values and runs the app-usage achievement
 * check. GetTrackingFieldValue reads each name from the loaded game score data, from career stats,
 * or from a local activity counter service fetched from the app's service container.
 * CheckAppUsageAchievementsAsync loads the score data and replaces its app-open minutes with the
 * figure from the caller. It then passes the data to CheckAllAchievements together with a newly
 * constructed CareerStats, not recorded stats.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using EvmeRen.Models;
using EvmeRen.Services.Platform;
using EvmeRen.ViewModels;

namespace EvmeRen.Services.Career
{
    /// <summary>
    /// Background achievement checker that evaluates tracking counters and milestones
    /// against the achievement catalog.
    /// </summary>
    public partial class AchievementEngine
    {
        /// <summary>
        /// Get the actual tracking counter value based on achievement tracking field.
        /// </summary>
        private long GetTrackingFieldValue(string fieldName, GameScoreData gameScoreData, CareerStats careerStats)
        {
            // Names are matched case-sensitively, and any name not listed yields 0.
            // BacklogItemsWithoutCompletions drops to 0 once any backlog game is completed: 5
            // added with 0 completed gives 5, while 5 added with 1 completed gives 0. For the
            // entries that read Counters, a missing service makes the ?? fall back to 0, so those
            // achievements simply read as zero.
            return fieldName switch
            {
                "TotalGamesAdded" => gameScoreData.TotalGamesAdded,
                "TotalGamesUninstalled" => gameScoreData.TotalGamesUninstalled,
                "TotalBacklogGamesAdded" => gameScoreData.TotalBacklogGamesAdded,
                "TotalBacklogGamesCompleted" => gameScoreData.TotalBacklogGamesCompleted,
                "TotalGamesCompleted" => gameScoreData.TotalGamesCompleted,
                "TotalGamesLaunched" => gameScoreData.TotalGamesLaunched,
                "TotalMetadataEdits" => gameScoreData.TotalMetadataEdits,
                "TotalSearchesPerformed" => gameScoreData.TotalSearchesPerformed,
                "TotalImportOperations" => gameScoreData.TotalImportOperations,
                "TotalSettingsChanged" => gameScoreData.TotalSettingsChanged,
                "TotalBacklogItemsMoved" => gameScoreData.TotalBacklogItemsMoved,
                "TotalThemesApplied" => gameScoreData.TotalThemesApplied,
                "TotalExportsPerformed" => gameScoreData.TotalExportsPerformed,
                "TotalMouseClicks" => gameScoreData.TotalMouseClicks,
                "TotalGameScore" => gameScoreData.TotalGameScore,
                "TotalPlatformsConnected" => gameScoreData.TotalPlatformsConnected,
                "TotalBackgroundsApplied" => gameScoreData.TotalBackgroundsApplied,
                "TotalStorePurchases" => gameScoreData.TotalStorePurchases,
                "TotalCreditsSpent" => gameScoreData.TotalCreditsSpent,
                "TotalAppOpenTimeMinutes" => gameScoreData.TotalAppOpenTimeMinutes,
                "MaxSingleGameLifetimeHours" => gameScoreData.MaxSingleGameLifetimeHours,
                "TotalActivePlayMinutes" => gameScoreData.TotalActivePlayMinutes,
                "MaxSingleGameLaunchCount" => gameScoreData.MaxSingleGameLaunchCount,
                "TotalChallengesCompleted" => gameScoreData.TotalChallengesCompleted,
                "HardChallengesCompleted" => gameScoreData.HardChallengesCompleted,
                "CrossPlatformDuplicatesAdded" => gameScoreData.CrossPlatformDuplicatesAdded,
                "TotalSpeedrunGolds" => careerStats.TotalSpeedrunGolds,
                "TotalSpeedrunCategories" => careerStats.TotalSpeedrunCategories,
                "MaxSpeedrunAttemptsOneCategory" => careerStats.MaxSpeedrunAttemptsOneCategory,
                "TotalJournalEntriesCreated" => gameScoreData.TotalJournalEntriesCreated,
                "TotalStickyNotesCreated" => gameScoreData.TotalStickyNotesCreated,
                "BacklogItemsWithoutCompletions" => gameScoreData.TotalBacklogGamesCompleted > 0 ? 0 : gameScoreData.TotalBacklogGamesAdded,
                "BacklogGamesCompletedToday" => Counters?.GetDaily("BacklogGamesCompletedToday") ?? 0,
                "TotalSteamGamesAdded" => Counters?.Get("SteamGamesAdded") ?? 0,
                "TotalEpicGamesAdded" => Counters?.Get("EpicGamesAdded") ?? 0,
                "TotalGogGamesAdded" => Counters?.Get("GogGamesAdded") ?? 0,
                "TotalDailyRewardsClaimed" => Counters?.Get("DailyRewardsClaimed") ?? 0,
                "GamesUninstalledThisSession" => Counters?.GetSession("GamesUninstalledThisSession") ?? 0,
                "ThemesChangedThisSession" => Counters?.GetSession("ThemesChangedThisSession") ?? 0,
                "GamesAddedIn5Minutes" => Counters?.GamesAddedInLast5Minutes ?? 0,
                _ => 0
            };
        }

        /// <summary>
        /// The service is looked up again on every access rather than cached. The result is null
        /// when App.Services is null or the service is not registered.
        /// </summary>
        private static LocalActivityCounterService? Counters =>
            EvmeRen.App.Services?.GetService<LocalActivityCounterService>();

        /// <summary>Check app-usage achievements</summary>
        public async Task CheckAppUsageAchievementsAsync(double totalAppOpenTimeHours)
        {
            // Exceptions from loading or checking are swallowed, so the caller never sees a
            // failure and no achievements are evaluated on that call.
            try
            {
                var gsd = await _gameScoreService.LoadAsync();
                // Hours are converted to whole minutes, rounding down: 1.999 hours is 119.94
                // minutes, which becomes 119.
                var totalMinutes = (long)Math.Floor(totalAppOpenTimeHours * 60);
                // This overwrites whatever app-open total the loaded data held, so the caller's
                // figure is the one that TotalAppOpenTimeMinutes achievements see.
                gsd.TotalAppOpenTimeMinutes = totalMinutes;
                // Any speedrun-based fields are read from this fresh CareerStats instance, not
                // from stored career statistics.
                await CheckAllAchievements(gsd, new CareerStats());
            }
            catch (Exception)
            {
                // Silently fail to avoid disrupting user activity
            }
        }

        /// <summary>Builds the achievement catalog.</summary>
        private List<Achievement> InitializeAchievementCatalog()
        {
            // The catalog comes entirely from BuildAchievementCatalogRaw, with nothing added or
            // filtered here.
            return BuildAchievementCatalogRaw();
        }
    }
}
