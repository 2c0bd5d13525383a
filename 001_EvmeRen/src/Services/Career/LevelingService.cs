using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using EvmeRen.Helpers;
using EvmeRen.Models;
using EvmeRen.Services.Core;

namespace EvmeRen.Services.Career;

/// <summary>
/// Player leveling progression mapped from GameScore career XP
/// </summary>
public class LevelingService
{
    private readonly GameScoreService _gameScoreService;
    private readonly SecureFileService _secureFileService;
    private readonly AchievementEngine _achievementEngine;
    // Set when the level file is there but could not be read; SaveAsync then leaves it alone.
    private bool _loadFailed;

    // the file that holds your level, xp, and history
    private string _levelDataPath => Path.Combine(EvmeRen.Services.Core.SettingsService.GetDataFolderPath(), "LM9QR.sysdat");

    /// <summary>
    /// Event raised when player levels up
    /// </summary>
    public event EventHandler<LevelUpEventArgs>? LeveledUp;

    /// <summary>The instance the app built last; null before it is built.</summary>
    public static LevelingService? Instance { get; private set; }

    /// <summary>Levels from the XP total an award batch left, raising LeveledUp for each level gained.</summary>
    public void OnSessionAwardedPoints(long updatedTotalXp) => _ = UpdateCurrentXP(updatedTotalXp);

    /// <summary>
    /// True when there is no server cache, or once the server snapshot has landed. Until then the cached level may be
    /// stale, and detecting level-ups from it would raise false level-up events.
    /// </summary>
    private bool LevelUpDetectionReady => _cache == null || _cache.HasServerSnapshot;

    /// <summary>
    /// Once the server snapshot has landed, its XP wins over the caller's value, so a stale or
    /// local game score can never move the level past what the server confirmed.
    /// </summary>
    private long ResolveLevelXp(long callerSuppliedValue)
    {
        var snap = _cache?.Current;
        if (_cache?.HasServerSnapshot == true && snap != null)
            return snap.Xp;
        return callerSuppliedValue;
    }

    /// <summary>
    /// When true, XP updates still advance and persist the level and history, but the level-up event is not raised.
    /// </summary>
    public bool SuppressLevelUpEvents { get; set; } = false;

    // last server level seen by the level watch; -1 until the first confirmation
    private int _lastSeenServerLevel = -1;
    private readonly object _levelWatchLock = new();
    private readonly EvmeRen.Services.Server.L6DB2Cache? _cache;
    private bool _levelWatchAttached;

    // this stops two level ups from accidentally happening at once
    private bool _levelUpInFlight;

    /// <summary>
    /// Constructor
    /// </summary>
    public LevelingService(SecureFileService secureFileService, GameScoreService gameScoreService, AchievementEngine? achievementEngine = null)
    {
        _secureFileService = secureFileService ?? throw new ArgumentNullException(nameof(secureFileService));
        _gameScoreService = gameScoreService ?? throw new ArgumentNullException(nameof(gameScoreService));
        _achievementEngine = achievementEngine;
        Instance = this;
        // The cache is optional; if it can't be resolved, level-up detection stays ready and XP
        // comes only from the caller.
        try { _cache = App.Services?.GetService<EvmeRen.Services.Server.L6DB2Cache>(); } catch { _cache = null; }
    }

