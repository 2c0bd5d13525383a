/*
 * Exposes the account's game score, level, XP and activity totals by reading the latest server
 * snapshot held in an L6DB2Cache, adding local activity counters and a completed-games count.
 * Nothing is stored here: every property and LoadAsync reads the cache at call time, so values
 * change only after RefreshNow's background fetch, or other code, updates it. PointsAwarded is
 * raised by other code in the assembly through RaisePointsAwarded.
 */
using System;
using System.Threading.Tasks;
using EvmeRen.Models;
using EvmeRen.Services.Server;

namespace EvmeRen.Services.Career
{
    public class GameScoreService
    {
        private readonly L6DB2Cache _cache;
        /// <summary>
        /// Optional; when it is null, every counter-based total in LoadAsync is 0.
        /// </summary>
        private readonly LocalActivityCounterService _counters;

        public event EventHandler<PointAward> PointsAwarded;

        /// <summary>The instance the app built last; null before it is built.</summary>
        public static GameScoreService? Instance { get; private set; }

        public GameScoreService(L6DB2Cache cache, LocalActivityCounterService counters = null)
        {
            _cache = cache ?? throw new ArgumentNullException(nameof(cache));
            _counters = counters;
            // Each construction replaces Instance, so the most recently built service wins.
            Instance = this;
        }

        /// <summary>
        /// Re-reads the account's totals from the server (the scores here read the cache it
        /// updates). <paramref name="reason"/> only goes to the log.
        /// </summary>
        public void RefreshNow(string context, string reason)
        {
            // context, like reason, is only written to the log.
            EvmeRen.Helpers.CrashLogger.Breadcrumb($"GameScoreService.RefreshNow({context}): {reason}");
            var fetcher = App.Services?.GetService<ServerMeFetcher>();
            if (fetcher == null) return;
            // Returns before the fetch starts; errors are swallowed, and no event reports
            // completion.
            _ = Task.Run(async () => { try { await fetcher.FetchAsync(); } catch { } });
        }

        /// <summary>
        /// Both totals read the same Gs value, and both are 0 when no snapshot is cached.
        /// </summary>
        public long TotalGameScore => _cache.Current?.Gs ?? 0;
        public long AllTimePointsEarned => _cache.Current?.Gs ?? 0;
        /// <summary>
        /// Without a snapshot, Level falls back to 1 rather than 0.
        /// </summary>
        public int  Level => _cache.Current?.Level ?? 1;
        public long Xp    => _cache.Current?.Xp ?? 0;

        /// <summary>
        /// Fills the data synchronously and returns an already completed task.
        /// </summary>
        public Task<GameScoreData> LoadAsync()
        {
            var snap = _cache.Current;
            var data = new GameScoreData
            {
                TotalGameScore = snap?.Gs ?? 0,
                AllTimePointsEarned = snap?.Gs ?? 0,
                LastActivityDate = snap?.LastActivityUtc ?? DateTime.UtcNow,
                LastModifiedAt = snap?.CachedUtc ?? DateTime.UtcNow,
                TotalGamesCompleted = App.Services.GetService<EvmeRen.Services.Completion.CompletedGameService>()?.CachedCompletedCount ?? 0,
                TotalCreditsSpent = snap?.LifetimeCrSpent ?? 0,
                TotalGamesAdded = snap?.TotalGamesAdded ?? 0,
                TotalGamesLaunched = snap?.GamesLaunched ?? 0,
                TotalBacklogGamesCompleted = snap?.BacklogCompleted ?? 0,
                TotalGamesUninstalled = (int)(_counters?.Get("GamesUninstalled") ?? 0),
                TotalBacklogGamesAdded = (int)(_counters?.Get("BacklogGamesAdded") ?? 0),
                TotalBacklogItemsMoved = (int)(_counters?.Get("BacklogItemsMoved") ?? 0),
                TotalMetadataEdits = (int)(_counters?.Get("MetadataEdits") ?? 0),
                TotalSearchesPerformed = (int)(_counters?.Get("SearchesPerformed") ?? 0),
                TotalImportOperations = (int)(_counters?.Get("ImportOperations") ?? 0),
                TotalExportsPerformed = (int)(_counters?.Get("ExportsPerformed") ?? 0),
                TotalSettingsChanged = _counters?.DistinctSettingsChanged ?? 0,
                TotalThemesApplied = (int)(_counters?.Get("ThemesApplied") ?? 0),
                TotalBackgroundsApplied = (int)(_counters?.Get("BackgroundsApplied") ?? 0),
                TotalStorePurchases = (int)(_counters?.Get("StorePurchases") ?? 0),
                CrossPlatformDuplicatesAdded = (int)(_counters?.Get("CrossPlatformDuplicatesAdded") ?? 0),
                TotalChallengesCompleted = (int)(_counters?.Get("ChallengesCompletedTotal") ?? 0),
                EasyChallengesCompleted = (int)(_counters?.Get("ChallengesCompletedEasy") ?? 0),
                MediumChallengesCompleted = (int)(_counters?.Get("ChallengesCompletedMedium") ?? 0),
                HardChallengesCompleted = (int)(_counters?.Get("ChallengesCompletedHard") ?? 0),
            };
            return Task.FromResult(data);
        }

        public Task<long> GetCurrentScore() => Task.FromResult(TotalGameScore);

        internal void RaisePointsAwarded(PointAward a) => PointsAwarded?.Invoke(this, a);
    }

    /// <summary>Scopes a score refresh can name.</summary>
    public static class Contexts
    {
        public const string Global = "global";
    }
}
