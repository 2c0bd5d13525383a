/*
 * Builds the active daily and weekly challenge lists, records progress against them, and completes
 * challenges with server-side rewards. The daily list mixes catalog challenges with dynamic ones
 * built from a UI-thread snapshot of the game library. FilterAvailable then drops any challenge
 * whose backlog or entitlement requirement is not met. UpdateChallengeProgressAsync counts
 * activity per challenge id and calls CompleteChallengeAsync when a target is reached. That call
 * persists a completion record, requests the award, and then either shows a toast or queues a
 * notice. A queued notice is played later by OnActionDrained. Progress, completion history and
 * pending notices live in three separate secure files, and InitializeAsync loads all three.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Models;
using EvmeRen.Services.Core;
using EvmeRen.Services.Economy;

namespace EvmeRen.Services.Career;

/// <summary>
/// One instance holds the in-memory progress, history and pending-notice state. Every read and
/// write of these goes through that state and then through the secure files.
/// </summary>
public class ChallengeService
{
    private readonly SecureFileService _secureFileService;
    private readonly GameScoreService _gameScoreService;
    private readonly WalletService _walletService;
    private readonly LevelingService _levelingService;
    private readonly PointsHistoryService _pointsHistoryService;
    private readonly AchievementEngine _achievementEngine;
    private readonly AnalyticsService _analyticsService;

    /// <summary>
    /// The data folder is re-resolved on every access, so a folder change takes effect on the next
    /// load or save.
    /// </summary>
    private string _progressPath => System.IO.Path.Combine(SettingsService.GetDataFolderPath(), "CH7KL.sysdat");
    private string _historyPath => System.IO.Path.Combine(SettingsService.GetDataFolderPath(), "CH8HL.sysdat");

    /// <summary>
    /// Progress is keyed by challenge id. Ids from the daily and the weekly lists share this one
    /// dictionary.
    /// </summary>
    private ChallengeProgressData _progressData;
    private ChallengeCompletionHistory _completionHistory;
    /// <summary>
    /// Stays false after an I/O failure while loading. CompleteChallengeAsync then refuses to
    /// record completions, so an unreadable history file is not overwritten with a partial list.
    /// </summary>
    private bool _historyLoaded;

    private string _pendingPath => System.IO.Path.Combine(SettingsService.GetDataFolderPath(), "CH9PN.sysdat");
    private ChallengePendingNotices _pendingNotices;
    private bool _pendingLoaded;

    public event EventHandler<ChallengeCompletedEventArgs>? ChallengeCompleted;

    /// <summary>
    /// Allows one holder at a time. It serializes the check-then-append on the completion history,
    /// so two concurrent completions of the same id produce only one record.
    /// </summary>
    private readonly SemaphoreSlim _completeChallengeLock = new SemaphoreSlim(1, 1);

    public ChallengeService(
        SecureFileService secureFileService,
        GameScoreService gameScoreService,
        WalletService walletService,
        LevelingService levelingService,
        PointsHistoryService pointsHistoryService,
        AchievementEngine achievementEngine,
        AnalyticsService analyticsService)
    {
        _secureFileService = secureFileService ?? throw new ArgumentNullException(nameof(secureFileService));
        _gameScoreService = gameScoreService ?? throw new ArgumentNullException(nameof(gameScoreService));
        _walletService = walletService ?? throw new ArgumentNullException(nameof(walletService));
        _levelingService = levelingService ?? throw new ArgumentNullException(nameof(levelingService));
        _pointsHistoryService = pointsHistoryService ?? throw new ArgumentNullException(nameof(pointsHistoryService));
        _achievementEngine = achievementEngine ?? throw new ArgumentNullException(nameof(achievementEngine));
        _analyticsService = analyticsService ?? throw new ArgumentNullException(nameof(analyticsService));

        _progressData = new ChallengeProgressData();
        _completionHistory = new ChallengeCompletionHistory();
        _pendingNotices = new ChallengePendingNotices();
    }

    /// <summary>
    /// Pending notices are loaded here as well. Queued notices must be known before OnActionDrained
    /// can match a drained server award.
    /// </summary>
    public async System.Threading.Tasks.Task InitializeAsync()
    {
        await LoadProgressDataAsync();
        await LoadCompletionHistoryAsync();
        await EnsurePendingNoticesLoadedAsync();
    }

    /// <summary>
    /// Pacific time decides which catalog day is active. Both the catalog and the dynamic builder
    /// receive the same instant.
    /// </summary>
    public async System.Threading.Tasks.Task<System.Collections.Generic.List<Challenge>> GetTodaysChallengesAsync()
    {
        var pstNow = GetPSTNow();
        var list = new System.Collections.Generic.List<Challenge>(ChallengeCatalogGenerator.GetChallengesForDate(pstNow));

        // If the snapshot or the dynamic build throws, the flag stays false and no dynamic
        // challenges are added. Catalog challenges are still returned, minus those needing a
        // backlog game.
        bool hasBacklogGame = false;
        try
        {
            // Snapshot the library on the UI thread — enumerating the live ObservableCollection from a
            // background thread throws if the user is also mutating it. Backlog qualification only ever
            // reads from this snapshot; never touches the live collection again downstream.
            var games = SnapshotGames();
            hasBacklogGame = games.Any(g => DynamicChallengeProvider.IsActiveBacklog(g.BacklogStatus));
            list.AddRange(DynamicChallengeProvider.BuildDailyDynamic(pstNow, games, IsEntitled));
        }
        catch
        {
        }

        // All work here is synchronous. The result is wrapped and awaited only to fit the async
        // signature.
        return await System.Threading.Tasks.Task.FromResult(FilterAvailable(list, hasBacklogGame));
    }

    /// <summary>
    /// Keeps the input order. For example, a challenge with RequiresBacklogGame while no backlog
    /// game exists is dropped. So is one whose effective key is "journal_page_unlocked" when that
    /// feature is not owned.
    /// </summary>
    private static System.Collections.Generic.List<Challenge> FilterAvailable(
        System.Collections.Generic.List<Challenge> all, bool hasBacklogGame)
    {
        var available = new System.Collections.Generic.List<Challenge>(all.Count);
        foreach (var c in all)
        {
            if (c.RequiresBacklogGame && !hasBacklogGame)
                continue;
            var key = ChallengeGating.EffectiveKey(c);
            // A null or empty key means the challenge is ungated.
            if (!string.IsNullOrEmpty(key) && !IsEntitled(key))
                continue;
            available.Add(c);
        }
        return available;
    }

    /// <summary>
    /// Context is compared to a game's ID to resolve the played game. Count is added to every
    /// matching, not-yet-completed challenge.
    /// </summary>
    public async System.Threading.Tasks.Task UpdateChallengeProgressAsync(ActivityType activityType, string? context = null, int count = 1)
    {
        // The daily and weekly lists are rebuilt on each call, so progress only counts toward
        // challenges active at this moment.
        var todaysChallenges = await GetActiveChallengesAsync();

        var relevantChallenges = new System.Collections.Generic.List<Challenge>();
        foreach (var challenge in todaysChallenges)
        {
            if (challenge.RequiredActivity == activityType && !await IsChallengeCompletedAsync(challenge.Id))
            {
                relevantChallenges.Add(challenge);
            }
        }

        // Nothing is saved or raised when no active, uncompleted challenge matches the activity.
        if (relevantChallenges.Count == 0)
            return;

        // Resolve the played game (platform + backlog-ness) once when any relevant challenge needs
        // game-specific context. Platform-agnostic challenges are unaffected.
        bool needsGameContext = relevantChallenges.Any(c => c.RequiredPlatform != null || c.RequiresBacklogGame);
        string? playedPlatform = null;
        bool playedInBacklog = false;
        bool gameResolved = false;
        // The library is snapshotted only when some challenge depends on platform or backlog state
        // and a game id was given. If the game is not found, gameResolved stays false.
        if (needsGameContext && !string.IsNullOrEmpty(context))
        {
            try
            {
                var g = SnapshotGames().FirstOrDefault(x =>
                    string.Equals(x.ID, context, System.StringComparison.OrdinalIgnoreCase));
                if (g != null)
                {
                    playedPlatform = (g.Platform ?? string.Empty).Trim();
                    playedInBacklog = DynamicChallengeProvider.IsActiveBacklog(g.BacklogStatus);
                    gameResolved = true;
                }
            }
            catch
            {
            }
        }

        bool anyProgressed = false;
        foreach (var challenge in relevantChallenges)
        {
            // A platform-bound challenge is skipped when the game is unknown or its trimmed
            // platform differs, ignoring case. A null RequiredPlatform accepts any game.
            if (challenge.RequiredPlatform != null &&
                (!gameResolved || !string.Equals(playedPlatform, challenge.RequiredPlatform, System.StringComparison.OrdinalIgnoreCase)))
                continue;

            // A backlog challenge advances only for a resolved game whose status counts as active
            // backlog.
            if (challenge.RequiresBacklogGame && !(gameResolved && playedInBacklog))
                continue;

            // Example: stored progress 2, count 1 and RequiredCount 3 give 3, which meets the
            // target and triggers completion. Progress keeps growing past the target because it is
            // not capped.
            int currentProgress = _progressData.DailyProgress.GetValueOrDefault(challenge.Id, 0);
            int newProgress = currentProgress + count;

            _progressData.DailyProgress[challenge.Id] = newProgress;
            anyProgressed = true;

            if (newProgress >= challenge.RequiredCount)
            {
                // Completion runs before the progress file is saved. It re-checks the active list
                // and the history itself.
                await CompleteChallengeAsync(challenge.Id);
            }
        }

        // Progress is saved even when every challenge was skipped, so LastUpdated still moves.
        _progressData.LastUpdated = DateTime.UtcNow;
        await SaveProgressDataAsync();

        // Progress counts as a user action: notify listeners so live progress counters advance in
        // place between rotations.
        if (anyProgressed)
        {
            try { ProgressChanged?.Invoke(); } catch { }
        }
    }

    /// <summary>
    /// Raised after challenge progress is persisted or a challenge completes.
    /// </summary>
    public event Action? ProgressChanged;

    /// <summary>
    /// The history is loaded lazily on first use. After an I/O failure it stays empty and returns
    /// false until a later load succeeds.
    /// </summary>
    public async System.Threading.Tasks.Task<bool> IsChallengeCompletedAsync(string challengeId)
    {
        await EnsureCompletionHistoryLoadedAsync();
        return _completionHistory.Completions.Any(c => c.ChallengeId == challengeId);
    }

    public async System.Threading.Tasks.Task<int> GetLifetimeCompletedCountAsync()
    {
        await EnsureCompletionHistoryLoadedAsync();
        return _completionHistory.Completions.Count;
    }

    /// <summary>
    /// Progress is re-read from disk on every call, which replaces the in-memory copy.
    /// </summary>
    public async System.Threading.Tasks.Task<int> GetChallengeProgressAsync(string challengeId)
    {
        await LoadProgressDataAsync();
        return _progressData.DailyProgress.GetValueOrDefault(challengeId, 0);
    }

    /// <summary>
    /// Only the lookup and the history write run inside the lock. Awards, stats, toasts and events
    /// run after it is released, so slow network calls do not block other completions.
    /// </summary>
    public async System.Threading.Tasks.Task CompleteChallengeAsync(string challengeId)
    {
        Challenge? challenge;

        await _completeChallengeLock.WaitAsync();
        try
        {
            var todaysChallenges = await GetActiveChallengesAsync();
            // An id that is not in today's daily or this week's weekly list is ignored, even if it
            // was valid earlier.
            challenge = todaysChallenges.FirstOrDefault(c => c.Id == challengeId);
            if (challenge == null) return;

            if (await IsChallengeCompletedAsync(challengeId)) return;
            // The history may still be unloaded after an I/O failure. In that case nothing is
            // recorded, which keeps the unreadable file intact.
            if (!_historyLoaded) return;

            // The reward fields copy the catalog values. The amounts actually credited come from
            // the server result below.
            var completionRecord = new ChallengeCompletionRecord
            {
                ChallengeId = challengeId,
                CompletedAt = DateTime.UtcNow,
                Difficulty = challenge.Difficulty,
                LevelXPAwarded = challenge.LevelXPReward,
                CreditsAwarded = challenge.CreditsReward,
                GameScoreAwarded = challenge.GameScoreReward,
                RewardsClaimed = true,
            };

            _completionHistory.Completions.Add(completionRecord);
            _completionHistory.LastUpdated = DateTime.UtcNow;
            await SaveCompletionHistoryAsync();
        }
        finally
        {
            _completeChallengeLock.Release();
        }

        // Covers the early returns inside the try, which leave challenge null or unrecorded. Note
        // that the history-already-completed paths also return from the whole method.
        if (challenge == null) return;

        long awardedGs = 0;
        long awardedXp = 0;
        long newGsTotal = 0;
        bool queued = false;

        // Award GS+XP server-side; the awarded amounts come back in the result.
        var tier = ChallengeCatalogGenerator.PayTier(challenge.Difficulty);
        // Without a registered server client, awarded amounts stay 0, queued stays false, and a
        // toast with zero rewards is shown.
        var serverClient = App.Services?.GetService<EvmeRen.Services.Server.ServerEconomyClient>();
        if (serverClient != null)
        {
            // The third argument, "challenge:" plus the id, is passed as a per-challenge key
            // alongside the tier.
            var awardResult = await serverClient.ChallengeCompleteAsync(
                tier,
                challenge.Id,
                $"challenge:{challenge.Id}",
                default,
                challenge.Title,
                challenge.Description);
            // Queued and Ok are read separately. A queued result carries no awarded numbers, so
            // the zeros are kept until the action drains.
            queued = awardResult.Queued;
            if (awardResult.Ok)
            {
                awardedGs = awardResult.AwardedGs;
                awardedXp = awardResult.AwardedXp;
                newGsTotal = awardResult.NewGs;
            }
        }

        await UpdateChallengeStatsAsync(challenge);

        var gameScoreData = await _gameScoreService.LoadAsync();
        if (gameScoreData != null)
        {
            // Achievements are rechecked with a freshly constructed CareerStats, not one loaded
            // from elsewhere.
            await _achievementEngine.CheckAllAchievements(gameScoreData, new EvmeRen.ViewModels.CareerStats());
        }

        // Queued (offline): award not credited yet — the history row and toast are deferred.
        if (!queued) await LogToPointsHistoryAsync(challenge.Title, awardedGs, awardedXp);

        // The level update receives the server's new GS total, and only when that total is
        // positive.
        if (newGsTotal > 0) await _levelingService.UpdateCurrentXP(newGsTotal);

        await _analyticsService.TrackEventAsync("ChallengeCompleted", new System.Collections.Generic.Dictionary<string, string>
        {
            { "ChallengeId", challenge.Id },
            { "Difficulty", challenge.Difficulty.ToString() },
            { "RewardType", challenge.RewardType.ToString() },
            { "Date", DateTime.UtcNow.ToString("yyyy-MM-dd") },
            { "Title", challenge.Title },
        });

        // A queued completion stores a notice instead of showing a toast. OnActionDrained later
        // shows it with the real numbers.
        if (queued)
        {
            await StorePendingChallengeNoticeAsync(challenge.Id, challenge.Title, challenge.Description, KindLabelKeyFor(challenge));
        }
        else
        {
            // Toast with localized text keys + the real awarded XP. Daily vs weekly source label.
            var toastChallenge = challenge;
            try
            {
                EvmeRen.Controls.AchievementToast.ShowChallengeToast(
                    EvmeRen.Helpers.Localization.LocalizationManager.Instance[toastChallenge.Title],
                    EvmeRen.Helpers.Localization.LocalizationManager.Instance[toastChallenge.Description],
                    (int)awardedGs, (int)awardedXp,
                    "CHALLENGE COMPLETE!",
                    "",
                    KindLabelKeyFor(toastChallenge));
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[ChallengeService] Toast failed: {ex.Message}");
            }
        }

        // ChallengeCompleted is raised on both paths, queued or not, after the history record is
        // already saved.
        ChallengeCompleted?.Invoke(this, new ChallengeCompletedEventArgs
        {
            Challenge = challenge,
            CompletedAt = DateTime.UtcNow,
        });

        try { ProgressChanged?.Invoke(); } catch { }

        EvmeRen.Services.Server.ActivityEvents.RecordChallengeCompleted(
            challenge.Difficulty.ToString(), challenge.Title, challenge.Description);
    }

    /// <summary>
    /// The total counter is always incremented. A difficulty outside Easy, Medium or Hard adds to
    /// the total only. Nothing is counted when no counter service is registered.
    /// </summary>
    private async System.Threading.Tasks.Task UpdateChallengeStatsAsync(Challenge challenge)
    {
        var counters = App.Services?.GetService<LocalActivityCounterService>();
        if (counters == null) return;
        await counters.IncrementAsync("ChallengesCompletedTotal");
        switch (challenge.Difficulty)
        {
            case ChallengeDifficulty.Easy:   await counters.IncrementAsync("ChallengesCompletedEasy"); break;
            case ChallengeDifficulty.Medium: await counters.IncrementAsync("ChallengesCompletedMedium"); break;
            case ChallengeDifficulty.Hard:   await counters.IncrementAsync("ChallengesCompletedHard"); break;
        }
    }

    /// <summary>
    /// Writes up to two rows: one for game score and one for XP. A zero or negative amount gets no
    /// row. Amounts are narrowed to int when stored.
    /// </summary>
    private async System.Threading.Tasks.Task LogToPointsHistoryAsync(string title, long gameScore, long xp)
    {
        if (gameScore > 0)
        {
            var gsEntry = new PointsHistory
            {
                Timestamp = DateTime.UtcNow,
                Amount = (int)gameScore,
                XPEarned = 0,
                Reason = $"CHALLENGE: {title}",
                Type = "GameScore",
            };
            await _pointsHistoryService.AddEntryAsync(gsEntry);
        }

        if (xp > 0)
        {
            var xpEntry = new PointsHistory
            {
                Timestamp = DateTime.UtcNow,
                Amount = (int)xp,
                XPEarned = (int)xp,
                Reason = $"CHALLENGE: {title}",
                Type = "XP",
            };
            await _pointsHistoryService.AddEntryAsync(xpEntry);
        }
    }

    /// <summary>
    /// Measures to the next Pacific midnight. The result is therefore always positive and at most
    /// about one day.
    /// </summary>
    public TimeSpan GetTimeUntilReset()
    {
        var pstMidnight = GetPSTMidnight();
        return pstMidnight - DateTime.UtcNow;
    }

    /// <summary>
    /// Time left until the weekly rotation resets (next Monday 00:00 Pacific).
    /// </summary>
    public TimeSpan GetTimeUntilWeeklyReset()
    {
        return GetNextWeeklyResetUtc() - DateTime.UtcNow;
    }

    /// <summary>UTC instant of the next Monday 00:00 Pacific.</summary>
    private DateTime GetNextWeeklyResetUtc()
    {
        var pstZone = TimeZoneInfo.FindSystemTimeZoneById("Pacific Standard Time");
        var nowPst = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, pstZone);

        // Gives 0 to 6 days until Monday. For example, Wednesday (3) gives (1 − 3 + 7) % 7 = 5,
        // and Sunday (0) gives 1.
        int daysUntilMonday = ((int)DayOfWeek.Monday - (int)nowPst.DayOfWeek + 7) % 7;
        // On a Monday, the reset is the following Monday, seven days later, not today's midnight
        // that has already passed.
        if (daysUntilMonday == 0) daysUntilMonday = 7;
        var nextMondayPst = nowPst.Date.AddDays(daysUntilMonday);

        return TimeZoneInfo.ConvertTimeToUtc(nextMondayPst, pstZone);
    }

    /// <summary>
    /// Clears every progress entry in memory and on disk. Completion history is left untouched.
    /// </summary>
    public async System.Threading.Tasks.Task ResetDailyChallengesAsync()
    {
        _progressData.DailyProgress.Clear();
        _progressData.LastUpdated = DateTime.UtcNow;
        await SaveProgressDataAsync();
    }

    private DateTime GetPSTNow()
    {
        var pstZone = TimeZoneInfo.FindSystemTimeZoneById("Pacific Standard Time");
        return TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, pstZone);
    }

    /// <summary>
    /// Takes Pacific midnight of the next day and converts it to UTC. The zone conversion accounts
    /// for daylight saving.
    /// </summary>
    private DateTime GetPSTMidnight()
    {
        var pstZone = TimeZoneInfo.FindSystemTimeZoneById("Pacific Standard Time");
        var now = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, pstZone);
        var midnight = now.Date;
        var nextMidnight = midnight.AddDays(1);
        return TimeZoneInfo.ConvertTimeToUtc(nextMidnight, pstZone);
    }

    // Thread-safe copy of the live game library, taken on the UI thread. All off-UI consumers work off
    // this snapshot.
    private static System.Collections.Generic.List<GameData> SnapshotGames()
    {
        // Returns an empty list when no application or main window view model exists, or when the
        // invoke throws. Callers treat that as an empty library.
        var snap = new System.Collections.Generic.List<GameData>();
        try
        {
            var disp = System.Windows.Application.Current?.Dispatcher;
            if (disp == null) return snap;
            // Invoke blocks the calling thread until the copy has been made on the dispatcher
            // thread.
            disp.Invoke(() =>
            {
                var mw = System.Windows.Application.Current?.MainWindow as MainWindow;
                if (mw?.ViewModel?.Games != null) snap.AddRange(mw.ViewModel.Games);
            });
        }
        catch
        {
        }
        return snap;
    }

    // Ownership check that ignores preview access.
    private static bool IsEntitled(string clientFeatureId)
    {
        // Any failure, or a missing entitlements service, counts as not owned, so the gated
        // challenge is hidden.
        try
        {
            var e = App.Services?.GetService<EvmeRen.Services.Economy.EntitlementsService>();
            return e != null && e.IsOwnedIgnoringPreview(clientFeatureId);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// A null read or an exception resets progress to empty. There is no retry flag, unlike the
    /// history load.
    /// </summary>
    private async System.Threading.Tasks.Task LoadProgressDataAsync()
    {
        try
        {
            var data = await _secureFileService.ReadSecure<ChallengeProgressData>(_progressPath);
            _progressData = data ?? new ChallengeProgressData();
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"Error loading challenge progress: {ex.Message}");
            _progressData = new ChallengeProgressData();
        }
    }

    private async System.Threading.Tasks.Task SaveProgressDataAsync()
    {
        try
        {
            await _secureFileService.WriteSecure(_progressPath, _progressData);
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"Error saving challenge progress: {ex.Message}");
        }
    }

    private async System.Threading.Tasks.Task LoadCompletionHistoryAsync()
    {
        try
        {
            var data = await _secureFileService.ReadSecure<ChallengeCompletionHistory>(_historyPath);
            // A null result together with CouldNotRead for the path is turned into an IOException.
            // This separates an unreadable file from a missing one, which simply starts an empty
            // history.
            if (data == null && _secureFileService.CouldNotRead(_historyPath))
                throw new IOException("Completion history could not be read: " + _historyPath);
            _completionHistory = data ?? new ChallengeCompletionHistory();
        }
        catch (IOException ex)
        {
            System.Diagnostics.Debug.WriteLine($"Error loading completion history: {ex.Message}");
            // The previous in-memory history is kept, and the loaded flag is not set.
            return;
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"Error loading completion history: {ex.Message}");
            _completionHistory = new ChallengeCompletionHistory();
        }
        // Set even after a failed decode, so a corrupt file is not retried and a later save
        // overwrites it with the in-memory list. An I/O failure leaves it unset so the load is retried.
        _historyLoaded = true;
    }

    private async System.Threading.Tasks.Task EnsureCompletionHistoryLoadedAsync()
    {
        if (_historyLoaded) return;
        await LoadCompletionHistoryAsync();
    }

    private async System.Threading.Tasks.Task SaveCompletionHistoryAsync()
    {
        try
        {
            await _secureFileService.WriteSecure(_historyPath, _completionHistory);
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"Error saving completion history: {ex.Message}");
        }
    }

    /// <summary>
    /// Loads once per instance. A failed read starts an empty queue and is marked loaded, so the
    /// next save replaces the file.
    /// </summary>
    private async System.Threading.Tasks.Task EnsurePendingNoticesLoadedAsync()
    {
        if (_pendingLoaded) return;
        try
        {
            var data = await _secureFileService.ReadSecure<ChallengePendingNotices>(_pendingPath);
            _pendingNotices = data ?? new ChallengePendingNotices();
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[ChallengeService] Error loading pending notices: {ex.Message}");
            _pendingNotices = new ChallengePendingNotices();
        }
        _pendingLoaded = true;
    }

    private async System.Threading.Tasks.Task SavePendingNoticesAsync()
    {
        try { await _secureFileService.WriteSecure(_pendingPath, _pendingNotices); }
        catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"[ChallengeService] Error saving pending notices: {ex.Message}"); }
    }

    // Queue the challenge's toast + points-history row to play when the server's award drains, so an
    // offline completion shows the live reward numbers instead of a fake 0.
    private async System.Threading.Tasks.Task StorePendingChallengeNoticeAsync(string challengeId, string titleKey, string descriptionKey, string kindLabelKey = "")
    {
        try
        {
            await EnsurePendingNoticesLoadedAsync();
            // At most one pending notice per challenge id. A repeated queue request is ignored.
            if (_pendingNotices.Pending.Any(n => n.ChallengeId == challengeId)) return;
            _pendingNotices.Pending.Add(new ChallengePendingNotice
            {
                ChallengeId = challengeId,
                TitleKey = titleKey ?? string.Empty,
                DescriptionKey = descriptionKey ?? string.Empty,
                KindLabelKey = kindLabelKey ?? string.Empty,
                QueuedAt = DateTime.UtcNow,
            });
            _pendingNotices.LastUpdated = DateTime.UtcNow;
            await SavePendingNoticesAsync();
        }
        catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"[ChallengeService] StorePendingChallengeNotice failed: {ex.Message}"); }
    }

    /// <summary>Queues a challenge notice to be shown once the server award drains.</summary>
    public System.Threading.Tasks.Task DeferChallengeNoticeAsync(string challengeId, string titleKey, string descriptionKey, string kindLabelKey = "")
        => StorePendingChallengeNoticeAsync(challengeId, titleKey, descriptionKey, kindLabelKey);

    // Matches the toast's own source key so the chip eyebrow never contradicts its header line.
    private static string KindLabelKeyFor(Challenge? challenge) => challenge?.Cadence == ChallengeCadence.Weekly ? "Weekly challenge" : "Daily challenge";

    /// <summary>
    /// Passes titleKey straight in as the history title, so the row stores the key as given.
    /// </summary>
    public System.Threading.Tasks.Task LogChallengeRewardToHistoryAsync(string titleKey, long gameScore, long xp)
        => LogToPointsHistoryAsync(titleKey, gameScore, xp);

    /// <summary>
    /// Acts only on drained challenge-complete actions that carry a challengeId and have a queued
    /// notice. Because the method is async void, all failures are caught and logged here.
    /// </summary>
    public async void OnActionDrained(EvmeRen.Services.Server.ActionQueue.DrainedAction r)
    {
        try
        {
            // Challenge-complete awards drained → publish the queued missed-toast + points-history row
            // with the live reward numbers.
            if (!string.Equals(r.Path, "/api/actions/challenge-complete", System.StringComparison.OrdinalIgnoreCase)) return;
            if (!r.Form.TryGetValue("challengeId", out var challengeId) || string.IsNullOrEmpty(challengeId)) return;

            await EnsurePendingNoticesLoadedAsync();
            var notice = _pendingNotices.Pending.FirstOrDefault(n => n.ChallengeId == challengeId);
            if (notice == null) return;

            // The notice is removed and saved before the history row and toast. A second drain for
            // the same id then finds nothing and does not log twice.
            _pendingNotices.Pending.Remove(notice);
            _pendingNotices.LastUpdated = DateTime.UtcNow;
            await SavePendingNoticesAsync();

            // The drained action's awarded GS and XP replace the zeros from when the completion
            // was queued.
            await LogToPointsHistoryAsync(notice.TitleKey, r.AwardedGs, r.AwardedXp);
            try
            {
                // Localize the stored title/description keys now so toasts honor the current language.
                EvmeRen.Controls.AchievementToast.ShowChallengeToast(
                    EvmeRen.Helpers.Localization.LocalizationManager.Instance[notice.TitleKey],
                    EvmeRen.Helpers.Localization.LocalizationManager.Instance[notice.DescriptionKey],
                    (int)r.AwardedGs, (int)r.AwardedXp,
                    "CHALLENGE COMPLETE!",
                    "",
                    notice.KindLabelKey ?? string.Empty);
            }
            catch (Exception ex2)
            {
                System.Diagnostics.Debug.WriteLine($"[ChallengeService] Deferred-challenge toast failed: {ex2.Message}");
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[ChallengeService] OnActionDrained (challenge) failed: {ex.Message}");
        }
    }

    /// <summary>Weekly challenges for the current ISO week.</summary>
    public async System.Threading.Tasks.Task<List<Challenge>> GetThisWeeksChallengesAsync()
    {
        var pstNow = GetPSTNow();
        var list = new List<Challenge>();
        bool hasBacklogGame = false;
        try
        {
            var games = SnapshotGames();
            hasBacklogGame = games.Any(g => DynamicChallengeProvider.IsActiveBacklog(g.BacklogStatus));
            list = DynamicChallengeProvider.BuildWeeklyDynamic(WeekStart(pstNow), WeekId(pstNow), games, IsEntitled);
        }
        catch
        {
        }
        return await System.Threading.Tasks.Task.FromResult(FilterAvailable(list, hasBacklogGame));
    }

    /// <summary>Daily and weekly challenges combined for active tracking.</summary>
    private async System.Threading.Tasks.Task<List<Challenge>> GetActiveChallengesAsync()
    {
        var combined = new List<Challenge>(await GetTodaysChallengesAsync());
        combined.AddRange(await GetThisWeeksChallengesAsync());
        return combined;
    }

    /// <summary>Start (Monday) of the ISO week containing pstNow.</summary>
    private static DateTime WeekStart(DateTime pstNow)
    {
        // Uses the ISO week-numbering year. A late-December day can fall in week 1 of the next ISO
        // year, and its Monday is then in December.
        int year = ISOWeek.GetYear(pstNow);
        int week = ISOWeek.GetWeekOfYear(pstNow);
        return ISOWeek.ToDateTime(year, week, DayOfWeek.Monday).Date;
    }

    /// <summary>Stable per-week storage key, e.g. "2026-W21" — distinct from a date key at year boundaries.</summary>
    private static string WeekId(DateTime pstNow)
    {
        int year = ISOWeek.GetYear(pstNow);
        int week = ISOWeek.GetWeekOfYear(pstNow);
        // Pads the year to four digits and the week to two. For example, week 5 becomes "W05".
        return $"{year:D4}-W{week:D2}";
    }
}