    /// <summary>
    /// Load level data from file
    /// </summary>
    public async Task<LevelData> LoadAsync()
    {
        LevelData local;
        try
        {
            var read = await _secureFileService.ReadSecure<LevelData>(_levelDataPath);
            _loadFailed = read == null && _secureFileService.CouldNotRead(_levelDataPath);
            local = read ?? new LevelData();
        }
        catch
        {
            local = new LevelData();
        }

        // Any cached snapshot overrides the level and XP read from disk, even before the server
        // confirms it; the celebration watermark below is only touched after confirmation.
        var snap = _cache?.Current;
        if (snap != null)
        {
            local.CurrentLevel = snap.Level;
            local.CurrentXP = snap.Xp;
            local.XPForNextLevel = XPForNextLevel(snap.Level);

            // A higher prestige starts a new run of levels, so the celebrated-level watermark
            // resets to 0 and is reseeded just below from the current level.
            if (_cache?.HasServerSnapshot == true && snap.Prestige > local.HighestPrestigeCelebrated)
            {
                local.HighestPrestigeCelebrated = snap.Prestige;
                local.HighestLevelCelebrated = 0;
            }
            // A zero watermark is seeded with the confirmed level so that levels already held are
            // never announced as new.
            if (_cache?.HasServerSnapshot == true && local.HighestLevelCelebrated == 0 && snap.Level > 0)
                local.HighestLevelCelebrated = snap.Level;
        }

        return local;
    }

    /// <summary>
    /// Save level data to file
    /// </summary>
    public async Task SaveAsync(LevelData data)
    {
        if (_loadFailed) return;
        try
        {
            await _secureFileService.WriteSecure(_levelDataPath, data);
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException("Failed to save level data", ex);
        }
    }

    /// <summary>
    /// Update current XP from latest game score
    /// This is called automatically when game score changes
    /// </summary>
    public async Task UpdateCurrentXP(long newTotalGameScore)
    {
        try
        {
            var levelData = await LoadAsync();
            var oldLevel = levelData.CurrentLevel;
            // oldLevel is read before XPForNextLevel is recomputed, because ProcessLevelUpsAsync
            // overwrites CurrentLevel while it walks the gained levels.
            var xpForLevel = ResolveLevelXp(newTotalGameScore);

            levelData.CurrentXP = xpForLevel;
            levelData.XPForNextLevel = XPForNextLevel(levelData.CurrentLevel);

            // Check if we leveled up (may gain multiple levels at once)
            var newLevel = ComputeLevel(xpForLevel);
            // Before the server snapshot arrives, no levels are advanced at all, so a stale cached
            // level can't produce a false run of level-ups.
            if (newLevel > oldLevel && LevelUpDetectionReady)
            {
                // While suppressed, the levels are still advanced but no level-up event is raised.
                var grantedUnlocks = await ProcessLevelUpsAsync(levelData, oldLevel, newLevel, raiseEvents: !SuppressLevelUpEvents);
                levelData.XPForNextLevel = XPForNextLevel(newLevel);
            }

            // The save happens whether or not a level-up occurred, so the refreshed XP is always
            // persisted.
            await SaveAsync(levelData);
        }
        catch (Exception)
        {
            // Don't throw on XP update - this happens in background, user shouldn't care if it fails.
        }
    }

    /// <summary>
    /// Check if player has leveled up and update level data
    /// Returns true if level up occurred
    /// </summary>
    public async Task<bool> CheckAndProcessLevelUp(long newTotalGameScore)
    {
        try
        {
            // This returns false without touching the file when detection isn't ready, which
            // matches the "no level up" result.
            if (!LevelUpDetectionReady)
                return false;

            var levelData = await LoadAsync();
            var oldLevel = levelData.CurrentLevel;
            var xpForLevel = ResolveLevelXp(newTotalGameScore);
            var newLevel = ComputeLevel(xpForLevel);

            if (newLevel <= oldLevel)
                return false; // No level up

            // Process all level-ups (might be multiple levels gained at once)
            await ProcessLevelUpsAsync(levelData, oldLevel, newLevel, raiseEvents: true);

            // Update final state
            levelData.CurrentXP = xpForLevel;
            levelData.XPForNextLevel = XPForNextLevel(newLevel);

            await SaveAsync(levelData);

            // Trigger level-based achievements
            if (_achievementEngine != null)
            {
                await _achievementEngine.TriggerLevelAchievements(newLevel);
            }

            return true;
        }
        catch (Exception ex)
        {
            // Unlike UpdateCurrentXP, a failure here reaches the caller, wrapped in an exception.
            throw new InvalidOperationException("Failed to process level-up", ex);
        }
    }

