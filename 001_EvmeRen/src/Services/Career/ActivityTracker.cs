using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Models;
using EvmeRen.Services.Core;
using EvmeRen.Services.Economy;
using System.Text.Json;

namespace EvmeRen.Services.Career;

public partial class ActivityTracker : IDisposable
{
    private readonly GameScoreService _gameScoreService;
    private readonly WalletService _walletService;
    private readonly SecureFileService _secureFileService;
    private PointsGatekeeperService? _pointsGatekeeperService;
    private ChallengeService? _challengeService;
    private PermanentChallengeService? _permanentChallengeService;
    private LifetimeMilestoneService? _lifetimeMilestoneService;
    private RetentionBonusService? _retentionBonusService;
    private Dictionary<ActivityType, int> _dailyCaps;
    // In-memory activity-log cache, loaded lazily once and flushed to disk
    // once per debounce window by a single background timer.
    private List<ActivityEvent>? _activityEventsCache;
    private bool _activityLogDirty;
    private System.Threading.Timer? _activityFlushTimer;
    private bool _activityProcessExitHooked;
    private const int ActivityFlushDebounceMs = 1500;
    private string _dailyCapsPath => Path.Combine(SettingsService.GetDataFolderPath(), "BV3HD.sysdat");
    private string _activityDataPath => Path.Combine(SettingsService.GetDataFolderPath(), "AT8LK.sysdat");
    private string _activityLogPath => Path.Combine(SettingsService.GetDataFolderPath(), "WN9JF.sysdat");
    private readonly object _lockObject = new();
    private bool _disposed = false;

    public ActivityTracker(
        GameScoreService gameScoreService,
        WalletService walletService,
        SecureFileService secureFileService)
    {
        _gameScoreService = gameScoreService ?? throw new ArgumentNullException(nameof(gameScoreService));
        _walletService = walletService ?? throw new ArgumentNullException(nameof(walletService));
        _secureFileService = secureFileService ?? throw new ArgumentNullException(nameof(secureFileService));
    }

    public void SetPointsGatekeeperService(PointsGatekeeperService pointsGatekeeperService)
    {
        _pointsGatekeeperService = pointsGatekeeperService ?? throw new ArgumentNullException(nameof(pointsGatekeeperService));
        
        // Move legacy daily caps and activity log files to the secure storage paths
        var dataRoot = SettingsService.GetDataFolderPath();
        try
        {
            var oldCaps = Path.Combine(dataRoot, "daily_caps.sysdat");
            var oldLog = Path.Combine(dataRoot, "activity_log.sysdat");
            // Moves only when the new file does not exist yet, so an existing secure file is never
            // overwritten. Any IO error leaves the old files where they are.
            if (File.Exists(oldCaps) && !File.Exists(_dailyCapsPath))
                File.Move(oldCaps, _dailyCapsPath);
            if (File.Exists(oldLog) && !File.Exists(_activityLogPath))
                File.Move(oldLog, _activityLogPath);
        }
        catch {}
        
        // Initialize daily caps
        _dailyCaps = new Dictionary<ActivityType, int>
        {
            { ActivityType.GameLaunched, 10 },
            { ActivityType.MetadataEdited, 5 },
            { ActivityType.SettingChanged, 10 },
            { ActivityType.BacklogItemMoved, 20 },
            { ActivityType.ClickBatch, 100 },
            { ActivityType.AppOpened, 1 },
            { ActivityType.PlatformConnected, 1 },
            { ActivityType.SearchPerformed, 20 },
            { ActivityType.GameDetailsViewed, 20 },
            { ActivityType.NewsLinkClicked, 10 },
            { ActivityType.ThemeApplied, 10 },
            { ActivityType.BackgroundChanged, 10 },
            { ActivityType.ImportPerformed, 5 },
            { ActivityType.ExportPerformed, 5 },
            { ActivityType.GameUninstalled, 25 },
            { ActivityType.BacklogItemAdded, 50 },
            { ActivityType.BacklogItemCompleted, 10 }
        };
    }

