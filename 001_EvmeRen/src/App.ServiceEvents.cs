/*
 * Part of the application class: connects the app's services to one another and to the UI at
 * startup, fills some services with saved data, scales child windows once each, and merges the
 * resource dictionaries in two batches. Service events feed several paths: points awards reach
 * leveling, score refresh and popups; achievement unlocks reach toasts; level-ups enter a queue of
 * cards; ended sessions, retro rewards and lifetime milestones queue completion-overlay cards. The
 * level-up handler shares _levelUpToastLock, _shownLevelUpLevels and _levelUpToastQueue with the
 * restore and display methods, and _levelUpRestoreComplete decides whether the fallback restore
 * runs. Handlers are subscribed before the restores of owed cards are started.
 */
using System;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Diagnostics;
using System.Linq;
using EvmeRen.Helpers;
using EvmeRen.Services;
using EvmeRen.Services.Career;
using EvmeRen.Services.Core;
using EvmeRen.Services.Platform;
using EvmeRen.Services.Social;
using EvmeRen.Views.Windows;
using Microsoft.Toolkit.Uwp.Notifications;

namespace EvmeRen
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// Each call adds another set of handlers to every event it touches, so a second call would
        /// make each event fire its handlers twice. Steps run in order inside one try, so a throw
        /// stops all later wiring while the handlers already attached stay in place.
        /// </summary>
        private void WireServiceEvents()
        {
            try
            {
                // Wire services to events for inter-service communication
                var gameScoreService = Services.GetService<EvmeRen.Services.Career.GameScoreService>();
                var levelingService = Services.GetService<EvmeRen.Services.Career.LevelingService>();
                var achievementEngine = Services.GetService<EvmeRen.Services.Career.AchievementEngine>();
                var walletService = Services.GetService<EvmeRen.Services.Economy.WalletService>();
                var storeInventoryService = Services.GetService<EvmeRen.Services.Economy.StoreInventoryService>();
                if (storeInventoryService != null)
                    _ = Task.Run(async () => await storeInventoryService.LoadDiscountsAsync());
                var purchaseHistoryService = Services.GetService<EvmeRen.Services.Economy.PurchaseHistoryService>();
                var activityTracker = Services.GetService<EvmeRen.Services.Career.ActivityTracker>();
                var challengeService = Services.GetService<EvmeRen.Services.Career.ChallengeService>();
                var pointsGatekeeper = Services.GetService<EvmeRen.Services.Career.PointsGatekeeperService>();
                // The gatekeeper is handed to the tracker and the engine only when it resolved;
                // the null-conditional calls skip whichever of those two is missing.
                if (pointsGatekeeper != null)
                {
                    activityTracker?.SetPointsGatekeeperService(pointsGatekeeper);
                    achievementEngine?.SetPointsGatekeeperService(pointsGatekeeper);
                }
                if (challengeService != null)
                {
                    activityTracker?.SetChallengeService(challengeService);
                }
                var permanentChallengeService = Services.GetService<EvmeRen.Services.Career.PermanentChallengeService>();
                if (permanentChallengeService != null)
                {
                    activityTracker?.SetPermanentChallengeService(permanentChallengeService);
                }
                if (pointsGatekeeper != null)
                {
                    // Forwards the new running total to the leveling singleton at the moment of
                    // the award; if no instance exists then, the call does nothing.
                    pointsGatekeeper.PointsAwarded += (_, e) => LevelingService.Instance?.OnSessionAwardedPoints(e.UpdatedTotalPoints);
                    // A finished batch forces a refresh of the global game score, tagged with the
                    // batch's source so the cause shows in the refresh reason.
                    pointsGatekeeper.BatchCompleted += (_, e) => GameScoreService.Instance?.RefreshNow(Contexts.Global, $"PointsBatchCompleted: {e.OriginalSource}");
                    // Each announced award shows the points-earned popup; a finished batch shows one
                    // summary instead, as PointsEarnedPopup.EndBatch would.
                    pointsGatekeeper.PointsAwarded += (_, e) => { if (!e.Silent) Views.PointsEarnedPopup.ShowPointsEarned(e); };
                    pointsGatekeeper.BatchCompleted += (_, e) =>
                    {
                        // An empty batch shows no summary; otherwise the current score and wallet
                        // are read at firing time, so the summary shows totals after the whole
                        // batch.
                        if (e.Count == 0) return;
                        var (gameScore, wallet) = pointsGatekeeper.GetCurrentValues();
                        Views.PointsEarnedPopup.ShowBatchSummary(e.ActivityName, e.TotalGameScore, e.TotalWalletCredits, 0, gameScore, wallet, e.Count);
                    };
                }
                if (achievementEngine != null)
                {
                    // Assignment, not subscription: this replaces any earlier hook, and the toast
                    // then asks the credit service whether an achievement id is already claimed.
                    Controls.AchievementToast.IsAchievementAlreadyClaimed = id => Credits.CreditService.Instance.IsAchievementAlreadyClaimed(id);
                    achievementEngine.AchievementUnlocked += (_, e) => Controls.AchievementToast.ShowAchievementToast(e.Achievement);
                }
                // These two toast subscriptions are made even when the achievement engine did not
                // resolve.
                Controls.AchievementToast.ClaimRequested += Controls.AchievementToast.TryClaimFromToast;
                Controls.AchievementToast.ClaimAllRequested += Controls.AchievementToast.ClaimAllFromToast;
                var claimService = Services.GetService<EvmeRen.Services.Career.AchievementClaimService>();
                if (claimService != null)
                {
                    // The handler is async and nothing awaits it, so its exceptions are caught
                    // here and only breadcrumbed. The displays are refreshed only when the main
                    // window exists and has loaded; earlier claims simply leave them unrefreshed.
                    claimService.Claimed += async r =>
                    {
                        try
                        {
                            if (EvmeRen.MainWindow.Instance is { IsLoaded: true } main)
                                await main.RefreshPointsAndRankDisplayAsync();
                        }
                        catch (Exception ex) { CrashLogger.Breadcrumb("AchievementClaim UI refresh (suppressed): " + ex.Message); }
                    };
                }

                // Level-up rewards: show a card on each level-up, then replay any
                // pending level-ups and attach the server level watch.
                if (levelingService != null)
                {
                    levelingService.LeveledUp += (_, e) =>
                    {
                        try
                        {
                            // The handler reads the last active game window at the moment the
                            // event fires, for the log.
                            var hwnd = EvmeRen.Controls.GameCompletedOverlay.LastActiveGameHwndPublic;
                            // The log line records the level, currency granted, gift flag and that
                            // window handle.
                            CrashLogger.Breadcrumb($"LeveledUp -> {e.NewLevel} walletGrant={e.GrantedCurrency} giftUnlocked={e.GiftUnlocked} hwnd={hwnd}");
                            // Queued, saved and shown like a restored one (LevelUpOverlay); the
                            // level set drops a level already queued or shown. The ledger's GS
                            // amount comes in XPEarned.
                            lock (_levelUpToastLock)
                            {
                                // HashSet.Add returns false for a level already seen, so if level
                                // 12 fires twice, the second event queues nothing. Only the set
                                // update and enqueue sit under the lock; saving and showing happen
                                // after it is released.
                                if (_shownLevelUpLevels.Add(e.NewLevel))
                                    _levelUpToastQueue.Enqueue(new EvmeRen.Models.PendingLevelUpCelebration { NewLevel = e.NewLevel, CreditsAwarded = e.GrantedCurrency, GameScoreAwarded = e.XPEarned });
                            }
                            // The queue is saved before a card is shown, so a level-up whose card
                            // never appears can be replayed by the restore on a later run.
                            PersistPendingLevelUps();
                            ProcessNextLevelUpToast();
                        }
                        catch (Exception ex) { CrashLogger.Breadcrumb("LeveledUp card (suppressed): " + ex.Message); }
                    };
                    // The restore task is discarded, not awaited; this try only catches an
                    // exception thrown before its first await, and later failures go unobserved.
                    try { _ = RestorePendingLevelUpsAsync(); }
                    catch (Exception ex) { CrashLogger.Breadcrumb("level-up restore (suppressed): " + ex.Message); }
                    // Runs after the LeveledUp handler is attached, so level changes the watch
                    // reports reach the card queue.
                    try { levelingService.AttachServerLevelWatch(); }
                    catch (Exception ex) { CrashLogger.Breadcrumb("AttachServerLevelWatch (suppressed): " + ex.Message); }
                }

                // Forward every ended game session to the completion detector.
                try
                {
                    var coordinator = Services.GetService<EvmeRen.Services.Data.GameSessionCoordinator>();
                    if (coordinator != null)
                    {
                        // Each ended session first goes to the completion detector, then prompts
                        // another attempt to show a held level-up card.
                        coordinator.SessionEnded += session =>
                        {
                            try
                            {
                                // The telemetry breadcrumb names the game's process type before
                                // detection runs.
                                CrashLogger.Breadcrumb($"RewardTelemetry trigger=post-session-boundary game={session.ProcessType}");
                                EvmeRen.Helpers.GameCompletedDetector.HandleSessionEnded(session.ProcessType);
                                // The ended session has already left RunningCount, so a level-up
                                // card held back during play shows now (on the UI thread) once no
                                // other game runs.
                                Dispatcher.BeginInvoke((Action)(() => ProcessNextLevelUpToast()));
                            }
                            catch (Exception ex) { CrashLogger.Breadcrumb("level-up SessionEnded wiring (suppressed): " + ex.Message); }
                        };
                    }
                }
                catch (Exception ex) { CrashLogger.Breadcrumb("level-up SessionEnded wiring (suppressed): " + ex.Message); }

                // Fallback restore for when the leveling service is not yet available.
                if (!_levelUpRestoreComplete)
                {
                    // _levelUpRestoreComplete is read right after the earlier restore was started
                    // without waiting, so this fallback covers both a missing leveling service and
                    // a restore that has not finished.
                    try { _ = RestorePendingLevelUpsAsync(); }
                    catch (Exception ex) { CrashLogger.Breadcrumb("level-up restore fallback (suppressed): " + ex.Message); }
                }

                // Replay any completion cards still owed from a previous run.
                try { _ = EvmeRen.Controls.GameCompletedOverlay.RestoreOwedAsync(); }
                catch (Exception ex) { CrashLogger.Breadcrumb("completion-card restore (suppressed): " + ex.Message); }

                // Replay any stipend reward cards still queued from an interrupted session.
                try { _ = EvmeRen.Helpers.StipendRewardWatcher.RestoreOwedAsync(); }
                catch (Exception ex) { CrashLogger.Breadcrumb("stipend restore (suppressed): " + ex.Message); }

                // Queue a completion card for retro rewards in case the live card was missed.
                var retroReward = Services.GetService<EvmeRen.Services.Retro.RetroRewardService>();
                // Each handler below reads the last active game window when its event fires, logs
                // it, and passes it to the overlay's queueing method; every handler catches and
                // breadcrumbs its own errors so one failed card does not reach the event's raiser.
                if (retroReward != null)
                {
                    retroReward.RewardGranted += (_, e) =>
                    {
                        try
                        {
                            var hwnd = EvmeRen.Controls.GameCompletedOverlay.LastActiveGameHwndPublic;
                            CrashLogger.Breadcrumb($"Retro reward captured for {e.GameName} -- hwnd={hwnd} -- queuing in case telemetry missing on resume");
                            // Queued as a fallback next to the live path, in case the live card
                            // was missed.
                            EvmeRen.Controls.GameCompletedOverlay.MaybeQueueRetroAchievementCard(e.GameName, hwnd);
                        }
                        catch (Exception ex) { CrashLogger.Breadcrumb("Retro reward fallback queue (suppressed): " + ex.Message); }
                    };
                }

                // Queue a card for each retro achievement unlocked live.
                var retroLive = Services.GetService<EvmeRen.Services.Retro.RetroAchievementLiveMonitor>();
                if (retroLive != null)
                {
                    retroLive.AchievementUnlocked += (_, e) =>
                    {
                        try
                        {
                            var hwnd = EvmeRen.Controls.GameCompletedOverlay.LastActiveGameHwndPublic;
                            CrashLogger.Breadcrumb($"Retro ach live: {e.GameName} '{e.AchievementName}' hwnd={hwnd} -- queuing per-achievement");
                            // One card is queued per live-unlocked achievement, keyed by game name
                            // and the window handle.
                            EvmeRen.Controls.GameCompletedOverlay.MaybeQueueAchievementCard(e.GameName, hwnd);
                        }
                        catch (Exception ex) { CrashLogger.Breadcrumb("Retro ach live (suppressed): " + ex.Message); }
                    };
                }

                // Queue a session-mastered card when a retro session ends.
                var retroLive2 = Services.GetService<EvmeRen.Services.Retro.RetroAchievementLiveMonitor>();
                if (retroLive2 != null)
                {
                    retroLive2.SessionMastered += (_, e) =>
                    {
                        try
                        {
                            var hwnd = EvmeRen.Controls.GameCompletedOverlay.LastActiveGameHwndPublic;
                            // EarnedGain is the number of achievements added during the session,
                            // as the log line shows.
                            CrashLogger.Breadcrumb($"Retro session mastered: {e.GameName} (+{e.EarnedGain} ach) hwnd={hwnd}");
                            // ElapsedMinutes is nullable; a missing timer counts as 0.
                            EvmeRen.Controls.GameCompletedOverlay.MaybeQueueSessionMasteredCard(
                                e.GameName, e.EarnedGain, e.ElapsedMinutes ?? 0, hwnd);
                        }
                        catch (Exception ex) { CrashLogger.Breadcrumb("Retro session mastered (suppressed): " + ex.Message); }
                    };
                }

                // Queue a milestone card when a lifetime category threshold is reached.
                var lifeMile = Services.GetService<EvmeRen.Services.Career.LifetimeMilestoneService>();
                if (lifeMile != null)
                {
                    lifeMile.MilestoneAwarded += (_, e) =>
                    {
                        try
                        {
                            var hwnd = EvmeRen.Controls.GameCompletedOverlay.LastActiveGameHwndPublic;
                            CrashLogger.Breadcrumb($"Lifetime milestone live: {e.Category} {e.ThresholdHours}h -> +{e.GrantedPoints}pts hwnd={hwnd}");
                            // The card receives the category, the threshold in hours and the
                            // points granted, as in the log line.
                            EvmeRen.Controls.GameCompletedOverlay.MaybeQueueLifetimeMilestoneCard(e.Category, e.ThresholdHours, e.GrantedPoints, hwnd);
                        }
                        catch (Exception ex) { CrashLogger.Breadcrumb("Lifetime milestone (suppressed): " + ex.Message); }
                    };
                }
            }
            catch (Exception ex)
            {
                // Wiring failures go only to debug output, not to the crash log used by the inner
                // handlers.
                System.Diagnostics.Debug.WriteLine($"Event wiring failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Any step that throws skips the remaining steps, and the error is only written to debug
        /// output.
        /// </summary>
        private async Task InitializeServiceData()
        {
            try
            {
                var activityTracker = Services.GetService<EvmeRen.Services.Career.ActivityTracker>();
                var stickyWindowManager = Services.GetService<EvmeRen.Services.Social.StickyNoteWindowManager>();
                // Open sticky notes are restored in the background; this method does not wait for
                // them.
                if (stickyWindowManager != null) _ = stickyWindowManager.RestoreOpenNotesAsync();

                // Resume the persisted queue of media scrapes.
                var scrapeQueue = Services.GetService<EvmeRen.Services.Retro.IMediaScrapeQueue>();
                // This is the only awaited step, so capture discovery starts only after the
                // persisted scrape queue has resumed.
                if (scrapeQueue != null) await scrapeQueue.ResumePersistedAsync();

                var captureDiscovery = Services.GetService<EvmeRen.Services.Platform.CaptureDiscoveryService>();
                // Called without await, so this method returns without waiting for discovery to
                // finish.
                if (captureDiscovery != null) captureDiscovery.InitializeAsync();
            }
            catch (Exception ex)
            {
                WriteDebug($"Service data initialization failed: {ex.Message}");
            }
        }

        private static void OnChildWindowLoaded(object sender, RoutedEventArgs e)
        {
            // Runs for any Loaded event routed here; senders that are not windows are ignored.
            if (sender is not Window window) return;
            // MainWindow and LoadingWindow do their own scaling. Every other window
            // in our namespace gets content-only scaling here, once.
            if (window is EvmeRen.MainWindow || window is Views.Windows.LoadingWindow) return;
            // The namespace comes from the window's runtime type, so a subclass declared elsewhere
            // is judged by its own namespace, not its base class's. For example, a window in
            // EvmeRen.Views.Windows passes the check below, while one in System.Windows is
            // skipped.
            var ns = window.GetType().Namespace;
            // Only windows whose type lives in a namespace starting with "EvmeRen" are scaled;
            // third-party or framework windows keep their own sizing, and a type without a
            // namespace is skipped.
            if (ns == null || !ns.StartsWith("EvmeRen")) return;
            // The attached ScaledProperty flag makes scaling happen once per window even if Loaded
            // fires again, as it does when a window's content is reloaded.
            if ((bool)window.GetValue(ScaledProperty)) return;
            // The flag is set before scaling, so a window whose scaling throws is not retried on a
            // later Loaded.
            window.SetValue(ScaledProperty, true);
            ResolutionScalingService.ScaleChildWindow(window);
        }

        // criticalOnly loads the first CriticalDictionaryCount dictionaries;
        // otherwise the remainder is loaded. A dictionary that fails to load
        // is breadcrumbed and skipped.
        private static void LoadMergedDictionaries(bool criticalOnly)
        {
            // Every resource dictionary the app merges. The first
            // CriticalDictionaryCount entries are the eager batch; the remainder load later.
            string[] dictPaths = {
                "Resources/Converters/ValueConverters.xaml",
                "Resources/Themes/Palette.Colors.1.xaml",
                "Resources/Themes/Palette.Colors.2.xaml",
                "Resources/Themes/Palette.Colors.3.xaml",
                "Resources/Themes/Palette.Brushes.1.xaml",
                "Resources/Themes/Palette.Brushes.2.xaml",
                "Resources/Themes/Palette.Brushes.3.xaml",
                "Resources/Themes/PsnNowPlayingPalette.xaml",
                "Resources/Themes/XboxNowPlayingPalette.xaml",
                "Resources/Themes/GsControlDesign.xaml",
                "Resources/Themes/ButtonStyles.xaml",
                "Resources/Themes/GalaxyHover.xaml",
                "Resources/Themes/GalaxyBubble.xaml",
                "Resources/Themes/DiscordStyles.xaml",
                "Resources/Themes/NavbarStyles.xaml",
                "Resources/Themes/ScrollBarStyles.xaml",
                "Resources/Themes/TextStyles.xaml",
                "Resources/Themes/ContextMenuStyles.xaml",
                "Resources/Themes/ComboBoxStyles.xaml",
                "Resources/Themes/CalendarStyles.xaml",
                "Resources/Themes/CardStyles.xaml",
                "Resources/Themes/RetroStyles.xaml",
                "Resources/Themes/RetroExtrasStyles.xaml",
                "Resources/Themes/AnimationStyles.xaml",
                "Resources/Themes/CareerStyles.xaml",
                "Resources/Themes/CareerProfileStyles.xaml",
                "Resources/Themes/CompletedCardStyles.xaml",
                "Resources/Themes/PulseFrontPage.xaml",
                "Resources/Themes/PulseFrontPage.Buttons.xaml",
                "Resources/Themes/PulseFrontPage.Chips.xaml",
                "Resources/Themes/PulseFrontPage.Cards.xaml",
                "Resources/Themes/CareerIcons.xaml",
                "Resources/Themes/SocialBrandIcons.xaml",
                "Resources/Themes/TrinketArtNeon.xaml",
                "Resources/Themes/TrinketArtTactical.xaml",
                "Resources/Themes/TrinketArtHardware.xaml",
                "Resources/Themes/TrinketArtSilicon.xaml",
                "Resources/Themes/TrinketArtEsports.xaml",
                "Resources/Themes/TrinketArtGems.xaml",
                "Resources/Themes/TrinketArtArsenal.xaml",
                "Resources/Themes/TrinketArtCyber.xaml",
                "Resources/Themes/TrinketArtVault.xaml",
                "Resources/Themes/TrinketArtLegends.xaml",
                "Resources/Themes/TrinketArtFirearmKit.xaml",
                "Resources/Themes/TrinketArtBlades.xaml",
                "Resources/Themes/TrinketArtArmor.xaml",
                "Resources/Themes/TrinketArtRetro.xaml",
                "Resources/Themes/TrinketArtSpace.xaml",
                "Resources/Themes/TrinketArtBroadcast.xaml",
                "Resources/Themes/TrinketArtMotorsport.xaml",
                "Resources/Themes/TrinketArtArcane.xaml",
                "Resources/Themes/TrinketArtElemental.xaml",
                "Resources/Themes/TrinketArtTreasury.xaml",
                // 8 premium trinket themes
                "Resources/Themes/TrinketArtSilverware.xaml",
                "Resources/Themes/TrinketArtFranchise.xaml",
                "Resources/Themes/TrinketArtWorkbench.xaml",
                "Resources/Themes/TrinketArtInsignia.xaml",
                "Resources/Themes/TrinketArtBeasts.xaml",
                "Resources/Themes/TrinketArtLoadout.xaml",
                "Resources/Themes/TrinketArtQuartermaster.xaml",
                "Resources/Themes/TrinketArtRequisition.xaml",
                // Trophy Case cards
                "Resources/Themes/TrophyObjectCard.xaml",
                "Resources/Themes/TrophyCaseStyles.xaml",
                "Resources/Themes/TrophyRoomDoorArt.xaml",
                "Resources/Themes/TrophyRoomStyles.xaml",
                "Resources/Themes/ArtifactRecordCard.xaml",
                "Resources/Themes/TrophyFurnitureStyles.xaml",
                "Resources/Themes/LeaderboardMedalStyles.xaml",
                "Resources/Themes/RankingsTableStyles.xaml",
                "Resources/Themes/RankingsDesignClassic.xaml",
                "Resources/Themes/RankingsDesignPodium.xaml",
                "Resources/Themes/RankingsDesignCards.xaml",
                "Resources/Themes/RankingsDesignBars.xaml",
                "Resources/Themes/RankingsDesignNeon.xaml",
                "Resources/Themes/SpeedrunTheme.xaml",
                "Resources/Themes/ProFlair.xaml",
                "Resources/Themes/DonatePillStyles.xaml",
                "Resources/Themes/MessagesNewBadge.xaml",
                "Resources/Themes/GraphitePanel.xaml",
                "Resources/Themes/AdaptiveInk.xaml",
                "Resources/Themes/HomeDashboardStyles.xaml",
                "Resources/Themes/SocialChatStyles.xaml",
                "Resources/Themes/HeroKpiCard.xaml",
                "Resources/Themes/HeroKeystone.xaml",
                "Resources/Themes/PublicProfileStyles.xaml"
            };

            // Without a running application, or without an application resource dictionary, the
            // method returns and loads nothing.
            var app = System.Windows.Application.Current;
            if (app == null) return;
            var merged = app.Resources?.MergedDictionaries;
            if (merged == null) return;

            // Both bounds use Min so a CriticalDictionaryCount larger than the list cannot index
            // past its end. If the count were 10, the critical call would load indices 0 to 9 and
            // the later call index 10 to the last entry; with a count above the list length, the
            // later call loads nothing.
            int start = criticalOnly ? 0 : System.Math.Min(CriticalDictionaryCount, dictPaths.Length);
            int end = criticalOnly ? System.Math.Min(CriticalDictionaryCount, dictPaths.Length) : dictPaths.Length;
            // Nothing tracks what is already merged, so calling twice with the same flag adds the
            // same dictionaries a second time.
            for (int i = start; i < end; i++)
            {
                var path = dictPaths[i];
                try
                {
                    // Dictionaries are appended in list order; in WPF a later merged dictionary
                    // wins over an earlier one for the same key, so the order of dictPaths sets
                    // precedence. Relative URIs resolve against the application's own resources.
                    merged.Add(new ResourceDictionary { Source = new Uri(path, UriKind.Relative) });
                }
                catch (Exception ex)
                {
                    // The logging call is guarded too, so a failure while logging cannot stop the
                    // loop from trying the remaining dictionaries.
                    try { CrashLogger.Breadcrumb($"LoadMergedDictionaries: skipped '{path}' -- {ex.Message}"); } catch { }
                }
            }
        }
    }
}
