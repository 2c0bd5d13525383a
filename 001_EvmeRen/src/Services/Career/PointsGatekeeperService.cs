/*
 * Routes every points award, credit spend and achievement claim to the server, then mirrors the
 * results into local history rows, leveling and UI events. An award passes from AwardPointsAsync
 * to AwardPointsDetailedAsync. That method first bumps local counters, then calls
 * DispatchToServerAsync, which picks an endpoint and idempotency key per activity type. After that
 * it writes history, raises events and checks for a level-up. Batch state is shared under _lock.
 * StartBatchMode opens a batch that absorbs per-award rows and toasts, and EndBatchMode writes one
 * summary row and does a single level-up check. SpendCreditsAsync reconciles the cached credit
 * balance against a money epoch that guards against in-flight replacement.
 */
using EvmeRen.Models;
using EvmeRen.Services.Data;
using EvmeRen.Services.Economy;
using EvmeRen.Services.Economy.Store;
using EvmeRen.Services.Server;
using EvmeRen.Views;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace EvmeRen.Services.Career
{
    /// <summary>
    /// Central service for ALL points and credits awards and spends.
    ///
    /// • Every award and spend action goes to the server through
    ///   <see cref="ServerEconomyClient"/> / <see cref="ServerStoreClient"/>.
    /// • Batch mode withholds per-action history rows and toasts and writes one
    ///   summary at <see cref="EndBatchMode"/>.
    /// </summary>
    public class PointsGatekeeperService
    {
        private readonly GameScoreService         _gameScoreService;
        private readonly WalletService            _walletService;
        /// <summary>
        /// Every total this class returns or raises is read back from this service after the server
        /// call, never computed by adding awarded amounts to earlier totals.
        /// </summary>
        private readonly SourceOfTruthService     _sourceOfTruthService;
        private readonly PointsHistoryService     _pointsHistoryService;
        private readonly LevelingService          _levelingService;
        /// <summary>
        /// Award, achievement and daily-reward endpoints; purchases go through _storeClient
        /// instead.
        /// </summary>
        private readonly ServerEconomyClient      _server;
        private readonly ServerStoreClient        _storeClient;
        /// <summary>
        /// Supplies MoneyEpoch and the Current snapshot whose Cr field SpendCreditsAsync may
        /// overwrite or decrement.
        /// </summary>
        private readonly L6DB2Cache               _cache;
        // Local store id -> server product key.
        private readonly StoreItemKeyMap          _itemKeyMap;
        /// <summary>
        /// Receives the server product key of each purchase that is not a hard failure, before any
        /// balance reconciliation.
        /// </summary>
        private readonly EvmeRen.Services.Server.EntitlementCacheUpdater _entitlementCacheUpdater;
        /// <summary>
        /// Keys are "activitytoast:" plus the activity type name, so each type gets one first-time
        /// toast claim.
        /// </summary>
        private readonly OneTimeToastGate         _toastGate;   // per-reward "first time" toast gating

        // ── Debug-trace seam for purchases.
        private static void LogPurchaseTrace(string step, string details)
        {
        }

        // Batch state. Guarded by _lock.
        private readonly object       _lock                = new();
        /// <summary>
        /// True from StartBatchMode until EndBatchMode flushes. The award path reads it to suppress
        /// per-award history rows and to divert awards into the batch totals.
        /// </summary>
        private bool                  _isBatchMode         = false;
        /// <summary>
        /// Running sum of server-awarded GameScore for non-excluded awards in the current batch;
        /// zeroed on both start and end.
        /// </summary>
        private long                  _batchGameScore      = 0;
        /// <summary>
        /// Running sum of server-awarded credits, accumulated and reset alongside _batchGameScore.
        /// </summary>
        private long                  _batchWallet         = 0;
        /// <summary>
        /// Counts every absorbed award, including ones where the server awarded nothing, so it can
        /// be nonzero while both sums are zero.
        /// </summary>
        private int                   _batchCount          = 0;
        /// <summary>
        /// Stored for the LABEL field of the summary row and for
        /// BatchCompletedEventArgs.ActivityName.
        /// </summary>
        private string                _batchActivityName   = string.Empty;

        /// <summary>
        /// Reads the flag under the same lock as the award path, so callers see a value consistent
        /// with batch accumulation.
        /// </summary>
        public bool IsBatchMode { get { lock (_lock) { return _isBatchMode; } } }

        /// <summary>
        /// Carries (gameScore, wallet) totals from the source-of-truth service. It is raised by
        /// every successful award, even inside a batch, and by spends, successful claims and
        /// RefreshDisplaysAsync.
        /// </summary>
        public event EventHandler<(long gameScore, long wallet)>? PointsUpdated;
        /// <summary>
        /// Not raised for awards absorbed into a batch, for failed dispatches, or when the server
        /// awarded nothing and held no credits.
        /// </summary>
        public event EventHandler<PointsAwardedEventArgs>?        PointsAwarded;
        /// <summary>
        /// Raised at most once per EndBatchMode call, only when a batch was active, and after the
        /// summary row write has been attempted.
        /// </summary>
        public event EventHandler<BatchCompletedEventArgs>?       BatchCompleted;

        /// <summary>
        /// Every dependency is required; a null argument throws ArgumentNullException naming that
        /// parameter, so the service never runs partially wired.
        /// </summary>
        public PointsGatekeeperService(
            GameScoreService         gameScoreService,
            WalletService            walletService,
            SourceOfTruthService     sourceOfTruthService,
            PointsHistoryService     pointsHistoryService,
            LevelingService          levelingService,
            ServerEconomyClient      server,
            L6DB2Cache               cache,
            StoreItemKeyMap          itemKeyMap,
            ServerStoreClient        storeClient,
            EvmeRen.Services.Server.EntitlementCacheUpdater entitlementCacheUpdater,
            OneTimeToastGate         toastGate)
        {
            _gameScoreService     = gameScoreService     ?? throw new ArgumentNullException(nameof(gameScoreService));
            _walletService        = walletService        ?? throw new ArgumentNullException(nameof(walletService));
            _sourceOfTruthService = sourceOfTruthService ?? throw new ArgumentNullException(nameof(sourceOfTruthService));
            _pointsHistoryService = pointsHistoryService ?? throw new ArgumentNullException(nameof(pointsHistoryService));
            _levelingService      = levelingService      ?? throw new ArgumentNullException(nameof(levelingService));
            _server               = server               ?? throw new ArgumentNullException(nameof(server));
            _cache                = cache                ?? throw new ArgumentNullException(nameof(cache));
            _itemKeyMap           = itemKeyMap           ?? throw new ArgumentNullException(nameof(itemKeyMap));
            _storeClient          = storeClient          ?? throw new ArgumentNullException(nameof(storeClient));
            _entitlementCacheUpdater = entitlementCacheUpdater ?? throw new ArgumentNullException(nameof(entitlementCacheUpdater));
            _toastGate            = toastGate            ?? throw new ArgumentNullException(nameof(toastGate));
        }

        // ═════ BATCH MODE ═════

        public void StartBatchMode(string activityName)
        {
            // Calling StartBatchMode while a batch is already active discards the accumulated
            // totals and count without writing a summary, because all batch fields are simply
            // reset here.
            lock (_lock)
            {
                _isBatchMode = true;
                _batchGameScore = 0;
                _batchWallet = 0;
                _batchCount = 0;
                // The name also starts the popup collector, and it ends up in the summary row's
                // Reason and in BatchCompleted.
                _batchActivityName = activityName;

                // Suppress LevelUp events during batch mode
                _levelingService.SuppressLevelUpEvents = true;

                // Restart the collector for this new batch
                PointsEarnedPopup.BeginBatch(activityName);
            }
        }

        /// <summary>
        /// Snapshots and clears the batch state inside the lock, then does all awaited work outside
        /// it, since a lock cannot span an await. Awards that arrive during those awaits already
        /// take the non-batch path.
        /// </summary>
        public async Task EndBatchMode()
        {
            // Locals hold the batch values so the fields can be reset before any await runs.
            long capturedGameScore = 0;
            long capturedWallet = 0;
            int capturedCount = 0;
            string capturedActivityName = string.Empty;
            BatchCompletedEventArgs? batchArgs = null;

            lock (_lock)
            {
                // Only this branch creates batchArgs, which is what the early return below tests.
                if (_isBatchMode)  // Only flush if we were actually in a batch
                {
                    // Built from the fields before they are reset, so the event reports the batch
                    // that just ended.
                    batchArgs = new BatchCompletedEventArgs
                    {
                        ActivityName     = _batchActivityName,
                        Count            = _batchCount,
                        TotalGameScore           = _batchGameScore,
                        TotalWalletCredits = _batchWallet
                    };

                    capturedGameScore = _batchGameScore;
                    capturedWallet = _batchWallet;
                    capturedCount = _batchCount;
                    capturedActivityName = _batchActivityName;

                    // Clearing the flag inside the lock makes any award that races with this call
                    // either land in the captured totals or take the normal per-award path, never
                    // both.
                    _isBatchMode = false;
                    _batchGameScore = 0;
                    _batchWallet = 0;
                    _batchCount = 0;
                    _batchActivityName = string.Empty;
                }
            }

            // With no active batch the method returns before resetting the popup and before
            // re-enabling level-up events, so SuppressLevelUpEvents keeps whatever value it
            // already had.
            if (batchArgs == null) return;

            // Append ONE bulk PointsHistory row per batch so the History pane shows
            // the batch summary in a single line.
            if (capturedCount > 0 && (capturedWallet != 0 || capturedGameScore != 0))
            {
                // A failed summary write is swallowed so the popup reset, BatchCompleted and the
                // level-up check below still run.
                try
                {
                    // The sums are long but stored through int casts. The Reason is
                    // pipe-delimited: a batch of 3 awards totalling 30 GS and 15 credits labelled
                    // "Import" yields "GAMES_ADDED_BATCH:3|GS=30|CR=15|LABEL=Import", whatever the
                    // label is.
                    var bulkEntry = new PointsHistory
                    {
                        Timestamp = DateTime.UtcNow,
                        Amount = (int)capturedWallet,
                        XPEarned = (int)capturedGameScore,
                        Reason = $"GAMES_ADDED_BATCH:{capturedCount}|GS={capturedGameScore}|CR={capturedWallet}|LABEL={capturedActivityName}",
                        Type = "BatchGameAdded"
                    };
                    // The row is written only when at least one award was absorbed and something
                    // nonzero was earned. A batch of zero-value awards ends without a history row
                    // but still raises BatchCompleted.
                    await _pointsHistoryService.AddEntryAsync(bulkEntry);
                }
                catch { }
            }

            // Reset the visual state.
            PointsEarnedPopup.ResetBatchState();

            // Fire the event after the bulk entry is written.
            if (batchArgs != null)  BatchCompleted?.Invoke(this, batchArgs);

            // Re-enable LevelUp events after batch completes
            _levelingService.SuppressLevelUpEvents = false;

            // Check if user leveled up after the entire batch
            var finalValues = _sourceOfTruthService.GetCurrentValues();
            // Events are re-enabled just before this, so a level crossed anywhere in the batch is
            // processed once, using the final XP rather than each intermediate value.
            await _levelingService.CheckAndProcessLevelUp(finalValues.xp);
        }

        // ═════ AWARD WRAPPERS ═════

        /// <summary>
        /// Award points for an activity. Returns the current
        /// <c>(GameScore, Wallet)</c> totals after the award.
        /// (AwardPointsDetailedAsync below adds the awarded amounts.)
        /// </summary>
        public async Task<(long GameScore, long Wallet)> AwardPointsAsync(
            ActivityType activityType,
            string?      context              = null,
            long         playtimeMinutes = 0,
            string?      idempotencyKeyOverride = null,
            string?      platform               = null,
            string?      displayName            = null)
        {
            // Drops the awarded amounts from the detailed result. After a failed dispatch it still
            // returns current totals, because the detailed method converts failures into zero
            // awards instead of throwing.
            var d = await AwardPointsDetailedAsync(activityType, context, playtimeMinutes,
                                                   idempotencyKeyOverride, platform, displayName);
            return (d.GameScore, d.Wallet);
        }

        // ═════ LOCAL ACTION-COUNTER TALLIES ═════

        /// <summary>
        /// App-local cumulative action tallies, counted device-locally for
        /// user-driven activities. Best-effort: never disturbs the award dispatch.
        /// </summary>
        private static async Task TallyLocalActivityAsync(ActivityType activityType, string? platform)
        {
            // Everything, including the service lookup, is inside the try, so a missing or failing
            // counter service can never stop the award that follows.
            try
            {
                // Resolved from the app's service provider on each call; if the provider or
                // service is absent, nothing is tallied.
                var counters = App.Services?.GetService<LocalActivityCounterService>();
                if (counters == null) return;

                // Activity types without a case here are not tallied. Tallies run before the
                // server call, so they count attempts even when the award later fails.
                switch (activityType)
                {
                    // SESSION + LIFETIME
                    case ActivityType.GameUninstalled:
                        // Uninstalls and theme changes keep both a session-only counter and a
                        // lifetime counter.
                        counters.IncrementSession("GamesUninstalledThisSession", 1);
                        await counters.IncrementAsync("GamesUninstalled", 1);
                        break;
                    // User added a game — burst record plus per-platform tally.
                    case ActivityType.GameAdded:
                        // Game adds feed the burst record and then a per-platform tally, and they
                        // have no generic lifetime counter here.
                        counters.RecordGameAddedForBurst();
                        await TallyPlatformAddAsync(counters, platform);
                        break;
                    case ActivityType.BacklogItemAdded:
                        await counters.IncrementAsync("BacklogGamesAdded", 1);
                        break;
                    case ActivityType.BacklogItemCompleted:
                        // Backlog completions use the daily counter, unlike the other backlog
                        // actions, which use lifetime counters.
                        await counters.IncrementDailyAsync("BacklogGamesCompletedToday", 1);
                        break;
                    case ActivityType.BacklogItemMoved:
                        await counters.IncrementAsync("BacklogItemsMoved", 1);
                        break;
                    case ActivityType.MetadataEdited:
                        await counters.IncrementAsync("MetadataEdits", 1);
                        break;
                    case ActivityType.SettingChanged:
                        await counters.IncrementAsync("SettingsChanged", 1);
                        break;
                    case ActivityType.ThemeApplied:
                        counters.IncrementSession("ThemesChangedThisSession", 1);
                        await counters.IncrementAsync("ThemesApplied", 1);
                        break;
                    case ActivityType.BackgroundChanged:
                        await counters.IncrementAsync("BackgroundsApplied", 1);
                        break;
                    case ActivityType.ImportPerformed:
                        await counters.IncrementAsync("ImportOperations", 1);
                        break;
                    case ActivityType.ExportPerformed:
                        await counters.IncrementAsync("ExportsPerformed", 1);
                        break;
                    case ActivityType.StorePurchase:
                        await counters.IncrementAsync("StorePurchases", 1);
                        break;
                    case ActivityType.DailyRewardClaimed:
                        await counters.IncrementAsync("DailyRewardsClaimed", 1);
                        break;
                }
            }
            catch { /* tally is best-effort; never disturbs the award dispatch */ }
        }

        /// <summary>Per-platform add tallies (see <see cref="TallyLocalActivityAsync"/>).</summary>
        private static async Task TallyPlatformAddAsync(LocalActivityCounterService counters, string? platform)
        {
            // Null, empty or whitespace platforms produce no per-platform tally.
            if (string.IsNullOrWhiteSpace(platform)) return;
            // Matching is case-insensitive substring search, tried in the order steam, epic, gog.
            // "Steam Deck" counts as a Steam add, while platforms matching none of the three are
            // not counted.
            if (platform.Contains("steam", StringComparison.OrdinalIgnoreCase))
                await counters.IncrementAsync("SteamGamesAdded", 1);
            else if (platform.Contains("epic", StringComparison.OrdinalIgnoreCase))
                await counters.IncrementAsync("EpicGamesAdded", 1);
            else if (platform.Contains("gog", StringComparison.OrdinalIgnoreCase))
                await counters.IncrementAsync("GogGamesAdded", 1);
        }

        /// <summary>
        /// Detailed award: the server awards and returns the breakdown (see
        /// <see cref="DispatchToServerAsync"/>). Local PointsHistory rows and the UI are
        /// updated for presentation.
        /// </summary>
        public async Task<(long GameScore, long Wallet, long AwardedWallet, long AwardedGameScore)> AwardPointsDetailedAsync(
            ActivityType activityType,
            string?      context               = null,
            long         playtimeMinutes  = 0,
            string?      idempotencyKeyOverride = null,
            string?      platform               = null,
            string?      displayName            = null)
        {
            // Local action counters — runs for EVERY activity reaching this method.
            await TallyLocalActivityAsync(activityType, platform);
            // Any exception from dispatch, history writes, leveling or event handlers lands in the
            // catch below, which reports zero awarded amounts. The local tally above has already
            // run by then.
            try
            {
                // The server decides the amounts; the caller's context and playtime only select
                // the endpoint and build the idempotency key.
                var result = await DispatchToServerAsync(activityType, context, playtimeMinutes,
                                                         idempotencyKeyOverride, platform, displayName);

                // Server-authoritative per-reward amounts.
                var awardedCr          = result.AwardedCr;
                var awardedGs              = result.AwardedGs;
                // XP is not written to history; it only helps decide whether a toast event is
                // raised.
                var awardedXp              = result.AwardedXp;

                // Totals are read once here and reused for every event and return value below, so
                // they reflect the state right after dispatch.
                var currentValues = _sourceOfTruthService.GetCurrentValues();
                bool suppressIndividualPointsHistory;
                // The flag is sampled once under the lock; this snapshot alone decides whether
                // per-award rows are written.
                lock (_lock)
                {
                    suppressIndividualPointsHistory = _isBatchMode;
                }

                // Outside a batch, up to two rows are written, GameScore first and then Wallet,
                // each only when its amount is positive.
                if (!suppressIndividualPointsHistory)
                {
                    if (awardedGs > 0)
                    {
                        // The int cast truncates amounts above int range. The reason text comes
                        // from FormatReason: GameLaunched awarding 5 GS reads "GAME LAUNCHED (5
                        // GS)".
                        await _pointsHistoryService.AddEntryAsync(new PointsHistory
                        {
                            Timestamp = DateTime.UtcNow,
                            Amount    = (int)awardedGs,
                            Reason    = FormatReason(activityType, awardedGs, isWalletEntry: false),
                            Type      = "GameScore"
                        });
                    }
                    if (awardedCr > 0)
                    {
                        // Same amount would read "GAME LAUNCHED (5c)" here, since wallet entries
                        // use the "c" suffix with no space.
                        await _pointsHistoryService.AddEntryAsync(new PointsHistory
                        {
                            Timestamp = DateTime.UtcNow,
                            Amount    = (int)awardedCr,
                            Reason    = FormatReason(activityType, awardedCr, isWalletEntry: true),
                            Type      = "Wallet"
                        });
                    }
                }

                // Raised for batched awards too, so balance displays keep updating while toasts
                // and rows are held back.
                PointsUpdated?.Invoke(this, (currentValues.gameScore, currentValues.wallet));

                // These types are never absorbed into a batch, yet inside one they still skip
                // their history rows because of the earlier flag snapshot; they go on to the toast
                // event.
                bool isExcluded = activityType == ActivityType.StorePurchase ||
                                  activityType == ActivityType.AchievementUnlocked ||
                                  activityType == ActivityType.LevelUp;

                bool shouldReturnEarly = false;
                lock (_lock)
                {
                    // Example: inside a batch, awards of (10 GS, 5 CR) and (0 GS, 0 CR) leave the
                    // totals at 10 and 5 and the count at 2.
                    if (_isBatchMode && !isExcluded)
                    {
                        _batchGameScore += awardedGs;
                        _batchWallet += awardedCr;
                        _batchCount++;
                        shouldReturnEarly = true;
                    }
                }

                // Current XP is pushed to leveling for every successful award, batched or not;
                // only the level-up check is deferred.
                await _levelingService.UpdateCurrentXP(currentValues.xp);

                // Batched awards stop here, before the level-up check and the PointsAwarded event.
                // An excluded type inside a batch continues, but the unlocked flag read that
                // follows still skips its level-up check.
                if (shouldReturnEarly) return (currentValues.gameScore, currentValues.wallet, awardedCr, awardedGs);

                // Level-up check, skipped while a batch is absorbing.
                if (!_isBatchMode)
                    await _levelingService.CheckAndProcessLevelUp(currentValues.xp);

                // Unknown activities never raise PointsAwarded. Held credits alone are enough to
                // raise it, so the UI can show a held-credits toast even when nothing was awarded.
                if (activityType != ActivityType.Unknown &&
                    (awardedGs > 0 || awardedCr > 0 || awardedXp > 0 || result.HeldCr > 0)) // HeldCr: show the held toast
                {
                    // Engagement ticks are silent.
                    bool silent =
                        activityType == ActivityType.BacklogPageViewed     ||
                        activityType == ActivityType.StorePageViewed       ||
                        activityType == ActivityType.CareerPageViewed      ||
                        activityType == ActivityType.PulseArticleRead      ||
                        activityType == ActivityType.GameActivePlayTick5Min ||
                        activityType == ActivityType.GameActivePlayTick10Min ||
                        activityType == ActivityType.GameActivePlayTickHour ||
                        activityType == ActivityType.GamePlaytimeTickHour  ||
                        activityType == ActivityType.GamePlaytimeMilestone  ||
                        activityType == ActivityType.FirstHourPlayedNewGame ||
                        activityType == ActivityType.GamePlaySessionStarted ||
                        activityType == ActivityType.GamePlaySessionEnded;

                    // FIRST-TIME gating: after a reward's first toast, repeats stay silent
                    // unless the type always toasts.
                    if (!silent && !AlwaysToastTypes.Contains(activityType))
                    {
                        // Only reached for types that are not already silent and not in
                        // AlwaysToastTypes, so silent ticks never use up a type's first-time
                        // claim. The first award of a type gets true; later ones are silenced.
                        bool firstToast = await _toastGate.TryClaimFirstAsync("activitytoast:" + activityType);
                        if (!firstToast) silent = true;
                    }

                    // Only SettingChanged passes its context as Detail; Context itself is
                    // forwarded for every type.
                    string? detail = activityType == ActivityType.SettingChanged ? context : null;

                    // The event is raised even when silent; Silent tells subscribers not to show a
                    // toast.
                    PointsAwarded?.Invoke(this, new PointsAwardedEventArgs
                    {
                        GameScore             = currentValues.gameScore,
                        WalletBalance   = currentValues.wallet,
                        UpdatedTotalPoints    = currentValues.xp,
                        GameScoreAwarded      = awardedGs,
                        WalletAwarded   = awardedCr,
                        XPAwarded       = awardedXp,
                        HeldCr                = result.HeldCr,
                        ActivityName    = FormatActivityName(activityType),
                        Detail          = detail,
                        Context         = context,
                        ActivityType    = activityType,
                        IsPurchase      = activityType == ActivityType.StorePurchase,
                        IsAchievementClaim = activityType == ActivityType.AchievementUnlocked,
                        IsLevelUp       = activityType == ActivityType.LevelUp,
                        Silent          = silent
                    });
                }

                // AwardedWallet comes before AwardedGameScore in the tuple, matching the declared
                // return type order.
                return (currentValues.gameScore, currentValues.wallet, awardedCr, awardedGs);
            }
            catch
            {
                // Failure still returns live totals, so callers can refresh displays without
                // checking for errors.
                var currentValues = _sourceOfTruthService.GetCurrentValues();
                return (currentValues.gameScore, currentValues.wallet, 0L, 0L);
            }
        }

        // ═════ SERVER DISPATCH ═════

        /// <summary>
        /// Maps an ActivityType to the matching ServerEconomyClient call; activities
        /// without a dedicated endpoint take the generic ACTIVITY path.
        /// </summary>
        private async Task<ServerEconomyClient.ActionResult> DispatchToServerAsync(
            ActivityType activityType, string? context, long playtimeMinutes = 0,
            string? idempotencyKeyOverride = null, string? platform = null, string? displayName = null)
        {
            // An eight-digit UTC day stamp, so the day-scoped keys below roll over at UTC
            // midnight, not local midnight.
            var today = DateTime.UtcNow.Date.ToString("yyyyMMdd");
            switch (activityType)
            {
                // Both types send the same "daily:" plus day key, so an app open and an explicit
                // claim on the same UTC day share one idempotency key.
                case ActivityType.DailyRewardClaimed:
                case ActivityType.AppOpened:
                    return await _server.DailyRewardAsync("daily:" + today);
                case ActivityType.AchievementUnlocked:
                    // The context is the achievement id. When it is null, the id becomes
                    // "unknown_achievement" while the key becomes "ach:unknown".
                    return await _server.ClaimAchievementAsync(context ?? "unknown_achievement",
                                                                "ach:" + (context ?? "unknown"));
                case ActivityType.GameMarkedComplete:
                case ActivityType.GameHundredPercented:
                case ActivityType.GamePlaytimeTickHour:
                case ActivityType.FirstHourPlayedNewGame:
                {
                    // Completion kind: manual / client_hundred / playtime_hour / first_hour.
                    string? completionKind = activityType switch {
                        ActivityType.GameMarkedComplete   => "manual",
                        ActivityType.GameHundredPercented => "client_hundred",
                        ActivityType.GamePlaytimeTickHour => "playtime_hour",
                        ActivityType.FirstHourPlayedNewGame => "first_hour",
                        _ => null,
                    };
                    // Clamping keeps the checked cast from throwing: negative minutes send 0, and
                    // values above int range send int.MaxValue. The override is ignored here.
                    // GameMarkedComplete for game "g1" uses key "mc:GameMarkedComplete:g1:" plus
                    // the day stamp.
                    return await _server.MarkCompleteAsync(
                        context ?? "unknown_game", "client",
                        checked((int)Math.Clamp(playtimeMinutes, 0, int.MaxValue)),
                        // Deterministic per type+game+day so a retry of the same action
                        // can't double-award.
                        $"mc:{activityType}:{context ?? "unknown_game"}:{today}", default,
                        completionKind: completionKind, gameName: displayName);
                }
                case ActivityType.GameActivePlayTickHour:
                    // Unlike the group above, this path honours idempotencyKeyOverride. Its
                    // default key allows one active hour per game per UTC day.
                    return await _server.MarkCompleteAsync(
                        context ?? "unknown_game", "client",
                        checked((int)Math.Clamp(playtimeMinutes, 0, int.MaxValue)),
                        idempotencyKeyOverride ?? $"activeplay:{context ?? "unknown_game"}:{today}:0", default, completionKind: "playtime_hour", gameName: displayName);
                case ActivityType.GameActivePlayTick5Min:
                case ActivityType.GameActivePlayTick10Min:
                {
                    // Periodic active-play ticks go through the generic activity endpoint.
                    string eventType = activityType == ActivityType.GameActivePlayTick5Min
                        ? "GameActivePlayTick5Min"
                        : "GameActivePlayTick10Min";
                    // The 5- and 10-minute ticks use different key prefixes, so one tick type
                    // never deduplicates the other.
                    var defaultPrefix = activityType == ActivityType.GameActivePlayTick5Min
                        ? "activeplay5:"
                        : "activeplay10:";
                    // Playtime is not sent for ticks, and the platform is passed through as given,
                    // without normalisation.
                    return await _server.ActivityAsync(
                        eventType, context, 0,
                        idempotencyKeyOverride ?? $"{defaultPrefix}{context ?? "unknown_game"}:{today}:0", default, platform);
                }
                case ActivityType.GamePlaytimeMilestone:
                    // The default key has no day component, so without an override a game's
                    // milestone is keyed once for all time.
                    return await _server.MarkCompleteAsync(
                        context ?? "unknown_game", "client", 0,
                        idempotencyKeyOverride ?? $"playtime:0:{context ?? "unknown_game"}", default, completionKind: "playtime_milestone", gameName: displayName);
                case ActivityType.SettingChanged:
                    // A fixed key regardless of context, so every setting change shares one
                    // idempotency key.
                    return await _server.ActivityAsync("SettingChanged", context, 0, "activity:SettingChanged");
                case ActivityType.GameAdded:
                    // Keyed per game, so re-adding the same game reuses its key.
                    return await _server.ActivityAsync("GameAdded", context, 0,
                        "game:added:" + (context ?? "unknown_game"));
                case ActivityType.PulseArticleRead:
                    // Read and bookmark use separate prefixes, so each article can earn both.
                    return await _server.ActivityAsync("PulseArticleRead", context, 0,
                        "pulse:read:" + (context ?? "unknown"));
                case ActivityType.PulseArticleBookmarked:
                    return await _server.ActivityAsync("PulseArticleBookmarked", context, 0,
                        "pulse:bookmark:" + (context ?? "unknown"));
                default:
                    // Generic path for all other activities, with a fresh key per call.
                    string? normalisedPlatform = ActivityEvents.NormPlatform(platform);
                    // A platform that normalises to "unknown" is sent as null rather than as the
                    // literal string.
                    if (string.Equals(normalisedPlatform, "unknown", StringComparison.Ordinal))
                        normalisedPlatform = null;
                    // A new GUID on every call means a retried generic activity is never
                    // deduplicated by key.
                    return await _server.ActivityAsync(activityType.ToString(), context, 0,
                        System.Guid.NewGuid().ToString("N"), default, normalisedPlatform);
            }
        }

        private string FormatActivityName(ActivityType activityType)
        {
            // Types without an explicit label fall back to splitting the enum name before each
            // capital that follows a lowercase letter or digit, then uppercasing, so
            // ChallengeCompleted becomes "CHALLENGE COMPLETED".
            return activityType switch
            {
                ActivityType.GameLaunched           => "GAME LAUNCHED",
                ActivityType.GameUninstalled        => "GAME UNINSTALLED",
                ActivityType.BacklogItemAdded       => "BACKLOG ITEM ADDED",
                ActivityType.BacklogItemCompleted   => "BACKLOG ITEM COMPLETED",
                ActivityType.BacklogItemMoved       => "BACKLOG ITEM MOVED",
                ActivityType.GameDetailsViewed      => "GAME DETAILS VIEWED",
                ActivityType.AppOpened              => "DAILY APP LAUNCH",
                ActivityType.PlatformConnected      => "PLATFORM CONNECTED",
                ActivityType.NewsLinkClicked        => "NEWS LINK CLICKED",
                ActivityType.SettingChanged         => "SETTING CHANGED",
                ActivityType.ThemeApplied           => "THEME APPLIED",
                ActivityType.BackgroundChanged      => "BACKGROUND CHANGED",
                ActivityType.ImportPerformed        => "RESTORE PERFORMED",
                ActivityType.ExportPerformed        => "BACKUP PERFORMED",
                ActivityType.SearchPerformed        => "SEARCH PERFORMED",
                ActivityType.ClickBatch             => "CLICK BATCH",
                // UPPERCASED like every sibling label.
                ActivityType.MetadataEdited         => "METADATA EDITED",
                ActivityType.FeatureUnlocked        => "FEATURE UNLOCKED",
                ActivityType.GameMarkedComplete     => "GAME COMPLETED",
                ActivityType.GameHundredPercented   => "100% COMPLETION",
                ActivityType.GamePlaytimeTickHour   => "1 HOUR PLAYED",
                ActivityType.GamePlaySessionStarted => "PLAY SESSION STARTED",
                ActivityType.GamePlaySessionEnded   => "PLAY SESSION ENDED",
                ActivityType.FirstHourPlayedNewGame => "FIRST HOUR PLAYED",
                ActivityType.GameActivePlayTickHour => "1 ACTIVE HOUR PLAYED",
                ActivityType.GameActivePlayTick5Min => "5 MINUTES PLAYED",
                ActivityType.GameActivePlayTick10Min => "10 MINUTES PLAYED",
                ActivityType.GamePlaytimeMilestone   => "PLAYTIME MILESTONE",
                ActivityType.GameRated              => "GAME RATED",
                ActivityType.GameReviewWritten      => "REVIEW WRITTEN",
                ActivityType.GameTagApplied         => "TAG APPLIED",
                ActivityType.ScreenshotCaptured     => "SCREENSHOT CAPTURED",
                ActivityType.ScreenshotFavorited    => "SCREENSHOT FAVORITED",
                ActivityType.SaveBackupCreated      => "SAVE BACKUP CREATED",
                ActivityType.SaveBackupRestored     => "SAVE BACKUP RESTORED",
                // PHRASING RULE: "X CREATED/WRITTEN/APPLIED/CHANGED" for user-authored
                // states; "X LOGGED" for measurement actions only.
                ActivityType.JournalEntryWritten    => "JOURNAL ENTRY WRITTEN",
                ActivityType.MoodLogged             => "MOOD LOGGED",
                ActivityType.ProfileFieldUpdated    => "PROFILE UPDATED",
                ActivityType.CustomThemeCreated     => "CUSTOM THEME CREATED",
                ActivityType.BackgroundCustomized   => "BACKGROUND CUSTOMIZED",
                ActivityType.WeeklyActiveBonus      => "WEEKLY ACTIVE BONUS",
                ActivityType.MonthlyActiveBonus     => "MONTHLY ACTIVE BONUS",
                ActivityType.QuarterlyActiveBonus   => "QUARTERLY ACTIVE BONUS",
                ActivityType.WeekendBonusClaim      => "WEEKEND BONUS",
                ActivityType.MorningClaim           => "MORNING CLAIM",
                ActivityType.EveningClaim           => "EVENING CLAIM",
                ActivityType.FriendInviteAccepted   => "FRIEND INVITE ACCEPTED",
                ActivityType.LeaderboardTopTen      => "LEADERBOARD TOP 10",
                ActivityType.LeaderboardTopThree    => "LEADERBOARD TOP 3",
                ActivityType.LeaderboardFirstPlace  => "LEADERBOARD #1",
                ActivityType.PulseArticleRead         => "ARTICLE READ",
                ActivityType.PulseArticleBookmarked   => "ARTICLE BOOKMARKED",
                ActivityType.LifetimeMilestone        => "LIFETIME MILESTONE",
                ActivityType.RolloverBankPayout       => "ROLLOVER PAYOUT",
                _ => System.Text.RegularExpressions.Regex.Replace(
                        activityType.ToString(),
                        "(?<=[a-z0-9])(?=[A-Z])",
                        " ").ToUpperInvariant()
            };
        }

        private string FormatReason(ActivityType activityType, long amount, bool isWalletEntry)
        {
            // The wallet suffix has no leading space and the GameScore suffix does, giving "(3c)"
            // versus "(5 GS)".
            string suffix = isWalletEntry ? "c" : " GS";
            // StorePurchase ignores the amount entirely, and ClickBatch ignores the suffix. The
            // fallback uppercases the raw enum name without spacing, so a 10 GS ChallengeCompleted
            // reads "CHALLENGECOMPLETED (10 GS)".
            return activityType switch
            {
                ActivityType.GameLaunched           => $"GAME LAUNCHED ({amount}{suffix})",
                ActivityType.AchievementUnlocked    => $"ACHIEVEMENT UNLOCKED ({amount}{suffix})",
                ActivityType.LevelUp                => $"LEVEL UP REWARD ({amount}{suffix})",
                ActivityType.DailyRewardClaimed     => $"DAILY REWARD CLAIMED ({amount}{suffix})",
                ActivityType.StorePurchase          => "STORE PURCHASE",
                ActivityType.ClickBatch             => $"{amount} CREDITS FOR 100 CLICKS",
                ActivityType.AppOpened              => $"DAILY APP LAUNCH ({amount}{suffix})",
                ActivityType.GameDetailsViewed      => $"GAME DETAILS VIEWED ({amount}{suffix})",
                ActivityType.FilterApplied          => $"FILTER APPLIED ({amount}{suffix})",
                ActivityType.PlatformConnected      => $"PLATFORM CONNECTED ({amount}{suffix})",
                ActivityType.BacklogPageViewed      => $"BACKLOG PAGE VIEWED ({amount}{suffix})",
                ActivityType.StorePageViewed        => $"STORE PAGE VIEWED ({amount}{suffix})",
                ActivityType.CareerPageViewed       => $"CAREER PAGE VIEWED ({amount}{suffix})",
                ActivityType.SettingChanged         => $"SETTING CHANGED ({amount}{suffix})",
                ActivityType.ThemeApplied           => $"THEME APPLIED ({amount}{suffix})",
                ActivityType.BackgroundChanged      => $"BACKGROUND CHANGED ({amount}{suffix})",
                ActivityType.ImportPerformed        => $"RESTORE PERFORMED ({amount}{suffix})",
                ActivityType.ExportPerformed        => $"BACKUP PERFORMED ({amount}{suffix})",
                ActivityType.SearchPerformed        => $"SEARCH PERFORMED ({amount}{suffix})",
                ActivityType.GameUninstalled        => $"GAME UNINSTALLED ({amount}{suffix})",
                ActivityType.BacklogItemAdded       => $"BACKLOG ITEM ADDED ({amount}{suffix})",
                ActivityType.BacklogItemCompleted   => $"BACKLOG ITEM COMPLETED ({amount}{suffix})",
                ActivityType.BacklogItemMoved       => $"BACKLOG ITEM MOVED ({amount}{suffix})",
                ActivityType.MetadataEdited         => $"METADATA EDITED ({amount}{suffix})",
                ActivityType.NewsLinkClicked        => $"NEWS LINK CLICKED ({amount}{suffix})",
                ActivityType.FeatureUnlocked        => $"FEATURE UNLOCKED ({amount}{suffix})",
                ActivityType.GameActivePlayTickHour => $"1 ACTIVE HOUR PLAYED ({amount}{suffix})",
                ActivityType.GameActivePlayTick5Min => $"5 MINUTES PLAYED ({amount}{suffix})",
                ActivityType.GameActivePlayTick10Min => $"10 MINUTES PLAYED ({amount}{suffix})",
                ActivityType.GamePlaytimeMilestone   => $"PLAYTIME MILESTONE ({amount}{suffix})",
                _                                   => $"{activityType.ToString().ToUpper()} ({amount}{suffix})"
            };
        }

        // ═════ STORE PURCHASES ═════

        public async Task<(long GameScore, long Wallet)> SpendCreditsAsync(
            long amount, string itemId, string itemName)
        {
            LogPurchaseTrace("C", $"SpendCreditsAsync called: amount={amount}, itemId={itemId}, itemName={itemName}");

            // Translate the local store id to the server product key; a lookup-miss
            // falls back to the local id verbatim.
            string mapped;
            // With no mapping, the local id is sent unchanged as the server key, and it is also
            // the key staged into the entitlement cache.
            string serverKey = _itemKeyMap.TryToServerKey(itemId, out mapped) ? mapped : itemId;
            LogPurchaseTrace("C", "Key translation: " + itemId + " -> " + serverKey);

            // Capture the money epoch BEFORE the call awaits, so the post-response apply
            // can tell whether the balances were replaced while the round was in flight.
            long epochAtPurchase = _cache.MoneyEpoch;
            // A fresh GUID per call, so two clicks produce two distinct purchase requests;
            // duplicates are caught by the server's already_owned reply instead.
            var result = await _storeClient.PurchaseAsync(
                serverKey, System.Guid.NewGuid().ToString("N"));

            LogPurchaseTrace("C", $"ServerStoreClient.PurchaseAsync result: Ok={result.Ok}, Error={result.Error}, Indeterminate={result.Indeterminate}");

            // alreadyOwned: the server returns 'already_owned' with the unchanged balance.
            // That is a BENIGN duplicate, so skip the 'SPENT x CREDITS' PointsHistory row.
            bool alreadyOwned = !result.Ok
                && string.Equals(result.Error, "already_owned", StringComparison.OrdinalIgnoreCase);
            // A queued result skips the failure checks and later decrements the cached balance
            // locally.
            bool optimisticallyQueued = result.Queued;
            // Indeterminate is tested before Ok, so an indeterminate result throws the
            // unavailability message even without an error code. Exceptions escape to the caller,
            // unlike in the award methods.
            if (!alreadyOwned && !optimisticallyQueued)
            {
                // Hard failure (insufficient credits, unknown item, refusal, etc.):
                // the caller's UI must see the exception to surface the reason.
                if (result.Indeterminate)
                    throw new InvalidOperationException(Tr(
                        "The server is temporarily unavailable. Please try again in a moment."));
                // The raw error code is mapped to a localized message; only insufficient-credit
                // codes get a specific text.
                if (!result.Ok)
                    throw new InvalidOperationException(FriendlyPurchaseError(result.Error));
            }

            // Stage the entitlement right away; the authoritative snapshot overwrites it.
            _entitlementCacheUpdater.Add(serverKey);
            // A changed epoch means the cached balances were replaced during the await, and the
            // server's post-spend balance may be older than what is cached now.
            bool overtaken = _cache.MoneyEpoch != epochAtPurchase;
            if (overtaken)
            {
                try
                {
                    // Diagnostic write only; any failure here is swallowed so the purchase flow
                    // continues.
                    EvmeRen.Helpers.DebugLog.WriteToDebugFiles("stale-account-bar-diag.txt",
                        $"{DateTime.Now:HH:mm:ss.fff} [purchase] OVERTAKEN in flight -- " +
                        $"post-spend CR NOT applied (server said {result.NewCrBalance}); " +
                        $"confirmed total left alone{Environment.NewLine}");
                }
                catch { }
            }
            // The server's balance is applied only when not overtaken, when the server returned
            // one, when a snapshot exists and when it differs. Otherwise the cached credits stay
            // as they were.
            if (!overtaken && result.NewCrBalance.HasValue
                && _cache.Current is { } s && s.Cr != result.NewCrBalance.Value)
            {
                s.Cr = result.NewCrBalance.Value;   // else leave the credit rail untouched
                _cache.Update(s, false, true);
            }

            // For a queued purchase the amount is subtracted from the cached credits, floored at
            // zero: 30 credits and a 50-credit item leave 0.
            if (optimisticallyQueued && _cache.Current is { } qs)
            {
                // Queued purchase: optimistic local credit decrement.
                qs.Cr = Math.Max(0L, qs.Cr - amount);
                _cache.Update(qs, false, true);
            }

            // Read after the cache adjustments above, so the returned totals and the event reflect
            // them.
            var currentValues = _sourceOfTruthService.GetCurrentValues();

            // The spend row: suppressed only when the server says the item is already owned.
            if (!alreadyOwned)
            {
                // Queued purchases also get the spend row. itemName must be non-null because it is
                // uppercased, and a 50-credit "Neon Theme" reads "SPENT 50 CREDITS ON NEON THEME"
                // with Amount -50.
                await _pointsHistoryService.AddEntryAsync(new PointsHistory
                {
                    Timestamp = DateTime.UtcNow,
                    Amount    = (int)(-amount),
                    Reason    = $"SPENT {amount} CREDITS ON {itemName.ToUpper()}",
                    Type      = "Wallet"
                });
            }
            PointsUpdated?.Invoke(this, (currentValues.gameScore, currentValues.wallet));

            return (currentValues.gameScore, currentValues.wallet);
        }

        /// <summary>
        /// Looks up the localized form of the English text through the app's localization manager.
        /// </summary>
        private static string Tr(string english) => Helpers.Localization.LocalizationManager.Tr(english);

        /// <summary>
        /// Null becomes empty, and codes are compared lowercased, so "INSUFFICIENT_CR" still maps
        /// to the insufficient-credits text. Every other code, including unknown ones, shows the
        /// generic unavailability message.
        /// </summary>
        private static string FriendlyPurchaseError(string? error) => (error ?? string.Empty).ToLowerInvariant() switch
        {
            "insufficient_cr" or "insufficient_credits" => Tr("Insufficient credits for this purchase."),
            _ => Tr("The server is temporarily unavailable. Please try again in a moment."),
        };

        // ═════ ACHIEVEMENT CLAIMS ═════

        public async Task<(bool Success, long GameScore, long Wallet)> AwardAchievementClaimAsync(string achievementId, long gameScoreReward, long walletReward)
        {
            // Any exception from the server calls, the history write or event handlers returns
            // (false, 0, 0).
            try
            {
                // Uses the same "ach:" plus id key as the AchievementUnlocked dispatch path, so a
                // claim through either route shares one idempotency key.
                var result = await _server.ClaimAchievementAsync(
                    achievementId, $"ach:{achievementId}");

                // "Not yet unlocked": unlock on demand (the server re-evaluates the
                // condition) and retry the claim once.
                if (!result.Ok && result.Error == "not_unlocked")
                {
                    // The retry happens at most once. If unlocking fails with an error other than
                    // condition_not_met, the original not_unlocked result is kept and fails at the
                    // next check.
                    var unlock = await _server.UnlockAchievementAsync(achievementId);
                    if (unlock.Ok)
                    {
                        result = await _server.ClaimAchievementAsync(
                            achievementId, $"ach:{achievementId}");
                    }
                    else if (unlock.Error == "condition_not_met")
                    {
                        return (false, 0, 0);
                    }
                }
                // "already_claimed" proceeds like a successful claim.
                if (!result.Ok && result.Error != "already_claimed")
                    return (false, 0, 0);

                // Server-derived amounts.
                long awardedCr = result.AwardedCr;
                // The reward arguments are not used for the amounts; only the server's figures
                // reach history and the return value.
                long awardedGs = result.AwardedGs;

                var currentValues = _sourceOfTruthService.GetCurrentValues();

                // The row's Amount holds only GameScore, while the Reason lists both: id
                // "first_win" with 20 GS and 10 CR reads "ACHIEVEMENT CLAIMED: FIRST_WIN (+20 GS,
                // +10 CR)". An already_claimed reply also writes a row.
                await _pointsHistoryService.AddEntryAsync(new PointsHistory
                {
                    Timestamp = DateTime.UtcNow,
                    Amount    = (int)awardedGs,
                    Reason    = $"ACHIEVEMENT CLAIMED: {achievementId.ToUpper()} (+{awardedGs} GS, +{awardedCr} CR)",
                    Type      = "Achievement"
                });

                PointsUpdated?.Invoke(this, (currentValues.gameScore, currentValues.wallet));
                // The second and third values are the server-awarded GS and CR amounts, not the
                // balances read above.
                return (true, awardedGs, awardedCr);
            }
            catch
            {
                return (false, 0, 0);
            }
        }

        // ═════ QUERIES ═════

        public (long GameScore, long Wallet) GetCurrentValues()
        {
            // The source-of-truth tuple has five elements; only the first two are exposed here.
            var (gameScore, wallet, _, _, _) = _sourceOfTruthService.GetCurrentValues();
            return (gameScore, wallet);
        }

        public async Task RefreshDisplaysAsync()
        {
            // Awaited first so the event below carries the refreshed values rather than stale
            // ones.
            await _sourceOfTruthService.RefreshAsync();
            
            var currentValues = _sourceOfTruthService.GetCurrentValues();
            PointsUpdated?.Invoke(this, (currentValues.gameScore, currentValues.wallet));
        }

        // Activity types whose toast always appears regardless of "first time" status —
        // promotions and high-rarity moments are always celebrated, as are the
        // streak / bonus awards (WeeklyActiveBonus, MonthlyActiveBonus,
        // QuarterlyActiveBonus, WeekendBonusClaim) and the daily window claims
        // (MorningClaim, EveningClaim).
        private static readonly HashSet<ActivityType> AlwaysToastTypes = new()
        {
            ActivityType.GameMarkedComplete,
            ActivityType.GameHundredPercented,
            ActivityType.AppOpened,
            ActivityType.DailyRewardClaimed,
            ActivityType.AchievementUnlocked,
            ActivityType.LevelUp,
            ActivityType.StorePurchase,
            ActivityType.WeeklyActiveBonus,
            ActivityType.MonthlyActiveBonus,
            ActivityType.QuarterlyActiveBonus,
            ActivityType.WeekendBonusClaim,
            ActivityType.MorningClaim,
            ActivityType.EveningClaim,
            ActivityType.FriendInviteAccepted,
            ActivityType.LeaderboardTopTen,
            ActivityType.LeaderboardTopThree,
            ActivityType.LeaderboardFirstPlace,
            // Milestones and bank payouts are celebratory — always announce.
            ActivityType.LifetimeMilestone,
            ActivityType.RolloverBankPayout,
            // Challenges complete once a week — always announce.
            ActivityType.ChallengeCompleted,
            // One-shot actions — always announce.
            ActivityType.FeatureUnlocked,
            ActivityType.PlatformConnected
        };
    }
}