    /// <summary>
    /// Set the challenge service for tracking challenge progress
    /// </summary>
    public void SetChallengeService(ChallengeService challengeService)
    {
        _challengeService = challengeService;
    }

    /// <summary>
    /// Set the permanent-challenge service. Parallel to ChallengeService — both are
    /// advanced in the same fire-and-forget block.
    /// </summary>
    public void SetPermanentChallengeService(PermanentChallengeService permanentChallengeService)
    {
        _permanentChallengeService = permanentChallengeService;
    }

    /// <summary>
    /// Set the lifetime milestone service for first-ever action bonuses
    /// </summary>
    public void SetLifetimeMilestoneService(LifetimeMilestoneService lifetimeMilestoneService)
    {
        _lifetimeMilestoneService = lifetimeMilestoneService;
    }

    /// <summary>
    /// Set the retention bonus service for useful-launch streak tracking
    /// </summary>
    public void SetRetentionBonusService(RetentionBonusService retentionBonusService)
    {
        _retentionBonusService = retentionBonusService;
    }

    /// <summary>
    /// Challenges count completions, not playtime. GameActivePlayTick5Min
    /// advances by 5 so "Play 5 minutes" resolves at 5. All other types advance by 1.
    /// </summary>
    private static int ChallengeAdvanceFor(ActivityType type)
        => type == ActivityType.GameActivePlayTick5Min ? 5 : 1;

    /// <summary>
    /// Advance challenge + permanent-challenge progress for an activity type WITHOUT
    /// awarding any points or recording an ActivityEvent. Fire-and-forget, mirrors
    /// Track()'s challenge advance block.
    /// </summary>
    public void TrackChallengeOnly(ActivityType type, string? context = null)
    {
        try
        {
            // Completions, not playtime: see ChallengeAdvanceFor.
            int challengeCount = ChallengeAdvanceFor(type);
            // Copies the field to a local so the background task uses the instance current at call
            // time, even if a setter replaces it later.
            var daily = _challengeService;
            if (daily != null)
                _ = Task.Run(async () => await daily.UpdateChallengeProgressAsync(type, context, challengeCount));
            var permanent = _permanentChallengeService;
            if (permanent != null)
                _ = Task.Run(async () => await permanent.AdvanceAsync(type, context, challengeCount));
        }
        catch { }
    }

    /// <summary>
    /// Advance challenge + permanent-challenge progress for GameActivePlayTick5Min
    /// by an explicit minutes amount WITHOUT awarding any points.
    /// </summary>
    public void TrackChallengePlayMinutes(string? context, int minutes)
    {
        try
        {
            // Zero or negative minutes advance nothing.
            if (minutes <= 0) return;
            var daily = _challengeService;
            if (daily != null)
                _ = Task.Run(async () => await daily.UpdateChallengeProgressAsync(ActivityType.GameActivePlayTick5Min, context, minutes));
            var permanent = _permanentChallengeService;
            if (permanent != null)
                _ = Task.Run(async () => await permanent.AdvanceAsync(ActivityType.GameActivePlayTick5Min, context, minutes));
        }
        catch { }
    }

