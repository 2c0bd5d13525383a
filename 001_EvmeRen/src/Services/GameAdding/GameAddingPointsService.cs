/*
 * Turns game additions into activity records, milestone awards and achievement checks.
 * AwardPointsForGameAsync handles one added game: it derives an identifier, records the add,
 * tracks challenge progress, signals achievement progress and offers the first-game milestone.
 * CheckMilestonesAsync compares a running total against two ascending threshold tables.
 * RunPostBatchAchievementChecksAsync runs once after a batch in a fixed order: achievement check,
 * library resync, event flush, then server sweep. Services are looked up from App.Services on
 * every call, and any that are absent are skipped.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using EvmeRen.Helpers;
using EvmeRen.Models;
using EvmeRen.Services.Career;
using EvmeRen.Services.Server;
using Path = System.IO.Path;

namespace EvmeRen.Services.GameAdding
{
    public class GameAddingPointsService
    {

    public async Task AwardPointsForGameAsync(GameData game, string platform, string platformGameId)
    {
        try
        {
            // When no internal id can be computed, a platform-scoped id is built instead; for
            // example, platform "Steam" and id "440" give "steam:440".
            string internalId = EvmeRen.Services.Economy.InternalIdHelper.ComputeInternalId(game);
            if (string.IsNullOrEmpty(internalId))
                internalId = platform.ToLower() + ":" + platformGameId;
            EvmeRen.Services.Server.ActivityEvents.RecordGameAdded(
                game.Name, platform, platformGameId, internalId, game.ReleaseDate);

            
            var activityTracker = App.Services.GetService<ActivityTracker>();
            activityTracker?.TrackChallengeOnly(ActivityType.GameAdded, internalId);

            
            AchievementProgressSignals.GameAdded(platform);

            
            const string milestoneId = "FIRST_GAME_ADDED";
            var lifetimeMilestoneService = App.Services.GetService<LifetimeMilestoneService>();
            if (lifetimeMilestoneService != null)
            {
                // The same fixed milestone id is passed for every added game.
                await lifetimeMilestoneService.TryAwardAsync(milestoneId, 50, 0, "First Game Added");
            }
        }
        catch (Exception)
        {
            
        }
    }

    /// <summary>
    /// Entries must stay in ascending target order, because the loop stops at the first unreached
    /// target. For example, a total of 30 triggers ADD_1_GAME, ADD_10_GAMES and ADD_25_GAMES, then
    /// stops at 50.
    /// </summary>
    static readonly (long target, string id)[] GameCountMilestones = new (long, string)[]
    {
        (1, "ADD_1_GAME"), (10, "ADD_10_GAMES"), (25, "ADD_25_GAMES"),
        (50, "ADD_50_GAMES"), (100, "ADD_100_GAMES"), (250, "ADD_250_GAMES"),
        (500, "ADD_500_GAMES"), (1000, "ADD_1000_GAMES"), (2500, "ADD_2500_GAMES"),
        (5000, "ADD_5000_GAMES"), (7500, "ADD_7500_GAMES"), (10000, "ADD_10000_GAMES"),
        (15000, "ADD_15000_GAMES"), (20000, "ADD_20000_GAMES")
    };

    /// <summary>
    /// Also kept in ascending order for the same early break; a total of 30 awards only
    /// LIBRARY_SIZE_10, worth 50.
    /// </summary>
    static readonly (long target, string id, long cr, string label)[] LibrarySizeCrMilestones = new (long, string, long, string)[]
    {
        (10, "LIBRARY_SIZE_10", 50, "Library: 10 games"),
        (50, "LIBRARY_SIZE_50", 50, "Library: 50 games"),
        (100, "LIBRARY_SIZE_100", 50, "Library: 100 games"),
        (250, "LIBRARY_SIZE_250", 50, "Library: 250 games"),
        (500, "LIBRARY_SIZE_500", 50, "Library: 500 games"),
        (1000, "LIBRARY_SIZE_1000", 100, "Library: 1000 games"),
    };

    /// <summary>
    /// Every milestone already reached is requested again on each call, not only the ones crossed
    /// since the last call.
    /// </summary>
    public async Task CheckMilestonesAsync(long totalGamesAdded)
    {
        var achievementEngine = App.Services.GetService<AchievementEngine>();
        if (achievementEngine != null)
        {
            foreach (var (target, id) in GameCountMilestones)
            {
                if (totalGamesAdded < target) break;
                try
                {
                    // Each trigger is awaited for at most 15 seconds. On timeout, WaitAsync stops
                    // waiting without cancelling the trigger itself, and the loop moves on to the
                    // next milestone. Exceptions other than cancellation leave this method.
                    using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(15));
                    await achievementEngine.TriggerAchievementAsync(id).WaitAsync(cts.Token);
                }
                catch (OperationCanceledException) { }
            }
        }
        var lifetimeMilestoneService = App.Services.GetService<LifetimeMilestoneService>();
        if (lifetimeMilestoneService != null)
        {
            foreach (var (target, id, cr, label) in LibrarySizeCrMilestones)
            {
                if (totalGamesAdded < target) break;
                await lifetimeMilestoneService.TryAwardAsync(id, cr, 0, label);
            }
        }
    }

    public async Task TriggerPlatformAchievementAsync(string achievementId)
    {
        var achievementEngine = App.Services.GetService<AchievementEngine>();
        if (achievementEngine == null) return;
        try
        {
            using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(15));
            await achievementEngine.TriggerAchievementAsync(achievementId).WaitAsync(cts.Token);
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// The steps run in order so that the server sweep comes last, after the resync and the event
    /// flush.
    /// </summary>
    public async Task RunPostBatchAchievementChecksAsync()
    {
        var achievementEngine = App.Services.GetService<AchievementEngine>();
        var gameScoreService = App.Services.GetService<GameScoreService>();
        if (achievementEngine == null || gameScoreService == null) return;
        try
        {
            var gameScoreData = await gameScoreService.LoadAsync();
            var careerStats = new ViewModels.CareerStats();

            
            
            
            // The check is bounded at 30 seconds; a timeout lands in the outer catch, which skips
            // all later steps.
            using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(30));
            await achievementEngine.CheckGameAdditionAchievements(gameScoreData, careerStats).WaitAsync(cts.Token);

            
            var proof = App.Services?.GetService<EvmeRen.Services.Server.LibraryProofClient>();
            if (proof != null)
            {
                // Failures in the resync are caught here, so the flush and the sweep still run.
                try { await proof.ResyncLibraryAsync(); } catch { }
            }

            
            var activity = App.Services?.GetService<EvmeRen.Services.Server.ServerActivityClient>();
            if (activity != null)
            {
                try
                {
                    
                    await activity.FlushPendingEventsAsync();
                }
                catch { }
            }

            
            
            await achievementEngine.RunServerSweepAsync();
        }
        catch (Exception)
        {
            
        }
    }

    public async Task TrackPlatformConnectedAsync(string platformName)
    {
        var activityTracker = App.Services.GetService<ActivityTracker>();
        if (activityTracker == null) return;
        if (string.IsNullOrWhiteSpace(platformName)) return;
        // The platform name is trimmed and lower-cased, so " Steam " and "steam" share the key
        // "platformconnected:steam".
        var idempotencyKey = $"platformconnected:{platformName.Trim().ToLowerInvariant()}";
        await activityTracker.TrackWithIdempotencyAsync(
            ActivityType.PlatformConnected,
            platformName,
            idempotencyKey,
            displayName: platformName,
            platform: null);
    }
    }
}
