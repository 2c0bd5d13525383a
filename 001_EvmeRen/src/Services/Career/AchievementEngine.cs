/*
 * Tracks which achievements the player has unlocked and raises a toast event for each new unlock.
 * The catalog is built once in the constructor. Per-player state lives in _achievementData: it is
 * reread from the secure data file at the start of each operation guarded by _dataSemaphore and
 * written back before the semaphore is released. Every unlock path goes through
 * UnlockAchievementInternal while the semaphore is held. Toasting happens after release, through
 * FireServerUnlockAndToast, RaiseUnlockToastAsync or a direct event raise, so server round-trips
 * and event handlers never run inside the lock. Unlocks also arrive from the server: level
 * crossings seen in cache snapshots, server sweeps and pending server toasts, with consecutive
 * toasts spaced 1200ms apart.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Models;
using EvmeRen.Services.Core;
using EvmeRen.ViewModels;
using Microsoft.Win32;

namespace EvmeRen.Services.Career
{
    public partial class AchievementEngine
    {
        private readonly SecureFileService _secureFileService;
        private readonly GameScoreService _gameScoreService;
        private readonly EvmeRen.Services.Economy.PointsHistoryService? _pointsHistoryService;
        private PointsGatekeeperService? _pointsGatekeeperService;
        private readonly List<Achievement> _achievementCatalog;
        /// <summary>
        /// Replaced wholesale by every LoadAchievementDataCore call, so a reference kept from
        /// before a load may point at discarded data; read and change it only while _dataSemaphore
        /// is held.
        /// </summary>
        private AchievementData _achievementData;
        /// <summary>
        /// True when the last load found the file present but unreadable; SaveAchievementDataCore
        /// then returns without writing, so empty in-memory defaults cannot overwrite the stored
        /// unlocks.
        /// </summary>
        private bool _loadFailed;

        /// <summary>
        /// Recomputed on every access from SettingsService.GetDataFolderPath(), so reads and writes
        /// follow whatever folder that call returns at the time.
        /// </summary>
        private string _achievementDataPath => Path.Combine(
            SettingsService.GetDataFolderPath(),
            "AC5KH.sysdat");

        public event EventHandler<AchievementUnlockedEventArgs>? AchievementUnlocked;

        /// <summary>
        /// Guards _toastShownIds, the per-process set of ids that UnlockAchievementInternal has
        /// already handed back for toasting; it is separate from _dataSemaphore because that set
        /// outlives each reload of _achievementData.
        /// </summary>
        private readonly object _unlockLock = new object();
        private readonly System.Collections.Generic.HashSet<string> _toastShownIds = new System.Collections.Generic.HashSet<string>();

        /// <summary>
        /// Single-entry async lock around each load-evaluate-save cycle; a SemaphoreSlim is needed
        /// because those sections await file I/O, which a C# lock block cannot span, and it is not
        /// reentrant, so code holding it must call the Core methods directly.
        /// </summary>
        private readonly SemaphoreSlim _dataSemaphore = new SemaphoreSlim(1, 1);

        public AchievementEngine(SecureFileService secureFileService, GameScoreService gameScoreService, EvmeRen.Services.Economy.PointsHistoryService? pointsHistoryService = null)
        {
            _secureFileService = secureFileService ?? throw new ArgumentNullException(nameof(secureFileService));
            _gameScoreService = gameScoreService ?? throw new ArgumentNullException(nameof(gameScoreService));
            _pointsHistoryService = pointsHistoryService;
            _achievementData = new AchievementData();
            _achievementCatalog = InitializeAchievementCatalog();
            // Extra definitions are appended after the base catalog, and lookups use
            // FirstOrDefault, so if an id appears twice the earlier definition wins.
            _achievementCatalog.AddRange(EvmeRen.Services.EasterEggs.EasterEggDefinitions.BuildAchievements());
            _achievementCatalog.AddRange(ArmorySetAchievementDefinitions.BuildAchievements());

            // Server cache integration
            try
            {
                // The whole cache hookup sits in a try with an empty catch, so a missing service
                // container or a failing cache leaves the engine working, just without
                // level-threshold unlocks.
                var cache = App.Services?.GetService<EvmeRen.Services.Server.L6DB2Cache>();
                if (cache != null)
                {
                    // The baseline is seeded before subscribing, so the first change event
                    // compares against the current level and does not treat it as a fresh
                    // crossing.
                    if (cache.Current != null) SeedFromSnapshot(cache.Current);
                    cache.SnapshotChanged += OnCacheSnapshotChanged;
                }
            }
            catch { }
        }

        /// <summary>
        /// The -1 level is a sentinel meaning no baseline yet; OnCacheSnapshotChanged uses it to
        /// skip firing on the first snapshot it sees.
        /// </summary>
        private (int level, long cr, long gs) _lastSeenSnapshot = (-1, -1L, -1L);
        private readonly object _thresholdLock = new object();
        /// <summary>
        /// Ordinal set of ids already toasted in this process; TryClaimSessionToast uses its own
        /// instance as the lock object.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<string> _toastedKeysThisSession
            = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);

        private void SeedFromSnapshot(EvmeRen.Services.Server.L6DB2Cache.Snapshot snap)
        {
            lock (_thresholdLock)
            {
                _lastSeenSnapshot = (snap.Level, snap.Cr, snap.Gs);
            }
        }

        /// <summary>
        /// Reading the previous level and storing the new one in one locked step means two events
        /// arriving close together each see a distinct previous level, so a crossing is not counted
        /// twice.
        /// </summary>
        private void OnCacheSnapshotChanged(EvmeRen.Services.Server.L6DB2Cache.Snapshot snap)
        {
            int prevLevel;
            lock (_thresholdLock)
            {
                prevLevel = _lastSeenSnapshot.level;
                _lastSeenSnapshot = (snap.Level, snap.Cr, snap.Gs);
            }

            // Level thresholds fire exactly once per upward crossing. First
            // snapshot (prev<0) is the baseline — no fire so historical
            // levels earned before this build don't dump back-pay toasts.
            if (prevLevel < 0) return;
            // Example: previous level 4 and new level 7 with thresholds at 5 and 7 fire both ids,
            // while a drop from 7 to 4 fires nothing.
            FireCrossedThresholds(LevelThresholds, prevLevel, snap.Level);
        }

        /// <summary>
        /// Selects thresholds in the half-open range (prev, now]: a threshold equal to prev was
        /// crossed earlier, and one equal to now has just been reached.
        /// </summary>
        private void FireCrossedThresholds(
            (int threshold, string id)[] thresholds, int prev, int now)
        {
            // Only upward moves fire. Multiple thresholds crossed in one
            // snapshot all fire, with the gate serializing their toast windows.
            if (!(now > prev)) return;
            var toFire = new System.Collections.Generic.List<string>();
            foreach (var (threshold, id) in thresholds)
                if (threshold > prev && threshold <= now) toFire.Add(id);
            if (toFire.Count == 0) return;
            // Fire-and-forget, so the snapshot event returns at once; _thresholdFireGate makes
            // batches from rapid snapshots run one after another, so their toasts do not
            // interleave.
            _ = System.Threading.Tasks.Task.Run(async () =>
            {
                await _thresholdFireGate.WaitAsync();
                try
                {
                    foreach (var id in toFire)
                    {
                        // Each id gets its own try, so one failing trigger does not stop the rest
                        // of the batch; the delay that follows spaces out consecutive toasts.
                        try { await TriggerAchievementAsync(id); } catch { }
                        try { await System.Threading.Tasks.Task.Delay(1200); } catch { }
                    }
                }
                finally { _thresholdFireGate.Release(); }
            });
        }

        /// <summary>
        /// Runs at the start of every guarded operation and must be called with _dataSemaphore
        /// held, because it replaces _achievementData and may also save.
        /// </summary>
        private async Task LoadAchievementDataCore()
        {
            try
            {
                var data = await _secureFileService.ReadSecure<AchievementData>(_achievementDataPath);
                // A missing or unreadable file yields a fresh AchievementData, so callers never
                // see null.
                _achievementData = data ?? new AchievementData();
                // A file that is there but could not be read (locked, not flagged as tampered) keeps
                // its contents: saves are blocked until a later load succeeds.
                _loadFailed = data == null && _secureFileService.CouldNotRead(_achievementDataPath);
                
                // The count comparison only decides whether to scan. When it holds, every unlocked
                // id without a history record and still present in the catalog gets one, stamped
                // with its original unlock time. Example: three unlocks and two records add the
                // missing record. Ids no longer in the catalog get no record, so the counts can
                // stay unequal and the scan and save then repeat on every load.
                if (_achievementData.UnlockHistory.Count < _achievementData.UnlockedAchievements.Count)
                {
                    foreach (var unlocked in _achievementData.UnlockedAchievements)
                    {
                        if (_achievementData.UnlockHistory.Any(r => r.AchievementId == unlocked.Key)) continue;
                        var achievement = _achievementCatalog.FirstOrDefault(a => a.Id == unlocked.Key);
                        if (achievement != null)
                        {
                            _achievementData.UnlockHistory.Add(new AchievementUnlockRecord
                            {
                                AchievementId    = achievement.Id,
                                Name             = achievement.Name,
                                Description      = achievement.Description,
                                Icon             = achievement.Icon,
                                Rarity           = achievement.Rarity,
                                Tier             = achievement.Tier,
                                XPAwarded        = achievement.PointsAwarded,
                                GameScoreAwarded = achievement.GameScoreAwarded,
                                WalletCreditsAwarded = achievement.WalletCreditsAwarded,
                                Category         = achievement.Category,
                                UnlockedAt       = unlocked.Value
                            });
                        }
                    }
                    // Persists the backfilled records; SaveAchievementDataCore is called directly
                    // because the caller already holds the semaphore.
                    await SaveAchievementDataCore();
                }
            }
            catch (Exception)
            {
                // Any exception during the read or backfill resets to empty data and clears
                // _loadFailed, so a save that follows in the same operation writes that empty
                // state to the file.
                _loadFailed = false;
                _achievementData = new AchievementData();
            }
        }

        /// <summary>
        /// Must be called with _dataSemaphore held. Write errors are swallowed, so the in-memory
        /// state can be ahead of the file until a later save succeeds.
        /// </summary>
        private async Task SaveAchievementDataCore()
        {
            try
            {
                if (_loadFailed) return;
                // Stamped only when a write is actually attempted, since a blocked save returns
                // first.
                _achievementData.LastUpdated = DateTime.UtcNow;
                await _secureFileService.WriteSecure(_achievementDataPath, _achievementData);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Shared unlock bookkeeping used by all the existing unlock entry points.
        /// </summary>
        private Achievement? UnlockAchievementInternal(string achievementId)
        {
            // Returns null for an id that is already unlocked or not in the catalog, so repeated
            // triggers and server keys this client does not know are ignored.
            if (IsAchievementUnlocked(achievementId)) return null;

            var achievement = _achievementCatalog.FirstOrDefault(a => a.Id == achievementId);
            if (achievement == null) return null;

            // The recent list, both totals and the history record are all updated together with
            // the unlock map, which keeps TotalUnlocked and the unlock map in step as long as
            // every unlock passes through here.
            _achievementData.UnlockedAchievements[achievementId] = DateTime.UtcNow;
            _achievementData.RecentUnlocks.Add(achievementId);
            _achievementData.TotalUnlocked++;
            _achievementData.TotalPointsEarned += achievement.PointsAwarded;
            _achievementData.UnlockHistory.Add(new AchievementUnlockRecord
            {
                AchievementId    = achievement.Id,
                Name             = achievement.Name,
                Description      = achievement.Description,
                Icon             = achievement.Icon,
                Rarity           = achievement.Rarity,
                Tier             = achievement.Tier,
                XPAwarded        = achievement.PointsAwarded,
                GameScoreAwarded = achievement.GameScoreAwarded,
                WalletCreditsAwarded = achievement.WalletCreditsAwarded,
                Category         = achievement.Category,
                UnlockedAt       = DateTime.UtcNow
            });

            // The second latch means the method hands back an achievement for toasting at most
            // once per process per id, even if data from a reload forgets the unlock and the id is
            // recorded again.
            lock (_unlockLock)
            {
                if (_toastShownIds.Contains(achievementId))
                {
                    return null;
                }
                _toastShownIds.Add(achievementId);
            }

            return achievement;
        }

        /// <summary>
        /// Used for unlocks found locally: it first reports the unlock to the server, then toasts
        /// unless the server says the key was already awarded.
        /// </summary>
        private async Task FireServerUnlockAndToast(Achievement achievement)
        {
            bool serverSaysAlreadyUnlocked = false;
            try
            {
                var serverClient = App.Services?.GetService<EvmeRen.Services.Server.ServerEconomyClient>();
                if (serverClient != null)
                {
                    var res = await serverClient.UnlockAchievementAsync(achievement.Id, CancellationToken.None);
                    // Only skip the local toast when the server confirmed this
                    // key was already awarded. `Ok=false` (offline / unreachable)
                    // falls through to the local toast.
                    serverSaysAlreadyUnlocked = res.Ok && res.AlreadyUnlocked;
                }
            }
            catch { }

            // An already-awarded key also skips activity tracking, so only the first award is
            // counted as an activity.
            if (serverSaysAlreadyUnlocked) return;

            try
            {
                // Runs before the toast, and its failure is swallowed so it cannot block the
                // toast.
                App.Services?.GetService<ActivityTracker>()?.TrackChallengeOnly(ActivityType.AchievementUnlocked, achievement.Id);
            }
            catch { }

            await RaiseUnlockToastAsync(achievement);
        }

        /// <summary>
        /// Single-use latch for achievement toasts. Returns false when the key
        /// was already claimed in this process; the set is per-process.
        /// </summary>
        private bool TryClaimSessionToast(string key)
        {
            // Returns true for an empty key because no entry can be recorded for it, so such
            // toasts are never suppressed.
            if (string.IsNullOrEmpty(key)) return true; // can't ack → don't suppress
            lock (_toastedKeysThisSession)
            {
                // HashSet.Add returns false for a key already present, which turns
                // check-and-record into a single claim under the lock.
                return _toastedKeysThisSession.Add(key);
            }
        }

        /// <summary>
        /// contextCoverPath only passes through to ThumbnailPath on the event; sweeps may pass
        /// null.
        /// </summary>
        private async Task RaiseUnlockToastAsync(Achievement achievement, string? contextCoverPath = null)
        {
            if (achievement == null) return;

            // Session latch first, then tell the server the toast was shown;
            // a failure there doesn't block the local toast.
            if (!TryClaimSessionToast(achievement.Id))
            {
                return;
            }

            try
            {
                // The result of MarkToastShownAsync is ignored here, unlike in
                // DeliverPendingToastsAsync, so losing the cross-device claim does not stop this
                // toast.
                var economy = App.Services?.GetService<EvmeRen.Services.Server.ServerEconomyClient>();
                if (economy != null)
                    await economy.MarkToastShownAsync(achievement.Id, CancellationToken.None).ConfigureAwait(false);
            }
            catch { }

            try
            {
                // Handler exceptions are swallowed so a failing subscriber cannot break the unlock
                // flow; BonusPointsAwarded repeats PointsAwarded, and UnlockedAt is the raise
                // time, not the stored unlock time.
                AchievementUnlocked?.Invoke(this, new AchievementUnlockedEventArgs
                {
                    Achievement = achievement,
                    BonusPointsAwarded = achievement.PointsAwarded,
                    UnlockedAt = DateTime.UtcNow,
                    ThumbnailPath = contextCoverPath
                });
            }
            catch { }
        }

        /// <summary>
        /// Must be called with _dataSemaphore held, since it may write AchievementProgress. Any
        /// achievement without a tracking field returns false at once, progressive or not.
        /// </summary>
        private bool CheckAchievementProgressInternal(Achievement achievement, GameScoreData gameScoreData, CareerStats careerStats)
        {
            try
            {
                if (!achievement.IsProgressive && string.IsNullOrEmpty(achievement.ProgressTrackingField))
                    return false;

                if (achievement.IsProgressive && string.IsNullOrEmpty(achievement.ProgressTrackingField))
                    return false;

                long currentValue = 0;
                if (!string.IsNullOrEmpty(achievement.ProgressTrackingField))
                {
                    currentValue = GetTrackingFieldValue(achievement.ProgressTrackingField, gameScoreData, careerStats);
                }

                // Stores the latest absolute value read from the tracking field, not an
                // accumulated delta, and writes only when that value changed.
                if (achievement.IsProgressive)
                {
                    long previousValue = _achievementData.AchievementProgress.GetValueOrDefault(achievement.Id, 0);
                    long delta = currentValue - previousValue;
                    if (delta != 0)
                        _achievementData.AchievementProgress[achievement.Id] = currentValue;
                }

                // Example: a target of 10 with a tracked value of 10 unlocks, and 9 does not; a
                // non-positive target unlocks as soon as a tracking field exists.
                return currentValue >= achievement.ProgressTarget;
            }
            catch (Exception)
            {
                // Any failure while reading the field counts as not met, so one bad definition
                // cannot abort the sweep.
                return false;
            }
        }

        /// <summary>
        /// Full sweep over the catalog under the semaphore; unlocks are collected in toastQueue and
        /// toasted only after release.
        /// </summary>
        public async Task CheckAllAchievements(GameScoreData gameScoreData, CareerStats careerStats)
        {
            var toastQueue = new System.Collections.Generic.List<Achievement>();
            await _dataSemaphore.WaitAsync();
            try
            {
                await LoadAchievementDataCore();
                // Called while the semaphore is held, before evaluation, so the sweep works on
                // repaired data.
                RepairUnearnedSettingsGuru_NoLock(gameScoreData);
                foreach (var achievement in _achievementCatalog)
                {
                    if (IsAchievementUnlocked(achievement.Id)) continue;
                    if (CheckAchievementProgressInternal(achievement, gameScoreData, careerStats))
                    {
                        // Mark unlocked synchronously while holding the lock;
                        // defer the toasts until after we release, then deliver
                        // them one after another.
                        var unlocked = UnlockAchievementInternal(achievement.Id);
                        // A null result means the id was already handed out for toasting in this
                        // process, so it is still recorded but not queued.
                        if (unlocked != null) toastQueue.Add(unlocked);
                    }
                }
                // A single save covers every unlock and progress change from this sweep.
                await SaveAchievementDataCore();
            }
            catch (Exception)
            {
            }
            finally
            {
                _dataSemaphore.Release();
            }
            // Toasts are awaited one at a time, so each server call and event finishes before the
            // next starts.
            foreach (var a in toastQueue)
                await FireServerUnlockAndToast(a);
        }
        /// <summary>
        /// Narrow sweep for the two game-count fields only. Unlike CheckAllAchievements, it stores
        /// no progress values and ignores IsProgressive.
        /// </summary>
        public async Task CheckGameAdditionAchievements(GameScoreData gameScoreData, CareerStats careerStats)
        {
            var toastQueue = new System.Collections.Generic.List<Achievement>();
            await _dataSemaphore.WaitAsync();
            try
            {
                await LoadAchievementDataCore();

                var toUnlock = new List<string>();
                foreach (var achievement in _achievementCatalog)
                {
                    if (IsAchievementUnlocked(achievement.Id)) continue;
                    // Only game-add achievements
                    if (achievement.ProgressTrackingField != "TotalGamesAdded" &&
                        achievement.ProgressTrackingField != "TotalBacklogGamesAdded")
                        continue;

                    // The null-forgiving operator is safe here because the field was just matched
                    // against two non-null strings.
                    long currentValue = GetTrackingFieldValue(achievement.ProgressTrackingField!, gameScoreData, careerStats);
                    if (currentValue < achievement.ProgressTarget)
                        continue;

                    // Ids are gathered first and unlocked afterwards, so unlocking never happens
                    // in the middle of the catalog scan.
                    toUnlock.Add(achievement.Id);
                }

                foreach (var achievementId in toUnlock)
                {
                    var unlocked = UnlockAchievementInternal(achievementId);
                    if (unlocked != null) toastQueue.Add(unlocked);
                }

                await SaveAchievementDataCore();
            }
            catch (Exception)
            {
            }
            finally
            {
                _dataSemaphore.Release();
            }
            foreach (var a in toastQueue)
                await FireServerUnlockAndToast(a);
        }

        /// <summary>
        /// Adds progressIncrement to the stored progress with no bounds check, so negative
        /// increments lower it. For progressive achievements with a tracking field, the next
        /// CheckAllAchievements overwrites this value with the tracked one.
        /// </summary>
        public async Task UpdateProgress(string achievementId, long progressIncrement)
        {
            await _dataSemaphore.WaitAsync();
            try
            {
                await LoadAchievementDataCore();
                // A missing key is seeded with 0, so the first call with increment 5 stores 5.
                if (!_achievementData.AchievementProgress.ContainsKey(achievementId))
                    _achievementData.AchievementProgress[achievementId] = 0;
                _achievementData.AchievementProgress[achievementId] += progressIncrement;
                _achievementData.LastUpdated = DateTime.UtcNow;

                await SaveAchievementDataCore();
            }
            catch (Exception)
            {
            }
            finally
            {
                _dataSemaphore.Release();
            }
        }

        /// <summary>Projection of the catalog; hidden flags are cleared for unlocked achievements.</summary>
        public async Task<List<Achievement>> GetAllAchievements()
        {
            await _dataSemaphore.WaitAsync();
            try
            {
                await LoadAchievementDataCore();
                // Returns copies so callers cannot change the catalog. GameScoreAwarded and
                // WalletCreditsAwarded are not copied and keep whatever a new Achievement holds.
                // IsHidden is cleared once the achievement is unlocked.
                return _achievementCatalog.Select(a => new Achievement
                {
                    Id = a.Id,
                    Name = a.Name,
                    Description = a.Description,
                    Icon = a.Icon,
                    Rarity = a.Rarity,
                    Tier = a.Tier,
                    PointsAwarded = a.PointsAwarded,
                    IsHidden = a.IsHidden && !IsAchievementUnlocked(a.Id),
                    IsProgressive = a.IsProgressive,
                    ProgressTarget = a.ProgressTarget,
                    ProgressTrackingField = a.ProgressTrackingField,
                    Category = a.Category
                }).ToList();
            }
            finally
            {
                _dataSemaphore.Release();
            }
        }

        public async Task<List<Achievement>> GetUnlockedAchievements()
        {
            await _dataSemaphore.WaitAsync();
            try
            {
                await LoadAchievementDataCore();
                // Unlike GetAllAchievements, these are the catalog instances themselves, not
                // copies.
                return _achievementCatalog.Where(a => IsAchievementUnlocked(a.Id)).ToList();
            }
            finally
            {
                _dataSemaphore.Release();
            }
        }

        public async Task<List<Achievement>> GetNearCompletionAchievements()
        {
            await _dataSemaphore.WaitAsync();
            try
            {
                await LoadAchievementDataCore();
                // Near completion means stored progress of at least 80% of the target. Example: a
                // target of 50 needs progress of 40 or more.
                return _achievementCatalog
                    .Where(a => !IsAchievementUnlocked(a.Id) && a.IsProgressive)
                    .Where(a => GetAchievementProgress(a.Id) >= a.ProgressTarget * 0.8)
                    .ToList();
            }
            finally
            {
                _dataSemaphore.Release();
            }
        }

        /// <summary>
        /// "Almost-Unlocked" list. Returns up to <paramref name="count"/>
        /// progressive achievements that the player has touched-but-not-unlocked,
        /// sorted by weighted progress descending. Skips Hidden ones (so
        /// shadow achievements stay shadow) and zero-progress ones (no point
        /// listing things the player hasn't started). Progress is read live
        /// from the same tracking fields CheckAchievementProgressInternal uses.
        /// </summary>
        public async Task<List<EvmeRen.Models.StatsInsights.AlmostUnlockedInfo>> GetAlmostUnlockedListAsync(int count = 6)
        {
            // AchievementData isn't thread-safe — reads go through _dataSemaphore.
            await _dataSemaphore.WaitAsync();
            try
            {
            await LoadAchievementDataCore();
            // The score data is loaded while the semaphore is held, so this call waits behind any
            // running unlock sweep.
            var gsd = await _gameScoreService.LoadAsync();
            // pass an empty CareerStats to keep the signature satisfied
            // without paying for a real load.
            var careerStats = new EvmeRen.ViewModels.CareerStats();
            var candidates = new System.Collections.Generic.List<(EvmeRen.Models.StatsInsights.AlmostUnlockedInfo info, double sortKey, double proximity)>();
            foreach (var a in _achievementCatalog)
            {
                if (!a.IsProgressive) continue;
                if (a.IsHidden) continue;             // honour the shadow-achievement design
                if (a.ProgressTarget <= 0) continue;
                if (IsAchievementUnlocked(a.Id)) continue;
                if (string.IsNullOrEmpty(a.ProgressTrackingField)) continue;

                var current = GetTrackingFieldValue(a.ProgressTrackingField!, gsd, careerStats);
                // A negative reading is treated as zero, so it is then skipped as not started.
                if (current < 0) current = 0;
                if (current >= a.ProgressTarget) continue;     // already met → unlock logic will catch it next sweep
                if (current <= 0) continue;                     // no point listing 0% rows

                // Example: current 30, target 40 and 200 credits give proximity 0.75, a score of
                // 150 and 75 percent. Rows with equal scores are ordered by proximity, then by
                // credits, and a count of zero or less returns an empty list.
                double proximity = (double)current / a.ProgressTarget;
                // Primary sort key: proximity weighted by the credit payout.
                double score = proximity * a.WalletCreditsAwarded;
                candidates.Add((new EvmeRen.Models.StatsInsights.AlmostUnlockedInfo
                {
                    Id = a.Id,
                    Name = a.Name,
                    Current = current,
                    Target = a.ProgressTarget,
                    ProgressPercent = (int)System.Math.Clamp(System.Math.Round(proximity * 100.0), 0, 100),
                    CrValue = a.WalletCreditsAwarded
                }, score, proximity));
            }

            // Sort by composite score (proximity × CR) descending, proximity
            // as tie-breaker, then by CrValue desc as final key so equal
            // candidates fall back to a deterministic order.
            return candidates
                .OrderByDescending(c => c.sortKey)
                .ThenByDescending(c => c.proximity)
                .ThenByDescending(c => c.info.CrValue)
                .Take(count <= 0 ? 0 : count)
                .Select(c => c.info)
                .ToList();
            }
            finally
            {
                _dataSemaphore.Release();
            }
        }

        public async Task<List<Achievement>> GetRecentUnlocks(int count = 10)
        {
            await _dataSemaphore.WaitAsync();
            try
            {
                await LoadAchievementDataCore();
                // TakeLast keeps the newest entries, since unlocks are appended; ids not in the
                // catalog drop out, so the result can hold fewer than count items, ordered by
                // stored unlock time, newest first.
                var recentIds = _achievementData.RecentUnlocks.TakeLast(count).ToList();
                return _achievementCatalog
                    .Where(a => recentIds.Contains(a.Id))
                    .OrderByDescending(a => _achievementData.UnlockedAchievements.GetValueOrDefault(a.Id))
                    .ToList();
            }
            finally
            {
                _dataSemaphore.Release();
            }
        }

        public async Task<Dictionary<string, (int unlocked, int total)>> GetCategoryProgress()
        {
            await _dataSemaphore.WaitAsync();
            try
            {
                await LoadAchievementDataCore();
                // One entry per category, with the total count and the unlocked count computed
                // from the catalog at the time of the call.
                return _achievementCatalog
                    .GroupBy(a => a.Category)
                    .ToDictionary(g => g.Key, g => (g.Count(), g.Count(a => IsAchievementUnlocked(a.Id))));
            }
            finally
            {
                _dataSemaphore.Release();
            }
        }

        public async Task<List<AchievementUnlockRecord>> GetUnlockHistory()
        {
            await _dataSemaphore.WaitAsync();
            try
            {
                await LoadAchievementDataCore();
                // Returns a new list sorted newest first, so callers can change it without
                // touching the stored history.
                return _achievementData.UnlockHistory.OrderByDescending(r => r.UnlockedAt).ToList();
            }
            finally
            {
                _dataSemaphore.Release();
            }
        }

        public async Task TriggerAchievementAsync(string achievementId)
        {
            Achievement? newlyUnlocked = null;
            await _dataSemaphore.WaitAsync();
            try
            {
                await LoadAchievementDataCore();
                // The unlock and its save both happen under the semaphore; an exception leaves
                // newlyUnlocked null, so nothing is toasted.
                newlyUnlocked = UnlockAchievementInternal(achievementId);
                await SaveAchievementDataCore();
            }
            catch (Exception)
            {
            }
            finally
            {
                _dataSemaphore.Release();
            }
            if (newlyUnlocked != null)
            {
                // Claim notification runs before the server call and the toast, and only for an
                // unlock this call actually recorded.
                NotifyClaimsUnlocked(new[] { newlyUnlocked });
                await FireServerUnlockAndToast(newlyUnlocked);
            }
        }

        /// <summary>
        /// Server-side sweep. Asks the server for every catalog key the player
        /// now crosses, then runs <see cref="UnlockAchievementInternal"/> per key
        /// to keep the local bookkeeping and history. Fires a toast per key,
        /// with a short gap after each one.
        /// <paramref name="contextCoverPath"/> is the cover image of the referenced
        /// game, supplied by the caller when an achievement is unlocked from a
        /// specific game context; it passes through to the toast. Null for
        /// sweep-driven unlocks that can't be tied to a single game.
        /// </summary>
        public async Task RunServerSweepAsync(string? contextCoverPath = null)
        {
            try
            {
                // Without the economy client there is nothing to sweep, so the method returns with
                // no local evaluation.
                var economy = App.Services?.GetService<EvmeRen.Services.Server.ServerEconomyClient>();
                if (economy == null) return;

                // The repair is awaited before the sweep request, so the sweep sees the repaired
                // state.
                await RepairUnearnedLiveConsoleBadgesAsync().ConfigureAwait(false);

                // The server decides which keys were crossed; the client only mirrors them
                // locally.
                var newlyUnlocked = await economy.SweepAchievementsAsync(CancellationToken.None);
                if (newlyUnlocked == null || newlyUnlocked.Count == 0) return;

                foreach (var key in newlyUnlocked)
                {
                    Achievement? toToast = null;
                    // The semaphore is taken separately for each key, so other callers can run
                    // between keys while toasts are delayed.
                    await _dataSemaphore.WaitAsync();
                    try
                    {
                        await LoadAchievementDataCore();
                        // Keys already unlocked locally, already handed out for toasting or
                        // missing from the catalog return null and get no toast.
                        toToast = UnlockAchievementInternal(key);
                        await SaveAchievementDataCore();
                    }
                    catch { }
                    finally { _dataSemaphore.Release(); }

                    if (toToast != null)
                    {
                        NotifyClaimsUnlocked(new[] { toToast });
                        // Goes straight to RaiseUnlockToastAsync, skipping
                        // FireServerUnlockAndToast, because the server already recorded these
                        // unlocks during the sweep.
                        await RaiseUnlockToastAsync(toToast, contextCoverPath);
                        // Space out consecutive toasts.
                        try { await Task.Delay(1200); } catch { }
                    }
                    toToast = null;
                }
            }
            catch { }
        }

        /// <summary>
        /// Delivers toasts the server still holds as pending: waits for a clear
        /// screen, claims each entry via the server's mark-toast-shown call,
        /// records the unlock locally and raises <see cref="AchievementUnlocked"/>.
        /// </summary>
        public async Task DeliverPendingToastsAsync()
        {
            // The outer catch swallows everything, including failures partway through the list, so
            // the remaining pending items wait for a later call.
            try
            {
                var economy = App.Services?.GetService<EvmeRen.Services.Server.ServerEconomyClient>();
                if (economy == null) return;

                var pending = await economy.GetPendingToastsAsync(CancellationToken.None).ConfigureAwait(false);
                if (pending == null || pending.Count == 0) return;

                foreach (var item in pending)
                {
                    // Entries without a key cannot be claimed or matched to the catalog, so they
                    // are skipped.
                    if (item == null || string.IsNullOrEmpty(item.Key)) continue;

                    // Hold the toast until the clear-screen overlay has fully
                    // ended. Gating BEFORE the MarkToastShown claim keeps the
                    // server-stored toast so nothing is dropped.
                    await WaitForClearScreenAsync().ConfigureAwait(false);

                    // Cross-device dedupe: another machine may have pulled the
                    // same toast and marked it shown. Skip the banner if we
                    // lost the race (server returns false).
                    bool won = false;
                    try
                    {
                        // A thrown call counts as a lost claim, so the toast stays pending on the
                        // server rather than being shown without a claim.
                        won = await economy.MarkToastShownAsync(item.Key, CancellationToken.None).ConfigureAwait(false);
                    }
                    catch { won = false; }
                    if (!won) continue;

                    // Intra-device dedupe: the per-process session guard drops
                    // keys already toasted in this session.
                    if (!TryClaimSessionToast(item.Key)) continue;

                    // The local unlock is recorded after the server claim has been won, so the
                    // local data also covers unlocks first made on another device.
                    Achievement? toToast = null;
                    await _dataSemaphore.WaitAsync();
                    try
                    {
                        await LoadAchievementDataCore();
                        toToast = UnlockAchievementInternal(item.Key);
                        await SaveAchievementDataCore();
                    }
                    catch { }
                    finally { _dataSemaphore.Release(); }

                    if (toToast == null)
                        toToast = BuildPendingToastAchievement(item);
                    if (toToast == null) continue;

                    try
                    {
                        // Raises the event directly rather than through RaiseUnlockToastAsync,
                        // because the server claim and session latch were already taken above and
                        // would fail a second time.
                        AchievementUnlocked?.Invoke(this, new AchievementUnlockedEventArgs
                        {
                            Achievement = toToast,
                            BonusPointsAwarded = toToast.PointsAwarded,
                            UnlockedAt = DateTime.UtcNow
                        });
                    }
                    catch { }

                    // Space out consecutive toasts.
                    try { await Task.Delay(1200); } catch { }
                    toToast = null;
                }
            }
            catch
            {
                // Offline / server unreachable — caller just continues.
            }
        }

        // Hold a server-driven achievement toast until the clear-screen
        // overlay has ended, polling every 500ms up to a 300s ceiling; past
        // that the caller proceeds.
        private static async Task WaitForClearScreenAsync()
        {
            // 600 polls at 500ms apiece give the 300s ceiling.
            for (int i = 0; i < 600; i++)
            {
                bool busy;
                try { busy = IsScreenBusyOnUi(); }
                catch { break; } // Application gone — nothing to gate on.
                if (!busy) return;
                try { await Task.Delay(500).ConfigureAwait(false); }
                catch { break; } // cancelled — deliver the toast rather than drop it.
            }
            // Over the ceiling: proceed and deliver.
        }

        private static bool IsScreenBusyOnUi()
        {
            var app = System.Windows.Application.Current;
            if (app == null) return false; // desktop UI not ready — nothing to gate on.
            // On the UI thread the check runs directly; otherwise Dispatcher.Invoke runs it on the
            // UI thread and blocks the calling thread until it returns.
            return app.Dispatcher.CheckAccess()
                ? IsScreenBusySnapshot()
                : app.Dispatcher.Invoke(IsScreenBusySnapshot);
        }
    }
}