    public async Task Track(ActivityType type, string? context = null, long playtimeMinutes = 0, string? platform = null, string? displayName = null)
    {
        try
        {
            // GameAdded: always award for manual entries
            if (type == ActivityType.GameAdded)
            {
                if (_pointsGatekeeperService != null)
                {
                    var (gs, wb) = await _pointsGatekeeperService.AwardPointsAsync(type, context, playtimeMinutes, null, platform);
                    var gameAward = new PointAward { GameScore = gs, WalletCredits = wb };
                    await LogActivityEvent(type, gameAward, context);
                }
                return;
            }

            // Always advance challenges (independent of league awarding)
            // Count completions, not playtime see ChallengeAdvanceFor.
            int challengeCount = ChallengeAdvanceFor(type);
            var daily = _challengeService;
            if (daily != null)
                _ = Task.Run(async () => await daily.UpdateChallengeProgressAsync(type, context, challengeCount));
            // Permanent Challenges advance independently of the daily pool,
            // fire-and-forget in the same spirit.
            var permanent = _permanentChallengeService;
            if (permanent != null)
                _ = Task.Run(async () => await permanent.AdvanceAsync(type, context, challengeCount));

            // Use PointsGatekeeperService for all other activities
            long awardedCr = 0, awardedGs = 0;
            PointAward award;
            if (_pointsGatekeeperService != null)
            {
                // Pass displayName as displayNameOverride so the leaderboard "Last
                // played" entry can show a readable name.
                var (gs, wb, aCr, aGs) = await _pointsGatekeeperService.AwardPointsDetailedAsync(type, context, playtimeMinutes, null, null, displayName);
                award = new PointAward { GameScore = gs, WalletCredits = wb };
                awardedCr = aCr;
                awardedGs = aGs;
            }
            else
            {
                // PointsGatekeeperService not wired: use the server path to at least record the activity.
                var serverClient = App.Services?.GetService<EvmeRen.Services.Server.ServerEconomyClient>();
                if (serverClient is not null)
                {
                    // Playtime is sent as 0 and a fresh GUID is used on every call, so this path
                    // gives no deduplication across retries.
                    var r = await serverClient.ActivityAsync(type.ToString(), context, 0, Guid.NewGuid().ToString("N"));
                    awardedCr = r.AwardedCr;
                    awardedGs = r.AwardedGs;
                }
                award = new PointAward { GameScore = 0, WalletCredits = 0 };
            }

            // Only update daily caps if points were actually awarded
            if (_dailyCaps != null && _dailyCaps.ContainsKey(type) && (awardedCr > 0 || awardedGs > 0))
            {
                await UpdateDailyCap(type);
            }

            await LogActivityEvent(type, award, context);

            // Check lifetime milestones for first-ever activities
            if (_lifetimeMilestoneService != null)
            {
                // Fire-and-forget so downstream event handlers don't wait on the
                // lifetime-milestone bonus credit.
                _ = Task.Run(() => CheckLifetimeMilestonesAsync(type, context));
            }

            // Record today's activity for the useful-launch streak (fire-and-forget).
            if (_retentionBonusService != null)
            {
                // The service is read directly inside the lambda, unlike the local copies used for
                // challenges. A later setter call changes which instance runs.
                _ = Task.Run(() => _retentionBonusService.RecordActivityTodayAsync());
            }
        }
        catch (Exception)
        {
            // Silently fail to not break user experience
        }
    }

    /// <summary>
    /// Track with idempotency key Prevents duplicate awards for the same event
    /// </summary>
    public async Task TrackWithIdempotencyAsync(ActivityType type, string context, string idempotencyKey, long playtimeMinutes = 0, string? platform = null, string? displayName = null)
    {
        try
        {
            // Always advance challenges based on activity (independent of league awarding).
            // Count completions, not playtime see ChallengeAdvanceFor.
            if (type != ActivityType.GameActivePlayTick5Min && type != ActivityType.GameActivePlayTick10Min)
            {
                int challengeCount = ChallengeAdvanceFor(type);
                var daily = _challengeService;
                if (daily != null)
                    _ = Task.Run(async () => await daily.UpdateChallengeProgressAsync(type, context, challengeCount));
                var permanent = _permanentChallengeService;
                if (permanent != null)
                    _ = Task.Run(async () => await permanent.AdvanceAsync(type, context, challengeCount));
            }

            // With no gatekeeper this method logs nothing and checks no milestones. Only the
            // challenge advance above happens.
            if (_pointsGatekeeperService != null)
            {
                // Idempotency lives in PointsGatekeeperService.
                var (gs, wb) = await _pointsGatekeeperService.AwardPointsAsync(type, context, playtimeMinutes, idempotencyKey, platform, displayName);
                var award = new PointAward { GameScore = gs, WalletCredits = wb };

                // Always log the activity event, even if points weren't awarded due to idempotency this ensures the daily summary shows the activity
                await LogActivityEvent(type, award, context);

                // Check lifetime milestones
                if (_lifetimeMilestoneService != null)
                {
                    // Fire-and-forget so downstream event handlers don't wait on the
                    // lifetime-milestone bonus credit.
                    _ = Task.Run(() => CheckLifetimeMilestonesAsync(type, context));
                }
            }
        }
        catch (Exception)
        {
        }
    }

