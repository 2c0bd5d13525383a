/*
 * Handles the game-level commands of the main window: launching, editing title, genre, release
 * date, description and executables, hiding, changing cover images, backlog and completion
 * toggles, list and grid selection, and opening the Retro page. Most handlers find the game from
 * `GamesListControl.SelectedItem`, `ViewModel.SelectedGame` or the sender's `DataContext`, then
 * hand the work to a service. They then persist with `SaveGamesAsync` and refresh the view through
 * `ApplyGamesFilter` or `PopulateDetailPanel`. Selection state is shared across handlers in fields
 * such as `_lastSelectedGameInListView`, `_lastDetailPanelGame`, `_lastSelectedBorder`,
 * `_pinnedSelectionGame` and `_launchCancelled`. The async void handlers catch their own
 * exceptions and record a breadcrumb, because an exception escaping an async void method would be
 * rethrown on the dispatcher.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using Forms = System.Windows.Forms;
using MediaPoint = System.Windows.Point;
using MediaBrushes = System.Windows.Media.Brushes;
using MediaColor = System.Windows.Media.Color;
using MediaPen = System.Windows.Media.Pen;
using EvmeRen.Models;
using Microsoft.Toolkit.Uwp.Notifications;
using System.Windows.Markup;
using System.Windows.Shapes;
using SkiaSharp;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using QRCoder;
using Windows.Media.Control;
using Windows.Storage.Streams;

namespace EvmeRen
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Finds the game from the sender's `DataContext` first, then from a path string in the
        /// `Tag` of a `Button` or `Border`. When the list view is showing, it selects the game and
        /// fills the detail panel before launching, so the panel shows the game being started.
        /// </summary>
        private void PlayGame_Click(object sender, RoutedEventArgs e)
        {
            // The null check lets other code call this handler directly with no event args;
            // marking the event handled stops the click from bubbling further up the visual tree.
            if (e != null) e.Handled = true;
            var game = (sender as FrameworkElement)?.DataContext as GameData;
            if (game == null)
            {
                // `as` binds tighter than `??`, so the `Border` tag is tried only when the sender
                // is not a `Button` or its tag is not a string.
                string path = (sender as Button)?.Tag as string ?? (sender as Border)?.Tag as string;
                // `FirstOrDefault` matches on `Path`, so if two games share a path the first one
                // in `ViewModel.Games` is launched.
                game = path != null ? ViewModel.Games.FirstOrDefault(g => g.Path == path) : null;
            }
            if (game == null) return;
            if (ViewModel.IsGamesListVisible)
            {
                _lastSelectedGameInListView = game;
                game.IsSelected = true;
                GamesListControl.SelectedItem = game;
                PopulateDetailPanel(game);
            }
            LaunchGameNow(game);
        }

        /// <summary>
        /// Renames the selected game through a dialog prefilled with its current name. A blank or
        /// unchanged entry ends the flow before any fee is charged, and a declined charge leaves
        /// the name as it was.
        /// </summary>
        private async void FixGameTitle_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var game = GamesListControl.SelectedItem as GameData;
                if (game != null)
                {
                    var dlg = new EvmeRen.Views.Dialogs.TextInputDialog(EvmeRen.Helpers.Localization.LocalizationManager.Tr("EDIT GAME NAME"), EvmeRen.Helpers.Localization.LocalizationManager.Tr("Enter new game name:"), game.Name, false)
                    {
                        Owner = this
                    };
                    // `ShowDialog` returns a nullable bool, so comparing to true treats both
                    // Cancel and a closed window as "no change".
                    if (dlg.ShowDialog() == true && !string.IsNullOrWhiteSpace(dlg.InputValue) && dlg.InputValue != game.Name)
                    {
                        if (!await EvmeRen.Services.Economy.ActionFeeService.TryChargeAsync(
                                EvmeRen.Services.Economy.ActionFeeService.EditGameTitle,
                                "edit_game_title", $"Edited title for '{game.Name}'")) return;

                        // The name is only assigned after the charge succeeds. Saving then runs
                        // before the list and panel are refreshed, so the refreshed UI reflects
                        // persisted data.
                        game.Name = dlg.InputValue;
                        await SaveGamesAsync();
                        // Each refresh is wrapped separately so a UI failure in one does not skip
                        // the other or the confirmation notification.
                        try { RefreshListItems(); } catch { }
                        try { if (CurrentDetailGame == game) PopulateDetailPanel(game); } catch { }
                        ShowNotificationText(string.Format(EvmeRen.Helpers.Localization.LocalizationManager.Tr("Updated game name to {0}"), dlg.InputValue));
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are only logged as a breadcrumb; the user gets no error message from
                // this handler.
                EvmeRen.Helpers.CrashLogger.Breadcrumb("FixGameTitle_Click (suppressed): " + ex.Message);
            }
        }

        private async void FixReleaseDate_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var game = GamesListControl.SelectedItem as GameData;
                if (game == null) return;
                // The service receives a notification callback and a save callback, so it decides
                // whether and when the library is persisted.
                await EvmeRen.Services.Data.GameService.EditReleaseDateAsync(game, msg => ShowNotificationText(msg), () => SaveGamesAsync());
            }
            catch (Exception ex) { EvmeRen.Helpers.CrashLogger.Breadcrumb("FixReleaseDate_Click (suppressed): " + ex.Message); }
        }

        private async void FetchMetadata_Click(object sender, RoutedEventArgs e)
        {
            // Same pattern as the other edit handlers: with no selection nothing happens, and
            // errors are logged rather than shown.
            try { var game = GamesListControl.SelectedItem as GameData; if (game != null) await FetchMetadataForSelectedGameAsync(game); } catch (Exception ex) { EvmeRen.Helpers.CrashLogger.Breadcrumb("FetchMetadata_Click (suppressed): " + ex.Message); }
        }

        /// <summary>
        /// The inline description editor works on the detail panel. The panel is therefore filled
        /// for this game first whenever it currently shows another game or none.
        /// </summary>
        private void FixDescription_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (GamesListControl.SelectedItem is not GameData game) return;

                bool detailsShown = CurrentDetailGame == game;
                if (!detailsShown)
                    PopulateDetailPanel(game);

                BeginDescriptionInlineEdit();
            }
            catch (Exception ex) { EvmeRen.Helpers.CrashLogger.Breadcrumb("FixDescription_Click (suppressed): " + ex.Message); }
        }

        private async void FixGenre_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var game = GamesListControl.SelectedItem as GameData;
                // Genre editing is done by the service, which gets callbacks for messages and
                // saving.
                if (game != null) await EvmeRen.Services.Data.GameService.EditGenreAsync(game, msg => ShowNotificationText(msg), () => SaveGamesAsync());
            }
            catch (Exception ex) { EvmeRen.Helpers.CrashLogger.Breadcrumb("FixGenre_Click (suppressed): " + ex.Message); }
        }

        private async void ChangeLaunchExe_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var game = GamesListControl.SelectedItem as GameData;
                // The window is passed as the owner for any dialog the service opens to pick the
                // launch executable.
                if (game != null) await EvmeRen.Services.Data.GameService.ChangeLaunchExeAsync(game, this, msg => ShowNotificationText(msg), () => SaveGamesAsync());
            }
            catch (Exception ex) { EvmeRen.Helpers.CrashLogger.Breadcrumb("ChangeLaunchExe_Click (suppressed): " + ex.Message); }
        }

        /// <summary>
        /// The confirmation dialog receives the game itself and edits it in place. Only an OK
        /// result leads to saving and reindexing.
        /// </summary>
        private async void ConfirmWatchTarget_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var game = GamesListControl.SelectedItem as GameData;
                if (game == null) return;

                var dlg = new EvmeRen.Views.Dialogs.ConfirmExecutableDialog(game) { Owner = this };
                if (dlg.ShowDialog() == true)
                {
                    // Persist + reindex.
                    await SaveGamesAsync();
                    // Reindexing follows the save so the process watcher picks up the newly
                    // confirmed target.
                    EvmeRen.Services.Data.GameService.ReindexProcessWatcher();
                    ShowNotificationText(string.Format(EvmeRen.Helpers.Localization.LocalizationManager.Tr("Updated watch target for {0}"), game.Name));
                }
            }
            catch (Exception ex)
            {
                EvmeRen.Helpers.CrashLogger.Breadcrumb("ConfirmWatchTarget_Click (suppressed): " + ex.Message);
            }
        }

        private async void ChangeUninstallExe_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var game = GamesListControl.SelectedItem as GameData;
                // Works like `ChangeLaunchExe_Click`, but for the uninstall executable.
                if (game != null) await EvmeRen.Services.Data.GameService.ChangeUninstallExeAsync(game, this, msg => ShowNotificationText(msg), () => SaveGamesAsync());
            }
            catch (Exception ex) { EvmeRen.Helpers.CrashLogger.Breadcrumb("ChangeUninstallExe_Click (suppressed): " + ex.Message); }
        }

        /// <summary>
        /// Toggles whether the game is hidden. Both branches save, re-run the games filter so the
        /// game leaves or rejoins the visible list, and update the search placeholders.
        /// </summary>
        private async void HideFromLibrary_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var game = GamesListControl.SelectedItem as GameData; if (game == null) return;
                // Restore path is free; hiding burns a delete-style fee.
                if (game.IsHidden)
                {
                    game.IsHidden = false; await SaveGamesAsync(); ApplyGamesFilter(); UpdateSearchPlaceholders();
                    ShowNotificationText(string.Format(EvmeRen.Helpers.Localization.LocalizationManager.Tr("Restored {0} to library"), game.Name));
                    return;
                }
                // The charge uses the delete-game fee and action key; if it returns false, the
                // game stays visible and nothing is saved.
                if (!await EvmeRen.Services.Economy.ActionFeeService.TryChargeAsync(
                        EvmeRen.Services.Economy.ActionFeeService.DeleteGame,
                        "delete_game", $"Hid '{game.Name}' from library")) return;
                game.IsHidden = true; await SaveGamesAsync(); ApplyGamesFilter(); UpdateSearchPlaceholders();
                ShowNotificationText(string.Format(EvmeRen.Helpers.Localization.LocalizationManager.Tr("Hid {0} from library"), game.Name));
            }
            catch (Exception ex) { EvmeRen.Helpers.CrashLogger.Breadcrumb("HideFromLibrary_Click (suppressed): " + ex.Message); }
        }

        /// <summary>
        /// Passing null to `BeginAnimation` removes any running opacity animation. Without that,
        /// the animated value would override the local `Opacity` set next. Resetting to 1 leaves a
        /// known value for the next time the overlay is shown.
        /// </summary>
        private void HideLaunchOverlay()
        {
            try
            {
                LaunchGameOverlay.BeginAnimation(OpacityProperty, null);
                LaunchGameOverlay.Opacity = 1;
                LaunchGameOverlay.Visibility = Visibility.Collapsed;
            }
            catch { }
        }

        /// <summary>Extract an itch.io zip install while animating the detail action label.</summary>
        private async Task ExtractItchZipWithLoadingAsync(GameData game)
        {
            // Show an animated "LOADING" label while we extract, then restore the
            // original label when we're done.
            string originalText = ViewModel.DetailGameActionText;
            // The token source only controls the label animation; extraction itself is not
            // cancellable from here.
            var loadingCts = new CancellationTokenSource();

            try
            {
                // The animation task is deliberately not awaited, so it runs alongside the
                // extraction and updates the action label until the token is cancelled.
                _ = AnimateLoadingLabelAsync(loadingCts.Token);
                string exe = await EvmeRen.Services.Platform.Itch.ItchZipExtractionService.ExtractAndResolveExeAsync(game);
                // Persist whatever the extraction resolved so the next launch can use it.
                if (!string.IsNullOrEmpty(exe))
                {
                    try { await SaveGamesAsync(); } catch { }
                }
            }
            catch (Exception ex)
            {
                EvmeRen.Helpers.CrashLogger.Breadcrumb($"ExtractItchZipWithLoadingAsync (suppressed): {ex.Message}");
            }
            finally
            {
                // Cancelling in `finally` stops the dots on success and on failure alike. The
                // original label text is then written back over the last animated value.
                loadingCts.Cancel();
                try { ViewModel.DetailGameActionText = originalText; } catch { }
            }
        }

        private async Task AnimateLoadingLabelAsync(CancellationToken token)
        {
            // The base text is localized once before the loop rather than on each tick.
            string loading = EvmeRen.Helpers.Localization.LocalizationManager.Tr("LOADING");
            int step = 0;
            try
            {
                while (!token.IsCancellationRequested)
                {
                    // `step % 4` cycles the dot count through 0, 1, 2, 3 and back to 0. At 350 ms
                    // per step, one full cycle such as "LOADING" to "LOADING..." takes 1.4 s.
                    string dots = new string('.', step % 4);
                    ViewModel.DetailGameActionText = loading + dots;
                    step++;
                    // Cancelling the token during this delay throws `OperationCanceledException`.
                    // The first catch swallows it, and the loop ends without writing the label
                    // again.
                    await Task.Delay(350, token);
                }
            }
            catch (OperationCanceledException) { }
            catch { }
        }

        /// <summary>
        /// Sends the launch down one of three paths. Itch games may need extraction or an exe
        /// prompt, native-store platforms go through `GameLaunchOrchestrator.PlayAsync`, and
        /// everything else goes through `GameService.LaunchGameAsync` with UI callbacks. Because it
        /// is public async void, callers cannot await the result; failures surface only as a hidden
        /// overlay and a notification.
        /// </summary>
        public async void LaunchGameNow(GameData game)
        {
            try
            {
                // The platform check is an exact, case-sensitive match on "itch", while the status
                // check below ignores case.
                if (game.Platform == "itch")
                {
                    // The installed status is read before any extraction, so extraction does not
                    // change which branch is taken below.
                    bool isInstalledItch = string.Equals(game.Status, "INSTALLED", StringComparison.OrdinalIgnoreCase);

                    // Zip install that hasn't been extracted yet: extract it first.
                    if (EvmeRen.Services.Platform.Itch.ItchZipExtractionService.NeedsExtraction(game))
                    {
                        await ExtractItchZipWithLoadingAsync(game);
                    }

                    // Installed but no valid exe: let the user pick one, then launch.
                    bool haveExe = !string.IsNullOrWhiteSpace(game.ExecutablePath) && File.Exists(game.ExecutablePath);
                    // An installed itch game without a usable exe triggers a prompt to pick one;
                    // every other itch case goes straight to `PlayAsync`.
                    if (isInstalledItch && !haveExe)
                    {
                        await EvmeRen.Services.Data.GameLaunchOrchestrator.PromptForExeAndLaunchAsync(game, this);
                        return;
                    }
                    await EvmeRen.Services.Data.GameLaunchOrchestrator.PlayAsync(game, this);
                    return;
                }

                // Delegate native-store launches to the orchestrator.
                if (game.Platform == "Epic" || game.Platform == "GOG" || game.IsXboxGame
                    || game.Platform == "Xbox" || game.Platform == "Valdemex" || game.Platform == "EA"
                    || game.Platform == "Battlenet" || game.Platform == "Riot" || game.Platform == "PSN")
                {
                    await EvmeRen.Services.Data.GameLaunchOrchestrator.PlayAsync(game, this);
                    return;
                }
                // The fade-in animation is built here but only started when the service invokes
                // the fade callback. This lets the service choose when the overlay appears.
                var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(300));

                // All on-screen effects are passed as callbacks: notification, list blur effect
                // set and clear, status text, logo, name, overlay visibility, progress value and
                // fade start. The last lambda reads `_launchCancelled` each time it is called, so
                // a later Stop click is seen during the launch.
                await EvmeRen.Services.Data.GameService.LaunchGameAsync(
                    game,
                    Dispatcher,
                    msg => ShowNotificationText(msg),
                    fx => GamesListControl.Effect = fx,
                    () => GamesListControl.Effect = null,
                    txt => ViewModel.StatusMessageText = txt,
                    img => { if (GameLaunchLogoImage != null) GameLaunchLogoImage.Source = img; },
                    name => GameLaunchNameText.Text = name,
                    visible =>
                    {
                        // Hiding goes through `HideLaunchOverlay` so any running fade is removed
                        // before the overlay collapses.
                        if (visible)
                            LaunchGameOverlay.Visibility = Visibility.Visible;
                        else
                            HideLaunchOverlay();
                    },
                    val => GameLaunchProgressBar.Value = val,
                    () => LaunchGameOverlay.BeginAnimation(OpacityProperty, fadeIn),
                    () => _launchCancelled
                );
            }
            catch (Exception ex)
            {
                // The overlay is hidden first so a failed launch does not leave it covering the
                // window.
                HideLaunchOverlay();
                EvmeRen.Helpers.CrashLogger.Breadcrumb($"LaunchGameNow (suppressed): {ex.Message}");
                try { ShowNotificationText(string.Format(EvmeRen.Helpers.Localization.LocalizationManager.Tr("Couldn't launch {0}"), game?.Name)); } catch { }
            }
        }

        /// <summary>
        /// Sets the flag polled by the cancellation callback given to `LaunchGameAsync`, and clears
        /// the overlay and status text at once instead of waiting for the launch code to react.
        /// </summary>
        private void GameLaunchStop_Click(object sender, RoutedEventArgs e)
        {
            _launchCancelled = true;
            HideLaunchOverlay();
            ViewModel.StatusMessageText = "";
        }

        /// <summary>
        /// The storage service returns a nullable result, and a null result leaves the game
        /// unchanged. The stored header path is always updated on success, but the detail art is
        /// replaced only when a new image object came back. This method has no try/catch, so
        /// exceptions reach the caller.
        /// </summary>
        private async Task ProcessSelectedHeaderImage(GameData game, string path)
        {
            var result = await EvmeRen.Services.Platform.ImageStorageService.ProcessSelectedHeaderImage(game, path);
            if (result.HasValue)
            {
                game.HeaderImagePath = result.Value.SavedPath;
                if (result.Value.NewImage != null) ViewModel.DetailGameArtSource = result.Value.NewImage;
                await SaveGamesAsync();
                RefreshListItems();
            }
        }

        private async void ChangeRowImage_Click(object sender, RoutedEventArgs e)
        {
            // `ProcessSelectedRowImage` is handed to the file dialog helper as the callback for
            // the chosen file.
            try { var game = GamesListControl.SelectedItem as GameData; if (game != null) await EvmeRen.Services.Platform.ImageStorageService.OpenCoverImageFileDialog(game, this, ProcessSelectedRowImage); } catch (Exception ex) { EvmeRen.Helpers.CrashLogger.Breadcrumb("ChangeRowImage_Click (suppressed): " + ex.Message); }
        }

        /// <summary>
        /// Adapter with the callback signature the dialog helper expects; it forwards to
        /// `ApplyRowImageAsync`.
        /// </summary>
        private Task ProcessSelectedRowImage(GameData game, string path) => ApplyRowImageAsync(game, path);

        /// <summary>
        /// Persist a user-chosen image as this game's row cover and save the library.
        /// </summary>
        internal async Task ApplyRowImageAsync(GameData game, string sourceImagePath)
        {
            // A null game or a blank path returns silently, with no notification.
            if (game == null || string.IsNullOrWhiteSpace(sourceImagePath)) return;
            try
            {
                // Saving the image runs on a thread-pool thread to keep file work off the UI
                // thread. `game.Name` is read on that thread, and the assignments after the await
                // run back on the calling context.
                var result = await Task.Run(() =>
                    EvmeRen.Services.Platform.ImageStorageService.SaveCustomRowImage(sourceImagePath, game.Name));
                if (!result.HasValue) return;
                // The relative path is what gets persisted; the image object is only for display
                // in the row.
                game.RowThumbnailPath = result.Value.RelativePath;
                game.RowThumbnail = result.Value.Image;
                await SaveGamesAsync();
                ShowNotificationText(string.Format(EvmeRen.Helpers.Localization.LocalizationManager.Tr("Row image updated for {0}"), game.Name));
            }
            catch (Exception ex) { EvmeRen.Helpers.CrashLogger.Breadcrumb("ApplyRowImageAsync (suppressed): " + ex.Message); }
        }

        /// <summary>
        /// Unlocking is checked first, and a locked feature shows the paywall overlay instead.
        /// After that the button toggles: a game with a backlog type that is not completed is
        /// removed, anything else is added.
        /// </summary>
        private async void DetailAddToBacklog_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!ViewModel.IsFeatureUnlocked("backlog_page_unlocked"))
                {
                    ShowPaywallOverlay("backlog_page_unlocked", EvmeRen.Helpers.Localization.LocalizationManager.Tr("Backlog Page"), EvmeRen.Helpers.Localization.LocalizationManager.Tr("Organize and manage your game backlog"), @"img\backlogdemo.jpg");
                    return;
                }

                var game = ViewModel.SelectedGame;
                if (game == null) return;

                // For example, `BacklogType` "x" with `BacklogCompleted` false is removed. A game
                // with `BacklogType` set and `BacklogCompleted` true is added again, and so is a
                // game with an empty type.
                if (!string.IsNullOrEmpty(game.BacklogType) && !game.BacklogCompleted)
                    RemoveGameFromBacklog(game);
                else
                    await AddGameToBacklog(game);

                // The label is recomputed from the game after the change, using the same condition
                // as the toggle.
                UpdateBacklogButtonState(game);
            }
            catch (Exception ex)
            {
                EvmeRen.Helpers.CrashLogger.Breadcrumb("DetailAddToBacklog_Click (suppressed): " + ex.Message);
            }
        }

        /// <summary>
        /// Toggles completion. `ID` is used as the lookup key, with `AppId` as the fallback. If the
        /// completion service is not registered, the game counts as not completed and the
        /// mark-complete flow runs.
        /// </summary>
        private async void DetailMarkCompleted_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var game = ViewModel.SelectedGame;
                if (game == null) return;

                var svc = EvmeRen.App.Services.GetService<EvmeRen.Services.Completion.CompletedGameService>();
                var sourceId = game.ID ?? game.AppId;
                var alreadyCompleted = svc != null && await svc.IsAlreadyCompletedAsync(sourceId);

                if (alreadyCompleted)
                {
                    // Already completed: run the remove-completion flow.
                    var removed = await EvmeRen.Helpers.CompletionFlowHelper.RunRemoveCompletedFlowAsync(game, this);
                    // The button is updated only when the flow reports a removal; cancelling the
                    // flow leaves it as it was.
                    if (removed) UpdateMarkCompleteButtonState(game);
                }
                else
                {
                    // Metadata is ensured before the game is mapped, so the seeded completion
                    // record is built from the game as it stands after that step.
                    await EvmeRen.Helpers.CompletionMetadataEnsurer.EnsureAsync(game);
                    var seeded = EvmeRen.Helpers.LibraryGameToCompletedMapper.FromGameData(game);
                    var completed = await EvmeRen.Helpers.CompletionFlowHelper.RunMarkCompleteFlowAsync(seeded, this, game);
                    // A null result means the mark-complete flow did not finish, so the button
                    // keeps its current state.
                    if (completed != null) UpdateMarkCompleteButtonState(game);
                }
            }
            catch (Exception ex)
            {
                EvmeRen.Helpers.CrashLogger.Breadcrumb("DetailMarkCompleted_Click (suppressed): " + ex.Message);
            }
        }

        private void DetailSpeedrunThis_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var game = ViewModel.SelectedGame;
                if (game == null) return;
                // Only the mapped target's `Id` is passed on to start the speedrun view.
                var target = EvmeRen.Services.Speedrun.SpeedrunTargetMapper.FromGame(game);
                SpeedrunThisTarget(target.Id);
            }
            catch (Exception ex) { EvmeRen.Helpers.CrashLogger.Breadcrumb("DetailSpeedrunThis_Click (suppressed): " + ex.Message); }
        }

        private void UpdateBacklogButtonState(GameData game)
        {
            // The condition matches the toggle in `DetailAddToBacklog_Click`, so the label always
            // names the action the next click will perform.
            ViewModel.DetailBacklogButtonText = (!string.IsNullOrEmpty(game.BacklogType) && !game.BacklogCompleted)
                ? EvmeRen.Helpers.Localization.LocalizationManager.Tr("REMOVE FROM BACKLOG")
                : EvmeRen.Helpers.Localization.LocalizationManager.Tr("ADD TO BACKLOG");
        }

        // ==================== DATA GRID SELECTION HANDLERS ====================

        private void GamesListControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selection events that arrive before initialization finishes are ignored, and
            // pinned-selection logic may reject the change before any state is touched.
            if (!_isInitializationComplete) return;
            if (RejectPinnedSelectionChange(e)) return;
            // Only the first added item is used, even if several were added in one event.
            if (e.AddedItems.Count > 0 && e.AddedItems[0] is GameData game)
            {
                _lastSelectedGameInDataGrid = game;
                ViewModel.SelectedGame = game;
                // Copy-platform click path: skip the debounced panel build.
                if (_openingPlatformCopyFromRow)
                    CancelPendingDetailPanelBuild();
                else
                    QueueDetailPanelBuild(game);
            }
            else if (e.RemovedItems.Count > 0)
            {
                // Clearing the selection also cancels any queued panel build, so a late build
                // cannot refill the panel after it is emptied.
                _lastSelectedGameInDataGrid = null;
                ViewModel.SelectedGame = null;
                CancelPendingDetailPanelBuild();
                PopulateDetailPanel(null);
            }
        }

        /// <summary>
        /// Unlike the main list, the backlog grid fills the detail panel at once with no debounce
        /// and also fills the account container. Deselecting clears the selection but leaves the
        /// panel as it was.
        /// </summary>
        private void BacklogDataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e == null) return;
            if (e.AddedItems.Count > 0 && e.AddedItems[0] is GameData game)
            {
                _lastSelectedGameInBacklogDataGrid = game;
                ViewModel.SelectedGame = game;
                PopulateDetailPanel(game);
                EvmeRen.Services.Data.GameDataService.PopulateAccountContainerFromGame(game, ViewModel);
            }
            else if (e.RemovedItems.Count > 0)
            {
                _lastSelectedGameInBacklogDataGrid = null;
                ViewModel.SelectedGame = null;
            }
        }

        // ==================== GAME GRID ITEM CLICK ====================

        private void GameGridItem_Click(object sender, MouseButtonEventArgs e)
        {
            // Marking the click handled stops it from reaching other mouse handlers higher in the
            // tree.
            e.Handled = true;

            if (!(sender is Border border) || !(border.DataContext is GameData game)) return;
            // Clicks on rows for which `IsRowReleasePaired` returns false are ignored.
            if (!IsRowReleasePaired(border)) return;

            // The focused container is recorded before the pinned check, so even a click that is
            // then ignored moves focus tracking to the games list.
            _focusedContainer = GamesListContainer;

            // Prev/Next navigation is pinned: clicking a row that isn't the pinned
            // game does nothing.
            if (_pinnedSelectionGame != null && !ReferenceEquals(game, _pinnedSelectionGame))
            {
                return;
            }

            // When the list view is not showing, a click opens the separate details window instead
            // of changing the selection.
            if (!ViewModel.IsGamesListVisible)
            {
                OpenGameDetailsWindow(game);
                return;
            }

            // Clicking the game that is already selected and shown in the panel acts as a
            // deselect: the highlight, selection flags, view model selection and panel are all
            // cleared.
            if (_lastSelectedGameInListView == game && _lastDetailPanelGame == game)
            {
                _lastSelectedBorder?.ClearValue(Border.BackgroundProperty);
                _lastSelectedBorder = null;
                _lastSelectedGameInListView = null;
                game.IsSelected = false;
                GamesListControl.SelectedItem = null;
                ViewModel.SelectedGame = null;
                if (_lastDetailPanelGame != null)
                    PopulateDetailPanel(null);
                return;
            }

            // `ClearValue` drops the local background set on the previous row so it falls back to
            // its style, and the new row gets the hover brush as its selected look.
            _lastSelectedBorder?.ClearValue(Border.BackgroundProperty);
            _lastSelectedBorder = border;
            border.Background = _hoverBrush;

            _lastSelectedGameInListView = game;
            game.IsSelected = true;
            GamesListControl.SelectedItem = game;
            ViewModel.SelectedGame = game;

            // The panel is rebuilt only when it shows a different game, which avoids redundant
            // rebuilds.
            if (_lastDetailPanelGame != game)
                PopulateDetailPanel(game);

            FocusGamesListRow(game);
            // The view is tracked only when the guard returns true for this game name.
            if (_activityTracker != null && EvmeRen.Services.Career.GameDetailsViewGuard.TryMarkViewedToday(game?.Name))
                _activityTracker.TrackChallengeOnly(ActivityType.GameDetailsViewed, game?.Name);
        }

        /// <summary>
        /// Scrolls once right away and again at Background priority. The second pass runs after
        /// higher-priority dispatcher work such as layout, so a row that had no container yet can
        /// still be brought into view.
        /// </summary>
        private void FocusGamesListRow(GameData game)
        {
            if (game == null || GamesListControl == null) return;

            ScrollSelectedRowIntoView(game);
            try
            {
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, (Action)(() => ScrollSelectedRowIntoView(game)));
            }
            catch { }
        }

        // ==================== HISTORY GAME GRID ITEM CLICK ====================

        private void HistoryGameGridItem_Click(object sender, MouseButtonEventArgs e)
        {
            // History clicks always open the details window, whatever the list view state.
            if (sender is Border border && border.DataContext is GameData game)
                OpenGameDetailsWindow(game);
        }

        // ==================== OPEN GAME DETAILS WINDOW ====================

        private void OpenGameDetailsWindow(GameData game)
        {
            // Only one details window is kept open, and an already loaded one is closed first. The
            // new window is stored after that close, so the old window's `Closed` handler, which
            // nulls the field, does not clear the new reference.
            if (_currentDetailsWindow?.IsLoaded == true)
                _currentDetailsWindow.Close();

            var win = new EvmeRen.Views.Windows.GameDetailsWindow(game)
            {
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            win.Closed += (_, _) => _currentDetailsWindow = null;
            _currentDetailsWindow = win;
            win.Show();
            // Uses the same view-tracking guard as a list click.
            if (_activityTracker != null && EvmeRen.Services.Career.GameDetailsViewGuard.TryMarkViewedToday(game?.Name))
                _activityTracker.TrackChallengeOnly(ActivityType.GameDetailsViewed, game?.Name);
        }

        private void ManuallyAddGames_Click(object sender, RoutedEventArgs e)
        {
            // Settings opens modally and is sent straight to its directories section before being
            // shown.
            var settingsWindow = new EvmeRen.Views.Windows.SettingsWindow(false, false, false)
            {
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            settingsWindow.NavigateToDirectories();
            settingsWindow.ShowDialog();
        }

        private void RetroButton_PreviewMouseDown(object sender, MouseButtonEventArgs e) { }

        /// <summary>
        /// Opens the Retro page. The previous page is saved, History thumbnails are released when
        /// leaving History, and ownership is then checked. A locked page is still loaded and shown,
        /// but blurred behind the paywall, and skips the entry animation and tour.
        /// </summary>
        internal async void Retro_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                EvmeRen.Helpers.Sfx.Navigation();
                if (FeatureBlocked("feature.retro", "Retro")) return;

            // The previous page is captured before anything else changes `ActivePage`.
            _previousPage = ViewModel.ActivePage;

            if (ViewModel.ActivePage == "History") DisposeHistoryThumbnails();

            var _ents = EvmeRen.App.Services.GetService<EvmeRen.Services.Economy.EntitlementsService>();
            bool unlocked = true;
            // Ownership is checked only when the entitlements service exists and its snapshot is
            // loaded. Otherwise, or if the check throws, `unlocked` stays true and the page opens
            // normally.
            if (_ents != null && _ents.IsSnapshotLoaded)
            {
                try { unlocked = await _ents.IsOwnedAsync("retro_page_unlocked"); } catch { unlocked = true; }
            }
            if (!unlocked)
            {
                EnsureRetroPageLoaded();
                ViewModel.IsRetroPaywallActive = true;
                // The blur on a locked visit is removed again on the unlocked path, so a later
                // unlocked visit does not show stale blur.
                if (RetroPageContent != null) RetroPageContent.Effect = new BlurEffect { Radius = 25 };
                ViewModel.ActivePage = "Retro";
                return;
            }

            // The display mode is reset only when the page opens unlocked.
            ViewModel.CurrentDisplayMode = "";
            EnsureRetroPageLoaded();
            ViewModel.IsRetroPaywallActive = false;
            if (RetroPageContent != null) RetroPageContent.Effect = null;
            ViewModel.ActivePage = "Retro";
            AnimatePageIn(RetroPageContainer, EvmeRen.Helpers.Animations.PageMotion.Direction.FadeUp);

            // Verify-time retro selection: open the requested ROM once the list has rows.
            var verifyRomTitle = EvmeRen.Helpers.Dev.VerifyDemoHooks.WantsRetroSelection();
            // Polls every 400 ms until the ROM is selected or 30 failed tries have passed, about
            // 12 s. Because of short-circuiting, a successful selection does not increment the
            // counter.
            if (verifyRomTitle != null)
            {
                int verifyTries = 0;
                var verifyTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
                verifyTimer.Tick += (_, _) =>
                {
                    bool done = RetroPageContent?.VerifySelectRomByTitle(verifyRomTitle) == true || ++verifyTries >= 30;
                    if (done) verifyTimer.Stop();
                };
                verifyTimer.Start();
            }

                // Skip the tour while the retro welcome is blocking.
                if (RetroPageContent != null && !RetroPageContent.IsRetroWelcomeBlocking)
                    ShowPageTourIfNeeded("RETRO", BuildRetroSteps);
            }
            catch (Exception ex)
            {
                // Failures go to the navigation crash log, and the user sees a retry message.
                LogNavCrash("Retro_Click", ex);
                try { ShowNotificationText(EvmeRen.Helpers.Localization.LocalizationManager.Tr("Retro page failed to open. Please try again.")); } catch { }
            }
        }

        private void StopButton_Click(object sender, RoutedEventArgs e)
        {
            // Sets the flag that the game-adding work reads to stop. The "STOPPED" status is
            // cleared after 2 s by a one-shot timer that stops itself on its first tick.
            shouldStopAdding = true;
            ViewModel.StatusMessageText = EvmeRen.Helpers.Localization.LocalizationManager.Tr("STOPPED");
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            timer.Tick += (_, _) => { ViewModel.StatusMessageText = ""; timer.Stop(); };
            timer.Start();
        }

        internal void RefreshListItems()
        {
            // Refreshing the list means re-running the current filter, which rebuilds the visible
            // items from the game data.
            ApplyGamesFilter();
        }
    }
}
