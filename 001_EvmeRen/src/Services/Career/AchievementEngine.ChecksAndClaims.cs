using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using EvmeRen.Models;
using EvmeRen.Services.Economy;

namespace EvmeRen.Services.Career
{
    /// <summary>
    /// Core achievement evaluation engine: loads/saves achievement data,
    /// triggers achievements, claims rewards, and updates progress.
    /// </summary>
    public partial class AchievementEngine
    {
        /// <summary>
        /// Translate a queued PendingToast item into an Achievement we
        /// can hand to AchievementUnlocked + the pretty toast layer.
        /// Looks up the local catalog by Key first (so the toast uses
        /// the same Icon, Description, etc. as the locally-known
        /// achievement). If the local catalog has no entry, synthesises
        /// a friendly minimal Achievement from the queued item so the
        /// toast still fires (a server-issued unlock for an achievement
        /// that doesn't exist locally on this build is still a real
        /// unlock the player earned).
        /// </summary>
        private Achievement? BuildPendingToastAchievement(EvmeRen.Services.Server.ServerEconomyClient.PendingToast item)
        {
            // Any exception while building the toast item yields null, so the caller shows no
            // toast instead of failing.
            try
            {
                // A null item or an empty key has nothing to match or show, so no toast is
                // produced.
                if (item is null || string.IsNullOrEmpty(item.Key)) return null;

                // The local catalog entry wins over every field the server sent, so the toast
                // matches the achievement as this build defines it.
                var localMatch = _achievementCatalog.FirstOrDefault(a => a.Id == item.Key);
                if (localMatch != null) return localMatch;

                // Synthesize a friendly Achievement from the queued
                // item. The catalog uses uppercase keys with underscores,
                // so prettify if the sender didn't already give us a
                // friendly Name / Description / Icon.
                return new Achievement
                {
                    Id = item.Key,
                    Name = FriendlyPendingToastName(item.Key, item.Name),
                    Description = LooksLikeInternalCode(item.Description) ? string.Empty : item.Description,
                    Icon = IsGlyph(item.Icon) ? item.Icon : string.Empty,
                    PointsAwarded = item.RewardXp,
                    GameScoreAwarded = item.RewardGs,
                    WalletCreditsAwarded = item.RewardCr,
                };
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Uses the server name only when it is non-blank, does not look like an internal code, and
        /// is not just the key again (ignoring case). Otherwise it title-cases the key, e.g.
        /// "SPEEDRUN_SUB_30" becomes "Speedrun Sub 30".
        /// </summary>
        private static string FriendlyPendingToastName(string key, string serverName)
        {
            if (!string.IsNullOrWhiteSpace(serverName) &&
                !LooksLikeInternalCode(serverName) &&
                !string.Equals(serverName, key, StringComparison.OrdinalIgnoreCase))
            {
                return serverName;
            }

            if (string.IsNullOrWhiteSpace(key)) return "Achievement";

            // RemoveEmptyEntries drops the pieces around leading, trailing or doubled underscores,
            // so every word has at least one character and w[0] below is always valid.
            var words = key.Split(new[] { '_' }, StringSplitOptions.RemoveEmptyEntries);
            var sb = new System.Text.StringBuilder();
            foreach (var w in words)
            {
                if (sb.Length > 0) sb.Append(' ');
                sb.Append(char.ToUpperInvariant(w[0]));
                if (w.Length > 1) sb.Append(w.Substring(1).ToLowerInvariant());
            }
            // A key made only of underscores leaves no words, so it falls back to the generic
            // name.
            return sb.Length > 0 ? sb.ToString() : "Achievement";
        }

        /// <summary>
        /// Blank input counts as a code, so a blank description becomes empty. Otherwise the result
        /// is true only if every character is A-Z, 0-9 or '_', with at least one underscore and one
        /// uppercase letter. For example, "LEVEL_5" is true, while "LEVEL5" and "Level_5" are
        /// false.
        /// </summary>
        private static bool LooksLikeInternalCode(string? s)
        {
            if (string.IsNullOrWhiteSpace(s)) return true;
            var hadUnderscore = false;
            var hadUpper = false;
            foreach (var c in s)
            {
                if (c == '_') { hadUnderscore = true; continue; }
                if (c is >= 'A' and <= 'Z') { hadUpper = true; continue; }
                if (c is >= '0' and <= '9') continue;
                return false;
            }
            return hadUnderscore && hadUpper;
        }

        /// <summary>
        /// Any character above 127 (non-ASCII, such as an emoji surrogate) counts as a glyph. A
        /// purely ASCII icon string such as a resource name is rejected, and the toast gets an
        /// empty icon.
        /// </summary>
        private static bool IsGlyph(string? s)
        {
            if (string.IsNullOrWhiteSpace(s)) return false;
            foreach (var c in s)
            {
                if (c > 127)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// One-launch, client-driven correction of locally-unlocked-but-
        /// unearned Live-Console "CONSOLE MOMENT" badges.
        ///
        /// A local unlock flag permanently skips the claim call
        /// (<c>UnlockedAchievements.ContainsKey</c> short-circuit), so a
        /// stale local state can never self-heal going forward. This
        /// method fetches the server catalog and clears every
        /// Live-Console key the server knows about but does not hold,
        /// provided it is flagged locally and not yet claimed.
        /// Fail-soft: any error leaves local state untouched.
        /// </summary>
        private async Task RepairUnearnedLiveConsoleBadgesAsync()
        {
            try
            {
                // Without a registered catalog client there is no server view to compare against,
                // so nothing is cleared.
                var catalogClient = App.Services?.GetService<EvmeRen.Services.Server.AchievementCatalogClient>();
                if (catalogClient is null) return;

                var items = await catalogClient.FetchAsync().ConfigureAwait(false);
                // An empty or missing catalog proves nothing about unlocks, so it must not cause
                // any clearing.
                if (items is null || items.Count == 0) return;

                // "Server holds this unlock" = unlockedUtc/claimedUtc
                // non-null, or state "claimable"/"claimed".
                // Case-insensitive.
                var heldByServer = new HashSet<string>(StringComparer.Ordinal);
                foreach (var it in items)
                {
                    if (it is null || string.IsNullOrEmpty(it.Key)) continue;
                    if (it.UnlockedUtc.HasValue || it.ClaimedUtc.HasValue
                        || string.Equals(it.State, "claimable", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(it.State, "claimed", StringComparison.OrdinalIgnoreCase))
                    {
                        heldByServer.Add(it.Key);
                    }
                }

                // The repair set: only keys the server catalog actually
                // knows about (a key absent from the catalog is left alone).
                var known = new HashSet<string>(StringComparer.Ordinal);
                foreach (var it in items)
                    if (it is not null && !string.IsNullOrEmpty(it.Key)) known.Add(it.Key);

                var cleared = new List<string>();
                // The network fetch finishes before the semaphore is taken, so the lock is never
                // held across server I/O.
                await _dataSemaphore.WaitAsync();
                try
                {
                    // Reloads under the lock so removals apply to the latest persisted data, not a
                    // copy another path has since replaced.
                    await LoadAchievementDataCore();
                    // This return still releases the semaphore through the finally below.
                    if (_achievementData is null) return;

                    foreach (var key in LiveConsoleMomentKeys)
                    {
                        if (!known.Contains(key)) continue;            // server-known only
                        if (heldByServer.Contains(key)) continue;      // truly earned — leave it

                        // Only keys currently flagged locally are cleared. A key that was never
                        // unlocked needs no counter rollback.
                        if (!_achievementData.UnlockedAchievements.ContainsKey(key)) continue; // never flagged
                        // A claimed badge already paid out rewards, so it is kept even when the
                        // server does not hold it.
                        if (_achievementData.ClaimedAchievements.ContainsKey(key)) continue;   // claimed — never touch

                        // A catalog-known key flagged locally, not claimed
                        // and not held by the server is stale. Reset it.
                        var achievement = _achievementCatalog.FirstOrDefault(a => a.Id == key);
                        _achievementData.UnlockedAchievements.Remove(key);
                        _achievementData.RecentUnlocks.RemoveAll(id => id == key);
                        _achievementData.UnlockHistory.RemoveAll(r => r.AchievementId == key);
                        // The guards keep the counters from going below zero. If earned points are
                        // less than the award, the points are left as they are rather than partly
                        // reduced.
                        if (_achievementData.TotalUnlocked > 0) _achievementData.TotalUnlocked -= 1;
                        if (achievement != null && _achievementData.TotalPointsEarned >= achievement.PointsAwarded)
                            _achievementData.TotalPointsEarned -= achievement.PointsAwarded;
                        // Forgetting that the toast was shown lets a later genuine unlock of the
                        // same key display its toast again.
                        lock (_unlockLock) { _toastShownIds.Remove(key); }   // re-allow a real toast if earned later
                        cleared.Add(key);
                    }

                    // Saving only when something was cleared avoids rewriting the file on every
                    // launch.
                    if (cleared.Count > 0)
                        await SaveAchievementDataCore();
                }
                finally { _dataSemaphore.Release(); }

                // Breadcrumb per key, written OUTSIDE the data-semaphore
                // try (fail-soft).
                foreach (var key in cleared)
                {
                    try
                    {
                        EvmeRen.Helpers.CrashLogger.Breadcrumb(
                            "AchievementEngine: cleared local \"" + key +
                            "\" unlock the server holds no row for (unearned live-console badge).");
                    }
                    catch { /* fail-soft */ }
                }
            }
            catch
            {
                // Fail-soft: an unreachable server leaves local state
                // entirely untouched — the next launch retries.
            }
        }

        /// <summary>
        /// Check and trigger time-sensitive and playtime achievements for a launch or session.
        /// Evaluates SESSION_* achievements based on current session duration, single-game lifetime playtime hours,
        /// and single-game total launch count.
        /// </summary>
        public async Task CheckPlaytimeAchievementsAsync(string gameId, long gameLifetimeMinutes, int gameLaunchCount, long sessionActiveSeconds, DateTime sessionStartLocal)
        {
            try
            {
                var gsd = await _gameScoreService.LoadAsync();
                
                // Calculate max single game stats across all records (including the active record)
                long maxHours = gameLifetimeMinutes / 60;
                int maxLaunch = gameLaunchCount;

                long totalActiveMin = 0;
                var ps = App.Services?.GetService<EvmeRen.Services.Career.GamePlaytimeService>();
                if (ps != null)
                {
                    var allRecords = ps.GetAllRecords();
                    foreach (var r in allRecords)
                    {
                        long hours = r.TotalSeconds / 3600L;
                        if (hours > maxHours) maxHours = hours;
                        if (r.LaunchCount > maxLaunch) maxLaunch = r.LaunchCount;
                        // Each record is floored to whole minutes before summing, so two records
                        // of 90 s add up to 2 minutes, not 3.
                        totalActiveMin += r.ActiveSeconds / 60L;
                    }
                }

                gsd.MaxSingleGameLifetimeHours = maxHours;
                gsd.MaxSingleGameLaunchCount = maxLaunch;
                gsd.TotalActivePlayMinutes = totalActiveMin;

                // Check threshold-based achievements
                await CheckAllAchievements(gsd, new EvmeRen.ViewModels.CareerStats());
                
                // Single-action achievements
                if (sessionStartLocal.Hour == 3)
                    await TriggerAchievementAsync("NIGHT_OWL_3AM");

                if (sessionActiveSeconds >= 21600) // 6 hours
                    await TriggerAchievementAsync("MARATHON_6H");
                
                // The checks are independent, not else-if, so one long session triggers every
                // lower tier too. For example, 36000 s (10 h) triggers 1H through 10H.
                if (sessionActiveSeconds >= 3600)
                    await TriggerAchievementAsync("SESSION_1H");
                if (sessionActiveSeconds >= 7200)
                    await TriggerAchievementAsync("SESSION_2H");
                if (sessionActiveSeconds >= 10800)
                    await TriggerAchievementAsync("SESSION_3H");
                if (sessionActiveSeconds >= 18000)
                    await TriggerAchievementAsync("SESSION_5H");
                if (sessionActiveSeconds >= 28800)
                    await TriggerAchievementAsync("SESSION_8H");
                if (sessionActiveSeconds >= 36000)
                    await TriggerAchievementAsync("SESSION_10H");
                if (sessionActiveSeconds >= 43200)
                    await TriggerAchievementAsync("SESSION_12H");
                if (sessionActiveSeconds >= 54000)
                    await TriggerAchievementAsync("SESSION_15H");
                if (sessionActiveSeconds >= 72000)
                    await TriggerAchievementAsync("SESSION_20H");
                if (sessionActiveSeconds >= 86400)
                    await TriggerAchievementAsync("SESSION_24H");
                // Strictly greater than 86400 s, so a session of exactly 24 h earns SESSION_24H
                // but not BEYOND.
                if (sessionActiveSeconds > 86400)
                    await TriggerAchievementAsync("SESSION_BEYOND_24H");

                // Sustained-play milestones: FOCUS_* badges from the
                // longest qualifying focus run.
                await CheckFocusPlaytimeAchievementsAsync();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Award the FOCUS_* badges from the best qualifying focus run across
        /// all recorded sessions on this device.
        /// </summary>
        public async Task CheckFocusPlaytimeAchievementsAsync()
        {
            try
            {
                var ps = App.Services?.GetService<GamePlaytimeService>();
                if (ps is null) return;
                // Sessions are loaded before evaluation so the best run reflects persisted
                // history, not only what is already in memory.
                await ps.LoadAsync();
                var longest = FocusRunEvaluator.BestQualifyingRunSeconds(ps.GetAllSessions());
                // Thresholds are in seconds: 1500 min × 60 = 90000 s, which is 25 h. A single
                // 100-hour run triggers all three tiers.
                if (longest >= 1_500L * 60L)   // 25 hours
                    await TriggerAchievementAsync("FOCUS_25H");
                if (longest >= 3_000L * 60L)   // 50 hours
                    await TriggerAchievementAsync("FOCUS_50H");
                if (longest >= 6_000L * 60L)   // 100 hours
                    await TriggerAchievementAsync("FOCUS_100H");
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Check and trigger speedrun-related achievements.
        /// </summary>
        public async Task CheckSpeedrunAchievementsAsync(long finalRtaMs, bool isPb, bool isGold, bool isFullCompletion, int totalSpeedrunGolds, int totalSpeedrunCategories, int maxSpeedrunAttemptsOneCategory)
        {
            try
            {
                var gsd = await _gameScoreService.LoadAsync();
                var careerStats = new EvmeRen.ViewModels.CareerStats
                {
                    TotalSpeedrunGolds = totalSpeedrunGolds,
                    TotalSpeedrunCategories = totalSpeedrunCategories,
                    MaxSpeedrunAttemptsOneCategory = maxSpeedrunAttemptsOneCategory
                };

                // 1. Check status-based milestone achievements
                await CheckAllAchievements(gsd, careerStats);

                // 2. Trigger immediate one-off achievements
                await TriggerAchievementAsync("SPEEDRUN_FIRST_RUN");

                // Time thresholds
                if (finalRtaMs > 0 && finalRtaMs < 3600000) // < 1 Hour
                    await TriggerAchievementAsync("SPEEDRUN_SUB_HOUR");
                if (finalRtaMs > 0 && finalRtaMs < 1800000) // < 30 Mins
                    await TriggerAchievementAsync("SPEEDRUN_SUB_30");
                if (finalRtaMs > 0 && finalRtaMs < 600000) // < 10 Mins
                    await TriggerAchievementAsync("SPEEDRUN_SUB_10");

                // Status/rank thresholds
                if (isPb)
                    await TriggerAchievementAsync("SPEEDRUN_FIRST_PB");
                if (isGold)
                    await TriggerAchievementAsync("SPEEDRUN_FIRST_GOLD");
                if (isFullCompletion)
                    await TriggerAchievementAsync("SPEEDRUN_COMPLETIONIST");
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Check and trigger Journal achievements based on local journal count.
        /// </summary>
        public async Task CheckJournalAchievementsAsync()
        {
            try
            {
                var journal = App.Services?.GetService<Services.Career.JournalService>();
                if (journal is null) return;
                var data = await journal.LoadAsync();
                
                // The seeded welcome entry is excluded so it never counts toward journal
                // milestones.
                int count = data.Entries.Count(e => e.Id != "evmeren-welcome-entry");

                var gsd = await _gameScoreService.LoadAsync();
                gsd.TotalJournalEntriesCreated = count;

                await CheckAllAchievements(gsd, new EvmeRen.ViewModels.CareerStats());
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Check and trigger Sticky Note achievements based on local note count.
        /// </summary>
        public async Task CheckStickyAchievementsAsync()
        {
            try
            {
                var sticky = App.Services?.GetService<Services.Social.StickyNoteService>();
                if (sticky is null) return;
                var data = await sticky.LoadAsync();

                // The seeded welcome note is excluded so it never counts toward sticky-note
                // milestones.
                int count = data.Notes.Count(n => n.Id != "welcome-sticky-note");

                var gsd = await _gameScoreService.LoadAsync();
                gsd.TotalStickyNotesCreated = count;

                await CheckAllAchievements(gsd, new EvmeRen.ViewModels.CareerStats());
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Helper for speedrun achievements to trigger specific achievement IDs.
        /// </summary>
        public async Task TriggerSpeedrunAchievementAsync(string achievementId)
        {
            try
            {
                await TriggerAchievementAsync(achievementId);
            }
            catch { /* ignore errors */ }
        }

        /// <summary>
        /// Every tier at or below newLevel is checked, so jumping from level 3 to 30 unlocks
        /// LEVEL_5, LEVEL_10 and LEVEL_25 in one pass.
        /// </summary>
        public async Task TriggerLevelAchievements(int newLevel)
        {
            var levelAchievements = new Dictionary<int, string>
            {
                { 5, "LEVEL_5" },
                { 10, "LEVEL_10" },
                { 25, "LEVEL_25" },
                { 50, "LEVEL_50" },
                { 100, "LEVEL_100" },
                { 200, "LEVEL_200" },
                { 500, "LEVEL_500" }
            };

            var toastQueue = new List<Achievement>();
            // Unlocks are collected under the semaphore and saved once. Server calls and toasts
            // run after release so they do not block other data access.
            await _dataSemaphore.WaitAsync();
            try
            {
                await LoadAchievementDataCore();
                bool anyUnlocked = false;

                foreach (var kvp in levelAchievements)
                {
                    if (newLevel >= kvp.Key && !IsAchievementUnlocked(kvp.Value))
                    {
                        var unlocked = UnlockAchievementInternal(kvp.Value);
                        if (unlocked != null)
                        {
                            toastQueue.Add(unlocked);
                            anyUnlocked = true;
                        }
                    }
                }

                if (anyUnlocked)
                {
                    await SaveAchievementDataCore();
                }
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

        public async Task SaveAchievementData()
        {
            await _dataSemaphore.WaitAsync();
            try
            {
                await SaveAchievementDataCore();
            }
            finally
            {
                _dataSemaphore.Release();
            }
        }

        /// <summary>
        /// Replaces the in-memory data wholesale before saving. Anything not in data is lost from
        /// the engine's state.
        /// </summary>
        public async Task SaveAchievementData(AchievementData data)
        {
            await _dataSemaphore.WaitAsync();
            try
            {
                _achievementData = data;
                await SaveAchievementDataCore();
            }
            finally
            {
                _dataSemaphore.Release();
            }
        }

        /// <summary>
        /// Returns (false, 0, 0) for a locked, already-claimed or uncatalogued achievement, for a
        /// refused reward, or on any exception. The tuple carries the GameScore and wallet amounts
        /// on success.
        /// </summary>
        public async Task<(bool Success, long GameScore, long WalletCredits)> ClaimAsync(string achievementId)
        {
            await _dataSemaphore.WaitAsync();
            try
            {
                await LoadAchievementDataCore();

                if (!_achievementData.UnlockedAchievements.ContainsKey(achievementId))
                {
                    return (false, 0, 0);
                }

                if (_achievementData.ClaimedAchievements.ContainsKey(achievementId))
                {
                    return (false, 0, 0);
                }

                var achievement = _achievementCatalog.FirstOrDefault(a => a.Id == achievementId);
                if (achievement == null)
                {
                    return (false, 0, 0);
                }

                long gsAwarded = achievement.GameScoreAwarded;
                long walletAwarded = achievement.WalletCreditsAwarded;
                
                // Rewards are paid only once per achievement. If PointsAwarded already holds the
                // id, the claim is still recorded below without paying again.
                if (!_achievementData.PointsAwarded.ContainsKey(achievementId))
                {
                    // Claim the reward through the PointsGatekeeperService when it is
                    // wired (see AwardAchievementClaimAsync). If no gatekeeper is wired,
                    // fall back to a direct server claim so a claim never no-ops.
                    if (_pointsGatekeeperService != null)
                    {
                        // When the gatekeeper is wired it alone decides whether the reward
                        // applies. Its returned amounts are not used; the catalog values are
                        // returned.
                        var (applied, gs, wallet) = await _pointsGatekeeperService.AwardAchievementClaimAsync(
                            achievementId, gsAwarded, walletAwarded);
                        if (!applied)
                        {
                            // Not applied — do not write the local PointsHistory rows
                            // and do not record the claim.
                            return (false, 0, 0);
                        }
                    }
                    else
                    {
                        var serverClient = App.Services?.GetService<EvmeRen.Services.Server.ServerEconomyClient>();
                        // If no server client is registered either, the claim is recorded locally
                        // with no server call.
                        if (serverClient != null)
                        {
                            // Idempotency-Key MUST be deterministic per (user, event). This is the
                            // one-shot ACHIEVEMENT CLAIM path: the key is "ach:<achievementId>".
                            var claimKey = $"ach:{achievementId}";
                            var r = await serverClient.ClaimAchievementAsync(achievementId, claimKey);
                            // "already_claimed" means the server already holds the claim, so the
                            // local record proceeds and the two sides agree.
                            if (!r.Ok && r.Error != "already_claimed")
                            {
                                // Server is authority — if it refused (and it isn't just "already
                                // claimed"), do not record a claim. (Gatekeeper-absent fallback only.)
                                return (false, 0, 0);
                            }
                        }
                    }

                    // Marked paid only once the reward was applied, so a refused claim stays payable.
                    _achievementData.PointsAwarded[achievementId] = DateTime.UtcNow;

                    if (_pointsHistoryService != null)
                    {
                        try
                        {
                            // History rows are written only for positive amounts, and a logging
                            // failure never blocks the claim.
                            if (gsAwarded > 0)
                            {
                                await _pointsHistoryService.AddEntryAsync(new PointsHistory
                                {
                                    Timestamp = DateTime.UtcNow,
                                    Amount = (int)gsAwarded,
                                    Reason = $"Achievement Claimed: {achievement.Name}",
                                    Type = "GameScore"
                                });
                            }
                            if (walletAwarded > 0)
                            {
                                await _pointsHistoryService.AddEntryAsync(new PointsHistory
                                {
                                    Timestamp = DateTime.UtcNow,
                                    Amount = (int)walletAwarded,
                                    Reason = $"Achievement Claimed: {achievement.Name}",
                                    Type = "Wallet"
                                });
                            }
                        }
                        catch (Exception ex)
                        {
                            System.Diagnostics.Debug.WriteLine($"[AchievementEngine] PointsHistory logging failed: {ex.Message}");
                        }
                    }
                }

                _achievementData.ClaimedAchievements[achievementId] = DateTime.UtcNow;
                try { ClaimReadinessChanged?.Invoke(); } catch { }
                // GameScore is added on every successful claim, including the path where rewards
                // were already marked as paid.
                _achievementData.TotalPointsClaimed += gsAwarded;
                _achievementData.LastUpdated = DateTime.UtcNow;

                await SaveAchievementDataCore();

                return (true, gsAwarded, walletAwarded);
            }
            catch (Exception)
            {
                return (false, 0, 0);
            }
            finally
            {
                _dataSemaphore.Release();
            }
        }

        public async Task LoadAsync()
        {
            await _dataSemaphore.WaitAsync();
            try
            {
                await LoadAchievementDataCore();
            }
            finally
            {
                _dataSemaphore.Release();
            }
        }

        public async Task SaveAsync()
        {
            await SaveAchievementData();
        }

        public AchievementData? GetAchievementData() => _achievementData;
        public List<Achievement> GetCatalog() => _achievementCatalog.ToList();

        public bool IsAchievementClaimed(string achievementId) =>
            _achievementData?.ClaimedAchievements?.ContainsKey(achievementId) ?? false;

        /// <summary>
        /// Server→local hydration of claimed status. A claim recorded on
        /// another server-backed device lives only in the server's per-user
        /// state; this device never saw it. Pulls the CLAIMED portion of the
        /// server's catalog (via the caller-supplied
        /// <see cref="EvmeRen.Services.Server.AchievementCatalogClient"/>)
        /// into ClaimedAchievements, ADDITIVE-ONLY: it never UNclaims a
        /// local-only claim and never touches Wallet/GS/claimable or
        /// unlock history. The server's claimedUtc timestamp is used as
        /// the local claim date when present. Returns how many claims
        /// were newly added locally.
        /// </summary>
        public async Task<int> HydrateClaimedFromServerAsync(
            EvmeRen.Services.Server.AchievementCatalogClient catalogClient,
            System.Threading.CancellationToken ct = default)
        {
            if (catalogClient is null)
                return 0;

            IReadOnlyList<EvmeRen.Services.Server.AchievementCatalogClient.CatalogItem>? items;
            try
            {
                // The fetch runs before the lock. A network or cancellation failure returns 0 and
                // never reaches local state.
                items = await catalogClient.FetchAsync(ct).ConfigureAwait(false);
            }
            catch
            {
                return 0; // fail-soft: unreachable server never throws
            }

            if (items is null || items.Count == 0)
                return 0;

            // The cancellation token also covers the wait. A cancelled wait throws here, before
            // the try, so the release in finally never runs for a semaphore that was not taken.
            await _dataSemaphore.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                // No reload happens here. If data has not been loaded yet there is nothing to
                // merge into.
                if (_achievementData is null)
                    return 0;

                // Ensure a writable local map (defensive; loaded data is always non-null in production).
                _achievementData.ClaimedAchievements ??= new Dictionary<string, DateTime>();

                int added = 0;
                foreach (var item in items)
                {
                    if (item is null || string.IsNullOrWhiteSpace(item.Key))
                        continue;

                    // Server claimed evidence: claimedUtc set OR state == "claimed".
                    bool claimed = item.ClaimedUtc.HasValue
                                || string.Equals(item.State, "claimed", StringComparison.OrdinalIgnoreCase);
                    if (!claimed)
                        continue; // additive-only: never un-claim

                    if (_achievementData.ClaimedAchievements.ContainsKey(item.Key))
                        continue; // already locally claimed — idempotent re-run adds nothing

                    // Server holds the authoritative claim time; prefer it, else
                    // fall back to "now".
                    _achievementData.ClaimedAchievements[item.Key] =
                        item.ClaimedUtc ?? DateTime.UtcNow;
                    added++;
                }

                if (added > 0)
                {
                    _achievementData.LastUpdated = DateTime.UtcNow;
                    await SaveAchievementDataCore();
                }

                return added;
            }
            catch
            {
                return 0; // fail-soft: hydration must never break the caller
            }
            finally
            {
                _dataSemaphore.Release();
            }
        }

        /// <summary>
        /// Records a claim only, with no rewards and no reload. Calling it again for the same id
        /// changes nothing and does not save.
        /// </summary>
        public async Task MarkClaimedAsync(string achievementId)
        {
            if (string.IsNullOrWhiteSpace(achievementId)) return;
            await _dataSemaphore.WaitAsync();
            try
            {
                if (_achievementData is null) return;
                if (_achievementData.ClaimedAchievements is null)
                    _achievementData.ClaimedAchievements = new Dictionary<string, DateTime>();
                if (_achievementData.ClaimedAchievements.ContainsKey(achievementId)) return;

                _achievementData.ClaimedAchievements[achievementId] = DateTime.UtcNow;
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

        public bool ShouldSuppressClaimToast(string achievementId)
        {
            if (string.IsNullOrEmpty(achievementId)) return false;
            // Reads a snapshot without the semaphore. It may reflect data from just before a
            // concurrent write.
            var data = _achievementData;
            if (data is null) return false;
            return data.ClaimedAchievements?.ContainsKey(achievementId) ?? false;
        }
        public Achievement? GetAchievementById(string achievementId) => _achievementCatalog.FirstOrDefault(a => a.Id == achievementId);

        /// <summary>
        /// Monotonic, idempotent guru correction: a locally-held-unclaimed
        /// SETTINGS_GURU unlock is cleared when the proven distinct
        /// settings-changed count is below the current target, so the
        /// authoritative path can carry the earn-then-claim later.
        /// Caller holds _dataSemaphore and has loaded _achievementData.
        /// TotalPointsEarned is only decremented; TotalTrustedPointsEarned,
        /// TotalPointsClaimed and the ledger caches are never touched.
        /// A claimed SETTINGS_GURU is never touched. Returns whether a
        /// correction was applied (fail-soft: any shortfall → false,
        /// nothing changed).
        /// </summary>
        private bool RepairUnearnedSettingsGuru_NoLock(EvmeRen.Models.GameScoreData gameScoreData)
        {
            try
            {
                if (_achievementData is null || gameScoreData is null)
                    return false;

                // Only an existing, UNCLAIMED local unlock is even a
                // candidate.
                if (!_achievementData.UnlockedAchievements.ContainsKey("SETTINGS_GURU"))
                    return false;

                // Already claimed → NEVER touch it.
                if (_achievementData.ClaimedAchievements.ContainsKey("SETTINGS_GURU"))
                    return false;

                // Without loaded counters the settings count is unproven, so the unlock is left
                // alone.
                if (Counters is null || !Counters.IsLoaded)
                    return false;

                var catalog = _achievementCatalog.FirstOrDefault(a => a.Id == "SETTINGS_GURU");
                if (catalog is null)
                    return false;

                // A count that reaches the target is a genuine earn —
                // leave the local unlock as-is. Only a shortfall
                // triggers the correction.
                if (gameScoreData.TotalSettingsChanged >= catalog.ProgressTarget)
                    return false;

                _achievementData.UnlockedAchievements.Remove("SETTINGS_GURU");
                // Progress is reset to the current count so tracking resumes toward the target
                // from where it really stands.
                _achievementData.AchievementProgress["SETTINGS_GURU"] =
                    gameScoreData.TotalSettingsChanged;
                _achievementData.RecentUnlocks.RemoveAll(id => id == "SETTINGS_GURU");
                _achievementData.UnlockHistory.RemoveAll(r => r.AchievementId == "SETTINGS_GURU");

                // Net-zero of the unlock-points field only (there is no
                // claim yet, so no GameScore/Wallet was added).
                if (_achievementData.TotalUnlocked > 0)
                    _achievementData.TotalUnlocked -= 1;
                // Only the unlock-side totals are reversed. Nothing here touches claim totals or
                // GameScore/wallet.
                if (_achievementData.TotalPointsEarned >= catalog.PointsAwarded)
                    _achievementData.TotalPointsEarned -= catalog.PointsAwarded;

                lock (_unlockLock)
                {
                    _toastShownIds.Remove("SETTINGS_GURU");
                }

                try
                {
                    EvmeRen.Helpers.CrashLogger.Breadcrumb(
                        "AchievementEngine: cleared unearned local SETTINGS_GURU " +
                        $"unlock (distinct settings changed = {gameScoreData.TotalSettingsChanged}, " +
                        $"target = {catalog.ProgressTarget}).");
                }
                catch { /* telemetry-safe */ }

                return true;
            }
            catch
            {
                return false;
            }
        }
        public long GetCurrentProgress(string achievementId, GameScoreData gameScoreData)
        {
            var achievement = _achievementCatalog.FirstOrDefault(a => a.Id == achievementId);
            if (achievement == null || string.IsNullOrEmpty(achievement.ProgressTrackingField)) return 0;
            // Evaluated against an empty CareerStats, so fields sourced only from career stats
            // read as their defaults.
            return GetTrackingFieldValue(achievement.ProgressTrackingField, gameScoreData, new EvmeRen.ViewModels.CareerStats());
        }

        public void SetPointsGatekeeperService(PointsGatekeeperService pointsGatekeeperService)
        {
            _pointsGatekeeperService = pointsGatekeeperService;
        }

        /// <summary>
        /// Assumes _achievementData is non-null. Callers use these after loading under the
        /// semaphore.
        /// </summary>
        private bool IsAchievementUnlocked(string achievementId) => _achievementData.UnlockedAchievements.ContainsKey(achievementId);
        private long GetAchievementProgress(string achievementId) => _achievementData.AchievementProgress.GetValueOrDefault(achievementId, 0L);
    }
}