    private async Task CheckLifetimeMilestonesAsync(ActivityType type, string? context)
    {
        // Each TryAwardAsync call is given a fixed key, so repeats of the same activity reuse that
        // key. Whether a second award is refused is up to the service.
        if (_lifetimeMilestoneService == null) return;
        try
        {
            switch (type)
            {
                case ActivityType.PlatformConnected:
                    // The context is only part of the description text. The key is the same for
                    // every platform.
                    await _lifetimeMilestoneService.TryAwardAsync(
                        "FIRST_PLATFORM_CONNECTED", 100, 0, $"First Platform Connected ({context})");
                    break;
                case ActivityType.GameLaunched:
                    await _lifetimeMilestoneService.TryAwardAsync(
                        "FIRST_GAME_LAUNCHED", 50, 0, "First Game Launched");
                    break;
                case ActivityType.GameMarkedComplete:
                    await _lifetimeMilestoneService.TryAwardAsync(
                        "FIRST_GAME_MARKED_COMPLETE", 500, 0, "First Game Completed");
                    break;
                case ActivityType.ScreenshotCaptured:
                    await _lifetimeMilestoneService.TryAwardAsync(
                        "FIRST_SCREENSHOT_CAPTURED", 50, 0, "First Screenshot");
                    break;
                case ActivityType.CustomThemeCreated:
                    await _lifetimeMilestoneService.TryAwardAsync(
                        "FIRST_CUSTOM_THEME_SAVED", 100, 0, "First Custom Theme");
                    break;
                case ActivityType.FriendInviteAccepted:
                    await _lifetimeMilestoneService.TryAwardAsync(
                        "FIRST_FRIEND_ADDED", 250, 0, "First Friend Added");
                    break;
                case ActivityType.LeaderboardTopThree:
                case ActivityType.LeaderboardTopTen:
                case ActivityType.LeaderboardFirstPlace:
                    await _lifetimeMilestoneService.TryAwardAsync(
                        "FIRST_LEADERBOARD_PLACEMENT", 500, 0, "First Leaderboard Placement");
                    break;
                case ActivityType.FirstHourPlayedNewGame:
                    await _lifetimeMilestoneService.TryAwardAsync(
                        "FIRST_HOUR_PLAYED", 50, 0, "First Hour Played");
                    break;
            }
        }
        catch (Exception)
        {
        }
    }

    public async Task<List<ActivityEvent>> GetAllActivitiesAsync()
    {
        var activities = await LoadActivityEvents();
        return activities.OrderByDescending(a => a.Timestamp).ToList();
    }

    public async Task<DailySummary> GetTodaySummary()
    {
        try
        {
            var dailyCaps = await LoadDailyCaps();
            var activities = await LoadActivityEvents();
            // Uses the UTC date, the same one UpdateDailyCap keys counters by. Only events still
            // within the 1000-entry cap are summed.
            var todayEvents = activities.Where(a => a.Timestamp.Date == DateTime.UtcNow.Date).ToList();
            var totalGameScore = todayEvents.Sum(a => a.PointsAwarded);
            var totalCredits = todayEvents.Sum(a => a.WalletCreditsAwarded);

            return new DailySummary
            {
                Date = DateTime.UtcNow.Date,
                GameScoreEarned = totalGameScore,
                CreditsEarned = totalCredits,
                Activities = todayEvents,
                CapsUsed = dailyCaps
            };
        }
        catch (Exception)
        {
            return new DailySummary
            {
                Date = DateTime.UtcNow.Date,
                GameScoreEarned = 0,
                CreditsEarned = 0,
                Activities = new List<ActivityEvent>(),
                CapsUsed = new Dictionary<string, int>()
            };
        }
    }

