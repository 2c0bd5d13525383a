/*
 * Drives the retro library page's bulk-selection mode, game removal, deletion from disk, overlay
 * chaining and filter, group and search input, mostly by calling into the RetroPageViewModel held
 * in _viewModel. Bulk actions read the view model's current selection, confirm with a dark message
 * box, change each game through the library service, then exit bulk mode and refresh the games.
 * Removing from the library charges an action fee first, then hides and persists each game and
 * blocklists its ROM. Deleting from disk removes the files, blocklists the ROM and drops the entry
 * from the library. Overlay events are wired once, lazily, on the first game-details open, so
 * Edit, Media Manager and Remove choices flow back into these removal and refresh methods.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using EvmeRen;
using System.IO;
using EvmeRen.ViewModels.Retro;
using EvmeRen.Models.Retro;
using EvmeRen.Services.Retro;
using EvmeRen.Controls.Retro;

namespace EvmeRen.Views.Retro
{
    public partial class RetroPage : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Maximum number of titles listed in the bulk-remove confirmation; any further titles are
        /// summarised as a count.
        /// </summary>
        private const int BulkRemoveNamePreview = 12;
        /// <summary>
        /// Guards WireOverlays so the overlay event handlers are attached only once.
        /// </summary>
        private bool _overlaysWired = false;
        /// <summary>
        /// View mode saved when grouping forced a switch to List, restored and cleared when
        /// grouping is turned off; null means nothing to restore.
        /// </summary>
        private RetroViewMode? _viewBeforeGrouping = null;
        private RetroPageViewModel _viewModel;
        private int _coverflowIndex;
        private bool _isInitialized;
        private bool _viewReady;
        private Border _selectedTileBorder;
        private bool _released;
        private bool _filterGateWired;
        private bool _metadataRefreshWired;
        private bool _fanartFrontIsB;
        private int _fanartRequest;
        private string _fanartCurrentPath = null;
        private bool _restoringSort;
        private RomImportWizardViewModel _activeImportVm = null;
        private bool _importAggregatorWired;
        private RetroSettingsView? _retroSettingsOverlay;

        // Custom sidebar drag state
        private System.Windows.Point _sysDragStart;
        private SidebarItem _sysDragItem;
        private Button _sysDragButton;
        private bool _sysDragging;
        private bool _sysJustDragged;
        private static IConsoleArtResolver _coverflowArtResolver;
        private static System.Windows.Media.Imaging.BitmapImage _evmeRenMark;
        private const string CoverflowCacheKeyPrefix = "retrocoverflow::";
        // Decode widths per coverflow component (Y-axis aspect preserved automatically)
        private const int CoverDecodeWidth = 360;     // 4:3 or 16:9 screenshot
        private const int BoxFrontDecodeWidth = 420;  // matches measured 3:4 box front proportions
        private const int BoxBackDecodeWidth = 300;
        private const int BoxSpineDecodeHeight = 600;
        // Persisted per-system box opening angle (shared across game refreshes).
        private static System.Windows.Threading.DispatcherTimer _boxAngleSaveTimer;

        // Coalesce OnCoverflowSelectionChanged bursts into a single refresh per dispatcher pass
        // — keyboard auto-repeat can enqueue 20+ events for the same Render message.
        private bool _coverflowRefreshQueued;
        // Id of the last refreshed coverflow anchor entry.
        private string _coverflowAnchorId;


        // ── Bulk-mode (Select) ───────────────────────────────────────────
        private int _bulkAnchor = -1;

        // Bulk-mode UI strings resolve through LocalizationManager (see
        // the Localization project `Retro_Bulk_*` keys). Resolved per-call so a language
        // switch picks up the new culture without a restart.
        private static string BulkTr(string key)
            => EvmeRen.Helpers.Localization.LocalizationManager.Tr(key);

        /// <summary>
        /// Enters/exits bulk mode.
        /// </summary>
        private void SelectToggle_Click(object sender, RoutedEventArgs e)
        {
            // Toggles bulk mode but does not reset _bulkAnchor or move focus; ToggleBulkMode does
            // both on entry.
            if (_viewModel == null) return;
            if (_viewModel.IsBulkMode) _viewModel.ExitBulkMode();
            else _viewModel.EnterBulkMode();
        }

        /// <summary>
        /// Enters bulk mode (or exits if already in it, which drops the selection),
        /// resets the keyboard anchor and focuses the visible list or grid.
        /// </summary>
        public void ToggleBulkMode()
        {
            if (_viewModel == null) return;
            // Exiting returns early, so the anchor reset and focus below only happen when entering
            // bulk mode.
            if (_viewModel.IsBulkMode) { _viewModel.ExitBulkMode(); return; }
            _viewModel.EnterBulkMode();
            // -1 means no anchor yet, so the first keyboard selection in this session starts fresh
            // instead of extending an old range.
            _bulkAnchor = -1;
            try
            {
                // Prefers the list when it is visible, otherwise the grid, otherwise nothing;
                // focusing the visible control lets BulkList_PreviewKeyDown receive keys straight
                // away.
                System.Windows.Controls.ItemsControl bc = ListViewScroller != null && ListViewScroller.IsVisible ? ListViewScroller : GridViewScroller != null && GridViewScroller.IsVisible ? GridViewScroller : (System.Windows.Controls.ItemsControl)null;
                bc?.Focus();
            }
            catch { }
        }

        /// <summary>
        /// Keyboard-only multi-select, GATED to Power User. While in bulk mode (and the
        /// gate is active) keys go to the bulk keyboard controller.
        /// </summary>
        private void BulkList_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (_viewModel == null || !_viewModel.IsBulkMode) return;
            EvmeRen.Services.Economy.PowerUserGate pug =
                App.Services?.GetService<EvmeRen.Services.Economy.PowerUserGate>();
            // When the gate service is missing or inactive the event is left unhandled, so keys
            // fall through to normal list or grid handling.
            if (pug == null || !pug.IsActive) return;
            // The controller receives _bulkAnchor by reference, so any anchor it sets carries over
            // to the next key press.
            EvmeRen.Helpers.Input.BulkKeyboardController.Handle(
                sender as System.Windows.Controls.ItemsControl, e, ref _bulkAnchor);
        }

        private void BulkDone_Click(object sender, RoutedEventArgs e)
        {
            _viewModel?.ExitBulkMode();
        }

        private async void BulkRemoveFromLibrary_Click(object sender, RoutedEventArgs e)
        {
            if (_viewModel == null) return;
            // An empty selection returns before the confirmation, so no fee is ever charged for
            // nothing.
            List<RetroGame> selection = _viewModel.CurrentBulkSelection();
            if (selection.Count == 0) return;
            // Destructive → confirm, naming what will go.
            long fee = EvmeRen.Services.Economy.ActionFeeService.DeleteGame;
            string names = BuildRemovalNamePreview(selection);
            MessageBoxResult confirm = EvmeRen.Views.Dialogs.DarkMessageBox.Show(
                string.Format(BulkTr("Retro_Bulk_ConfirmRemove"), selection.Count, fee) + "\n\n" + names,
                BulkTr("Retro_Bulk_RemoveTitle"),
                MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (confirm != MessageBoxResult.Yes) return;
            // If the charge fails the method returns while still in bulk mode, with the selection
            // intact.
            if (!await EvmeRen.Services.Economy.ActionFeeService.TryChargeAsync(
                fee, "delete_game", $"Removed {selection.Count} game(s) from library (bulk)"))
                return;
            int removed = 0;
            try
            {
                // Hide, then blocklist — so a dismissed ROM can't be re-imported by
                // the next scan.
                foreach (RetroGame g in selection)
                {
                    // Games are processed in order; an exception stops the loop, leaving the
                    // remaining games untouched while the refresh below still runs.
                    await HideAndBlocklistAsync(g);
                    removed++;
                }
            }
            catch (Exception ex)
            {
                EvmeRen.Helpers.CrashLogger.Breadcrumb("RetroPage.BulkRemoveFromLibrary (suppressed): " + ex.Message);
            }
            // Cleanup runs whether or not the loop finished: leave bulk mode, drop hidden games
            // from the view, reload, and recount the sidebar.
            _viewModel.ExitBulkMode();
            _viewModel.RemoveHiddenFromView();
            _viewModel.RefreshGames(false);
            _viewModel.Sidebar.UpdateCounts();
        }

        private static string BuildRemovalNamePreview(List<RetroGame> selection)
        {
            // Example: 15 selected games give 12 bulleted title lines plus a final line "…  (+3)";
            // with exactly 12 the remaining count is 0 and no suffix is added.
            IEnumerable<string> top = selection.Take(BulkRemoveNamePreview).Select(g => "•  " + g.Title);
            string text = string.Join("\n", top);
            int remaining = selection.Count - BulkRemoveNamePreview;
            if (remaining > 0) text += $"\n…  (+{remaining})";
            return text;
        }

        private void BulkSelectAll_Click(object sender, RoutedEventArgs e)
        {
            _viewModel?.ToggleSelectAll();
        }

        /// <summary>
        /// Builds the contextual menu for the bulk selection.
        /// Holds all actions that operate on multi-selections (Remove, Mark Complete, Add Tag).
        /// Title strings carry the live selection count so the user knows what they're about to do.
        /// </summary>
        internal System.Windows.Controls.ContextMenu BuildBulkContextMenu()
        {
            // The count is read once when the menu is built, so the headers only show the
            // selection at that moment; the menu must be rebuilt to show a new count.
            int n = _viewModel?.CurrentBulkSelection().Count ?? 0;

            var menu = new System.Windows.Controls.ContextMenu();
            var rmItem = new System.Windows.Controls.MenuItem
            {
                Header = "✖  " + string.Format("{0} ({1})", BulkTr("Retro_Bulk_RemoveFromLibrary"), n)
            };
            // Each item forwards to the same handler as its button, so menu and buttons share the
            // confirmation and fee logic.
            rmItem.Click += (s, ev) => BulkRemoveFromLibrary_Click(s, ev);
            var completeItem = new System.Windows.Controls.MenuItem
            {
                Header = "✅  " + string.Format("{0} ({1})", BulkTr("Retro_Bulk_MarkComplete"), n)
            };
            completeItem.Click += (s, ev) => BulkMarkComplete_Click(s, ev);
            var tagItem = new System.Windows.Controls.MenuItem
            {
                Header = "🏷  " + string.Format("{0} ({1})", BulkTr("Retro_Bulk_AddTag"), n)
            };
            tagItem.Click += (s, ev) => BulkAddTag_Click(s, ev);

            menu.Items.Add(rmItem);
            menu.Items.Add(completeItem);
            menu.Items.Add(tagItem);
            return menu;
        }

        private async void BulkMarkComplete_Click(object sender, RoutedEventArgs e)
        {
            if (_viewModel == null) return;
            List<RetroGame> selection = _viewModel.CurrentBulkSelection();
            // Returns before any dialog when nothing is selected.
            if (selection.Count == 0) return;
            MessageBoxResult resultx = EvmeRen.Views.Dialogs.DarkMessageBox.Show(
                string.Format(BulkTr("Retro_Bulk_ConfirmMarkComplete"), (object)selection.Count),
                BulkTr("Retro_Bulk_MarkCompleteTitle"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            if (resultx != MessageBoxResult.Yes) return;

            // Used as owner for the completion flow; with no window the method returns while still
            // in bulk mode and nothing is changed.
            Window window = Window.GetWindow((DependencyObject)this);
            if (window == null) return;

            EvmeRen.Services.Completion.CompletedGameService completedSvc = App.Services.GetService<EvmeRen.Services.Completion.CompletedGameService>();
            IRomLibraryService lib = App.Services.GetService<IRomLibraryService>();

            int completed = 0;
            try
            {
                foreach (RetroGame g in selection)
                {
                    // Skips games already flagged complete or already known to the completion
                    // service, so the flow never runs twice for one game.
                    if (g.Completed || (completedSvc != null && completedSvc.IsAlreadyCompleted(g.Id)))
                        continue;

                    EvmeRen.Models.CompletedGame seeded = EvmeRen.Helpers.LibraryGameToCompletedMapper.FromRetroGame(g);
                    EvmeRen.Models.CompletedGame result = await EvmeRen.Helpers.CompletionFlowHelper.RunMarkCompleteFlowAsync(
                        seeded, window, null, g);
                    // A null result counts as not completed: the game is left unchanged and not
                    // counted.
                    if (result != null)
                    {
                        g.Completed = true;
                        // Without a library service the Completed flag is set only on the
                        // in-memory object.
                        if (lib != null) await lib.AddOrUpdateGameAsync(g);
                        completed++;
                    }
                }
            }
            catch (Exception ex)
            {
                EvmeRen.Helpers.CrashLogger.Breadcrumb("RetroPage.BulkMarkComplete (suppressed): " + ex.Message);
            }
            // An exception in the loop still reaches here, and the summary reports only the games
            // completed before it.
            _viewModel.ExitBulkMode();
            _viewModel.RefreshGames(false);

            EvmeRen.Views.Dialogs.DarkMessageBox.Show(
                string.Format(BulkTr("Retro_Bulk_MarkedComplete"), (object)completed),
                BulkTr("Retro_Bulk_MarkCompleteTitle"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        private async void BulkAddTag_Click(object sender, RoutedEventArgs e)
        {
            if (_viewModel == null) return;
            List<RetroGame> selection = _viewModel.CurrentBulkSelection();
            if (selection.Count == 0) return;

            EvmeRen.Views.Dialogs.TextInputDialog dlg = new EvmeRen.Views.Dialogs.TextInputDialog(
                BulkTr("Retro_Bulk_AddTagTitle"),
                string.Format(BulkTr("Retro_Bulk_AddTagPrompt"), (object)selection.Count),
                "",
                multiline: false)
            {
                Owner = Window.GetWindow((DependencyObject)this)
            };
            bool? dr = dlg.ShowDialog();
            // A cancelled or closed dialog gives false or null, and both return without changes.
            if (!dr.GetValueOrDefault()) return;

            // Example: input " rpg, " trims to "rpg," and then to "rpg"; an input of ",," becomes
            // empty and the method returns.
            string tag = (dlg.InputValue ?? string.Empty).Trim().Trim(',');
            if (string.IsNullOrWhiteSpace(tag)) return;

            IRomLibraryService lib = App.Services.GetService<IRomLibraryService>();
            int tagged = 0;
            try
            {
                foreach (RetroGame g in selection)
                {
                    // The duplicate check ignores case, so "RPG" is not added to a game that
                    // already has "rpg".
                    bool alreadyHas = System.Linq.Enumerable.Contains(
                                          (IEnumerable<string>)g.CustomTags, tag,
                                          StringComparer.OrdinalIgnoreCase);
                    if (alreadyHas) continue;

                    // A new list is built instead of changing CustomTags in place, then persisted
                    // through SetTagsAsync, or assigned directly when there is no library service.
                    List<string> tags = new List<string>(g.CustomTags) { tag };
                    if (lib != null) await lib.SetTagsAsync(g.Id, tags);
                    else g.CustomTags = tags;
                    tagged++;
                }
            }
            catch (Exception ex)
            {
                EvmeRen.Helpers.CrashLogger.Breadcrumb("RetroPage.BulkAddTag (suppressed): " + ex.Message);
            }
            _viewModel.ExitBulkMode();
            _viewModel.RefreshGames(false);

            EvmeRen.Views.Dialogs.DarkMessageBox.Show(
                string.Format(BulkTr("Retro_Bulk_Tagged"), (object)tagged),
                BulkTr("Retro_Bulk_AddTagTitle"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        // ── Context menu builder ─────────────────────────────────────────────

        private static string CtxTr(string key)
            => EvmeRen.Helpers.Localization.LocalizationManager.Tr(key);

        /// <summary>
        /// Does nothing when the main window is not a MainWindow, and swallows any exception from
        /// showing the text.
        /// </summary>
        private static void ShowRetroNotice(string message)
        {
            try
            {
                (System.Windows.Application.Current?.MainWindow as MainWindow)?.ShowNotificationText(message);
            }
            catch { }
        }

        // ── Game details overlay OPEN glue ──────────────────────────────────
        // Wires the retro overlays together (Details > Edit, Details >
        // Media Manager, the Remove-from-Library flow).
        // Called lazily on first overlay open.

        private void WireOverlays()
        {
            // Without this guard every details open would add another set of handlers, so one
            // Remove choice would run the removal, and charge its fee, several times.
            if (_overlaysWired) return;
            _overlaysWired = true;

            GameDetailsOverlay.EditRequested        += (s, game) => OpenEditMetadata(game);
            GameDetailsOverlay.MediaManagerRequested += (s, game) => OpenMediaManager(game);
            GameDetailsOverlay.GameRemoved          += (s, e) =>
            {
                // Drop the removed game from the view, then refresh so it is
                // hidden immediately.
                _viewModel?.RemoveHiddenFromView();
                // The view model's SelectedGame is reopened in details after an edit save or a
                // media manager close, so those overlays return to the game they came from.
                _viewModel?.RefreshGames(false);
            };

            EditMetadataOverlay.Saved += (s, e) =>
            {
                _viewModel?.RefreshGames(false);
                if (_viewModel?.SelectedGame != null)
                    GameDetailsOverlay.Open(_viewModel.SelectedGame);
            };

            MediaManagerOverlay.CloseRequested += (s, e) =>
            {
                _viewModel?.RefreshGames(false);
                if (_viewModel?.SelectedGame != null)
                    GameDetailsOverlay.Open(_viewModel.SelectedGame);
            };

            RemoveFromLibraryOverlay.Resolved += async (s, args) =>
            {
                switch (args.Choice)
                {
                    // Library removal is handled here; a disk delete first goes through a second
                    // confirmation overlay, and Cancel does nothing.
                    case RemoveChoice.RemoveFromLibrary:
                        await RemoveFromLibraryAsync(args.Game);
                        break;
                    case RemoveChoice.DeleteFromDisk:
                        DeleteFromDiskConfirmOverlay.Open(args.Game);
                        break;
                    case RemoveChoice.Cancel:
                        break;
                }
            };

            DeleteFromDiskConfirmOverlay.Resolved += async (s, args) =>
            {
                if (args.Confirmed) await DeleteFromDiskAsync(args.Game);
            };
        }

        /// <summary>
        /// Returns true only after the fee is paid and the primary game and its twins are hidden; a
        /// failed charge or any exception returns false.
        /// </summary>
        private async Task<bool> RemoveFromLibraryAsync(RetroGame game)
        {
            try
            {
                // Removing a ROM from the library costs a fee, charged BEFORE any hiding.
                if (!await EvmeRen.Services.Economy.ActionFeeService.TryChargeAsync(
                        EvmeRen.Services.Economy.ActionFeeService.DeleteGame,
                        "delete_game", $"Removed '{game.Title}' from library"))
                    return false;

                // Hide the game AND remember the ROM so per-platform imports never
                // resurrect it.
                await HideAndBlocklistAsync(game);
                // Hide ALL other visible library entries that share the
                // primary's RomPath (e.g. extracted M3U discs).
                IRomLibraryService? ums = App.Services.GetService<IRomLibraryService>();
                // Entries with no RomPath are never matched as twins, so blank paths do not hide
                // unrelated games.
                if (ums != null && !string.IsNullOrWhiteSpace(game.RomPath))
                {
                    foreach (RetroGame twin in ums.Games)
                    {
                        // Reference comparison skips the primary itself; already-hidden twins are
                        // skipped too, so they are not written again.
                        if (ReferenceEquals(twin, game)) continue;
                        if (!twin.Hidden
                            && !string.IsNullOrWhiteSpace(twin.RomPath)
                            && string.Equals(twin.RomPath, game.RomPath, StringComparison.OrdinalIgnoreCase))
                            await HideAndBlocklistAsync(twin);
                    }
                }
                // Like the bulk path, this drops hidden games from the view, reloads and recounts
                // the sidebar.
                _viewModel?.RemoveHiddenFromView();
                _viewModel?.RefreshGames(false);
                _viewModel?.Sidebar.UpdateCounts();
                return true;
            }
            catch (Exception ex)
            {
                EvmeRen.Helpers.CrashLogger.Breadcrumb("RemoveFromLibraryAsync (suppressed): " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Hides and persists the game, then blocklists its ROM so a dismissed ROM
        /// cannot be re-imported by the next scan.
        /// </summary>
        private async Task HideAndBlocklistAsync(RetroGame game)
        {
            // Hide + persist FIRST — even a blocklist write failure must not leave
            // the game visible.
            game.Hidden = true;
            // Without a library service the hidden flag stays in memory only, and the blocklist is
            // still updated below.
            IRomLibraryService lib = App.Services.GetService<IRomLibraryService>();
            if (lib != null)
                await lib.AddOrUpdateGameAsync(game);

            IRemovedRomService removed = App.Services.GetService<IRemovedRomService>();
            await EvmeRen.Helpers.Retro.RemovedRomBlocklist.BlockAsync(removed, game);
        }

        private async Task DeleteFromDiskAsync(RetroGame game)
        {
            try
            {
                // Collects the main ROM path, any additional ROM paths and the M3U path; Distinct
                // removes repeats so no path is deleted twice.
                var paths = new List<string>();
                if (!string.IsNullOrEmpty(game.RomPath)) paths.Add(game.RomPath);
                if (game.AdditionalRomPaths != null) paths.AddRange(game.AdditionalRomPaths);
                // M3U/CHD-multi entries store the M3U path here — and extracted M3U
                // discs share the same M3uPath — so one delete removes the playlist
                // WITH all its discs (deduped) instead of leaking disc siblings.
                if (!string.IsNullOrEmpty(game.M3uPath)) paths.Add(game.M3uPath);

                foreach (string path in paths.Distinct())
                {
                    // Each file is deleted on its own; a missing file is skipped and a failed
                    // delete is logged without stopping the others.
                    try { if (File.Exists(path)) File.Delete(path); }
                    catch (Exception ex)
                    {
                        EvmeRen.Helpers.CrashLogger.Breadcrumb($"DeleteFromDisk file '{path}' (suppressed): " + ex.Message);
                    }
                }

                // Blocklist the ROM too, so the next per-platform import doesn't
                // re-discover and resurrect it (same reasoning as RemoveFromLibraryAsync).
                IRemovedRomService removed = App.Services.GetService<IRemovedRomService>();
                // The blocklist entry is written even if some files could not be deleted.
                await EvmeRen.Helpers.Retro.RemovedRomBlocklist.BlockAsync(removed, game);

                // Hide it too, then drop it from the library.
                game.Hidden = true;
                IRomLibraryService lib = App.Services.GetService<IRomLibraryService>();
                // Unlike library removal, this removes the entry through RemoveGameAsync instead
                // of persisting it as hidden.
                if (lib != null)
                    await lib.RemoveGameAsync(game.Id);

                _viewModel?.RefreshGames(false);
                _viewModel?.Sidebar.UpdateCounts();
            }
            catch (Exception ex)
            {
                EvmeRen.Helpers.CrashLogger.Breadcrumb("DeleteFromDiskAsync (suppressed): " + ex.Message);
            }
        }

        // ── Open helpers ────

        internal void OpenGameDetails(RetroGame game)
        {
            // Wiring must happen before the overlay opens so its events already have handlers;
            // SelectedGame is set so the edit and media handlers can reopen this game.
            WireOverlays();
            _viewModel.SelectedGame = game;
            GameDetailsOverlay.Open(game);
        }

        /// <summary>
        /// Opened from the details overlay's EditRequested event; saving triggers a refresh and
        /// reopens details for the selected game.
        /// </summary>
        private void OpenEditMetadata(RetroGame game)
        {
            EditMetadataOverlay.Open(game);
        }

        private void OpenMediaManager(RetroGame game)
        {
            MediaManagerOverlay.Open(game);
        }

        // ── Filter / Group event handlers ───────────────────────────────────

        private void FilterBar_FiltersChanged(object sender, EvmeRen.Controls.Retro.FilterChangedEventArgs e)
        {
            // Null filters become an empty list, and the group-by value is reread from the filter
            // bar so both settings are applied together in one refresh.
            if (_viewModel == null) return;
            _viewModel.ActiveFilters = e.ActiveFilters ?? new System.Collections.Generic.List<string>();
            _viewModel.GroupBy = FilterBar.GetGroupBy();
            _viewModel.RefreshGames(true);
        }

        /// <summary>
        /// Filters are reread from the filter bar so the refresh below applies the current filters
        /// together with the new grouping.
        /// </summary>
        private void FilterBar_GroupByChanged(object sender, string groupBy)
        {
            if (_viewModel == null) return;
            _viewModel.GroupBy = groupBy;
            _viewModel.ActiveFilters = FilterBar.GetActiveFilters();

            // Group ON -> force List view if the current view is neither List nor Banners
            // Group OFF -> restore previous view
            bool isGrouping = !string.IsNullOrEmpty(groupBy) && !string.Equals(groupBy, "none", StringComparison.OrdinalIgnoreCase);
            RetroViewMode currentMode = _viewModel.ViewMode;
            bool isBlockedView = !(currentMode == RetroViewMode.List
                              || currentMode == RetroViewMode.Banners);

            // Example: in a mode other than List or Banners, choosing a group saves that mode and
            // switches to List; changing to another group keeps the saved mode because List is not
            // blocked; choosing "none" restores the saved mode and clears it.
            if (isGrouping && isBlockedView)
            {
                // Starting a group in List or Banners saves nothing, so turning grouping off
                // leaves the view unchanged.
                _viewBeforeGrouping = currentMode;
                _viewModel.SetViewModeWithoutPersisting(RetroViewMode.List);
            }
            else if (!isGrouping && _viewBeforeGrouping.HasValue)
            {
                _viewModel.SetViewModeWithoutPersisting(_viewBeforeGrouping.Value);
                _viewBeforeGrouping = null;
            }
            _viewModel.RefreshGames(true);
        }

        /// <summary>
        /// Parses the search box text with the shared search query parser and applies
        /// its qualifiers as advanced filters and the rest as free search text.
        /// </summary>
        internal void ApplySearchWithAdvancedSyntax(string searchText)
        {
            if (_viewModel == null) return;

            // Qualifiers go to AdvancedFilters and the rest to SearchText; this method does not
            // call RefreshGames itself.
            EvmeRen.Helpers.ParsedSearchQuery parsed = EvmeRen.Helpers.SearchQueryParser.Parse(searchText);

            // Null parsed filters are stored as an empty list.
            _viewModel.AdvancedFilters = parsed.Filters ?? new List<string>();
            _viewModel.SearchText = parsed.FreeText;
        }

        /// <summary>
        /// Applies chips and grouping straight away without the view-mode switching done in
        /// FilterBar_GroupByChanged.
        /// </summary>
        private void ApplyFilterChips(List<string> filters, string groupBy)
        {
            if (_viewModel == null) return;
            _viewModel.ActiveFilters = filters ?? new List<string>();
            _viewModel.GroupBy = groupBy;
            _viewModel.RefreshGames(true);
        }

        // ── Context menu helpers ─────────────────────────────────────────────

        private Separator CtxSep() => new Separator
        {
            Style = (Style)System.Windows.Application.Current.FindResource("CtxSep")
        };
    }
}
