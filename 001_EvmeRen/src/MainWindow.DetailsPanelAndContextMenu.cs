/*
 * Handles the detail-panel buttons and the game-list context menu for a chosen game: ending a
 * running game, opening web and platform links, setting cover or background art, and library edits
 * such as delete, rename, backlog, completion, run-as-admin and play/install. Most handlers act on
 * `GamesListControl.SelectedItem`. Some first try `_lastDetailPanelGame`,
 * `_lastSelectedGameInListView` or `_ctxMenuGame` before the list selection. The close flow is
 * split in two: `BuildDetailCloseLabel` turns the `GameCloseService` state into button text, and
 * `TryHandleDetailGameActionClose` advances that state and then calls
 * `RefreshShownGameActionButton` so the label follows. Handlers that change a game persist it
 * through `SaveGamesAsync` and catch their exceptions, some logging a breadcrumb.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using System.Windows.Threading;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models;
using EvmeRen.Models.Platform;
using EvmeRen.Services.Core;
using EvmeRen.Services.Data;
using EvmeRen.Services.Economy;
using EvmeRen.Services.Platform;
using EvmeRen.Services.Social;

namespace EvmeRen
{
    public partial class MainWindow
    {
        /// <summary>
        /// Returns the localized end-game button text, or null when no close label applies: missing
        /// game, PlayStation, unavailable services, empty internal id, or any exception. Example:
        /// in state Closing with 12 stored for the id in `_gameCloseSecondsRemaining`, the result
        /// is the "ENDING {0}s" format filled with 12; with 0 or no entry it is plain "ENDING".
        /// </summary>
        private string? BuildDetailCloseLabel(GameData? game, bool isPlayStation)
        {
            if (game == null || isPlayStation) return null;
            try
            {
                // Runs before the services are resolved, as in the click handler, so both read
                // from the same wiring.
                EnsureGameCloseWiring();
                var closer = App.Services?.GetService<GameCloseService>();
                var coordinator = App.Services?.GetService<GameSessionCoordinator>();
                if (closer == null || coordinator == null) return null;
                var id = InternalIdHelper.ComputeInternalId(game);
                if (string.IsNullOrEmpty(id)) return null;
                switch (closer.GetState(id))
                {
                    case GameCloseState.Closing:
                        // An id with no countdown entry counts as 0 seconds, which selects the
                        // plain label.
                        var sec = _gameCloseSecondsRemaining.TryGetValue(id, out var s) ? s : 0;
                        return sec > 0
                            ? string.Format(LocalizationManager.Tr("ENDING {0}s"), sec)
                            : LocalizationManager.Tr("ENDING");
                    case GameCloseState.ShuttingDown: return LocalizationManager.Tr("SAVING");
                    case GameCloseState.NeedsForce: return LocalizationManager.Tr("FORCE END GAME");
                    case GameCloseState.Forcing: return LocalizationManager.Tr("ENDING");
                    // In any other state the label appears only while the coordinator reports the
                    // game running; otherwise null means no close label.
                    default:
                        return coordinator.IsGameRunning(id) ? "■ " + LocalizationManager.Tr("END GAME") : null;
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Returns true when the click was consumed by the close flow and false when the flow does
        /// not apply. The cases are: null or PSN game, missing services, empty id, or a game not
        /// running. A click in NeedsForce asks for a force end. A click during any other
        /// in-progress state is swallowed, so a close is not started twice.
        /// </summary>
        private bool TryHandleDetailGameActionClose(GameData? game)
        {
            if (game == null) return false;
            try
            {
                // This path checks the platform string itself, while `BuildDetailCloseLabel`
                // relies on the caller's `isPlayStation` flag.
                if (string.Equals(game.Platform, "PSN", StringComparison.OrdinalIgnoreCase)) return false;
                EnsureGameCloseWiring();
                var closer = App.Services?.GetService<GameCloseService>();
                var coordinator = App.Services?.GetService<GameSessionCoordinator>();
                if (closer == null || coordinator == null) return false;
                var id = InternalIdHelper.ComputeInternalId(game);
                if (string.IsNullOrEmpty(id)) return false;

                var state = closer.GetState(id);
                if (state == GameCloseState.NeedsForce)
                {
                    // The notification appears only if the service accepts the force request, but
                    // the click counts as handled either way.
                    if (closer.RequestForce(id))
                    {
                        ShowNotificationText(string.Format(LocalizationManager.Tr("Force ending {0}."), game.Name ?? string.Empty));
                    }
                    RefreshShownGameActionButton();
                    return true;
                }
                // Closing, ShuttingDown or Forcing: the click is absorbed with no further action.
                if (state != GameCloseState.NotClosing) return true;
                if (!coordinator.IsGameRunning(id)) return false;

                // Whether the service may escalate to a force end on its own depends only on the
                // game's platform.
                var allowForce = GameCloseTargets.AllowsAutoForce(game.Platform);
                var started = closer.TryBeginClose(id, allowForce);
                if (started)
                {
                    // Performance mode is told about the close only when a close actually started.
                    EvmeRen.Helpers.GamePerformanceMode.BeginGameClose();
                    ShowNotificationText(string.Format(LocalizationManager.Tr("Ending {0}."), game.Name ?? string.Empty));
                }
                else
                {
                    ShowNotificationText(string.Format(LocalizationManager.Tr("Could not end {0}."), game.Name ?? string.Empty));
                }
                // Refreshes so the button switches from the end-game label to the new close state.
                RefreshShownGameActionButton();
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// The link and border handlers both funnel here, so one resolution step picks the game for
        /// either.
        /// </summary>
        private void OpenMetacriticLink(object sender, RoutedEventArgs e) { OpenMetacriticForGame(ResolveMetacriticGame()); }
        private void DetailMetacriticLink_Click(object sender, RoutedEventArgs e) => OpenMetacriticLink(sender, e);
        private void DetailMetacriticBorder_Click(object sender, MouseButtonEventArgs e) => OpenMetacriticLink(sender, e);

        // Dedicated website link — opens GameData.GameWebsite
        private void OpenGameWebsiteLink(object sender, RoutedEventArgs e)
        {
            // Falls back in order: game last shown in the detail panel, list selection, last
            // list-view selection, then the first game flagged `IsSelected`. Nothing opens when
            // none is found or the website is blank.
            var game = _lastDetailPanelGame
                    ?? GamesListControl.SelectedItem as GameData
                    ?? _lastSelectedGameInListView
                    ?? ViewModel.Games?.FirstOrDefault(g => g.IsSelected);
            if (game != null && !string.IsNullOrWhiteSpace(game.GameWebsite))
                OpenInPulseBrowser(game.GameWebsite, string.Format(LocalizationManager.Tr("{0} — Website"), game.Name));
        }
        private void DetailGameWebsiteLink_Click(object sender, RoutedEventArgs e) => OpenGameWebsiteLink(sender, e);

        private void NavigateToUri(object sender, RequestNavigateEventArgs e)
        {
            // Marking the routed event handled stops it from reaching other handlers after the
            // link is opened here.
            e.Handled = true;
            OpenInPulseBrowser(e.Uri.AbsoluteUri, "");
        }

        private void SteamProfileLink_RequestNavigate(object sender, RequestNavigateEventArgs e) => NavigateToUri(sender, e);

        private void GogProfileLink_RequestNavigate(object sender, RequestNavigateEventArgs e) => NavigateToUri(sender, e);

        private void DetailNewsLink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            e.Handled = true;
            OpenInPulseBrowser(e.Uri.AbsoluteUri, LocalizationManager.Tr("News"));
            // Tracking runs on the thread pool after the link opens. The scope object carries the
            // window and event args. The task is discarded, so its failures are not observed here.
            _ = Task.Run(new NewsLinkTrackingScope { owner = this, e = e }.TrackAsync);
        }

        private void DetailArticleLink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            e.Handled = true;
            OpenInPulseBrowser(e.Uri.AbsoluteUri, LocalizationManager.Tr("Article"));
            _ = Task.Run(new NewsHeadlineTrackingScope { owner = this, e = e }.TrackAsync);
        }

        private void DetailPlatformLogo_Click(object sender, MouseButtonEventArgs e)
        {
            // Counted before any checks, so clicks with no resolvable game still increase the
            // total.
            ViewModel.CareerStats.TotalMouseClicks++;
            try
            {
                var game = _lastDetailPanelGame
                        ?? GamesListControl.SelectedItem as GameData
                        ?? _lastSelectedGameInListView;
                if (game == null) return;
                // A null platform becomes empty, and an empty platform counts as Steam when an
                // AppId is present.
                var platform = (game.Platform ?? string.Empty).Trim();
                // Only these two fixed install paths are probed; the first that exists is used.
                var steamExe = new[] { @"C:\Program Files (x86)\Steam\steam.exe",
                                       @"C:\Program Files\Steam\steam.exe" }.FirstOrDefault(File.Exists) ?? "";
                bool hasLocalSteam = !string.IsNullOrEmpty(steamExe);
                bool isSteam = !string.IsNullOrEmpty(game.AppId)
                               && (string.IsNullOrEmpty(platform)
                                   || platform.Equals("Steam", StringComparison.OrdinalIgnoreCase));
                string? platformUrl;
                if (isSteam && hasLocalSteam) platformUrl = $"steam://appid/{game.AppId}";
                else if (isSteam) platformUrl = $"https://store.steampowered.com/app/{game.AppId}";
                else if (platform.Equals("Steam", StringComparison.OrdinalIgnoreCase))
                    platformUrl = hasLocalSteam ? steamExe : "https://store.steampowered.com/";
                else if (platform.Equals("GOG", StringComparison.OrdinalIgnoreCase))
                    platformUrl = !string.IsNullOrEmpty(game.AppId) ? $"https://www.gog.com/game/{game.AppId}" : "https://www.gog.com/";
                else if (platform.Equals("Epic", StringComparison.OrdinalIgnoreCase))
                    platformUrl = "https://store.epicgames.com/";
                else if (platform.Equals("Xbox", StringComparison.OrdinalIgnoreCase))
                    platformUrl = "https://www.xbox.com/games";
                else if (platform.Equals("EA", StringComparison.OrdinalIgnoreCase))
                    platformUrl = "https://www.ea.com";
                else if (platform.Equals("Valdemex", StringComparison.OrdinalIgnoreCase))
                    platformUrl = "https://www.valdemex.com";
                else if (platform.Equals("Battlenet", StringComparison.OrdinalIgnoreCase))
                    platformUrl = "https://www.blizzard.com";
                else if (platform.Equals("Riot", StringComparison.OrdinalIgnoreCase))
                    platformUrl = "https://www.riotgames.com/en/games";
                else if (platform.Equals("PSN", StringComparison.OrdinalIgnoreCase))
                    platformUrl = !string.IsNullOrEmpty(game.Name) ? $"https://store.playstation.com/en-us/search/{Uri.EscapeDataString(game.Name)}" : "https://store.playstation.com/en-us/";
                else if (platform.Equals("itch", StringComparison.OrdinalIgnoreCase))
                    platformUrl = !string.IsNullOrEmpty(game.Name) ? $"https://itch.io/search?q={Uri.EscapeDataString(game.Name)}" : "https://itch.io";
                else platformUrl = null;
                // Unrecognized platforms leave the URL null, so nothing opens. Otherwise the
                // router receives either a URL or a local executable path.
                if (platformUrl != null) AppLinkRouter.Open(platformUrl);
            }
            catch { }
        }
        /// <summary>
        /// Left-clicking a thumbnail shows it in the detail panel at once and stores it as the
        /// game's custom cover. The dynamic tag must expose `ImagePath` and `Game`. A tag of
        /// another shape throws at runtime, and the catch swallows that.
        /// </summary>
        private async void ThumbnailImage_Click(object sender, MouseButtonEventArgs e)
        {
            if (sender is Image thumbnail && thumbnail.Tag != null)
            {
                try
                {
                    dynamic tag = thumbnail.Tag;
                    string imagePath = tag.ImagePath;
                    GameData game = tag.Game;
                    if (!string.IsNullOrEmpty(imagePath) && game != null)
                    {
                        ViewModel.DetailGameArtSource = new BitmapImage(new Uri(imagePath));
                        var baseDir = AppDomain.CurrentDomain.BaseDirectory;
                        // Paths under the app base directory are stored relative. Example: base
                        // `C:\App\` and image `C:\App\img\a.jpg` store `img\a.jpg`. Other paths
                        // are stored as given.
                        game.CustomCoverImagePath = imagePath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase)
                            ? imagePath.Substring(baseDir.Length).TrimStart('\\', '/')
                            : imagePath;
                        // The list is refreshed before the save, so the new cover shows without
                        // waiting for persistence.
                        RefreshListItems();
                        await SaveGamesAsync();
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Same tag shape as the thumbnail click. The service receives callbacks for the detail
        /// art, the list refresh and the save, and decides their order itself.
        /// </summary>
        private async void SetCustomCoverArt_Click(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem menuItem && menuItem.Tag != null)
            {
                try
                {
                    dynamic tag = menuItem.Tag;
                    GameData game = tag.Game;
                    string imagePath = tag.ImagePath;
                    await ImageStorageService.SetCustomCoverArtAsync(
                        game, imagePath,
                        img => ViewModel.DetailGameArtSource = img,
                        () => RefreshListItems(),
                        () => SaveGamesAsync());
                }
                catch { }
            }
        }

        private async void DeleteGame_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (GamesListControl.SelectedItem is GameData game)
                {
                    // The deletion counter is increased before the delete call runs.
                    ViewModel.CareerStats.GamesDeleted++;
                    // The game is passed with both the current and historical collections and the
                    // career stats, so the service can update all of them together.
                    await GameService.DeleteGameAsync(game, ViewModel.Games, ViewModel.HistoricalGames, ViewModel.CareerStats);
                    RefreshListItems();
                    UpdateSearchPlaceholders();
                    await SaveGamesAsync();
                    // The removed game object is still held locally, so its name is available for
                    // the message.
                    ShowNotificationText(string.Format(LocalizationManager.Tr("Deleted {0}"), game.Name));
                }
            }
            catch (Exception ex)
            {
                CrashLogger.Breadcrumb($"DeleteGame_Click (suppressed): {ex.Message}");
            }
        }

        private async void EditGameName_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (GamesListControl.SelectedItem is GameData game)
                {
                    // The service receives `SaveGamesAsync` to persist the rename itself. The
                    // message reads `game.Name` after the await, so it shows the updated name.
                    await GameService.EditGameNameAsync(game, SaveGamesAsync);
                    ShowNotificationText(string.Format(LocalizationManager.Tr("Updated game name to {0}"), game.Name));
                }
            }
            catch (Exception ex)
            {
                CrashLogger.Breadcrumb($"EditGameName_Click (suppressed): {ex.Message}");
            }
        }

        /// <summary>
        /// Right-clicking this thumbnail sets the image as the game's background rather than its
        /// cover, using the same dynamic tag shape.
        /// </summary>
        private async void ThirdDetailThumbnailImage_RightClick(object sender, MouseButtonEventArgs e)
        {
            if (sender is Image thumbnail && thumbnail.Tag != null)
            {
                try
                {
                    dynamic tag = thumbnail.Tag;
                    string imagePath = tag.ImagePath;
                    GameData game = tag.Game;
                    if (!string.IsNullOrEmpty(imagePath) && game != null)
                        await TrySetBackgroundImageAsync(game, imagePath);
                }
                catch { }
            }
        }

        /// <summary>
        /// Selecting the clicked item and filling the detail panel first makes the context-menu
        /// handlers, which read `SelectedItem`, act on the game that was right-clicked.
        /// </summary>
        private void GameListItem_RightClick(object sender, MouseButtonEventArgs e)
        {
            if (sender is Border border && border.DataContext is GameData game)
            {
                GamesListControl.SelectedItem = game;
                _lastSelectedGameInListView = game;
                PopulateDetailPanel(game);
            }
        }

        private async void PcGamesAddToBacklog_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (GamesListControl.SelectedItem is GameData game)
                {
                    // While the backlog feature is locked, the paywall overlay is shown and the
                    // game is left unchanged.
                    if (!ViewModel.IsFeatureUnlocked("backlog_page_unlocked"))
                    {
                        ShowPaywallOverlay("backlog_page_unlocked",
                            LocalizationManager.Tr("Backlog Page"),
                            LocalizationManager.Tr("Organize and manage your game backlog"),
                            "img\\backlogdemo.jpg");
                        return;
                    }
                    // Acts as a toggle. A game with a backlog type that is not completed is
                    // removed. Any other game is added, including one whose backlog entry is
                    // already completed.
                    if (!string.IsNullOrEmpty(game.BacklogType) && !game.BacklogCompleted)
                        RemoveGameFromBacklog(game);
                    else
                        await AddGameToBacklog(game);
                    UpdateBacklogButtonState(game);
                }
            }
            catch (Exception ex)
            {
                CrashLogger.Breadcrumb($"PcGamesAddToBacklog_Click (suppressed): {ex.Message}");
            }
        }

        private async void PcGamesMarkAsComplete_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (GamesListControl.SelectedItem is GameData game)
                {
                    var svc = App.Services.GetService<EvmeRen.Services.Completion.CompletedGameService>();
                    // The completion lookup key prefers `ID` and falls back to `AppId`.
                    string sourceId = game.ID ?? game.AppId;
                    // If the completion service cannot be resolved, the game counts as not
                    // completed and the mark-complete flow runs.
                    bool alreadyCompleted = svc != null && await svc.IsAlreadyCompletedAsync(sourceId);

                    if (alreadyCompleted)
                    {
                        // Clicking while active = REMOVE
                        bool removed = await EvmeRen.Helpers.CompletionFlowHelper.RunRemoveCompletedFlowAsync(game, this);
                        // The button is refreshed only when the removal went through and the game
                        // is the one shown in the detail panel.
                        if (removed && _lastDetailPanelGame == game)
                            UpdateMarkCompleteButtonState(game);
                    }
                    else
                    {
                        // Metadata is filled in before mapping, so the seeded completion record
                        // starts from the fullest available game data.
                        await CompletionMetadataEnsurer.EnsureAsync(game);
                        var seeded = LibraryGameToCompletedMapper.FromGameData(game);
                        await EvmeRen.Helpers.CompletionFlowHelper.RunMarkCompleteFlowAsync(seeded, this, game, refreshTab: null);
                    }
                }
            }
            catch (Exception ex)
            {
                CrashLogger.Breadcrumb($"PcGamesMarkAsComplete_Click (suppressed): {ex.Message}");
            }
        }

        private GameData? ResolveContextMenuGame()
            => _ctxMenuGame ?? GamesListControl.SelectedItem as GameData;

        private void PcGamesSpeedrunThis_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var game = ResolveContextMenuGame();
                if (game != null)
                {
                    // The game is mapped to a speedrun target, and only that target's `Id` is
                    // passed on.
                    var id = EvmeRen.Services.Speedrun.SpeedrunTargetMapper.FromGame(game).Id;
                    SpeedrunThisTarget(id);
                }
            }
            catch (Exception ex)
            {
                CrashLogger.Breadcrumb($"PcGamesSpeedrunThis_Click (suppressed): {ex.Message}");
            }
        }

        private void PcGamesStreamThis_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var game = ResolveContextMenuGame();
                if (game == null) return;
                StreamThisTarget(game);
            }
            catch (Exception ex)
            {
                CrashLogger.Breadcrumb($"PcGamesStreamThis_Click (suppressed): {ex.Message}");
            }
        }

        private async void RunAsAdmin_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (GamesListControl.SelectedItem is GameData game)
                {
                    // Flips the flag and saves before notifying. The message is chosen from the
                    // new value.
                    game.RunAsAdmin = !game.RunAsAdmin;
                    await SaveGamesAsync();
                    ShowNotificationText(string.Format(
                        game.RunAsAdmin ? LocalizationManager.Tr("{0} will now launch as administrator") : LocalizationManager.Tr("{0} will no longer launch as administrator"),
                        game.Name));
                }
            }
            catch (Exception ex)
            {
                CrashLogger.Breadcrumb($"RunAsAdmin_Click (suppressed): {ex.Message}");
            }
        }

        private void PcGamesPlayOrInstall_Click(object sender, RoutedEventArgs e)
        {
            var game = GamesListControl.SelectedItem as GameData;
            if (game == null) return;
            // Only an exact, case-sensitive "INSTALLED" status launches the game. Any other status
            // starts an install whose task is discarded, and this handler has no catch around
            // either call.
            if (game.Status == "INSTALLED") LaunchGameNow(game);
            else _ = GameLaunchOrchestrator.InstallAsync(game, this);
        }
    }
}