    private async Task UpdateDailyCap(ActivityType type)
    {
        try
        {
            var dailyCaps = await LoadDailyCaps();
            var today = DateTime.UtcNow.Date;
            var todayKey = today.ToString("yyyy-MM-dd");
            var counterKey = $"{type}_{todayKey}";
            
            // Counter key is type plus UTC date, e.g. "SearchPerformed_2024-06-10", so the count
            // resets at UTC midnight. This is a read-modify-write with no lock, so concurrent
            // calls can lose an increment.
            dailyCaps[counterKey] = dailyCaps.GetValueOrDefault(counterKey, 0) + 1;
            
            // For first-platform: also set a permanent _EVER marker
            if (type == ActivityType.PlatformConnected)
            {
                // This key has no date suffix, so SaveDailyCaps' 7-day cleanup never removes it.
                dailyCaps[$"{type}_EVER"] = 1; // Permanent first-connect marker
            }
            
            await SaveDailyCaps(dailyCaps);
        }
        catch (Exception)
        {
            // Silently fail to not break points award
        }
    }

    private async Task<Dictionary<string, int>> LoadDailyCaps()
    {
        try
        {
            var caps = await _secureFileService.ReadSecure<Dictionary<string, int>>(_dailyCapsPath);
            return caps ?? new Dictionary<string, int>();
        }
        catch (Exception)
        {
            return new Dictionary<string, int>();
        }
    }

    private async Task SaveDailyCaps(Dictionary<string, int> caps)
    {
        try
        {
            // Clean up old entries (older than 7 days)
            var cutoffDate = DateTime.UtcNow.Date.AddDays(-7);
            // Only keys whose text after the last '_' parses as yyyy-MM-dd are removed. Example:
            // on 2024-06-10 the cutoff is 06-03, so "GameLaunched_2024-06-02" is dropped and
            // "GameLaunched_2024-06-03" stays. "PlatformConnected_EVER" never parses and is always
            // kept.
            var keysToRemove = caps.Keys
                .Where(key => key.Contains("_") && key.Length >= 10)
                .Where(key => 
                {
                    var dateStr = key.Split('_').Last();
                    return DateTime.TryParseExact(dateStr, "yyyy-MM-dd", null, System.Globalization.DateTimeStyles.None, out var date) && date < cutoffDate;
                })
                .ToList();
            
            foreach (var key in keysToRemove)
            {
                caps.Remove(key);
            }
            
            await _secureFileService.WriteSecure(_dailyCapsPath, caps);
        }
        catch (Exception)
        {
            // Silently fail
        }
    }

    private async Task LogActivityEvent(ActivityType type, PointAward award, string? context)
    {
        try
        {
            var activityEvent = new ActivityEvent
            {
                Type = type,
                PointsAwarded = award.GameScore,
                WalletCreditsAwarded = award.WalletCredits,
                Context = context,
                GameScoreAfter = await _gameScoreService.GetCurrentScore(),
                WalletAfter = await _walletService.GetBalance()
            };

            var activities = await EnsureActivityEventsLoadedAsync();
            lock (_lockObject)
            {
                activities.Add(activityEvent);

                // Keep only last 1000 activities
                if (activities.Count > 1000)
                {
                    // Keeps the newest 1000 in insertion order. Example: at 1001 entries, Skip(1)
                    // drops the oldest. The list instance is reused because the cache and any
                    // loader still hold it.
                    var trimmed = activities.Skip(activities.Count - 1000).ToList();
                    activities.Clear();
                    activities.AddRange(trimmed);
                }

                // Mark dirty and arm a trailing debounced flush.
                _activityLogDirty = true;
                // Called under _lockObject, so arming or re-arming the timer is serialised with
                // adds and flushes.
                ArmActivityFlushTimer();
            }
        }
        catch (Exception)
        {
            // Silently fail
        }
    }

    private async Task<List<ActivityEvent>> LoadActivityEvents()
    {
        // Serve a copy of the in-memory cache once loaded.
        var cache = await EnsureActivityEventsLoadedAsync();
        lock (_lockObject)
        {
            return new List<ActivityEvent>(cache);
        }
    }

