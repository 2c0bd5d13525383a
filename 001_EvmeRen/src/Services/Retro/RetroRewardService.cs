/*
 * Grants retro-gaming rewards by reacting to launch and exit events from the launch service and
 * asking the server economy client for each reward. A first launch per platform, each crossed
 * lifetime playtime threshold, each rise in a game's earned RetroAchievements count and full
 * mastery each lead to one server call. A reward counts as claimed when the server answers Ok or
 * Queued, and RewardGranted fires only for Ok. Claimed state lives in a RetroMilestoneTracker read
 * from and written to a secure file, and both handlers run under one semaphore so one event's
 * tracker changes finish before the next event's start.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Helpers;
using EvmeRen.Models;
using EvmeRen.Models.Retro;
using EvmeRen.Services.Career;
using EvmeRen.Services.Core;
using EvmeRen.Services.Server;

namespace EvmeRen.Services.Retro
{
    /// <summary>
    /// Persisted reward state, written whole by SaveTrackerAsync and replaced whole when
    /// LoadTrackerAsync reads a stored copy.
    /// </summary>
    public class RetroMilestoneTracker
    {
        // Tracks milestones already awarded so they don't re-fire
        public HashSet<string> LaunchedConsoles { get; set; } = new(); // platform ids
        /// <summary>
        /// Sum of clamped session minutes from every exit; divided by 60 and compared against the
        /// hour thresholds in OnGameExited.
        /// </summary>
        public double TotalPlaytimeMinutes { get; set; }
        /// <summary>
        /// Running sum of claimed achievement deltas, increased only when a batch reward returns Ok
        /// or Queued.
        /// </summary>
        public int TotalRaAchievementsEarned { get; set; }
        /// <summary>
        /// Holds keys such as "playtime_10h" and "mastered_&lt;RA game id&gt;"; a key present here
        /// stops that reward from being requested again.
        /// </summary>
        public HashSet<string> ClaimedMilestones { get; set; } = new();
        /// <summary>
        /// Maps a RetroAchievements game id to the earned count already rewarded; a missing id
        /// counts as 0, so the first refresh rewards every earned achievement.
        /// </summary>
        public Dictionary<int, int> LastAwardedAchievementCountByGameId { get; set; } = new();
    }

    public class RetroRewardService
    {
        /// <summary>
        /// Upper clamp on one exit's duration: a reported 600-minute session adds only 480 minutes
        /// to playtime and payouts.
        /// </summary>
        private const double MaxSessionMinutes = 480; // 8 hours per session max

        private string _milestonePath => System.IO.Path.Combine(SettingsService.GetDataFolderPath(), "HD4RM.sysdat");

        private readonly GameScoreService _gameScoreService;
        private readonly IRetroLaunchService _launchService;
        private readonly IRetroAchievementsService _raService;
        private readonly IRomLibraryService _libraryService;
        private readonly SecureFileService _secureFileService;
        /// <summary>
        /// Not readonly because LoadTrackerAsync swaps in the deserialized instance.
        /// </summary>
        private RetroMilestoneTracker _tracker = new();
        private readonly HashSet<string> _consolesLaunchedThisSession = new();
        /// <summary>
        /// Single-slot gate shared by both event handlers, so their awaited server calls and
        /// tracker updates never interleave.
        /// </summary>
        private readonly SemaphoreSlim _rewardLock = new(1, 1);

        public event EventHandler<RetroRewardEventArgs>? RewardGranted;

        public RetroRewardService(
            GameScoreService gameScoreService,
            IRetroLaunchService launchService,
            IRetroAchievementsService raService,
            IRomLibraryService libraryService,
            SecureFileService secureFileService)
        {
            _gameScoreService = gameScoreService;
            _launchService = launchService;
            _raService = raService;
            _libraryService = libraryService;
            _secureFileService = secureFileService;

            // If a file named ret_ms.sysdat exists and none exists at the current tracker path, it
            // is moved there before loading; any IO failure is ignored.
            var gsDataFolder = SettingsService.GetDataFolderPath();
            try
            {
                var oldMilestonePath = System.IO.Path.Combine(gsDataFolder, "ret_ms.sysdat");
                if (System.IO.File.Exists(oldMilestonePath) && !System.IO.File.Exists(_milestonePath))
                    System.IO.File.Move(oldMilestonePath, _milestonePath);
            }
            catch { }

            _launchService.Launched += OnGameLaunched;
            _launchService.Exited += OnGameExited;

            // The load is not awaited; _tracker is replaced when the read completes, and a missing
            // or unreadable file keeps the fresh tracker.
            _ = LoadTrackerAsync();
        }

        /// <summary>
        /// async void event handler; the outer catch keeps any exception, including a failed server
        /// call, from escaping it and only logs the message.
        /// </summary>
        private async void OnGameLaunched(object? sender, RetroLaunchEventArgs e)
        {
            try
            {
                await _rewardLock.WaitAsync();
                try
                {
                    // Only unclaimed platforms request the first-launch reward; without a
                    // registered ServerEconomyClient nothing is recorded, so the next launch on
                    // that platform tries again.
                    if (!_tracker.LaunchedConsoles.Contains(e.PlatformId))
                    {
                        var serverClient = App.Services?.GetService<ServerEconomyClient>();
                        if (serverClient != null)
                        {
                            var result = await serverClient.RetroRewardAsync(
                                "RetroFirstConsoleLaunch",
                                e.PlatformId,
                                $"retro:first:{e.PlatformId}",
                                CancellationToken.None);

                            // Queued also counts as claimed so the reward is not requested twice;
                            // the tracker is saved here because this handler has no save at its
                            // end.
                            if (result.Ok || result.Queued)
                            {
                                _tracker.LaunchedConsoles.Add(e.PlatformId);
                                await SaveTrackerAsync();
                                if (result.Ok)
                                {
                                    RewardGranted?.Invoke(this, new RetroRewardEventArgs
                                    {
                                        Reason = $"First launch on {e.PlatformId}",
                                        GameName = e.GameTitle,
                                        GameScoreAwarded = result.AwardedGs,
                                        CreditsAwarded = result.AwardedCr,
                                        XpAwarded = result.AwardedXp,
                                    });
                                    LogDebug($"First console launch reward: {e.PlatformId} (+{result.AwardedGs} GS, +{result.AwardedCr}c)");
                                }
                            }
                        }
                    }
                    _consolesLaunchedThisSession.Add(e.PlatformId);
                }
                finally { _rewardLock.Release(); }
            }
            catch (Exception ex)
            {
                LogDebug($"OnGameLaunched reward error: {ex.Message}");
            }
        }

        /// <summary>
        /// Adds clamped playtime, pays per-minute playtime through EconomyHooks, checks hour
        /// milestones, then refreshes achievement data and rewards new achievements and mastery,
        /// saving once at the end.
        /// </summary>
        private async void OnGameExited(object? sender, RetroExitEventArgs e)
        {
            try
            {
                await _rewardLock.WaitAsync();
                try
                {
                    var duration = e.DurationMinutes;
                    // A negative duration counts as 0 and a long one as MaxSessionMinutes.
                    if (duration < 0) duration = 0;
                    if (duration > MaxSessionMinutes) duration = MaxSessionMinutes;

                    _tracker.TotalPlaytimeMinutes += duration;

                    // Payout key prefers the game id, then the title; with neither, the per-minute
                    // payout is skipped while the playtime total above still grows.
                    var playId = !string.IsNullOrWhiteSpace(e.GameId)
                        ? $"retro:{e.GameId}"
                        : !string.IsNullOrWhiteSpace(e.GameTitle)
                            ? $"retro:{e.GameTitle}"
                            : null;
                    if (playId != null)
                    {
                        // Example: duration 45.7 truncates to 45 minutes; if the coordinator
                        // tracked 1500 active seconds (25 minutes), only 25 are paid.
                        var payableMinutes = (int)duration;
                        var coordinator = App.Services?.GetService<EvmeRen.Services.Data.GameSessionCoordinator>();
                        if (coordinator != null && coordinator.TryGetTrackedActiveSeconds(playId, out var activeSeconds))
                        {
                            var activeMinutes = (int)(activeSeconds / 60);
                            if (activeMinutes < payableMinutes)
                                payableMinutes = activeMinutes;
                        }
                        // Zero payable minutes, as in a session under one minute, sends nothing.
                        if (payableMinutes > 0)
                            EvmeRen.Services.Economy.EconomyHooks.AccumulatePlaytimeMinutes(playId, payableMinutes, e.GameTitle);
                    }

                    // Every unclaimed threshold at or below the new total is requested in one
                    // pass: with 540 prior minutes and a 90-minute session the total is 10.5
                    // hours, so 10h is requested if only 1h was claimed.
                    int[] hourMilestones = [1, 10, 50, 100, 500, 1000];
                    var totalHours = _tracker.TotalPlaytimeMinutes / 60.0;
                    foreach (var milestone in hourMilestones)
                    {
                        var key = $"playtime_{milestone}h";
                        if (totalHours >= milestone && !_tracker.ClaimedMilestones.Contains(key))
                        {
                            var serverClient = App.Services?.GetService<ServerEconomyClient>();
                            if (serverClient != null)
                            {
                                var result = await serverClient.RetroRewardAsync(
                                    "RetroPlaytimeMilestone",
                                    $"{milestone}h",
                                    $"retro:playtime:{milestone}h",
                                    CancellationToken.None);

                                if (result.Ok || result.Queued)
                                {
                                    _tracker.ClaimedMilestones.Add(key);
                                    if (result.Ok)
                                    {
                                        RewardGranted?.Invoke(this, new RetroRewardEventArgs
                                        {
                                            Reason = $"{milestone} hours of retro gaming",
                                            GameName = e.GameTitle,
                                            GameScoreAwarded = result.AwardedGs,
                                            CreditsAwarded = result.AwardedCr,
                                            XpAwarded = result.AwardedXp,
                                        });
                                        LogDebug($"Playtime milestone: {milestone}h (+{result.AwardedGs} GS)");
                                    }
                                }
                            }
                        }
                    }

                    // Achievement rewards need a library entry with this id, a RetroAchievements
                    // game id and a signed-in account.
                    var game = _libraryService.Games.FirstOrDefault(g => g.Id == e.GameId);
                    if (game != null && _raService.IsSignedIn && game.RetroAchievementsGameId.HasValue)
                    {
                        var gameKey = game.RetroAchievementsGameId.Value;
                        var oldEarned = _tracker.LastAwardedAchievementCountByGameId.TryGetValue(gameKey, out var prev) ? prev : 0;

                        // game.AchievementsEarned is read after the refresh, so the new count
                        // comes from it; the difference from the stored count is what gets
                        // rewarded.
                        await _raService.RefreshAfterPlayAsync(game, CancellationToken.None);
                        var newEarned = game.AchievementsEarned;

                        if (newEarned > oldEarned)
                        {
                            // Example: stored 3 and refreshed 7 give a batch of 4 and record 7 as
                            // the new baseline once claimed; the third argument embeds the new
                            // total, so each higher count sends a different string.
                            var newCount = newEarned - oldEarned;
                            var serverClient = App.Services?.GetService<ServerEconomyClient>();
                            if (serverClient != null)
                            {
                                var result = await serverClient.RetroRewardAsync(
                                    "RetroAchievementBatch",
                                    $"{game.RetroAchievementsGameId}:n{newEarned}",
                                    $"retro:ra:{game.RetroAchievementsGameId}:{newEarned}",
                                    CancellationToken.None);

                                if (result.Ok || result.Queued)
                                {
                                    _tracker.TotalRaAchievementsEarned += newCount;
                                    _tracker.LastAwardedAchievementCountByGameId[gameKey] = newEarned;
                                    if (result.Ok)
                                    {
                                        RewardGranted?.Invoke(this, new RetroRewardEventArgs
                                        {
                                            Reason = $"Earned {newCount} RA achievement(s) in {game.Title}",
                                            GameName = game.Title,
                                            GameScoreAwarded = result.AwardedGs,
                                            CreditsAwarded = result.AwardedCr,
                                            XpAwarded = result.AwardedXp,
                                        });
                                    }

                                    // Mastery is checked only inside a claimed batch and needs a
                                    // non-zero total with every achievement earned; the mastered_
                                    // key blocks a second request.
                                    if (game.AchievementsEarned == game.AchievementsTotal && game.AchievementsTotal > 0)
                                    {
                                        var masterKey = $"mastered_{game.RetroAchievementsGameId}";
                                        if (!_tracker.ClaimedMilestones.Contains(masterKey))
                                        {
                                            var masteryResult = await serverClient.RetroRewardAsync(
                                                "RetroMastery",
                                                game.RetroAchievementsGameId.ToString(),
                                                $"retro:mastery:{game.RetroAchievementsGameId}",
                                                CancellationToken.None);

                                            if (masteryResult.Ok || masteryResult.Queued)
                                            {
                                                _tracker.ClaimedMilestones.Add(masterKey);
                                                if (masteryResult.Ok)
                                                {
                                                    RewardGranted?.Invoke(this, new RetroRewardEventArgs
                                                    {
                                                        Reason = $"Mastered {game.Title} (100% achievements)",
                                                        GameName = game.Title,
                                                        GameScoreAwarded = masteryResult.AwardedGs,
                                                        CreditsAwarded = masteryResult.AwardedCr,
                                                        XpAwarded = masteryResult.AwardedXp,
                                                    });
                                                    LogDebug($"Mastery reward: {game.Title} (+{masteryResult.AwardedGs} GS)");
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // One save covering the playtime, milestone, achievement and mastery changes
                    // from this exit.
                    await SaveTrackerAsync();
                }
                finally { _rewardLock.Release(); }
            }
            catch (Exception ex)
            {
                LogDebug($"OnGameExited reward error: {ex.Message}");
            }
        }

        /// <summary>
        /// Reads the tracker through SecureFileService; a null result or any exception keeps the
        /// current instance.
        /// </summary>
        private async Task LoadTrackerAsync()
        {
            try
            {
                var loaded = await _secureFileService.ReadSecure<RetroMilestoneTracker>(_milestonePath);
                if (loaded != null) _tracker = loaded;
            }
            catch { /* corrupt tracker, start fresh */ }
        }

        /// <summary>
        /// Write errors are caught and logged, so the in-memory tracker stays ahead of the file
        /// until a later save succeeds.
        /// </summary>
        private async Task SaveTrackerAsync()
        {
            try
            {
                await _secureFileService.WriteSecure(_milestonePath, _tracker);
            }
            catch (Exception ex) { LogDebug($"SaveTracker error: {ex.Message}"); }
        }

        private static void LogDebug(string message) { }
    }
}