    /// <summary>
    /// Process level-ups from oldLevel to newLevel, collecting rewards and adding to history
    /// </summary>
    private async Task<List<LevelReward>> ProcessLevelUpsAsync(LevelData levelData, int oldLevel, int newLevel, bool raiseEvents)
    {
        var unlocksGranted = new List<LevelReward>();

        // The loop walks each gained level once; for example, going from 3 to 6 processes 4, 5 and
        // 6, and each gets its own history entry, reward lookup and possible event.
        for (int level = oldLevel + 1; level <= newLevel; level++)
        {
            levelData.CurrentLevel = level;
            levelData.LevelHistory.Add(level);
            levelData.LastLevelUpAt = DateTime.UtcNow;

            // The ledger is queried once per level, with up to one 1.2 s retry, so a large jump in
            // levels can take several seconds.
            var (awardedCr, awardedGs) = await FetchLevelUpRewardAsync(level);

            var rewards = GetLevelRewards(level);
            unlocksGranted.AddRange(rewards);

            // Raise the event only for levels not celebrated before; HighestLevelCelebrated is persisted with the level data.
            if (raiseEvents && level > levelData.HighestLevelCelebrated)
            {
                levelData.HighestLevelCelebrated = level;
                var eventArgs = new LevelUpEventArgs
                {
                    OldLevel = oldLevel,
                    NewLevel = level,
                    UnlocksGranted = rewards,
                    GameScoreAwarded = awardedCr,
                    XPEarned = awardedGs,
                    GrantedCurrency = awardedCr
                };
                LeveledUp?.Invoke(this, eventArgs);
            }
        }

        return unlocksGranted;
    }