    private async Task<List<ActivityEvent>> EnsureActivityEventsLoadedAsync()
    {
        // Read without the lock as a fast path. Once the field is set it is never reassigned, so a
        // non-null value seen here is the final list.
        if (_activityEventsCache != null)
            return _activityEventsCache;

        // First use: load once from disk.
        var events = await LoadActivityEventsFromDiskAsync();

        lock (_lockObject)
        {
            // Re-check under the lock in case a concurrent load/first-track won.
            _activityEventsCache ??= events;
            return _activityEventsCache;
        }
    }

    private async Task<List<ActivityEvent>> LoadActivityEventsFromDiskAsync()
    {
        try
        {
            var events = await _secureFileService.ReadSecure<List<ActivityEvent>>(_activityLogPath);
            return events ?? new List<ActivityEvent>();
        }
        catch (Exception)
        {
            return new List<ActivityEvent>();
        }
    }

    // Trailing debounce: every new event pushes the flush out by ~1.5s; a single
    // background write flushes the cache after event bursts settle.
    private void ArmActivityFlushTimer()
    {
        EnsureActivityProcessExitHook();
        if (_activityFlushTimer == null)
        {
            _activityFlushTimer = new System.Threading.Timer(_ =>
            {
                // The returned task is discarded. Write failures are handled inside
                // FlushActivityLogAsync by restoring the dirty flag.
                try { _ = FlushActivityLogAsync(); } catch { }
            }, null, ActivityFlushDebounceMs, Timeout.Infinite);
        }
        else
        {
            // Each new event pushes the single one-shot fire 1500 ms later. A steady stream of
            // events under 1.5 s apart postpones the write until activity pauses.
            _activityFlushTimer.Change(ActivityFlushDebounceMs, Timeout.Infinite);
        }
    }

    /// <summary>
    /// Flushes the in-memory activity cache to disk if it has unwritten changes.
    /// Safe to call anytime (e.g. on app exit) — a no-op when nothing is dirty.
    /// On write failure the dirty flag is restored so the next flush retries.
    /// </summary>
    public async Task FlushActivityLogAsync()
    {
        List<ActivityEvent>? snapshot = null;
        lock (_lockObject)
        {
            // Copies under the lock and clears the flag before writing, so events added during the
            // write set the flag again and go out in a later flush. A failed write sets it back to
            // true.
            if (_activityLogDirty && _activityEventsCache != null)
            {
                snapshot = new List<ActivityEvent>(_activityEventsCache);
                _activityLogDirty = false;
            }
        }
        if (snapshot == null) return;

        try
        {
            await _secureFileService.WriteSecure(_activityLogPath, snapshot);
        }
        catch (Exception)
        {
            lock (_lockObject)
            {
                // This re-marks the whole cache as dirty, not just the failed snapshot. The next
                // flush writes the current cache, which includes any events added in the meantime.
                _activityLogDirty = true; // retry on the next flush
            }
        }
    }

    // Best-effort: flush on process exit so up to ~1.5s of not-yet-written
    // activity events aren't lost.
    private void EnsureActivityProcessExitHook()
    {
        // Hooks ProcessExit at most once per instance, on the first logged event. The flag is set
        // before subscribing, so a failed subscribe is never retried.
        if (_activityProcessExitHooked) return;
        _activityProcessExitHooked = true;
        try
        {
            AppDomain.CurrentDomain.ProcessExit += (_, __) =>
            {
                // Blocks for at most 2 s. The flush takes its snapshot synchronously under the
                // lock, so even if the write does not finish, the dirty flag is already cleared
                // for this batch.
                try { FlushActivityLogAsync().Wait(2000); } catch { }
            };
        }
        catch { }
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (!_disposed)
        {
            if (disposing)
            {
                // The timer is disposed first so a pending debounce fire cannot start a second
                // write alongside the final flush.
                try { _activityFlushTimer?.Dispose(); } catch { }
                // Synchronous final flush — don't fire-and-forget a write that
                // might not land before teardown.
                try { FlushActivityLogAsync().Wait(2000); } catch { }
            }
            _disposed = true;
        }
    }

    ~ActivityTracker()
    {
        // Finalizer path does no flush and touches no managed objects.
        Dispose(disposing: false);
    }
}
