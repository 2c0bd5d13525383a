/*
 * Runs the signed-in account sync from the main window, reacts to platform sync events, queues
 * leaderboard reports, shows a one-time account-sync notice and a game-added toast, and builds the
 * Add Games store tiles. SyncAccountEverythingAsync runs its pull and push steps in a fixed order
 * under a non-blocking gate, with a time throttle that only manual calls skip. Achievement,
 * playtime and trophy events from the platform sync services arrive off the UI thread, so their
 * handlers marshal through the Dispatcher before touching the detail panel. They then queue
 * leaderboard reports, each limited by a timestamp checked under its own lock. The Add Games
 * surface is rebuilt in code each time, re-hosting prebuilt XAML borders inside new tiles.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using EvmeRen.Controls;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models;
using EvmeRen.Services.Achievements;
using EvmeRen.Services.Core;
using EvmeRen.Services.GameAdding;
using EvmeRen.Services.Overlay;
using EvmeRen.Services.Security;
using EvmeRen.Views.Dialogs;
using EvmeRen.Services.Completion;
using EvmeRen.Services.Server;
using EvmeRen.ViewModels;
using EvmeRen.ViewModels.Dialogs;
using EvmeRen.ViewModels.Pages;
using EvmeRen.Views.Pages;
using Forms = System.Windows.Forms;
using EvmeRen.Controls.Onboarding;
using WF = System.Windows.Forms;
using D = System.Drawing;
using System.Windows.Threading;


namespace EvmeRen;


public partial class MainWindow : Window
{
    // ---------------------------------------------------------------
    //  Orchestrator: bring the signed-in account's data onto this device
    //  and push this device's data back to the server.
    // ---------------------------------------------------------------
    // Serialise + throttle the account sync.
    internal async Task SyncAccountEverythingAsync(string reason, bool manual = false)
    {
        // If the auth service cannot be resolved, resolving it throws, or nobody is signed in, the
        // whole sync returns quietly without logging.
        try
        {
            var auth = App.Services?.GetService<EvmeRen.Services.Server.ServerAuthBridge>();
            if (auth == null || !auth.IsSignedIn) return;
        }
        catch { return; }

        // Automatic calls are skipped while the last start is within AccountSyncInterval. A manual
        // call ignores the interval but still has to win the gate on the next line.
        if (!manual && DateTime.UtcNow - _lastAccountSyncUtc < AccountSyncInterval) return;
        // WaitAsync(0) does not wait. If another sync holds the gate, this call returns at once
        // instead of queuing a second run.
        if (!await _accountSyncGate.WaitAsync(0).ConfigureAwait(false)) return;   // a sync is already in flight

        try
        {
            // The start time is recorded inside the gate before any step runs, so a sync whose
            // steps all fail still counts toward the throttle.
            _lastAccountSyncUtc = DateTime.UtcNow;
            Diag($"begin ({reason}, manual={manual})");

            // Pull first: restore the account's platform connections onto this
            // device before the library and playtime steps.
            await Step("platform credentials", () => PullServerPlatformCredentialsAsync(force: true));

            // Library catalog, server→device.
            await Step("library", () => SeedLibraryFromServerAsync(0));

            // Playtime is pulled after credentials and the library, so the pull runs against the
            // library as just seeded.
            await Step("local game playtime (pull)", () => PullLocalGamePlaytimeAsync());

            // Preferences are pulled before they are pushed within the same pass.
            await Step("user game preferences (pull)", () => PullUserGamePrefsAsync());
            await Step("user game preferences (push)", () => PushUserGamePrefsAsync());

            // The local playtime push comes after the playtime pull of the same pass.
            await Step("playtime (push)", () => PushLocalGamePlaytimeAsync());

            // Library re-publish runs last.
            await Step("library proof", async () =>
            {
                // If LibraryProofClient is not registered, the final step does nothing and is
                // still logged as ok by Step.
                var proof = App.Services?.GetService<EvmeRen.Services.Server.LibraryProofClient>();
                if (proof != null)
                    await proof.ResyncLibraryAsync(CancellationToken.None)
                               .ConfigureAwait(false);
            });

            Diag($"done ({reason})");
        }
        catch (Exception ex)
        {
            // Step catches its own exceptions, so this handler only sees failures outside the
            // steps, such as in Diag or in taking the timestamp.
            Diag("FAILED: " + ex.GetType().Name + ": " + ex.Message);
        }
        finally
        {
            // Release runs in finally so the gate is freed even when the sync throws. Without it,
            // every later sync would return at the WaitAsync(0) check.
            try { _accountSyncGate.Release(); } catch { }
        }
    }

    /// <summary>Runs one sync step and logs its outcome.  A failing step is
    /// recorded and the sync CONTINUES with the next step.</summary>
    private static async Task Step(string label, Func<Task> work)
    {
        // Exceptions thrown by the work are logged with their type and message and then dropped,
        // so the caller's next step always runs.
        try
        {
            await work().ConfigureAwait(false);
            Diag("  ok   - " + label);
        }
        catch (Exception ex)
        {
            Diag("  FAIL - " + label + " -- " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Appends one line, prefixed with a local-time timestamp, to Account-Sync-All.txt through
    /// DebugLog. Any write failure is ignored, so logging can never break a sync.
    /// </summary>
    private static void Diag(string line)
    {
        try
        {
            EvmeRen.Helpers.DebugLog.WriteToDebugFiles(
                "Account-Sync-All.txt",
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + line + Environment.NewLine);
        }
        catch { }
    }


    internal void ShowGamesPageWhileAccountSyncsIfSignedIn()
    {
        try
        {
            // When called off the UI thread, the method re-posts itself to the Dispatcher and
            // returns, so every later line runs on the UI thread.
            if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(new Action(ShowGamesPageWhileAccountSyncsIfSignedIn)); return; }
            if (ViewModel == null) return;
            // Acts only when the library is still empty. A device that already has games keeps its
            // current page.
            if (ViewModel.HasGames) return;

            bool signedIn = false;
            try { signedIn = App.Services?.GetService<EvmeRen.Services.Server.ServerAuthBridge>()?.IsSignedIn == true; }
            catch { }
            // A failing or missing auth lookup leaves signedIn false, so nothing is shown.
            if (!signedIn) return;
            try { ViewModel.ActivePage = "PCGAMES"; } catch { }
            // The notice opens locked, so it stays up while the first sync fills the empty Games
            // page. UnlockAccountSyncNotice releases it later.
            ShowAccountSyncNoticeIfFirstTime(locked: true);
        }
        catch (Exception ex)
        {
            try { CrashLogger.Breadcrumb("ShowGamesPageWhileAccountSyncsIfSignedIn (suppressed): " + ex.Message); } catch { }
        }
    }

    internal void UnlockAccountSyncNotice()
    {
        try
        {
            // Unlocks only the notice currently tracked. If none is live, the call does nothing.
            if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(new Action(UnlockAccountSyncNotice)); return; }
            _liveAccountSyncNotice?.Unlock();
        }
        catch { }
    }

    internal void ShowAccountSyncNoticeIfFirstTime() => ShowAccountSyncNoticeIfFirstTime(locked: false);

    internal void ShowAccountSyncNoticeIfFirstTime(bool locked)
    {
        try
        {
            if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(new Action(() => ShowAccountSyncNoticeIfFirstTime(locked))); return; }
            // Two guards apply: a per-session flag stops repeats within this run, and the
            // persisted setting checked two lines below stops repeats across runs.
            if (_accountSyncNoticeShownThisSession) return;
            if (MainContentGrid == null) return;                                  // XAML not ready
            if (EvmeRen.Services.Core.SettingsService.GetAccountSyncNoticeSeen()) return;

            // The session flag is set before the overlay is built, so a failure while building
            // still keeps the notice from being retried this session.
            _accountSyncNoticeShownThisSession = true;

            var notice = new AccountSyncNoticeOverlay();
            _liveAccountSyncNotice = notice;
            // Lock is applied before the overlay is added to the grid.
            if (locked) notice.Lock();
            Panel.SetZIndex(notice, 900000000);

            // Mark seen up-front so a crash mid-anim doesn't loop the notice.
            try { EvmeRen.Services.Core.SettingsService.SetAccountSyncNoticeSeen(true); } catch { }

            // On dismissal the overlay removes itself from its parent. The tracked field is
            // cleared only if it still points at this notice, so a newer notice is never
            // forgotten.
            notice.Dismissed += (_, _) =>
            {
                try { (notice.Parent as Panel)?.Children.Remove(notice); } catch { }
                if (ReferenceEquals(_liveAccountSyncNotice, notice)) _liveAccountSyncNotice = null;
            };

            MainContentGrid.Children.Add(notice);
        }
        catch (Exception ex)
        {
            try { CrashLogger.Breadcrumb("ShowAccountSyncNoticeIfFirstTime (suppressed): " + ex.Message); } catch { }
        }
    }

    // ---------------------------------------------------------------
    //  Live-refresh wiring: when a platform's background sync changes a
    //  game's achievements or playtime, re-render the detail panel if it
    //  is showing that game and queue the leaderboard reports.
    // ---------------------------------------------------------------
    internal void HookAchievementLiveRefresh()
    {
        // The flag makes the hook run once. Calling it again would subscribe every handler a
        // second time and double each refresh and report.
        if (_achievementLiveRefreshHooked) return;
        _achievementLiveRefreshHooked = true;
        try
        {
            // Four achievement sources, six playtime sources and the PSN trophy counter feed three
            // handlers. The strip's count event has a separate handler.
            EvmeRen.Services.Completion.SteamAchievementSyncService.GameAchievementsChanged += OnSyncedAchievementsChanged;
            EvmeRen.Services.Completion.GogAchievementSyncService.GameAchievementsChanged += OnSyncedAchievementsChanged;
            EvmeRen.Services.Completion.XboxAchievementSyncService.GameAchievementsChanged += OnSyncedAchievementsChanged;
            EvmeRen.Services.Completion.ValdemexAchievementSyncService.GameAchievementsChanged += OnSyncedAchievementsChanged;
            GameAchievementStripViewModel.GameCountsResolved += OnStripCountsResolved;
            EvmeRen.Services.Completion.GogPlaytimeSyncService.GamePlaytimeChanged += OnSyncedPlaytimeChanged;
            EvmeRen.Services.Completion.EpicPlaytimeSyncService.GamePlaytimeChanged += OnSyncedPlaytimeChanged;
            EvmeRen.Services.Completion.SteamPlaytimeSyncService.GamePlaytimeChanged += OnSyncedPlaytimeChanged;
            EvmeRen.Services.Completion.XboxPlaytimeSyncService.GamePlaytimeChanged += OnSyncedPlaytimeChanged;
            EvmeRen.Services.Completion.EaPlaytimeSyncService.GamePlaytimeChanged += OnSyncedPlaytimeChanged;
            EvmeRen.Services.Completion.ValdemexPlaytimeSyncService.GamePlaytimeChanged += OnSyncedPlaytimeChanged;
            EvmeRen.Services.Completion.PsnTrophySyncService.TrophyCountsChanged += OnPsnTrophyCountsChanged;
        }
        catch { }
    }

    // The event fires on the sync's worker thread, so Dispatch first.
    private void OnSyncedPlaytimeChanged(GameData game)
    {
        // A null game is ignored before any refresh or report work is done.
        if (game == null) return;
        try
        {
            if (Dispatcher.CheckAccess()) RefreshOpenDetailPanelPlaytimeForGame(game);
            else Dispatcher.BeginInvoke(new Action(() => RefreshOpenDetailPanelPlaytimeForGame(game)));
        }
        catch { }
        // The report request runs on whichever thread raised the event. It does its own platform
        // filter and debounce.
        RequestLeaderboardPlaytimeReport(game);
    }

    /// <summary>Debounced playtime report for platforms whose playtime the client reports itself.</summary>
    private void RequestLeaderboardPlaytimeReport(GameData game)
    {
        try
        {
            // Only platforms that PlaytimeReportClient says the client reports itself get past
            // this check. Events for other platforms end here.
            if (!EvmeRen.Services.Server.PlaytimeReportClient.IsClientReportedPlatform(game?.Platform)) return;
            // The debounce check and the timestamp update happen under one lock. A burst of events
            // from several sync threads therefore triggers at most one report per
            // PlaytimeReportDebounce window.
            lock (_playtimeReportGate)
            {
                if (DateTime.UtcNow - _lastPlaytimeReportRequestUtc < PlaytimeReportDebounce) return;
                _lastPlaytimeReportRequestUtc = DateTime.UtcNow;
            }

            var reporter = App.Services?.GetService<EvmeRen.Services.Server.PlaytimeReportClient>();
            if (reporter == null) return;
            // The snapshot delegate copies ViewModel.Games into a new list on the UI thread
            // through Dispatcher.Invoke. The reporter then gets a fixed list rather than the
            // collection the UI owns.
            reporter.TriggerAsync(
                () => Dispatcher.Invoke<IReadOnlyList<GameData>>(() => new List<GameData>(ViewModel.Games)),
                20000);
        }
        catch { }
    }

    /// <summary>Debounced achievement report for EA and Valdemex games.</summary>
    private void RequestLeaderboardAchievementReport(GameData game)
    {
        try
        {
            // A null game gives a null platform, which fails both comparisons below and returns.
            string platform = game?.Platform;
            // Only EA and Valdemex achievements go through this reporter; events from other
            // platforms are ignored here.
            if (!string.Equals(platform, "EA", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(platform, "Valdemex", StringComparison.OrdinalIgnoreCase)) return;
            // This uses the same locked debounce pattern as the playtime report, with its own
            // gate, timestamp and AchievementReportDebounce window.
            lock (_achievementReportGate)
            {
                if (DateTime.UtcNow - _lastAchievementReportRequestUtc < AchievementReportDebounce) return;
                _lastAchievementReportRequestUtc = DateTime.UtcNow;
            }

            var reporter = App.Services?.GetService<EvmeRen.Services.Server.PlatformAchievementReporter>();
            if (reporter == null) return;
            reporter.TriggerAsync(
                () => Dispatcher.Invoke<IReadOnlyList<GameData>>(() => new List<GameData>(ViewModel.Games)),
                20000);
        }
        catch { }
    }

    /// <summary>
    /// With deferMs of zero or less, the sweep is requested synchronously. Otherwise a background
    /// task waits deferMs and then requests it, and any exception in that task is dropped.
    /// </summary>
    private void RequestServerPsnTrophySweep(int deferMs = 0)
    {
        try
        {
            var sync = App.Services?.GetService<EvmeRen.Services.Server.ServerSyncStartupService>();
            if (sync == null) return;
            if (deferMs <= 0)
            {
                sync.RequestPsnTrophySweepNow();
                return;
            }

            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(deferMs).ConfigureAwait(false);
                    sync.RequestPsnTrophySweepNow();
                }
                catch { }
            });
        }
        catch { }
    }

    /// <summary>
    /// The count of changed games is not used. Any change triggers an immediate sweep and a
    /// tile-cache warm run.
    /// </summary>
    private void OnPsnTrophyCountsChanged(int gamesChanged)
    {
        RequestServerPsnTrophySweep();
        AchievementTileCacheWarmer.RequestRun();
    }

    /// <summary>After platforms are linked, queue the playtime, achievement,
    /// trophy and completed-games reports that apply to them.</summary>
    private void ReportLeaderboardDataAfterLink(IEnumerable<string> linkedPlatforms)
    {
        try
        {
            // Blank entries are dropped and the rest are trimmed. A null or all-blank input
            // returns before any report is queued.
            var platforms = new List<string>();
            if (linkedPlatforms != null)
            {
                foreach (var platform in linkedPlatforms)
                    if (!string.IsNullOrWhiteSpace(platform)) platforms.Add(platform.Trim());
            }
            if (platforms.Count == 0) return;

            // All reporters share this one snapshot delegate. It reads the game list on the UI
            // thread only when a reporter calls it.
            Func<IReadOnlyList<GameData>> snapshot =
                () => Dispatcher.Invoke<IReadOnlyList<GameData>>(() => new List<GameData>(ViewModel.Games));

            if (platforms.Any(p => EvmeRen.Services.Server.PlaytimeReportClient.IsClientReportedPlatform(p)))
            {
                var playtime = App.Services?.GetService<EvmeRen.Services.Server.PlaytimeReportClient>();
                if (playtime != null)
                {
                    lock (_playtimeReportGate)
                    {
                        // This stamps the playtime debounce time without checking it. Playtime
                        // events that arrive just after a link are then absorbed by this triggered
                        // report instead of starting another one.
                        _lastPlaytimeReportRequestUtc = DateTime.UtcNow;
                    }
                    // This trigger passes 3000, unlike the 20000 that the event-driven path
                    // passes.
                    playtime.TriggerAsync(snapshot, 3000);
                }
            }

            // EA and Valdemex are matched case-insensitively, the same filter that
            // RequestLeaderboardAchievementReport uses. Here the achievement debounce is neither
            // checked nor stamped.
            if (platforms.Any(p => string.Equals(p, "EA", StringComparison.OrdinalIgnoreCase)
                                || string.Equals(p, "Valdemex", StringComparison.OrdinalIgnoreCase)))
            {
                var achievements = App.Services?.GetService<EvmeRen.Services.Server.PlatformAchievementReporter>();
                if (achievements != null) achievements.TriggerAsync(snapshot, 30000);
            }

            // Both "PSN" and "PlayStation" count as a PlayStation link. The sweep is deferred by
            // 8000 ms through RequestServerPsnTrophySweep.
            if (platforms.Any(p => string.Equals(p, "PSN", StringComparison.OrdinalIgnoreCase)
                                || string.Equals(p, "PlayStation", StringComparison.OrdinalIgnoreCase)))
                RequestServerPsnTrophySweep(8000);

            // The tile cache warm run is requested for any non-empty link list, whatever the
            // platforms are.
            AchievementTileCacheWarmer.RequestRun();

            var completedService = App.Services?.GetService<EvmeRen.Services.Completion.CompletedGameService>();
            var completedClient = App.Services?.GetService<EvmeRen.Services.Server.CompletedGamesClient>();
            // Both services must be registered. After a 35000 ms wait, every completed game is
            // pushed in one batch, and an empty or null result pushes nothing.
            if (completedService != null && completedClient != null)
            {
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await Task.Delay(35000).ConfigureAwait(false);
                        var all = await completedService.GetAllAsync().ConfigureAwait(false);
                        if (all != null && all.Count > 0) completedClient.PushBatch(all);
                    }
                    catch { }
                });
            }
        }
        catch { }
    }

    private void RefreshOpenDetailPanelPlaytimeForGame(GameData game)
    {
        try
        {
            // Reference equality means only the exact GameData instance shown in the panel is
            // refreshed. An equal but separate instance is ignored.
            if (game != null && ReferenceEquals(CurrentDetailGame, game)) RefreshDisplayedGamePlaytime();
        }
        catch { }
    }

    // A backend's synced achievements changed for this exact game. Drop the
    // strip memo and, if the detail panel is open on it, redraw.
    private void OnSyncedAchievementsChanged(GameData game)
    {
        if (game == null) return;
        // The strip memo is cleared on the raising thread before the redraw is posted, so a
        // PopulateDetailPanel that runs afterwards reloads the strip instead of reusing memoized
        // data.
        GameAchievementStripViewModel.InvalidateSessionRefresh(game);
        try
        {
            if (Dispatcher.CheckAccess()) RefreshOpenDetailPanelForGame(game);
            else Dispatcher.BeginInvoke(new Action(() => RefreshOpenDetailPanelForGame(game)));
        }
        catch { }
        // The leaderboard report and the tile warm run are requested after the UI refresh is
        // started.
        RequestLeaderboardAchievementReport(game);
        AchievementTileCacheWarmer.RequestRun();
    }

    private void RefreshOpenDetailPanelForGame(GameData game)
    {
        try
        {
            if (game != null && ReferenceEquals(CurrentDetailGame, game)) PopulateDetailPanel(game);
        }
        catch { }
    }

    /// <summary>The achievement strip resolved the game's counts; update the
    /// open detail panel's achievement count on the UI thread.</summary>
    private void OnStripCountsResolved(GameData game)
    {
        if (game == null) return;
        try
        {
            if (Dispatcher.CheckAccess()) RefreshOpenDetailAchievementCount(game);
            else Dispatcher.BeginInvoke(new Action(() => RefreshOpenDetailAchievementCount(game)));
        }
        catch { }
    }

    /// <summary>Re-derives the detail panel's achievement count and percentage
    /// from the game's current counts, if the panel is showing that game.</summary>
    private void RefreshOpenDetailAchievementCount(GameData game)
    {
        try
        {
            // Nothing happens unless the panel still shows this exact instance, because counts can
            // resolve after the user has moved to another game.
            if (game == null || !ReferenceEquals(CurrentDetailGame, game)) return;
            if (game.TotalAchievements > 0)
            {
                // For example, with 7 unlocked of 20, pct is 35.0 and the percentage text is
                // "35%". The count string shows game.AchievementPercentage rather than pct.
                double pct = ((double)game.UnlockedAchievements / game.TotalAchievements) * 100;
                ViewModel.DetailAchievementCount =
                    string.Format(EvmeRen.Helpers.Localization.LocalizationManager.Tr("{0} OF {1} ({2}%)"),
                        game.UnlockedAchievements, game.TotalAchievements, game.AchievementPercentage);
                ViewModel.DetailAchievementPercentage = $"{pct:F0}%";
            }
            else
            {
                // A total of zero or less shows "N/A" with an empty percentage, which also avoids
                // dividing by zero.
                ViewModel.DetailAchievementCount = "N/A";
                ViewModel.DetailAchievementPercentage = "";
            }
        }
        catch { }
    }


    /// <summary>Fast manual / post-edit refresh for the open game: clears the
    /// session memo for that game, then re-draws its achievement strip.</summary>
    internal void RefreshOpenGameAchievementsNow()
    {
        try
        {
            // CurrentDetailGame is read once into a local so every later line uses the same
            // instance.
            GameData game = CurrentDetailGame;
            if (game == null) return;

            // The session memo is cleared first. Otherwise ShowGame could return the memoized
            // strip without refreshing it.
            GameAchievementStripViewModel.InvalidateSessionRefresh(game);

            DetailAchievementStrip?.ShowGame(game);
        }
        catch { }
    }

    // ---------------------------------------------------------------
    //  GameAdded toast: after a user adds a game, fade the banner in with
    //  the game name, hold for 5s, then fade out. The single timer is reset
    //  on each Show so back-to-back adds restart it instead of stacking.
    // ---------------------------------------------------------------
    private void AddAGameButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The dialog's add callback goes through GamePersistenceService with
            // silentDuplicateReject set to false.
            var persistence = new GamePersistenceService(this);
            var vm = new AddGameDialogViewModel(
                g => persistence.AddGameAsync(g, silentDuplicateReject: false));
            var dlg = new AddGameDialog(vm) { Owner = this };
            dlg.ShowDialog();
            // AddedGame is checked after the modal dialog closes. A cancelled dialog leaves it
            // null, so no refresh and no toast happen.
            if (vm.AddedGame != null)
            {
                try { RefreshListItems(); } catch { }
                ShowGameAddedNotification(vm.AddedGame.Name);
            }
        }
        catch (Exception ex)
        {
            LogNavCrash("AddAGameButton_Click", ex);
        }
    }


    private void ShowGameAddedNotification(string gameName)
    {
        try
        {
            // If the banner elements are not loaded, nothing is shown.
            if (GameAddedNotification == null || GameAddedNotificationText == null) return;
            // A blank name falls back to the localized text "The game". Otherwise the name is
            // trimmed before it is formatted.
            string name = string.IsNullOrWhiteSpace(gameName) ? EvmeRen.Helpers.Localization.LocalizationManager.Tr("The game") : gameName.Trim();
            GameAddedNotificationText.Text = string.Format(EvmeRen.Helpers.Localization.LocalizationManager.Tr("{0} has been successfully added!"), name);

            GameAddedNotification.Visibility = Visibility.Visible;
            var fadeIn = new System.Windows.Media.Animation.DoubleAnimation(0, 1,
                new Duration(TimeSpan.FromMilliseconds(220)));
            GameAddedNotification.BeginAnimation(UIElement.OpacityProperty, fadeIn);

            // The running timer is stopped and replaced, so a second add within 5 s restarts the
            // hold. Only the newest timer can start the fade-out.
            _gameAddedNotifyTimer?.Stop();
            _gameAddedNotifyTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(5)
            };
            _gameAddedNotifyTimer.Tick += (_, __) =>
            {
                // The timer stops on its first tick, so the fade-out runs once.
                _gameAddedNotifyTimer?.Stop();
                try
                {
                    var fadeOut = new System.Windows.Media.Animation.DoubleAnimation(1, 0,
                        new Duration(TimeSpan.FromMilliseconds(320)));
                    // The banner is collapsed only after the 320 ms fade finishes, so it stays
                    // laid out while fading.
                    fadeOut.Completed += (_, ___) =>
                    {
                        try { if (GameAddedNotification != null) GameAddedNotification.Visibility = Visibility.Collapsed; } catch { }
                    };
                    GameAddedNotification?.BeginAnimation(UIElement.OpacityProperty, fadeOut);
                }
                catch { }
            };
            _gameAddedNotifyTimer.Start();
        }
        catch { }
    }

    // ---------------------------------------------------------------
    //  Add Games -> connect a store account. Each store has its logo,
    //  accent colour, description and the existing connect button border.
    // ---------------------------------------------------------------
    private static string TrAg(string key) => LocalizationManager.Tr(key);
    private static Color Rgb(byte r, byte g, byte b) => Color.FromRgb(r, g, b);

    /// <summary>
    /// The store list is built on the first call and cached in _addGamesStores. Border is a
    /// delegate, so each named XAML element is looked up only when a tile needs it.
    /// </summary>
    private List<AddGamesStore> AddGamesStores() => _addGamesStores ??= new List<AddGamesStore>
    {
        new AddGamesStore { Name = "Steam", PlatformKey = "Steam",
            LogoPack = "pack://application:,,,/img/steam-logoh.png",
            Accent = Rgb(102, 192, 244),
            BioKey = "EvmeRen keeps your Steam library, playtime and achievements in sync.",
            Border = () => AddSteamLibrariesButtonBorder },

        new AddGamesStore { Name = "GOG", PlatformKey = "GOG",
            LogoPack = "pack://application:,,,/img/goglogo.png",
            Accent = Rgb(163, 75, 216),
            BioKey = "EvmeRen imports every DRM-free game you own on GOG, with playtime and achievements.",
            Border = () => LoginToGogButtonBorder },

        new AddGamesStore { Name = "Epic Games", PlatformKey = "Epic",
            LogoPack = "pack://application:,,,/img/epicgameslogo2.png",
            Accent = Rgb(0, 194, 242),
            BioKey = "EvmeRen imports your Epic Games library, including every free game you have collected.",
            Border = () => LoginToEpicButtonBorder },

        // The Xbox tile pairs two console images; the bottom one is scaled by PairBottomRatio.
        new AddGamesStore { Name = "Xbox", PlatformKey = "Xbox",
            LogoPack = "pack://application:,,,/img/xboxlogo.png",
            PairTopPack = "pack://application:,,,/img/console_xbox.png",
            PairBottomPack = "pack://application:,,,/img/console_xbox360.png",
            PairBottomRatio = 0.639,
            Accent = Rgb(16, 124, 16),
            BioKey = "EvmeRen imports your Xbox, Xbox 360 and PC Game Pass games, with playtime and achievements.",
            Border = () => LoginToXboxButtonBorder },

        new AddGamesStore { Name = "EA", PlatformKey = "EA",
            LogoPack = "pack://application:,,,/img/eagameslarge.png",
            Accent = Rgb(46, 111, 217),
            BioKey = "EvmeRen imports your EA app library, with playtime and achievements.",
            Border = () => LoginToEaButtonBorder },

        new AddGamesStore { Name = "itch.io", PlatformKey = "itch",
            LogoPack = "pack://application:,,,/img/itchlarge.png",
            Accent = Rgb(250, 92, 92),
            BioKey = "EvmeRen adds the indie games you own on itch.io to your library.",
            Border = () => LoginToItchButtonBorder },

        new AddGamesStore { Name = "Valdemex", PlatformKey = "Valdemex",
            LogoPack = "pack://application:,,,/img/Valdemexlogo.png",
            Accent = Rgb(30, 155, 224),
            BioKey = "EvmeRen finds the Valdemex Connect games installed on this PC.",
            Border = () => ScanValdemexButtonBorder },

        new AddGamesStore { Name = "Battle.net", PlatformKey = "Battlenet",
            LogoPack = "pack://application:,,,/img/bnetwide.png",
            Accent = Rgb(20, 142, 255),
            BioKey = "EvmeRen imports your Blizzard games from Battle.net, with playtime and achievements.",
            Border = () => LoginToBattlenetButtonBorder },

        new AddGamesStore { Name = "Riot Games", PlatformKey = "Riot",
            LogoPack = "pack://application:,,,/img/riotwide.png",
            Accent = Rgb(209, 54, 57),
            BioKey = "EvmeRen finds the Riot games installed on this PC and tracks your playtime. No sign-in is needed.",
            Border = () => ConnectRiotButtonBorder },

        new AddGamesStore { Name = "PlayStation", PlatformKey = "PSN",
            LogoPack = "pack://application:,,,/img/psbox.png",
            Accent = Rgb(0, 112, 209),
            BioKey = "Connect your PlayStation account and EvmeRen will import your trophies.",
            Border = () => ConnectPsnButtonBorder }
    };

    /// <summary>
    /// Each Loaded event rebuilds the surface from scratch.
    /// </summary>
    private void AddGamesLayoutHost_Loaded(object sender, RoutedEventArgs e) => BuildAddGamesSurface();

    /// <summary>Queue a rebuild of the Add Games surface so its tiles reflect
    /// the current connection state. Only one rebuild is queued at a time.</summary>
    private void RefreshAddGamesConnectedState()
    {
        try
        {
            // The queued flag allows only one pending rebuild. Nothing is queued unless the host
            // exists and the Add Games surface is showing.
            if (_addGamesRefreshQueued || AddGamesLayoutHost == null) return;
            if (ViewModel?.ShowAddGamesSurface != true) return;

            _addGamesRefreshQueued = true;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // The flag is cleared before building, so a state change during the build can
                // queue one more rebuild. Visibility is checked again because it may have changed
                // while the rebuild waited.
                _addGamesRefreshQueued = false;
                if (ViewModel?.ShowAddGamesSurface != true) return;
                BuildAddGamesSurface();
            }), DispatcherPriority.Background);
        }
        catch { }
    }

    /// <summary>Detach a prebuilt XAML visual so a tile can re-host it.</summary>
    private static void Park(FrameworkElement fe)
    {
        // Each XAML element can have only one parent, so it is removed from its current Panel,
        // Border, ContentControl or Decorator before a tile adopts it. Any other parent type is
        // left as it is.
        if (fe == null) return;
        switch (fe.Parent)
        {
            case Panel p: p.Children.Remove(fe); break;
            case Border b: b.Child = null; break;
            case ContentControl c: c.Content = null; break;
            case Decorator d: d.Child = null; break;
        }
    }
    /// <summary>The whole Add Games surface, built in code: a header above a
    /// five-column grid of store tiles.</summary>
    private void BuildAddGamesSurface()
    {
        if (AddGamesLayoutHost == null) return;
        try
        {
            var stores = AddGamesStores();

            // Re-entrant builds leak each tile's watcher otherwise.
            try { _addGamesStopHover?.Invoke(); } catch { }
            // The field is cleared after the old delegate runs, so a later Deactivated or rebuild
            // does not call that delegate again.
            _addGamesStopHover = null;
            // Stop any hover tracking when the window loses activation.
            if (!_addGamesDeactivateHooked)
            {
                // The Deactivated handler is attached only once across rebuilds. It always calls
                // whatever stop delegate is current when the window deactivates.
                _addGamesDeactivateHooked = true;
                Deactivated += (_, _) => { try { _addGamesStopHover?.Invoke(); } catch { } _addGamesStopHover = null; };
            }

            // Detach the prebuilt XAML visuals so the tiles can re-host them.
            ((Panel)AddGamesLayoutHost).Children.Clear();
            // Every store's border and the four home visuals are detached before the new tiles are
            // built, so each tile can host its element.
            foreach (var store in stores) Park(store.Border());
            Park(HomePlatformLogoViewbox);
            Park(HomeLibraryHeading);
            Park(HomeLibraryDescription);
            Park(HomeHowItWorks);

            // Row 0 is sized to the header and row 1 takes the rest. A third row is added only
            // when the onboarding sign-out link is shown.
            var root = new Grid
            {
                HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                VerticalAlignment = System.Windows.VerticalAlignment.Stretch
            };
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            var header = BuildHeader();
            Grid.SetRow(header, 0);
            root.Children.Add(header);

            // The strip has five equal star columns and two auto rows, which fits ten tiles. A
            // tile at index 10 or beyond would get a row index with no definition, and the Grid
            // puts it in the last row.
            var strip = new Grid { MinHeight = 420 };
            for (int c = 0; c < 5; c++)
                strip.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            strip.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            strip.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // Tiles fill left to right, then down. For example, index 6 (Valdemex) goes to row 1,
            // column 1, and index 4 (EA) ends row 0.
            for (int i = 0; i < stores.Count; i++)
            {
                var tile = BuildTile(stores[i]);
                Grid.SetRow(tile, i / 5);
                Grid.SetColumn(tile, i % 5);
                strip.Children.Add(tile);
            }
            Grid.SetRow(strip, 1);
            root.Children.Add(strip);

            // While onboarding is locked, offer a sign-out link below the tiles.
            if (OnboardingLock()?.IsLocked == true)
            {
                // The sign-out link goes in the new third row below the tiles.
                root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                var signOut = BuildOnboardingSignOutLink();
                Grid.SetRow(signOut, 2);
                root.Children.Add(signOut);
            }
            else
                _onboardingSignOutLink = null;

            ((Panel)AddGamesLayoutHost).Children.Add(root);
        }
        catch { }
    }

    /// <summary>
    /// This returns null when App.Services or the service is missing. The caller's null-conditional
    /// check then treats onboarding as unlocked.
    /// </summary>
    private static OnboardingLockService OnboardingLock()
        => App.Services?.GetService<OnboardingLockService>();
}