    /// <summary>
    /// True when a ledger reason_detail belongs to this level-up: either exactly "level:{level}" or
    /// "level:{level}:" followed by further detail.
    /// </summary>
    private static bool MatchesLevelDetail(string? reasonDetail, string wanted)
    {
        if (string.IsNullOrEmpty(reasonDetail))
            return false;
        if (string.Equals(reasonDetail, wanted, StringComparison.OrdinalIgnoreCase))
            return true;
        // "level:1:prestige:42" starts with "level:1:" but must not match "level:10:…" — the startsWith check
        // requires the separator after the level number.
        return reasonDetail.StartsWith(wanted + ":", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Newest <c>level_up_reward</c> CR/GS ledger amounts for this level, with one retry to ride out ledger write lag.</summary>
    private async Task<(long CrAmount, long GsAmount)> FetchLevelUpRewardAsync(int level)
    {
        var detail = $"level:{level}";
        // There are two attempts at most, with a 1.2 s pause only after the first one.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            try
            {
                var ledger = App.Services?.GetService<EvmeRen.Services.Server.LedgerClient>();
                // If the ledger client is missing, the method returns zeros at once with no retry.
                if (ledger == null) return (0L, 0L);
                var fetched = await ledger.FetchAsync(60);
                if (fetched != null)
                {
                    long crId = -1, crAmount = 0, gsId = -1, gsAmount = 0;
                    foreach (var e in fetched)
                    {
                        if (e == null) continue;
                        if (!string.Equals(e.Reason, "level_up_reward", StringComparison.OrdinalIgnoreCase))
                            continue;
                        if (!MatchesLevelDetail(e.ReasonDetail, detail))
                            continue;
                        if (string.Equals(e.Type, "cr", StringComparison.OrdinalIgnoreCase))
                        {
                            // When several entries match, the one with the highest Id wins, taken
                            // as the newest; CR and GS are tracked separately.
                            if (e.Id > crId) { crId = e.Id; crAmount = e.Amount; }
                        }
                        else if (string.Equals(e.Type, "gs", StringComparison.OrdinalIgnoreCase))
                        {
                            if (e.Id > gsId) { gsId = e.Id; gsAmount = e.Amount; }
                        }
                    }
                    // If either currency matched, the result is returned; a currency that didn't
                    // match reports 0.
                    if (crId >= 0 || gsId >= 0)
                        return (crAmount, gsAmount);
                }
            }
            catch
            {
            }

            if (attempt == 0)
            {
                try { await Task.Delay(1200); }
                catch { /* ignore */ }
            }
        }

        return (0, 0);
    }

    /// <summary>
    /// Start watching the career-XP snapshot for server-confirmed level changes, so a level-up that happens while the
    /// app is open raises the level-up event even though no in-app action triggered it. Gained levels go through
    /// ProcessLevelUpsAsync.
    /// </summary>
    public void AttachServerLevelWatch()
    {
        // This guard makes attaching idempotent; the handler is subscribed at most once and never
        // detached here.
        if (_levelWatchAttached || _cache == null) return;
        _levelWatchAttached = true;
        _cache.SnapshotChanged += OnSnapshotChangedForLevelUp;

        // if we see the server result right away, we celebrate what's new while the user was offline. This also sets
        // up the level we compare against later, even if it was still loading at boot.
        try
        {
            if (_cache.HasServerSnapshot)
            {
                int current = _cache.Current?.Level ?? 0;
                if (current > 0)
                {
                    // Seeding the baseline here means the first SnapshotChanged is treated as a
                    // regular change, not as a first confirmation.
                    _lastSeenServerLevel = current;
                    // This is fire-and-forget; the method catches and logs its own exceptions.
                    _ = CelebrateLevelsEarnedWhileClosedAsync();
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Celebrates a level-up the player earned while the app was closed. If the server level is past the highest level
    /// already celebrated, the current level is processed once via ProcessLevelUpsAsync (which records the new level,
    /// history and watermark) and saved, so nothing fires twice.
    /// </summary>
    public async Task CelebrateLevelsEarnedWhileClosedAsync()
    {
        try
        {
            if (_cache == null || !_cache.HasServerSnapshot) return;
            int level = _cache.Current?.Level ?? 0;
            if (level <= 0) return;

            var levelData = await LoadAsync();
            int watermark = levelData.HighestLevelCelebrated;
            // A zero watermark means nothing has been celebrated yet, so there is nothing to
            // compare against and nothing is announced.
            if (watermark > 0 && level > watermark)
            {
                // Lowering the watermark to level - 1 guarantees that exactly one event fires, for
                // the current level only, even if several levels were gained offline.
                levelData.HighestLevelCelebrated = level - 1;
                await ProcessLevelUpsAsync(levelData, level - 1, level, raiseEvents: true);
                levelData.CurrentLevel = level;
                levelData.XPForNextLevel = XPForNextLevel(level);
                await SaveAsync(levelData);
            }
        }
        catch (Exception ex)
        {
            EvmeRen.Helpers.CrashLogger.Breadcrumb("CelebrateLevelsEarnedWhileClosed (suppressed): " + ex.Message);
        }
    }

    // Event subscribers cannot be async Task lambdas, so handoff to a small helper
    private void OnSnapshotChangedForLevelUp(EvmeRen.Services.Server.L6DB2Cache.Snapshot snap) =>
        _ = HandleServerLevelChangeAsync(snap);

    // check the snapshot, ignore levels that step backwards, and process a single level-up at a time
    private async Task HandleServerLevelChangeAsync(EvmeRen.Services.Server.L6DB2Cache.Snapshot snap)
    {
        try
        {
            if (_cache == null || !_cache.HasServerSnapshot) return;
            int newLevel = snap?.Level ?? 0;
            if (newLevel <= 0) return;

            // the very first server confirmation becomes the baseline, so levels you already have are not celebrated again.
            bool firstConfirmation = false;
            int previousLevel;
            lock (_levelWatchLock)
            {
                // The check and the baseline assignment share one lock, so two snapshots arriving
                // together can't both count as the first confirmation.
                previousLevel = _lastSeenServerLevel;   // -1 = unknown/unsync/new
                if (previousLevel < 0)
                {
                    _lastSeenServerLevel = newLevel;
                    firstConfirmation = true;
                }
            }
            if (firstConfirmation)
            {
                await CelebrateLevelsEarnedWhileClosedAsync();
                return;
            }

            // then make sure that the new level passed the old server one, and ignore levels that step backwards
            lock (_levelWatchLock)
            {
                if (newLevel <= previousLevel)
                {
                    // A lower or equal level, such as after a prestige reset, only moves the
                    // baseline and raises nothing.
                    _lastSeenServerLevel = newLevel;   // keep the remembered level in sync just in case
                    return;
                }
                _lastSeenServerLevel = newLevel;       // remember it so we don't celebrate it twice
                if (_levelUpInFlight)
                {
                    // While another level-up is still being processed, this change is dropped and
                    // the baseline is restored, so the next snapshot retries from the earlier
                    // level.
                    _lastSeenServerLevel = previousLevel; // roll back so whatever comes next can try again
                    return;
                }
                _levelUpInFlight = true;
            }

            try
            {
                var levelData = await LoadAsync();
                // Capping the watermark at previousLevel ensures that every level from
                // previousLevel + 1 to newLevel raises its event.
                if (levelData.HighestLevelCelebrated > previousLevel)
                    levelData.HighestLevelCelebrated = previousLevel;

                // raise the level-up event for the gained levels (ProcessLevelUpsAsync records the highest celebrated level),
                // keep the history, then trigger the level achievements
                await ProcessLevelUpsAsync(levelData, previousLevel, newLevel, raiseEvents: true);
                levelData.CurrentLevel = newLevel;
                levelData.XPForNextLevel = XPForNextLevel(newLevel);
                await SaveAsync(levelData);

                try
                {
                    if (_achievementEngine != null)
                        await _achievementEngine.TriggerLevelAchievements(newLevel);
                }
                catch { }
            }
            finally
            {
                // The flag is cleared in finally, so one failed run can't block level-up handling
                // for good.
                lock (_levelWatchLock) { _levelUpInFlight = false; }
            }
        }
        catch (Exception ex)
        {
            // this has to never crash the ui
            EvmeRen.Helpers.CrashLogger.Breadcrumb("LevelingService.HandleServerLevelChange (suppressed): " + ex.Message);
        }
    }

    /// <summary>
    /// Calculate player level from total XP
    /// </summary>
    public int ComputeLevel(long totalXP)
    {
        // Zero or negative XP maps to level 1, which is the floor.
        if (totalXP < 0)
            return 1;

        if (totalXP == 0)
            return 1;

        // Binary search through levels 1-1,000,000
        int low = 1, high = 1_000_000, result = 1;

        while (low <= high)
        {
            // The sum low + high is at most 2,000,000, well inside the int range.
            int mid = (low + high) / 2;
            long xpRequired = CumulativeXPFor(mid);

            if (xpRequired <= totalXP)
            {
                result = mid;
                low = mid + 1;
            }
            else
            {
                high = mid - 1;
            }
        }

        return result;
    }

    /// <summary>
    /// XP needed to reach the next level
    /// </summary>
    public long XPForNextLevel(int currentLevel)
    {
        return CumulativeXPFor(currentLevel + 1);
    }

    /// <summary>
    /// XP progress towards next level (excluding accumulated from previous levels)
    /// </summary>
    public long XPProgress(long totalXP, int currentLevel)
    {
        var xpForCurrentLevel = CumulativeXPFor(currentLevel);
        // This goes negative if totalXP is below the cumulative XP for currentLevel.
        return totalXP - xpForCurrentLevel;
    }

    /// <summary>
    /// Cumulative XP required to reach a level; the curve lives in CareerXpHelper.
    /// </summary>
    private long CumulativeXPFor(int level) => CareerXpHelper.XpForLevelInBand(level, 500000L);

    /// <summary>
    /// Get rewards unlocked at a specific level
    /// </summary>
    private List<LevelReward> GetLevelRewards(int level)
    {
        var rewards = new List<LevelReward>();

        // Rewards exist only at the listed milestone levels; every other level returns an empty
        // list.
        switch (level)
        {
            case 5:
                rewards.Add(new LevelReward { Level = level, FeatureId = "custom_themes", FeatureName = "Custom Themes", Description = "Unlock custom theme options in Career tab", UnlockedAt = DateTime.UtcNow });
                break;
            case 10:
                rewards.Add(new LevelReward { Level = level, FeatureId = "advanced_filters", FeatureName = "Advanced Filters", Description = "Unlock advanced filtering options in Stats tab", UnlockedAt = DateTime.UtcNow });
                break;
            case 15:
                rewards.Add(new LevelReward { Level = level, FeatureId = "multi_format_export", FeatureName = "Multi-format Export", Description = "Unlock multiple export format options", UnlockedAt = DateTime.UtcNow });
                break;
            case 20:
                rewards.Add(new LevelReward { Level = level, FeatureId = "personal_leaderboard", FeatureName = "Personal Leaderboard", Description = "Unlock personal leaderboard tab", UnlockedAt = DateTime.UtcNow });
                break;
            case 25:
                rewards.Add(new LevelReward { Level = level, FeatureId = "achievement_showcase", FeatureName = "Achievement Showcase", Description = "Unlock achievement badges on profile", UnlockedAt = DateTime.UtcNow });
                break;
            case 30:
                rewards.Add(new LevelReward { Level = level, FeatureId = "career_analytics_deep_dive", FeatureName = "Career Analytics Deep Dive", Description = "Unlock detailed analytics tab", UnlockedAt = DateTime.UtcNow });
                break;
            case 50:
                rewards.Add(new LevelReward { Level = level, FeatureId = "gold_profile_frame", FeatureName = "Gold Profile Frame", Description = "Apply gold profile frame to career header", UnlockedAt = DateTime.UtcNow });
                break;
            case 75:
                rewards.Add(new LevelReward { Level = level, FeatureId = "platinum_stats", FeatureName = "Platinum Stats", Description = "Unlock platinum statistics view", UnlockedAt = DateTime.UtcNow });
                break;
            case 100:
                rewards.Add(new LevelReward { Level = level, FeatureId = "platinum_status", FeatureName = "Platinum Status", Description = "Apply platinum status indicator and exclusive career skin", UnlockedAt = DateTime.UtcNow });
                break;
            case 200:
                rewards.Add(new LevelReward { Level = level, FeatureId = "diamond_frame", FeatureName = "Diamond Frame", Description = "Apply diamond profile frame", UnlockedAt = DateTime.UtcNow });
                break;
            case 500:
                rewards.Add(new LevelReward { Level = level, FeatureId = "legendary_title", FeatureName = "Legendary", Description = "Apply legendary title", UnlockedAt = DateTime.UtcNow });
                break;
            case 1000:
                rewards.Add(new LevelReward { Level = level, FeatureId = "mythic_title", FeatureName = "Mythic", Description = "Apply mythic title with special animated header effect", UnlockedAt = DateTime.UtcNow });
                break;
        }

        return rewards;
    }

    /// <summary>
    /// Get level statistics
    /// </summary>
    public async Task<(int level, long totalXp, long xpForNextLevel, long xpProgress, int levelsGained)> GetLevelStats()
    {
        var levelData = await LoadAsync();
        var xpProgress = XPProgress(levelData.CurrentXP, levelData.CurrentLevel);

        return (
            levelData.CurrentLevel,
            levelData.CurrentXP,
            levelData.XPForNextLevel,
            xpProgress,
            levelData.LevelHistory.Count
        );
    }

    /// <summary>
    /// Get recent level-ups
    /// </summary>
    public async Task<List<int>> GetLevelHistory()
    {
        var levelData = await LoadAsync();
        return levelData.LevelHistory.ToList();
    }

    /// <summary>
    /// Save level stats to file (raw save without reward processing)
    /// </summary>
    public async Task SaveLevelStats(LevelData levelData)
    {
        await SaveAsync(levelData);
    }
}
