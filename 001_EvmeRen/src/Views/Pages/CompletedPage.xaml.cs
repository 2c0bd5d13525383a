/*
 * Runs the completed-games page: once the page loads, it resolves CompletedGameService and
 * CompletedStatsService, builds a CompletedPageViewModel around them, and turns the view model's
 * events into UI work such as button captions, the detail-panel slide and the undo toast. Mouse,
 * keyboard and context-menu handlers find the target record (the right-clicked row, else
 * SelectedGame) and either run a view-model command or follow confirm, charge through
 * ActionFeeService, clone, then save through UpdateGameAsync. The bulk edit, move and collection
 * actions work on CurrentBulkSelection and end with ExitBulkMode. Export reads the filtered
 * GamesView and writes CSV or xlsx, with a retry loop on write failure. Four more tab view-models
 * are created after the first records load and refreshed once each, the first time their tab is
 * selected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using EvmeRen.ViewModels;
using EvmeRen.Models;
using EvmeRen.Services.Completion;
using EvmeRen.Services.Data;
using EvmeRen.Services.Retro;
using EvmeRen.Views.Dialogs;

namespace EvmeRen.Views.Pages
{
    // ============================================================
    //  Completed-games page code-behind: records list, add box,
    //  bulk actions, export, and the stats / charts / recap /
    //  milestones tabs.
    // ============================================================
    public partial class CompletedPage : UserControl
    {
        /// <summary>
        /// Raised only by Ctx_RateGame_Click, after the rating dialog is accepted and the record
        /// has been saved; the argument is the same CompletedGame instance the dialog was given,
        /// not a clone.
        /// </summary>
        public event EventHandler<CompletedGame>? GameRated;

        /// <summary>
        /// Anchor row index passed by ref to BulkKeyboardController.Handle so range selections have
        /// a fixed end; -1 means no anchor, and ToggleBulkMode sets it back to -1 each time bulk
        /// mode is entered so a range from an earlier session is not reused.
        /// </summary>
        private int _bulkAnchor = -1;
        /// <summary>
        /// Reentrancy flag: while it is true, QuickFilter_Changed ignores toggle events, so
        /// IsChecked writes made in code by ApplySavedViewPrefs and UncheckQuickFilters do not flow
        /// back into the view model's filter properties.
        /// </summary>
        private bool _restoringViewPrefs;
        /// <summary>
        /// Stays null until CompletedPage_Loaded resolves both services. Almost every handler
        /// returns early while it is null, and once it is set it also stops a later Loaded event
        /// from building a second view model and subscribing its events twice.
        /// </summary>
        private CompletedPageViewModel? _viewModel;
        /// <summary>
        /// The four tab view-models are created only after the records' first LoadDataAsync
        /// finishes, then bound to their tab's DataContext; EnsureTabLoaded reaches them through
        /// null-conditional calls.
        /// </summary>
        private EvmeRen.ViewModels.Completed.CompletedStatsViewModel? _statsVm;
        private EvmeRen.ViewModels.Completed.CompletedChartsViewModel? _chartsVm;
        private EvmeRen.ViewModels.Completed.CompletedRecapViewModel? _recapVm;
        private EvmeRen.ViewModels.Completed.CompletedMilestonesViewModel? _milestonesVm;
        /// <summary>
        /// True while the page is hidden and the view model has been told to ReleaseForHide; it
        /// pairs each release with one RehydrateForShow and keeps repeated hide notifications from
        /// releasing twice.
        /// </summary>
        private bool _released;

        public CompletedPage()
        {
            InitializeComponent();
            // Loaded can fire again when the control is put back into the visual tree; the
            // handler's _viewModel check lets only the first successful run build state.
            Loaded += CompletedPage_Loaded;
            IsVisibleChanged += CompletedPage_IsVisibleChanged;
            // These two captions are built in code with string.Format from localized templates,
            // not bound in XAML, so they must be re-stamped here whenever the language changes.
            Helpers.Localization.LocalizationRefresh.OnLanguageChanged(this, () =>
            {
                RefreshEditButtonCaption();
                RefreshRemoveButtonCaptions();
            });
        }

        private void CompletedPage_IsVisibleChanged(object? sender, DependencyPropertyChangedEventArgs e)
        {
            // Hide and show are paired: every hide closes the add dropdown, but only the first
            // hide after a show releases view-model resources, and a show rehydrates only if a
            // release happened. Example: hide, hide, show gives one ReleaseForHide and one
            // RehydrateForShow. Any exception is swallowed so a visibility change cannot crash the
            // page.
            try
            {
                if (_viewModel is null) return;
                // NewValue arrives boxed; anything other than a boxed true is treated as hidden.
                bool nowVisible = e.NewValue is bool b && b;

                if (!nowVisible)
                {
                    // The dropdown is closed before the _released check so a popup cannot stay
                    // open over a hidden page, even on a repeated hide.
                    _viewModel.IsAddDropdownOpen = false;
                    if (_released) return;
                    _released = true;
                    _viewModel.ReleaseForHide();
                    return;
                }

                // A show with no earlier release, such as the first show after Loaded, has nothing
                // to rehydrate.
                if (!_released) return;
                _released = false;
                // _released is already false when rehydration runs, so if it throws, the next hide
                // still releases again instead of being skipped.
                try { _viewModel.RehydrateForShow(); } catch { }
            }
            catch { }
        }

        private async void CompletedPage_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Only the first successful load builds the view model; later Loaded events return
                // here.
                if (_viewModel != null) return;

                // If either service cannot be resolved, the page stays without a view model and
                // every handler's null guard turns it into a no-op.
                var gameService = App.Services.GetService<CompletedGameService>();
                var statsService = App.Services.GetService<CompletedStatsService>();
                if (gameService == null || statsService == null) return;

                // SnapshotLibrary and SnapshotRetro are passed as delegates, not lists, so the
                // view model takes a fresh copy of the library and ROM catalogue each time it
                // calls them.
                _viewModel = new CompletedPageViewModel(gameService, statsService,
                    SnapshotLibrary, SnapshotRetro);
                DataContext = _viewModel;

                // These subscriptions run once, because this block only runs while _viewModel was
                // null.
                _viewModel.FiltersCleared += OnFiltersCleared;
                _viewModel.RemovalCompleted += OnRemovalCompleted;
                // Restore the user's sort/quick-filter choices BEFORE the
                // first load, so the initial query is already in their
                // chosen view rather than flashing the defaults.
                ApplySavedViewPrefs();

                // Reconcile this account's completions with the server.
                // Fire-and-forget: a slow or absent network must not hold
                // up opening the records.
                gameService.ReconcileFromServerAsync();

                // Captions are stamped before the first load; with no selection yet, RemoveBtn is
                // priced with For(null) and BulkRemoveBtn falls back to the Standard fee.
                RefreshRemoveButtonCaptions();
                RefreshEditButtonCaption();

                // Dispatcher.Invoke runs UpdateEmptyState on the UI thread synchronously; when the
                // change is raised on the UI thread it simply runs inline. This subscription is on
                // the collection instance that exists at this moment.
                _viewModel.CompletedGames.CollectionChanged +=
                    (_, _) => Dispatcher.Invoke(UpdateEmptyState);
                // A replaced CompletedGames collection raises PropertyChanged instead of
                // CollectionChanged on the old instance; this handler covers that case.
                _viewModel.PropertyChanged += (_, args) =>
                {
                    if (args.PropertyName == nameof(CompletedPageViewModel.CompletedGames))
                    {
                        Dispatcher.Invoke(UpdateEmptyState);
                    }
                };
                _viewModel.EditRequested += OnEditRequested;
                // The detail panel animates open or closed whenever IsDetailPanelOpen changes. The
                // remove captions are re-priced when the selection, the checked count or bulk mode
                // changes, because the removal fee depends on which records are targeted.
                _viewModel.PropertyChanged += (_, args) =>
                {
                    if (args.PropertyName == nameof(CompletedPageViewModel.IsDetailPanelOpen))
                        Dispatcher.Invoke(() => AnimateDetailPanel(_viewModel.IsDetailPanelOpen));
                    if (args.PropertyName == nameof(CompletedPageViewModel.SelectedGame)
                        || args.PropertyName == nameof(CompletedPageViewModel.BulkSelectedCount)
                        || args.PropertyName == nameof(CompletedPageViewModel.IsBulkMode))
                        Dispatcher.Invoke(RefreshRemoveButtonCaptions);
                };

                // The records tab loads first; the tab view-models below are only created after
                // this await finishes, back on the UI thread.
                await _viewModel.LoadDataAsync();
                UpdateEmptyState();

                // The other tabs' view-models are created here; their
                // data load is gated behind tab selection so the Records
                // tab paints first.
                _statsVm       = new EvmeRen.ViewModels.Completed.CompletedStatsViewModel(gameService, statsService);
                _chartsVm      = new EvmeRen.ViewModels.Completed.CompletedChartsViewModel(gameService);
                _recapVm       = new EvmeRen.ViewModels.Completed.CompletedRecapViewModel(gameService);
                _milestonesVm  = new EvmeRen.ViewModels.Completed.CompletedMilestonesViewModel(gameService);

                // Each tab panel binds to its own view-model, separate from the page's DataContext
                // set above.
                StatsTab.DataContext       = _statsVm;
                ChartsTab.DataContext      = _chartsVm;
                RecapTab.DataContext       = _recapVm;
                MilestonesTab.DataContext  = _milestonesVm;

                // Brings the tab bar and lazy load in line with whatever SelectedTab the view
                // model starts on; for RECORDS, EnsureTabLoaded only notes the tab as loaded.
                UpdateTabBarVisuals(_viewModel.SelectedTab);
                EnsureTabLoaded(_viewModel.SelectedTab);
            }
            catch { /* VM construction shouldn't crash the page */ }
        }

        /// <summary>XAML is static, so the button labels don't track
        /// the language switch on their own. Re-stamp them when
        /// OnLanguageChanged fires.</summary>
        private void RefreshEditButtonCaption()
        {
            // The edit fee is the fixed ActionFeeService.EditCompletion value, placed into the {0}
            // of the localized template; any failure is logged as a breadcrumb and the old caption
            // stays.
            try
            {
                if (EditBtn != null)
                    EditBtn.Content = string.Format(
                        Helpers.Localization.LocalizationManager.Tr("CompletedPage_EditButtonFee"),
                        Services.Economy.ActionFeeService.EditCompletion);
            }
            catch (Exception ex) { Helpers.CrashLogger.Breadcrumb("CompletedPage.RefreshEditButtonCaption (suppressed): " + ex.Message); }
        }

        private void RefreshRemoveButtonCaptions()
        {
            // RemoveBtn is priced for the selected record with CompletionRemovalFee.For.
            // BulkRemoveBtn prices the checked set with ForBatch, or shows the Standard fee when
            // nothing is checked, so the caption still names a price. A fee of zero or less
            // switches either button to the free label.
            try
            {
                if (RemoveBtn != null)
                {
                    // For receives null when there is no view model or no selected record.
                    var coin = Services.Economy.CompletionRemovalFee.For(_viewModel?.SelectedGame);
                    RemoveBtn.Content = coin > 0
                        ? string.Format(Helpers.Localization.LocalizationManager.Tr("CompletedPage_RemoveButtonFee"), coin)
                        : Helpers.Localization.LocalizationManager.Tr("🗑 REMOVE  ·  FREE");
                }
                if (BulkRemoveBtn != null)
                {
                    // sel is null before the view model exists, which also takes the Standard
                    // branch.
                    var sel = _viewModel?.CurrentBulkSelection();
                    var coin = (sel == null || sel.Count == 0)
                        ? Services.Economy.CompletionRemovalFee.Standard
                        : Services.Economy.CompletionRemovalFee.ForBatch(sel);
                    BulkRemoveBtn.Content = coin > 0
                        ? string.Format(Helpers.Localization.LocalizationManager.Tr("CompletedPage_RemoveButtonFee"), coin)
                        : Helpers.Localization.LocalizationManager.Tr("🗑 REMOVE  ·  FREE");
                }
            }
            catch (Exception ex) { Helpers.CrashLogger.Breadcrumb("CompletedPage.RefreshRemoveButtonCaptions (suppressed): " + ex.Message); }
        }

        // ========================================================
        //  SEARCH BOX ×: wipe the text and put the caret straight
        //  back in.
        // ========================================================
        private void CompletedSearchClear_Click(object sender, RoutedEventArgs e)
        {
            if (_viewModel is null) return;
            // Focus goes back to the search box so the user can type again without clicking.
            _viewModel.SearchText = string.Empty;
            SearchBox?.Focus();
        }

        // ========================================================
        //  ADD BOX × / ▼ / Add Manually
        // ========================================================
        private void AddSearchClear_Click(object sender, RoutedEventArgs e)
        {
            if (_viewModel is null) return;
            // Clears only the add-box text; the dropdown state is left to the view model.
            _viewModel.AddSearchText = string.Empty;
            AddSearchBox?.Focus();
        }

        private void AddBrowseArrow_Click(object sender, RoutedEventArgs e)
        {
            if (_viewModel is null) return;
            // Focus returns to the add box so the Up, Down, Enter and Escape handling in
            // AddSearchBox_PreviewKeyDown keeps working after the arrow click.
            _viewModel.ToggleAddBrowse();
            AddSearchBox?.Focus();
        }

        private async void AddManually_Click(object sender, RoutedEventArgs e)
        {
            if (_viewModel is null) return;
            // The owning window is passed so any dialog the view model opens has this page's
            // window as its owner.
            await _viewModel.AddManualCompletionAsync(Window.GetWindow(this));
        }

        // ========================================================
        //  KEYBOARD on the ADD box: Down/Up walk the suggestion
        //  rows, Enter commits the highlighted row (nothing
        //  highlighted: nothing happens), Escape clears the text
        //  and closes the popup.
        // ========================================================
        private void AddSearchBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Both the view model and the results list must exist; otherwise every key goes on to
            // the text box untouched.
            if (_viewModel is null || AddResultsList is null) return;

            switch (e.Key)
            {
                case Key.Down:
                    // Down clamps and does not wrap. Example with 5 rows: from SelectedIndex -1 it
                    // selects 0, from 2 it selects 3, and from 4 it stays at 4 because of
                    // Math.Min.
                    if ((AddResultsList.Items.Count) == 0) break;
                    AddResultsList.SelectedIndex = AddResultsList.SelectedIndex < 0
                        ? 0
                        : Math.Min(AddResultsList.SelectedIndex + 1, AddResultsList.Items.Count - 1);
                    AddResultsList.ScrollIntoView(AddResultsList.SelectedItem);
                    // Marking the key handled keeps it from reaching the text box as well.
                    e.Handled = true;
                    break;
                case Key.Up:
                    if ((AddResultsList.Items.Count) == 0) break;
                    // Up also clamps: from -1 or 0 it selects 0 instead of wrapping to the end,
                    // and from 3 it selects 2.
                    AddResultsList.SelectedIndex = AddResultsList.SelectedIndex <= 0
                        ? 0
                        : AddResultsList.SelectedIndex - 1;
                    AddResultsList.ScrollIntoView(AddResultsList.SelectedItem);
                    e.Handled = true;
                    break;
                case Key.Enter:
                    // Enter acts only on a highlighted CompletedAddCandidate; with nothing
                    // highlighted, e.Handled stays false and the key routes on as usual.
                    var chosen = AddResultsList.SelectedItem as CompletedAddCandidate;
                    if (chosen != null)
                    {
                        e.Handled = true;
                        // Fire-and-forget by design: awaiting inside the
                        // handler would re-enter on a repeated Enter.
                        _viewModel.CommitAddCandidateAsync(chosen, Window.GetWindow(this));
                    }
                    // nothing highlighted → let Enter do nothing at all.
                    break;
                // Escape both clears the typed text and closes the dropdown, and is consumed so
                // nothing else reacts to it.
                case Key.Escape:
                    _viewModel.AddSearchText = string.Empty;
                    _viewModel.IsAddDropdownOpen = false;
                    e.Handled = true;
                    break;
            }
        }

        private async void AddResultRow_Click(object sender, MouseButtonEventArgs e)
        {
            // A click that lands outside any row, such as padding or the scrollbar, gives no
            // ListBoxItem, so candidate stays null and the click is not handled.
            if (_viewModel is null || AddResultsList is null) return;
            // Walk up from the click target to the row container, then
            // to its DataContext - which IS the candidate.
            var originalSource = e.OriginalSource as DependencyObject;
            var row = ItemsControl.ContainerFromElement(AddResultsList, originalSource)
                as ListBoxItem;
            object? dataContext = row?.DataContext;
            var candidate = dataContext as CompletedAddCandidate;
            if (candidate is null) return;

            // Handled is set before the await, because only the synchronous part of an async void
            // handler can affect event routing.
            e.Handled = true;
            await _viewModel.CommitAddCandidateAsync(candidate, Window.GetWindow(this));
        }

        private void AddSearchBox_LostFocus(object sender, RoutedEventArgs e)
        {
            // Losing focus never commits a candidate; it can only close the dropdown.
            if (_viewModel is null) return;

            // No commit on focus-out. Just close the suggestions -
            // unless the click is heading INTO the popup or the
            // browse arrow, in which case the popup stays.
            bool focusMovedToPopup =
                (AddResultsPopup != null && AddResultsPopup.IsMouseOver)
                || (AddResultsList != null && AddResultsList.IsKeyboardFocusWithin);
            if (focusMovedToPopup) return;
            // A click on the browse arrow is left to AddBrowseArrow_Click, which decides the popup
            // state itself through ToggleAddBrowse.
            if (AddBrowseArrowButton?.IsMouseOver == true) return;

            _viewModel.IsAddDropdownOpen = false;
        }

        /// <summary>
        /// Shorthand for LocalizationManager.Tr; the keys passed in this file are sometimes
        /// resource ids and sometimes English display text, and both go through unchanged.
        /// </summary>
        private static string Tr(string key) => Helpers.Localization.LocalizationManager.Tr(key);

        private void SelectToggle_Click(object sender, RoutedEventArgs e)
        {
            // Unlike ToggleBulkMode, this button path neither resets _bulkAnchor nor moves focus
            // to the records list.
            if (_viewModel is null) return;
            // Toggle, not one-way: a user who clicked the button expects
            // the same button to undo it.
            if (_viewModel.IsBulkMode) _viewModel.ExitBulkMode();
            else _viewModel.EnterBulkMode();
        }

        /// <summary>Enters or leaves bulk-selection mode; entering
        /// puts the keyboard focus on the records list.</summary>
        public void ToggleBulkMode()
        {
            // Public entry point for switching bulk mode from outside the page; leaving bulk mode
            // returns at once, before the anchor reset and focus step.
            if (_viewModel is null) return;
            if (_viewModel.IsBulkMode)
            {
                _viewModel.ExitBulkMode();
                return;
            }
            _viewModel.EnterBulkMode();
            // A fresh bulk session starts with no anchor, so the first shift-range key has no
            // stale start row.
            _bulkAnchor = -1;
            // Focus goes to the list so its PreviewKeyDown, and so BulkList_PreviewKeyDown,
            // receives the next keys.
            try { GameListBox?.Focus(); } catch { /* best-effort */ }
        }

        /// <summary>Delete removes the selection first; in bulk mode,
        /// with the power-user gate active, the remaining keys go to
        /// the bulk keyboard controller.</summary>
        private void BulkList_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Delete is checked first. CompletedList_PreviewKeyDown_Delete is async void but sets
            // e.Handled before its first await, so the check on the next line already sees whether
            // Delete was taken.
            CompletedList_PreviewKeyDown_Delete(sender, e);
            if (e.Handled) return;

            if (_viewModel is null) return;
            if (!_viewModel.IsBulkMode) return;

            // The gate is resolved on each key press; with no gate service or an inactive gate,
            // the extra bulk keys fall through to the ListBox's default handling.
            var gate = App.Services?.GetService<Services.Economy.PowerUserGate>();
            if (gate is null || !gate.IsActive) return;
            Helpers.Input.BulkKeyboardController.Handle(
                GameListBox, e, ref _bulkAnchor);
        }

        private void BulkDone_Click(object sender, RoutedEventArgs e)
        {
            // These bulk toolbar handlers only forward to the view model; the null-conditional
            // makes them no-ops before the page has loaded.
            _viewModel?.ExitBulkMode();
        }

        private void BulkSelectAll_Click(object sender, RoutedEventArgs e)
        {
            _viewModel?.SelectAllVisible();
        }

        private void BulkInvert_Click(object sender, RoutedEventArgs e)
        {
            _viewModel?.InvertSelectionVisible();
        }

        private void BulkClearSelection_Click(object sender, RoutedEventArgs e)
        {
            _viewModel?.ClearSelection();
        }

        private async void BulkRemove_Click(object sender, RoutedEventArgs e)
        {
            if (_viewModel is null) return;
            try
            {
                // Removal and its pricing are left to the view model; any exception is logged as a
                // breadcrumb instead of reaching the dispatcher.
                await _viewModel.BulkRemoveSelectedAsync();
            }
            catch (Exception ex)
            {
                Helpers.CrashLogger.Breadcrumb($"CompletedPage.BulkRemove (suppressed): {ex.Message}");
            }
        }

        /// <summary>Apply one difficulty / region / 100% change to
        /// every selected record.</summary>
        private async void BulkEdit_Click(object sender, RoutedEventArgs e)
        {
            if (_viewModel is null) return;
            try
            {
                // The selection is read once, before the modal dialog opens, and that same list is
                // used for the confirm count and the loop.
                var selection = _viewModel.CurrentBulkSelection();
                if (selection.Count == 0) return;

                var owner = Window.GetWindow(this);
                var dlg = new BulkEditCompletionsDialog(selection.Count) { Owner = owner };
                // Both a true dialog result and the dialog's Confirmed flag are required; either
                // missing ends the action before any prompt or charge.
                if (dlg.ShowDialog() != true || !dlg.Confirmed) return;

                // ONE charge for the whole batch, priced like a
                // single edit.
                var fee = Services.Economy.ActionFeeService.EditCompletion;
                var confirm = DarkMessageBox.Show(
                    string.Format(Tr("Apply these changes to {0} record(s)?"), selection.Count)
                    + "\n\n" + string.Format(Tr("This costs {0} CR."), fee),
                    Tr("EDIT SELECTED RECORDS"),
                    MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (confirm != MessageBoxResult.Yes) return;
                // A refused or failed charge ends the action before any record is touched.
                if (!await Services.Economy.ActionFeeService.TryChargeAsync(
                        fee, "edit_completion", "Edited completion records (bulk)")) return;

                int changed = 0;
                foreach (var g in selection)
                {
                    try
                    {
                        // Each record is cloned so cached rows stay unchanged until saved. Only
                        // the fields the dialog set (non-null, or HasValue for the 100% flag) are
                        // overwritten, so a field left blank keeps each record's own value.
                        var updated = CloneGame(g);
                        if (dlg.NewDifficulty is not null) updated.Difficulty = dlg.NewDifficulty;
                        if (dlg.NewRegion is not null)     updated.Region = dlg.NewRegion;
                        if (dlg.NewHundredPercent.HasValue) updated.HundredPercent = dlg.NewHundredPercent.Value;
                        await UpdateGameAsync(updated);
                        // changed counts only saves that completed; a record that throws is logged
                        // and the loop moves on, so the reported count can be lower than the
                        // selection count while the single fee has already been taken.
                        changed++;
                    }
                    catch (Exception ex)
                    {
                        Helpers.CrashLogger.Breadcrumb($"CompletedPage.BulkEdit '{g.Id}' (suppressed): {ex.Message}");
                    }
                }

                // Bulk mode is left after the loop and before the summary, so the list is back in
                // normal mode when the message appears.
                _viewModel.ExitBulkMode();

                DarkMessageBox.Show(
                    string.Format(Tr("Updated {0} record(s)."), changed),
                    Tr("EDIT SELECTED RECORDS"),
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                Helpers.CrashLogger.Breadcrumb($"CompletedPage.BulkEdit (suppressed): {ex.Message}");
            }
        }

        /// <summary>Send every selected record to the backlog, one at a
        /// time through the shell's existing single-record move.</summary>
        private void BulkMoveToBacklog_Click(object sender, RoutedEventArgs e)
        {
            // Moving to the backlog has no fee; it goes through the shell's single-record
            // MoveCompletedGameToBacklog once per checked record.
            if (_viewModel is null) return;
            var selection = _viewModel.CurrentBulkSelection();
            if (selection.Count == 0) return;

            // Without a MainWindow host the action quietly does nothing, even before the confirm
            // prompt.
            if (Window.GetWindow(this) is not MainWindow mw) return;
            if (!ConfirmBulk(string.Format(Tr("Completed_Bulk_ConfirmMoveBacklog"),
                selection.Count))) return;

            int moved = 0;
            // moved counts only the records for which the shell reported true.
            foreach (var g in selection)
                if (mw.MoveCompletedGameToBacklog(g)) moved++;

            _viewModel.ExitBulkMode();
            DarkMessageBox.Show(string.Format(Tr("Completed_Bulk_MovedToBacklog"), moved),
                Tr("Completed_Bulk_MoveToBacklog"), MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        /// <summary>Offer the custom collections as a menu; picking one
        /// adds every selected record to it.</summary>
        private void BulkAddToCollection_Click(object sender, RoutedEventArgs e)
        {
            if (_viewModel is null) return;
            var selection = _viewModel.CurrentBulkSelection();
            if (selection.Count == 0) return;

            try
            {
                // The collections are fetched synchronously with GetAwaiter().GetResult(), so the
                // menu can be built and opened inside this click handler.
                var collections = HistoryDataService.GetCustomCollectionsAsync().GetAwaiter().GetResult();
                if (collections == null || collections.Count == 0)
                {
                    DarkMessageBox.Show(Tr("Completed_Bulk_NoCollections"),
                        Tr("Completed_Bulk_AddToCollection"), MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }

                var menu = new ContextMenu();
                foreach (var c in collections)
                {
                    // The collection Id rides in Tag; the child handler reads it back and acts
                    // only when it is a string.
                    var item = new MenuItem { Header = c.Name, Tag = c.Id };
                    item.Click += Ctx_AddCompletedToCollectionChild_Click;
                    menu.Items.Add(item);
                }

                // When the sender is an element, the menu opens just below it; otherwise it uses
                // the ContextMenu's default placement.
                if (sender is FrameworkElement fe)
                {
                    menu.PlacementTarget = fe;
                    menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
                }
                menu.IsOpen = true;
            }
            catch (Exception ex)
            {
                Helpers.CrashLogger.Breadcrumb($"CompletedPage.BulkAddToCollection (suppressed): {ex.Message}");
            }
        }

        private async void Ctx_AddCompletedToCollectionChild_Click(object sender, RoutedEventArgs e)
        {
            if (_viewModel is null) return;
            // The target collection comes from the clicked item's Tag, set when
            // BulkAddToCollection_Click built the menu.
            if (sender is not MenuItem mi || mi.Tag is not string collectionId) return;
            if (Window.GetWindow(this) is not MainWindow mw) return;

            // The selection is read again when the collection is picked, not when the menu was
            // opened.
            var selection = _viewModel.CurrentBulkSelection();
            if (selection.Count == 0) return;

            int added = 0;
            foreach (var g in selection)
            {
                await mw.AddCompletedGameToCollectionAsync(g, collectionId);
                // added counts each awaited call that returned without throwing; the shell
                // method's outcome is not inspected.
                added++;
            }
            _viewModel.ExitBulkMode();
            DarkMessageBox.Show(string.Format(Tr("Completed_Bulk_AddedToCollection"), added),
                Tr("Completed_Bulk_AddToCollection"), MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        /// <summary>Toggle a row's checkbox when the user clicks the
        /// row body in bulk mode.</summary>
        private void CompletedRow_PreviewLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // As a Preview handler this runs before the ListBox's own selection handling; outside
            // bulk mode it does nothing and the click selects the row as usual.
            if (_viewModel is null || !_viewModel.IsBulkMode) return;
            if (sender is not FrameworkElement fe
                || fe.DataContext is not CompletedGame game) return;

            // Let a click on the checkbox itself resolve through the
            // CheckBox's own two-way binding. Otherwise this handler
            // would flip the value and the binding would immediately
            // flip it back.
            if (IsInsideCheckBox(e.OriginalSource as DependencyObject))
            {
                return;
            }

            // Handled stops the ListBox from also treating the click as a selection change once
            // the checkbox state is flipped.
            game.IsBulkSelected = !game.IsBulkSelected;
            e.Handled = true;
        }

        private static bool IsInsideCheckBox(DependencyObject? source)
        {
            // Walks up the visual tree from the clicked element to the root. Example: a click on
            // the check mark's inner Border climbs to its CheckBox and returns true; a click on
            // the title text reaches the root without meeting one and returns false.
            while (source != null)
            {
                if (source is CheckBox)
                {
                    return true;
                }
                source = System.Windows.Media.VisualTreeHelper.GetParent(source);
            }
            return false;
        }

        // ========================================================
        //  Completed row context menu: price the Remove item and
        //  label the Rate item for the row under the menu.
        // ========================================================
        private void CompletedRowContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            if (sender is not ContextMenu menu) return;

            // The menu is passed as the sender; a ContextMenu takes its DataContext from its
            // placement target, so this resolves the right-clicked row's record for the pulse
            // items.
            ApplyCompletedPulseMenuState(menu, menu);

            // bulkCount is non-zero only in bulk mode, so the batch pricing and disabled items
            // below apply only there.
            int bulkCount = (_viewModel?.IsBulkMode ?? false) ? _viewModel.BulkSelectedCount : 0;
            long removeFee;
            // Batch pricing starts at two checked records. Example: bulk mode with exactly one
            // checked gives bulkCount 1, so the single-row path prices the right-clicked row.
            if (bulkCount > 1)
            {
                // A batch is priced as a whole.
                removeFee = Services.Economy.CompletionRemovalFee.ForBatch(
                    _viewModel?.CurrentBulkSelection());
            }
            else
            {
                // Price the row that was right-clicked (the menu target);
                // fall back to the detail selection for the keyboard
                // context-menu key.
                var rowUnderMenu = (menu.PlacementTarget as FrameworkElement)?.DataContext as CompletedGame;
                var feeTarget = rowUnderMenu ?? _viewModel?.SelectedGame;
                removeFee = Services.Economy.CompletionRemovalFee.For(feeTarget);
            }

            // Items are recognised by Tag: "rate" and "remove" get new headers, and every other
            // MenuItem is disabled while more than one record is checked.
            foreach (var item in menu.Items.OfType<MenuItem>())
            {
                switch (item.Tag as string)
                {
                    case "rate":
                    {
                        item.IsEnabled = bulkCount <= 1;
                        if (bulkCount <= 1)
                        {
                            // Key the rating on the row that was right-
                            // clicked (the menu target), NOT a stale
                            // detail-panel selection.
                            var row = (menu.PlacementTarget as FrameworkElement)?.DataContext as CompletedGame;
                            var rated = row ?? _viewModel?.SelectedGame;
                            // An empty result from ToPersonalRating gives the plain "RATE THIS
                            // GAME" header; otherwise the current score is appended as stars/10.
                            string stars = Helpers.GameRatingMirror.ToPersonalRating(rated?.Rating);
                            item.Header = string.IsNullOrEmpty(stars)
                                ? "⭐  " + Tr("RATE THIS GAME")
                                : "⭐  " + Tr("RATE THIS GAME") + "  ·  " + stars + "/10";
                        }
                        break;
                    }
                    case "remove":
                        // Same zero-or-less rule as the remove buttons: any positive fee is shown
                        // in CR, otherwise the item says free; batch headers also show the record
                        // count.
                        if (removeFee > 0)
                        {
                            item.Header = bulkCount > 1
                                ? string.Format(Tr("REMOVE {0} FROM COMPLETED  ·  {1} CR TOTAL"), bulkCount, removeFee)
                                : string.Format(Tr("REMOVE FROM COMPLETED  ·  {0} CR"), removeFee);
                        }
                        else
                        {
                            item.Header = bulkCount > 1
                                ? string.Format(Tr("REMOVE {0} FROM COMPLETED  ·  FREE"), bulkCount)
                                : Tr("REMOVE FROM COMPLETED  ·  FREE");
                        }
                        break;
                    default:
                        item.IsEnabled = bulkCount <= 1;
                        break;
                }
            }
        }

        private async void RemoveFromCompletedMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (_viewModel is null) return;
            try
            {
                // Uses the same more-than-one threshold as the menu pricing, so the header the
                // user saw matches what is removed.
                if (_viewModel.IsBulkMode && _viewModel.BulkSelectedCount > 1)
                {
                    // With several rows checked, the batch is the thing
                    // being removed.
                    await _viewModel.BulkRemoveSelectedAsync();
                    return;
                }

                // For a top-level item, the MenuItem's Parent is the ContextMenu, whose
                // PlacementTarget is the right-clicked row.
                var row = (sender as MenuItem)?.Parent as ContextMenu;
                if (row?.PlacementTarget is FrameworkElement fe
                    && fe.DataContext is CompletedGame game)
                {
                    // RemoveCommand takes no parameter, so the target is passed through
                    // SelectedGame; when the row cannot be found, the existing selection is used.
                    _viewModel.SelectedGame = game;
                }

                if (_viewModel.SelectedGame is null) return;
                _viewModel.RemoveCommand.Execute(null);
            }
            catch (Exception ex)
            {
                Helpers.CrashLogger.Breadcrumb($"CompletedPage.RemoveFromCompletedMenuItem (suppressed): {ex.Message}");
            }
        }

        private bool ConfirmBulk(string message)
        {
            // Only an explicit Yes confirms; No or closing the box counts as a refusal.
            var r = DarkMessageBox.Show(message, Tr("Completed_Bulk_Title"),
                MessageBoxButton.YesNo, MessageBoxImage.Question);
            return r == MessageBoxResult.Yes;
        }

        // ========================================================
        //  EXPORT
        //
        //  Exports the CURRENT filtered view, either as a plain CSV
        //  or as an .xlsx workbook with cover art.
        // ========================================================
        private void ExportCsv_Click(object sender, RoutedEventArgs e)
            => RunExport(asWorkbook: false);

        /// <summary>
        /// The CSV and workbook buttons share RunExport and differ only in the asWorkbook flag.
        /// </summary>
        private void ExportXlsx_Click(object sender, RoutedEventArgs e)
            => RunExport(asWorkbook: true);

        private void RunExport(bool asWorkbook)
        {
            // Steps run in a fixed order: read the visible rows, refuse when empty, ask for a
            // path, build the content, write with retry, record the activity event, then confirm.
            if (_viewModel is null) return;

            var rows = new List<CompletedGame>();
            try
            {
                // Reading GamesView rather than CompletedGames means the export follows the
                // current sort, search and filters.
                var v = _viewModel.GamesView;
                if (v is not null)
                {
                    foreach (var item in v)
                    {
                        // Items that are not CompletedGame are skipped.
                        if (item is CompletedGame g) rows.Add(g);
                    }
                }
            }
            catch (Exception ex) { Helpers.CrashLogger.Breadcrumb($"CompletedPage.RunExport read (suppressed): {ex.Message}"); return; }

            var owner = Window.GetWindow(this);

            // Never open a Save dialog for a file we are about to write
            // empty.
            if (rows.Count == 0)
            {
                DarkMessageBox.Show(
                    Tr("There is nothing to export right now.") + "\n\n"
                    + Tr("Your search box or filters are hiding every record. Clear them and the export will include everything you can see."),
                    Tr("NOTHING TO EXPORT"), MessageBoxButton.OK,
                    MessageBoxImage.Information, owner);
                return;
            }

            // The extension here decides DefaultExt and the file name; the localized labels only
            // appear in the dialog text.
            var ext = asWorkbook ? ".xlsx" : ".csv";
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Title = asWorkbook
                    ? Tr("EXPORT COMPLETED GAMES WORKBOOK")
                    : Tr("EXPORT COMPLETED GAMES LIST"),
                // The human-facing label is localized; the extension
                // that drives what is written is not.
                Filter = asWorkbook
                    ? Tr("Excel workbook") + " (*.xlsx)|*.xlsx"
                    : Tr("Plain text spreadsheet") + " (*.csv)|*.csv",
                DefaultExt = ext,
                AddExtension = true,
                FileName = BuildExportFileName(ext),
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            };

            // Cancelling the Save dialog ends the export with nothing built or written.
            if (dlg.ShowDialog(owner) != true) return;

            // Build first, so a worksheet bug surfaces as a message
            // rather than a half-written file.
            List<Helpers.Export.XSheet>? sheets = null;
            string? csvText = null;
            try
            {
                // The wordmark bytes may be null when the resource cannot be read; they are passed
                // on to the workbook builder as they are.
                if (asWorkbook)
                    sheets = Helpers.Export.CompletedWorkbookBuilder.Build(rows, ReadWordmarkBytes());
                else
                    csvText = BuildCsv(rows);
            }
            catch (Exception ex)
            {
                Helpers.CrashLogger.Breadcrumb($"CompletedPage.Export build (suppressed): {ex.Message}");
                DarkMessageBox.Show(
                    Tr("The spreadsheet could not be put together.") + "\n\n"
                    + Tr("Nothing was written to your disk. If this keeps happening, try exporting fewer records by narrowing the filters first."),
                    Tr("EXPORT FAILED"), MessageBoxButton.OK,
                    MessageBoxImage.Warning, owner);
                return;
            }

            // Each pass tries the write once. A failure shows a message with a Try Again button:
            // OK loops back for another attempt, while Cancel or closing the box ends the export
            // with no confirmation and no activity event.
            while (true)
            {
                try
                {
                    if (asWorkbook && sheets != null)
                        Helpers.Export.XlsxPackageWriter.Write(dlg.FileName, sheets);
                    else
                        System.IO.File.WriteAllText(dlg.FileName, csvText ?? string.Empty,
                            new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
                    break;
                }
                catch (Exception ex)
                {
                    // -- The save itself can still fail (file locked,
                    // read-only volume). Say so, and offer to retry -
                    // the locked-file case is usually a user who left
                    // the spreadsheet open in Excel.
                    Helpers.CrashLogger.Breadcrumb($"CompletedPage.Export write (suppressed): {ex.Message}");
                    var retry = DarkMessageBox.Show(DescribeWriteFailure(ex, dlg.FileName),
                        Tr("COULD NOT SAVE THE FILE"),
                        MessageBoxButton.OKCancel, MessageBoxImage.Warning,
                        owner, Tr("Try Again"));
                    // Any answer other than OK, including closing the box, gives up on the export.
                    if (retry != MessageBoxResult.OK) return;
                }
            }

            // Record the export. Best-effort: it must never suppress the
            // confirmation below, because the file is already on disk.
            try
            {
                // The activity event carries only the format name; a failure here is swallowed so
                // the completion notice below still appears.
                Services.Server.ActivityEvents.RecordExport(asWorkbook ? "xlsx" : "csv");
            }
            catch { }

            // A CSV has no sheets, so the ?? 1 reports it as a single sheet, which takes the
            // plain-data wording in ShowExportComplete.
            ShowExportComplete(dlg.FileName, rows.Count, asWorkbook, sheets?.Count ?? 1, owner);
        }

        /// <summary>Turns the common failures of writing an export into
        /// something a player can act on.</summary>
        private static string DescribeWriteFailure(Exception ex, string path)
        {
#pragma warning disable CA1416
            // Win32 ERROR_SHARING_VIOLATION / LOCK_VIOLATION: the one
            // failure we can be precise about.
            int hr = ex.HResult & 0xFFFF;
            // Only the low 16 bits of the HResult are compared. Example: an IOException with
            // HResult 0x80070020 masks to 0x20, which is 32, so it counts as locked.
            bool locked = ex is System.IO.IOException
                && (hr == 32 || hr == 33);
#pragma warning restore CA1416

            // Only the file name, not the full path, goes into the messages.
            var name = System.IO.Path.GetFileName(path);
            // The checks run in order: lock first, then access denied, then a missing folder, then
            // a general message. A DirectoryNotFoundException is also an IOException but reaches
            // its own branch unless its low code is 32 or 33.
            if (locked)
                return string.Format(Tr("\"{0}\" is already open in another program, so Windows will not let EvmeRen replace it."), name)
                    + "\n\n" + Tr("This is almost always Excel. Close the file there, then choose Try again - or choose Cancel and save it under a different name.");

            if (ex is UnauthorizedAccessException)
                return string.Format(Tr("Windows would not allow EvmeRen to write \"{0}\"."), name)
                    + "\n\n" + Tr("The file may be read-only, or the folder may be protected. Choose Cancel and pick a folder of your own, such as Documents.");

            if (ex is System.IO.DirectoryNotFoundException)
                return Tr("That folder no longer exists.")
                    + "\n\n" + Tr("If it was on a USB drive or a network location, it may have been disconnected. Choose Cancel and pick another folder.");

            return string.Format(Tr("\"{0}\" could not be written."), name)
                + "\n\n" + Tr("Nothing was changed on your disk. Choose Try again, or Cancel and save it somewhere else.");
        }

        /// <summary>Confirms the export with the overlay, falling back to
        /// a dialog when the overlay can't be shown.</summary>
        private static void ShowExportComplete(string path, int records,
            bool asWorkbook, int sheetCount, Window? owner)
        {
            // Exactly one record uses the singular text; other counts use N0 grouping in the
            // current culture. Example: 1234 records in en-US read "1,234 games".
            string how = records == 1
                ? Tr("1 game")
                : string.Format(Tr("{0} games"),
                    records.ToString("N0", System.Globalization.CultureInfo.CurrentCulture));
            // A CSV gets the plain-data note. A workbook with more than two sheets names its tab
            // count; one or two sheets get the overview-tab wording.
            string detail = !asWorkbook
                ? string.Format(Tr("{0}, saved as plain data - no colours, cover art or tabs."), how)
                : sheetCount > 2
                    ? string.Format(Tr("{0} across {1} tabs, with cover art and an overview."), how, sheetCount)
                    : string.Format(Tr("{0}, with cover art and an overview tab."), how);

            string banner = Tr("The spreadsheet has been saved to:");
            // Present returns false when the overlay cannot be shown, and the same banner, path
            // and detail then go into a message box instead.
            if (Controls.ExportCompleteOverlay.Present(banner, path, detail, null)) return;

            DarkMessageBox.Show(
                banner + "\n" + path + "\n\n" + detail,
                Tr("EXPORT COMPLETE"), MessageBoxButton.OK,
                MessageBoxImage.Information, owner);
        }

        /// <summary>GS-[name]_[Completed Games Record]_MM-dd-yyyy plus
        /// the given extension.</summary>
        private string BuildExportFileName(string extension)
        {
            // "EvmeRen" is the fallback name when there is no MainWindow, no account display, or
            // only a blank name.
            string namePart = "EvmeRen";
            try
            {
                var display = (Window.GetWindow(this) as MainWindow)?.AccountDisplayVm;
                if (display != null)
                {
                    // In streamer mode the mask text is used instead of any real name. Otherwise
                    // the display name is used, then the username when the display name is blank.
                    var raw = display.StreamerMode
                        ? display.MaskText
                        : (!string.IsNullOrWhiteSpace(display.DisplayName)
                            ? display.DisplayName
                            : display.Username);
                    // A blank result keeps the "EvmeRen" fallback.
                    if (!string.IsNullOrWhiteSpace(raw)) namePart = raw;
                }
            }
            catch (Exception ex) { Helpers.CrashLogger.Breadcrumb($"CompletedPage.BuildExportFileName (suppressed): {ex.Message}"); }

            // Example: the display name "Player One" becomes "Player_One", giving
            // GS-Player_One_<label>_<MM-dd-yyyy>.xlsx.
            string safe = SanitiseForFileName(namePart);
            // The date uses local time in the fixed MM-dd-yyyy pattern.
            string date = DateTime.Now.ToString("MM-dd-yyyy");
            // The GS- prefix and the name are deliberately NOT localized.
            var label = Helpers.Localization.LocalizedFileName.Part("Completed Games Record", "EvmeRen");
            return $"GS-{safe}_{label}_{date}{extension}";
        }

        /// <summary>
        /// Invalid file-name characters are dropped, whitespace becomes an underscore, and leading
        /// or trailing underscores are trimmed. Example: "  Big:Boss Run " trims to "Big:Boss Run",
        /// drops the colon, and gives "BigBoss_Run".
        /// </summary>
        private static string SanitiseForFileName(string value)
        {
            var sb = new System.Text.StringBuilder();
            char[] invalid = System.IO.Path.GetInvalidFileNameChars();
            string trimmed = value.Trim();
            for (int i = 0; i < trimmed.Length; i++)
            {
                char c = trimmed[i];
                if (Array.IndexOf(invalid, c) >= 0) continue;
                sb.Append(char.IsWhiteSpace(c) ? '_' : c);
            }
            string outName = sb.ToString().Trim('_');
            // Names longer than 40 characters are cut to 40 and then trimmed again, so the cut
            // cannot leave a trailing underscore.
            if (outName.Length > 40) outName = outName.Substring(0, 40).Trim('_');
            // A name made only of invalid characters falls back to "EvmeRen".
            return outName.Length == 0 ? "EvmeRen" : outName;
        }

        /// <summary>The wordmark image placed in the workbook.</summary>
        private static byte[]? ReadWordmarkBytes()
        {
            // Reads the logo from the application's own resources through a pack URI; a missing
            // resource or a read failure gives null instead of an exception.
            try
            {
                var info = Application.GetResourceStream(new Uri("pack://application:,,,/img/evmerenlogo_01.png"));
                if (info?.Stream == null) return null;
                // The resource stream is disposed once it has been copied into memory.
                using var stream = info.Stream;
                using var ms = new System.IO.MemoryStream();
                stream.CopyTo(ms);
                return ms.ToArray();
            }
            catch (Exception ex)
            {
                Helpers.CrashLogger.Breadcrumb($"CompletedPage.ReadWordmark (suppressed): {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Every field, headers included, is wrapped by Q. Dates and numbers use the current
        /// culture, so a culture with a comma decimal writes a Value such as "12,50", which stays
        /// one field because it is quoted.
        /// </summary>
        private static string BuildCsv(List<CompletedGame> rows)
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine(string.Join(",",
                Q(Tr("Title")), Q(Tr("System")), Q(Tr("Developer")), Q(Tr("Publisher")),
                Q(Tr("Genre")), Q(Tr("Released")), Q(Tr("Completed")), Q(Tr("Years Late")),
                Q(Tr("100%")), Q(Tr("Difficulty")), Q(Tr("Region")), Q(Tr("Value"))));

            var culture = System.Globalization.CultureInfo.CurrentCulture;
            foreach (var g in rows)
            {
                sb.AppendLine(string.Join(",",
                    Q(g.GameTitle),
                    Q(g.System),
                    Q(g.Developer),
                    Q(g.Publisher),
                    Q(Helpers.Localization.ValueTextLocalizer.Localize(g.Genre)),
                    // Unknown release dates stay blank; ToString would
                    // write MinValue ("1/1/0001") as a real date.
                    Q(g.HasKnownReleaseDate ? g.ReleaseDate.ToString("d", culture) : string.Empty),
                    Q(g.CompletedDate.ToString("d", culture)),
                    Q(g.YearsLate.ToString(culture)),
                    Q(g.HundredPercent ? Tr("Yes") : Tr("No")),
                    Q(Helpers.Localization.ValueTextLocalizer.Localize(g.Difficulty)),
                    Q(Helpers.Localization.ValueTextLocalizer.Localize(g.Region)),
                    Q(g.Value.ToString("0.00", culture))));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Wraps the field in double quotes and doubles any quote inside it, the usual CSV
        /// escaping. Example: He said "hi" becomes "He said ""hi""" and null becomes "".
        /// </summary>
        private static string Q(string? field) =>
            "\"" + (field ?? string.Empty).Replace("\"", "\"\"") + "\"";

        // ======================================================
        //  GAME PULSE SHEET HOOK - Completed page.
        //
        //  The completed rows bind CompletedGame, which has no
        //  GameData, so ResolveCompletedGame joins the library copy
        //  by normalized title and falls back to a title-only
        //  wrapper.
        // ------------------------------------------------------
        private static EvmeRen.Models.GameData? ResolveCompletedGame(object sender)
        {
            // The title is taken from the sender's own record, or from the record of the row under
            // the menu the item belongs to; an empty title gives null, and any exception also
            // gives null.
            try
            {
                string title = string.Empty;

                // Right-clicked row: DataContext is the CompletedGame.
                if (sender is FrameworkElement fe
                    && fe.DataContext is CompletedGame cg)
                    title = cg.GameTitle ?? string.Empty;

                if (title.Length == 0 && sender is MenuItem mi)
                {
                    // A top-level item's Parent is the ContextMenu. For an item inside a submenu,
                    // ItemsControlFromItemContainer returns the parent MenuItem, whose Parent is
                    // the ContextMenu, so one level of nesting is covered.
                    var cm = mi.Parent as ContextMenu
                        ?? ItemsControl.ItemsControlFromItemContainer(mi)?.Parent as ContextMenu;
                    if (cm?.PlacementTarget is FrameworkElement pt
                        && pt.DataContext is CompletedGame cg2)
                        title = cg2.GameTitle ?? string.Empty;
                }

                if (title.Length == 0) return null;
                // Both sides of the comparison use PulseTitleKey.Normalize, so the join ignores
                // whatever that normalisation removes.
                var key = Helpers.Pulse.PulseTitleKey.Normalize(title);

                var mainWindow = System.Windows.Application.Current?.MainWindow as MainWindow;
                if (mainWindow?.ViewModel?.Games is not null)
                {
                    // The first library game whose normalized name matches wins; later duplicates
                    // are not considered.
                    var lib = mainWindow.ViewModel.Games.FirstOrDefault(g =>
                        g is not null &&
                        Helpers.Pulse.PulseTitleKey.Normalize(g.Name) == key);
                    if (lib is not null) return lib;
                }

                // With no library match, a GameData carrying only the title is returned so the
                // pulse sheet can still open by name.
                return new EvmeRen.Models.GameData { Name = title };
            }
            catch { return null; }
        }

        private static void OpenSheet(object sender)
        {
            // The news, prices and cheaper items all come here and open the same pulse sheet for
            // the resolved game.
            var game = ResolveCompletedGame(sender);
            if (game is null) return;
            try
            {
                if (System.Windows.Application.Current?.MainWindow is MainWindow mw)
                    mw.OpenPulseSheetForGame(game);
            }
            catch { }
        }

        private void PulseNews_Click(object sender, RoutedEventArgs e)    => OpenSheet(sender);
        private void PulsePrices_Click(object sender, RoutedEventArgs e)  => OpenSheet(sender);
        private void PulseCheaper_Click(object sender, RoutedEventArgs e) => OpenSheet(sender);

        // -- Wishlist toggle: add new entry, or remove the match,
        //    keyed on the title. --------------------------------------
        private void PulseWishlist_Click(object sender, RoutedEventArgs e)
        {
            // Toggles the wishlist entry: a title already in the wishlist is removed, otherwise a
            // new entry is added. The async service calls are started without being awaited.
            var game = ResolveCompletedGame(sender);
            if (game is null || string.IsNullOrWhiteSpace(game.Name)) return;
            try
            {
                var svc = App.Services?.GetService<Services.Data.WishlistService>();
                if (svc is null) return;
                if (svc.Contains(game.Name))
                {
                    // fire-and-forget
                    svc.RemoveByTitleAsync(game.Name);
                }
                else
                {
                    // NormalizedTitle uses the same normalizer as ResolveCompletedGame, so later
                    // lookups by title line up.
                    svc.AddIfNewAsync(new Models.WishlistGame
                    {
                        Title           = game.Name,
                        NormalizedTitle = Helpers.Pulse.PulseTitleKey.Normalize(game.Name),
                    });
                }
            }
            catch { }
        }

        private void ApplyCompletedPulseMenuState(ContextMenu? menu, object? sender)
        {
            try
            {
                // When sender is null the menu itself is resolved, which works because the menu's
                // DataContext comes from its placement target.
                if (System.Windows.Application.Current?.MainWindow is MainWindow mw)
                    mw.ApplyPulseMenuStateFor(menu, ResolveCompletedGame(sender ?? menu));
            }
            catch { }
        }

        /// <summary>The removal toast takes a GameData; adapt the removed
        /// record to it and offer an undo.</summary>
        private void OnRemovalCompleted(CompletedGame removed)
        {
            try
            {
                if (removed == null) return;
                // The toast takes a GameData, so only the title and cover path of the removed
                // record are carried over.
                var g = new GameData { Name = removed.GameTitle, CoverImagePath = removed.CoverImagePath };
                EvmeRen.Controls.CompletedRemovedToast.Show(g,
                    async () =>
                    {
                        try
                        {
                            // The undo restores through the view model and reloads the records
                            // only when at least one record came back.
                            int restored = await _viewModel!.RestoreLastRemovedAsync();
                            if (restored > 0) await _viewModel.LoadDataAsync();
                        }
                        catch (Exception ex)
                        { Helpers.CrashLogger.Breadcrumb($"CompletedPage.UndoRemove (suppressed): {ex.Message}"); }
                    });
            }
            catch (Exception ex)
            {
                Helpers.CrashLogger.Breadcrumb($"CompletedPage.OnRemovalCompleted (suppressed): {ex.Message}");
            }
        }

        private async void CompletedList_PreviewKeyDown_Delete(object sender, KeyEventArgs e)
        {
            // Only the Delete key is acted on; every other key returns with e.Handled left
            // unchanged.
            if (_viewModel is null) return;
            if (e.Key != Key.Delete) return;
            try
            {
                // Bulk removal takes priority once any record is checked (more than zero here,
                // unlike the more-than-one rule in the context menu). Otherwise the selected
                // record is removed through RemoveCommand.
                if (_viewModel.IsBulkMode && _viewModel.BulkSelectedCount > 0)
                {
                    // Mark it handled before awaiting so the caller sees
                    // the key as consumed.
                    e.Handled = true;
                    await _viewModel.BulkRemoveSelectedAsync();
                }
                else if (_viewModel.SelectedGame is not null)
                {
                    e.Handled = true;
                    _viewModel.RemoveCommand.Execute(null);
                }
            }
            catch (Exception ex)
            { Helpers.CrashLogger.Breadcrumb($"CompletedPage.DeleteKey (suppressed): {ex.Message}"); }
        }

        // ============================================================
        //  CONTEXT MENU ACTIONS
        //
        //  Every handler pulls its target off the row that was
        //  right-clicked (menu.PlacementTarget.DataContext) and assigns
        //  it to the view model's SelectedGame before acting on it.
        // ============================================================

        /// <summary>The CompletedGame the context menu was opened on.
        /// Falls back to the detail-panel selection when the placement
        /// target carries no record (keyboard context-menu key).</summary>
        private CompletedGame? RowFromMenu(object sender)
        {
            // Side effect: a row found under the menu also becomes the view model's SelectedGame,
            // which the handlers that follow rely on.
            var row = (sender as MenuItem)?.Parent as ContextMenu;
            if (row?.PlacementTarget is not FrameworkElement fe
                || fe.DataContext is not CompletedGame game)
                return _viewModel?.SelectedGame;

            if (_viewModel is not null) _viewModel.SelectedGame = game;
            return game;
        }

        // -- Run for Time: select the row, then take the same path as
        // the detail panel's Run for Time button.
        private void Ctx_RunForTime_Click(object sender, RoutedEventArgs e)
        {
            // RowFromMenu has just set SelectedGame, which is what RunForTime_Click reads.
            if (RowFromMenu(sender) == null) return;
            RunForTime_Click(sender, e);
        }

        // -- Go to Library: select the row, then switch to the library.
        private void Ctx_GoToLibrary_Click(object sender, RoutedEventArgs e)
        {
            // The returned record is not needed; the call is only for its effect of selecting the
            // row.
            RowFromMenu(sender);
            GoToLibrary_Click(sender, e);
        }

        // -- Copy Title: clipboard only.
        private void Ctx_CopyTitle_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var game = RowFromMenu(sender);
                if (game == null || string.IsNullOrWhiteSpace(game.GameTitle)) return;
                // Clipboard access can throw when another process holds the clipboard; the catch
                // logs it and drops the copy.
                Clipboard.SetText(game.GameTitle);
            }
            catch (Exception ex)
            { Helpers.CrashLogger.Breadcrumb($"CompletedPage.CopyTitle (suppressed): {ex.Message}"); }
        }

        // -- Move to Backlog: the same shell path the bulk move uses
        // (MoveCompletedGameToBacklog), after a confirm.
        private void Ctx_MoveToBacklog_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var game = RowFromMenu(sender);
                if (game == null) return;
                if (Window.GetWindow(this) is not MainWindow mw) return;
                // The bulk confirm text is reused with a count of 1.
                if (!ConfirmBulk(string.Format(Tr("Completed_Bulk_ConfirmMoveBacklog"), 1))) return;

                bool ok = mw.MoveCompletedGameToBacklog(game);
                // The result box reports 1 or 0 depending on whether the shell reported success.
                DarkMessageBox.Show(string.Format(Tr("Completed_Bulk_MovedToBacklog"), ok ? 1 : 0),
                    Tr("Completed_Bulk_MoveToBacklog"), MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            { Helpers.CrashLogger.Breadcrumb($"CompletedPage.Ctx_MoveToBacklog (suppressed): {ex.Message}"); }
        }

        // -- Add to Collection: single-game add, no Bulk Select trip
        // needed. Reuses the shell-owned AddCompletedGameToCollectionAsync.
        private void Ctx_AddToCollection_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // RowFromMenu sets SelectedGame here, and the child menu handler later reads that
                // selection rather than this local.
                var game = RowFromMenu(sender);
                if (game == null) return;

                // The collections are fetched synchronously with GetAwaiter().GetResult() so the
                // submenu can open inside this click.
                var collections = HistoryDataService.GetCustomCollectionsAsync().GetAwaiter().GetResult();
                if (collections == null || collections.Count == 0)
                {
                    DarkMessageBox.Show(Tr("Completed_Bulk_NoCollections"),
                        Tr("Completed_Bulk_AddToCollection"), MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }

                var menu = new ContextMenu();
                foreach (var c in collections)
                {
                    var item = new MenuItem { Header = c.Name, Tag = c.Id };
                    item.Click += Ctx_AddSingleToCollectionChild_Click;
                    menu.Items.Add(item);
                }

                // The collection menu is anchored to the page and opens at the mouse pointer.
                menu.PlacementTarget = this;
                menu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
                menu.IsOpen = true;
            }
            catch (Exception ex)
            { Helpers.CrashLogger.Breadcrumb($"CompletedPage.Ctx_AddToCollection (suppressed): {ex.Message}"); }
        }

        private async void Ctx_AddSingleToCollectionChild_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is not MenuItem mi || mi.Tag is not string collectionId) return;
                // The game is read from SelectedGame when the collection is clicked, so a
                // selection change between the two menus changes which record is added.
                var game = _viewModel?.SelectedGame;
                if (game == null) return;
                if (Window.GetWindow(this) is not MainWindow mw) return;

                await mw.AddCompletedGameToCollectionAsync(game, collectionId);
                DarkMessageBox.Show(string.Format(Tr("Completed_Bulk_AddedToCollection"), 1),
                    Tr("Completed_Bulk_AddToCollection"), MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            { Helpers.CrashLogger.Breadcrumb($"CompletedPage.AddSingleToCollection (suppressed): {ex.Message}"); }
        }

        // -- Rate: modal HistoryRatingDialog; saves and raises GameRated
        // when the dialog is accepted.
        private async void Ctx_RateGame_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var game = RowFromMenu(sender);
                if (game == null) return;

                // The dialog receives the live record rather than a CloneGame copy, and that same
                // instance is what gets saved and passed to GameRated. No fee is charged on this
                // path.
                var dlg = new HistoryRatingDialog(game) { Owner = Window.GetWindow(this) };
                if (dlg.ShowDialog() == true)
                {
                    await UpdateGameAsync(game);
                    GameRated?.Invoke(this, game);
                }
            }
            catch (Exception ex) { Helpers.CrashLogger.Breadcrumb($"CompletedPage.Ctx_RateGame (suppressed): {ex.Message}"); }
        }

        // -- 100% Toggle: EditCompletion fee (confirm -> charge ->
        // apply -> save).
        private async void Ctx_ToggleHundred_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var game = RowFromMenu(sender);
                if (game == null) return;

                long fee = Services.Economy.ActionFeeService.EditCompletion;
                // The new state is worked out before the prompt, so the question and the value
                // applied always agree.
                bool turningOn = !game.HundredPercent;
                var question = turningOn ? Tr("Mark \"{0}\" as 100% complete?") : Tr("Remove the 100% mark from \"{0}\"?");
                var confirm = DarkMessageBox.Show(
                    string.Format(question, game.GameTitle)
                    + "\n\n" + string.Format(Tr("This costs {0} CR."), fee),
                    Tr("100% COMPLETE"),
                    MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (confirm != MessageBoxResult.Yes) return;
                // The order is confirm, charge, then apply to a clone; a refused charge returns
                // before the record changes.
                if (!await Services.Economy.ActionFeeService.TryChargeAsync(
                        fee, "edit_completion", "Edited completion record")) return;

                var updated = CloneGame(game);
                updated.HundredPercent = turningOn;
                await UpdateGameAsync(updated);
            }
            catch (Exception ex) { Helpers.CrashLogger.Breadcrumb($"CompletedPage.ToggleHundred (suppressed): {ex.Message}"); }
        }

        // -- Change Cover: pick a file, confirm, save a copy through
        // CompletionCoverImageService, and charge only after the save
        // succeeds.
        private async void Ctx_ChangeCover_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var game = RowFromMenu(sender);
                if (game == null) return;

                var dlg = new Microsoft.Win32.OpenFileDialog
                {
                    Filter = Tr("Image files") + " (*.jpg;*.jpeg;*.png;*.bmp;*.webp)|*.jpg;*.jpeg;*.png;*.bmp;*.webp",
                    Title = Tr("CHOOSE A COVER IMAGE"),
                    InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
                };
                // Cancelling the file picker ends the action before any prompt or charge.
                if (dlg.ShowDialog(Window.GetWindow(this)) != true) return;

                long fee = Services.Economy.ActionFeeService.EditCompletion;
                var confirm = DarkMessageBox.Show(
                    string.Format(Tr("Use this image as the cover for \"{0}\"?"), game.GameTitle)
                    + "\n\n" + string.Format(Tr("This costs {0} CR."), fee),
                    Tr("COVER ART"),
                    MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (confirm != MessageBoxResult.Yes) return;

                // The chosen image is copied through CompletionCoverImageService first; a blank
                // returned path means the copy failed, and nothing is charged.
                string saved = CompletionCoverImageService.SaveCoverForTitle(game.GameTitle, dlg.FileName);
                if (string.IsNullOrWhiteSpace(saved))
                {
                    DarkMessageBox.Show(Tr("That image could not be saved. Try a different file."),
                        Tr("COVER ART"), MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // The charge comes after the image copy, so a refused charge leaves the record on
                // its old cover while the copied file stays where the service put it.
                if (!await Services.Economy.ActionFeeService.TryChargeAsync(
                        fee, "edit_completion", "Edited completion record")) return;

                var updated = CloneGame(game);
                updated.CoverImagePath = saved;
                await UpdateGameAsync(updated);
            }
            catch (Exception ex) { Helpers.CrashLogger.Breadcrumb($"CompletedPage.ChangeCover (suppressed): {ex.Message}"); }
        }

        // ============================================================
        //  Handlers
        // ============================================================

        private void SortDirection_Click(object sender, RoutedEventArgs e)
        {
            if (_viewModel is null) return;
            // Flips the sort direction in the view model without changing the sort key.
            _viewModel.SortReversed = !_viewModel.SortReversed;
        }

        private void ClearFilters_Click(object sender, RoutedEventArgs e)
        {
            if (_viewModel is null) return;
            try
            {
                // The toggles are unchecked under the reentrancy guard before the view model
                // clears its filters. If ClearAllFilters also raises FiltersCleared, the second
                // uncheck finds them already false.
                UncheckQuickFilters();
                _viewModel.ClearAllFilters();
            }
            catch (Exception ex)
            { Helpers.CrashLogger.Breadcrumb($"CompletedPage.ClearFilters (suppressed): {ex.Message}"); }
        }

        /// <summary>ViewModel-driven companion to UncheckQuickFilters, so a
        /// clear started in the view model also unstamps the page
        /// toggles.</summary>
        private void OnFiltersCleared() => UncheckQuickFilters();

        /// <summary>Unstamp the page's quick-filter toggles WITHOUT firing
        /// QuickFilter_Changed's write-through. "Clear All Filters" resets
        /// the VM filters itself, so unchecking through this reentrancy
        /// guard keeps the page toggles in step.</summary>
        private void UncheckQuickFilters()
        {
            // The previous flag value is saved and restored instead of being set to false, so a
            // call made while ApplySavedViewPrefs holds the guard does not release it early.
            bool was = _restoringViewPrefs;
            _restoringViewPrefs = true;
            try
            {
                if (Filter100Toggle       is not null) Filter100Toggle.IsChecked       = false;
                if (FilterFirstYearToggle is not null) FilterFirstYearToggle.IsChecked = false;
                if (FilterEmulatedToggle  is not null) FilterEmulatedToggle.IsChecked  = false;
            }
            finally
            {
                _restoringViewPrefs = was;
            }
        }

        /// <summary>Restore the player's saved sort/quick-filter choices
        /// once, before the first load. _restoringViewPrefs keeps the
        /// toggle handlers from bouncing the freshly applied values
        /// straight back through the write-through.</summary>
        private void ApplySavedViewPrefs()
        {
            // Runs from CompletedPage_Loaded before the first LoadDataAsync.
            if (_viewModel is null) return;
            _restoringViewPrefs = true;
            try
            {
                var p = _viewModel.LoadViewPrefs();

                if (SortComboBox is not null)
                {
                    foreach (var item in SortComboBox.Items)
                    {
                        // The sort item is matched on Tag, ignoring case; when no item matches,
                        // the combo box keeps its current selection.
                        if (item is ComboBoxItem ci
                            && ci.Tag is string tag
                            && string.Equals(tag, p.SortBy, StringComparison.OrdinalIgnoreCase))
                        {
                            // Sort_Changed has no _restoringViewPrefs check, so this selection
                            // does pass the saved sort into SortBy; only the three quick-filter
                            // toggles are held back.
                            SortComboBox.SelectedItem = ci;
                            break;
                        }
                    }
                }

                if (Filter100Toggle       is not null) Filter100Toggle.IsChecked       = p.HundredPercentOnly;
                if (FilterFirstYearToggle is not null) FilterFirstYearToggle.IsChecked = p.BeatFirstYearOnly;
                if (FilterEmulatedToggle  is not null) FilterEmulatedToggle.IsChecked  = p.EmulatedOnly;
            }
            catch (Exception ex)
            { Helpers.CrashLogger.Breadcrumb($"CompletedPage.ApplySavedViewPrefs (suppressed): {ex.Message}"); }
            finally
            {
                // The flag is reset to false rather than to a saved value, because this method
                // runs once, at load.
                _restoringViewPrefs = false;
            }
        }

        private void Tab_Click(object sender, RoutedEventArgs e)
        {
            if (_viewModel is null) return;
            if (sender is Button btn && btn.Tag is string tab)
            {
                // The order is view-model tab, help context, tab-bar visuals, then the lazy load;
                // a failure in the help call is swallowed so the rest still runs.
                _viewModel.SelectedTab = tab;
                // Tell the help system which tab is showing.
                try { Helpers.Help.HelpContextProvider.SetTab("completed", tab); } catch { /* best-effort */ }
                UpdateTabBarVisuals(tab);
                EnsureTabLoaded(tab);
            }
        }

        /// <summary>Syncs the 5-tab bar's label color (white=active,
        /// #777777=idle) and underline visibility to `activeTab` in ONE
        /// place.</summary>
        private void UpdateTabBarVisuals(string? activeTab)
        {
            // Each entry pairs a tab tag with its label and underline. The tag is compared
            // ignoring case, and a null or unknown tab leaves every label idle with no underline.
            var labelMap = new[]
            {
                ("RECORDS", RecordsTabLabel, RecordsUnderline),
                ("STATS", StatsTabLabel, StatsUnderline),
                ("CHARTS", ChartsTabLabel, ChartsUnderline),
                ("RECAP", RecapTabLabel, RecapUnderline),
                ("MILESTONES", MilestonesTabLabel, MilestonesUnderline),
            };
            // New brushes are created on each call and shared by the five labels within that call.
            var activeBrush = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Colors.White);
            var idleBrush = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0x77, 0x77, 0x77));

            foreach (var (tag, label, underline) in labelMap)
            {
                bool isActive = string.Equals(tag, activeTab, StringComparison.OrdinalIgnoreCase);
                label.Foreground = isActive ? activeBrush : idleBrush;
                underline.Visibility = isActive ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        // Tracks which tabs have already triggered their lazy data load.
        // Switching tabs repeatedly within a session shouldn't refresh
        // those tabs from DB again - once loaded, the VM stays warm.
        private readonly System.Collections.Generic.HashSet<string> _tabsLoaded = new();

        private void EnsureTabLoaded(string tab)
        {
            // The set uses the default case-sensitive comparer and the switch matches the exact
            // uppercase names, so tab tags must arrive in that exact form to load.
            if (string.IsNullOrEmpty(tab)) return;
            if (_tabsLoaded.Contains(tab)) return;
            // The tab is marked loaded before its refresh starts, and the refresh is not awaited,
            // so a second click while the first load is still running does not start another.
            _tabsLoaded.Add(tab);

            switch (tab)
            {
                case "STATS":
                    _statsVm?.RefreshAsync();
                    break;
                case "CHARTS":
                    _chartsVm?.RefreshAsync();
                    break;
                case "RECAP":
                    _recapVm?.RefreshAsync();
                    break;
                case "MILESTONES":
                    _milestonesVm?.RefreshAsync();
                    break;
                // RECORDS handled by the existing Loaded flow; no extra
                // load needed when the user switches to Records.
            }
        }

        private void UpdateEmptyState()
        {
        }

        private void AnimateDetailPanel(bool open)
        {
            // Opening makes the panel visible, then slides it from X=400 to 0 over 280 ms with an
            // ease-out curve.
            if (open)
            {
                DetailPanel.Visibility = Visibility.Visible;
                var slideIn = new System.Windows.Media.Animation.DoubleAnimation(400, 0,
                    TimeSpan.FromMilliseconds(280))
                {
                    EasingFunction = new System.Windows.Media.Animation.CubicEase
                    { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut }
                };
                DetailPanelTranslate.BeginAnimation(
                    System.Windows.Media.TranslateTransform.XProperty, slideIn);
            }
            else
            {
                // Closing slides it from 0 to 400 over 220 ms with an ease-in curve, and collapses
                // it only when the slide completes, so the panel stays visible during the
                // animation.
                var slideOut = new System.Windows.Media.Animation.DoubleAnimation(0, 400,
                    TimeSpan.FromMilliseconds(220))
                {
                    EasingFunction = new System.Windows.Media.Animation.CubicEase
                    { EasingMode = System.Windows.Media.Animation.EasingMode.EaseIn }
                };
                slideOut.Completed += (_, _) =>
                {
                    DetailPanel.Visibility = Visibility.Collapsed;
                };
                DetailPanelTranslate.BeginAnimation(
                    System.Windows.Media.TranslateTransform.XProperty, slideOut);
            }
        }

        private void SystemFilter_Click(object sender, RoutedEventArgs e)
        {
            if (_viewModel is null) return;
            // The system to filter by comes from the button's Tag; a button without a string Tag
            // changes nothing.
            if (sender is Button btn && btn.Tag is string system)
            {
                _viewModel.SelectedSystem = system;
            }
        }

        private void Sort_Changed(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged can fire while the XAML is still loading, before the view model
            // exists; the null guard ignores those calls.
            if (_viewModel is null) return;
            if (SortComboBox.SelectedItem is ComboBoxItem item
                && item.Tag is string tag)
                _viewModel.SortBy = tag;
        }

        private void QuickFilter_Changed(object sender, RoutedEventArgs e)
        {
            // All three toggles are read whichever one changed, so the view model always receives
            // the full set of quick filters.
            if (_viewModel is null || _restoringViewPrefs) return;
            _viewModel.FilterHundredPercentOnly = Filter100Toggle.IsChecked == true;
            _viewModel.FilterBeatFirstYearOnly = FilterFirstYearToggle.IsChecked == true;
            _viewModel.FilterEmulatedOnly = FilterEmulatedToggle.IsChecked == true;
        }

        private void GameList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only a non-null CompletedGame is pushed; clearing the list selection leaves the view
            // model's SelectedGame as it was.
            if (_viewModel is null) return;
            // Keep the ViewModel's SelectedGame in sync with the ListBox so
            // Edit / Remove buttons operate on what the user actually clicked.
            if (GameListBox.SelectedItem is CompletedGame game)
                _viewModel.SelectedGame = game;
        }

        private void CloseDetail_Click(object sender, RoutedEventArgs e)
        {
            // Closing is left to the view model; its IsDetailPanelOpen change then drives the
            // slide-out through the PropertyChanged hook set up in Loaded.
            _viewModel?.CloseDetailPanel();
        }

        private void CompletedRow_PreviewRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Pre-wire the selection on right-click so the context menu
            // sees the row the user targeted, not a stale or null selection.
            if (_viewModel is not null
                && sender is FrameworkElement fe
                && fe.DataContext is CompletedGame game)
            {
                _viewModel.SelectedGame = game;
            }
        }

        private void EditRecordMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (_viewModel is null) return;
            // As with removal, a row found under the menu replaces SelectedGame, and the existing
            // selection is the fallback.
            var row = (sender as MenuItem)?.Parent as ContextMenu;
            if (row?.PlacementTarget is FrameworkElement fe
                && fe.DataContext is CompletedGame game)
            {
                _viewModel.SelectedGame = game;
            }

            if (_viewModel.SelectedGame is null) return;
            _viewModel.EditCommand.Execute(null);
        }

        private void EditGame_Click(object sender, RoutedEventArgs e)
        {
            // The toolbar edit and remove buttons act on SelectedGame, which
            // GameList_SelectionChanged keeps in step with the list.
            _viewModel?.EditCommand.Execute(null);
        }

        private void RemoveGame_Click(object sender, RoutedEventArgs e)
        {
            _viewModel?.RemoveCommand.Execute(null);
        }

        // -- Run for Time: hand the selected record to the shell's
        // SpeedrunThisTarget as "rom:<id>" for a Retro record and
        // "pc:<id>" otherwise. Records without a source id are left
        // alone.
        private void RunForTime_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // A record with a null or empty SourceGameId is skipped without a message.
                // Example: a Retro record with id 42 sends "rom:42", and any other category sends
                // "pc:42".
                var game = _viewModel?.SelectedGame;
                if (game == null || string.IsNullOrEmpty(game.SourceGameId)) return;
                var token = game.Category == CompletionCategory.Retro
                    ? "rom:" + game.SourceGameId
                    : "pc:"  + game.SourceGameId;
                if (Application.Current?.MainWindow is MainWindow mw)
                    mw.SpeedrunThisTarget(token);
            }
            catch (Exception ex)
            { Helpers.CrashLogger.Breadcrumb($"RunForTime_Click (suppressed): {ex.Message}"); }
        }

        // -- Go to Library: reuse the shell-wide Installed_Click path
        // (the Library sidebar button).
        private void GoToLibrary_Click(object sender, RoutedEventArgs e)
        {
            // Reuses the shell's Library button handler, so switching pages follows the same path
            // as the sidebar; without a MainWindow host nothing happens.
            var mw = Window.GetWindow(this) as MainWindow;
            mw?.Installed_Click(this, new RoutedEventArgs());
        }

        /// <summary>Snapshot of the library's games, taken from the main
        /// window's view model.</summary>
        private List<GameData> SnapshotLibrary()
        {
            try
            {
                // This page's own window is tried first, then the application's main window, for
                // when the page is not hosted in a window.
                var mw = Window.GetWindow(this) as MainWindow;
                var vm = mw?.ViewModel
                      ?? (System.Windows.Application.Current?.MainWindow as MainWindow)?.ViewModel;
                if (vm is null) return new List<GameData>();
                // The games are copied into a new list so the caller gets a stable snapshot even
                // if the library collection changes later; any failure gives an empty list.
                var snap = new List<GameData>();
                if (vm.Games != null) snap.AddRange(vm.Games);
                return snap;
            }
            catch { return new List<GameData>(); }
        }

        private List<Models.Retro.RetroGame> SnapshotRetro()
        {
            try
            {
                // ToList copies the ROM library's games at call time; a missing service or game
                // list, or any exception, gives an empty list.
                var ret = App.Services?.GetService<IRomLibraryService>();
                if (ret?.Games == null) return new List<Models.Retro.RetroGame>();
                return ret.Games.ToList();
            }
            catch { return new List<Models.Retro.RetroGame>(); }
        }

        private async void OnEditRequested()
        {
            try
            {
                // The dialog edits a clone, so cancelling leaves the cached row untouched.
                if (_viewModel?.SelectedGame is null) return;

                var clone = CloneGame(_viewModel.SelectedGame);
                var dialog = new MarkCompleteDialog(clone)
                {
                    Owner = Window.GetWindow(this)
                };
                var dlgResult = dialog.ShowDialog();
                // The edit is accepted when ShowDialog returns true or the dialog reports
                // Confirmed, and only when it also produced a Result.
                if ((dlgResult == true || dialog.Confirmed) && dialog.Result is not null)
                {
                    // Charge only once they commit a change - a decline never charges.
                    if (!await Services.Economy.ActionFeeService.TryChargeAsync(
                            Services.Economy.ActionFeeService.EditCompletion, "edit_completion",
                            "Edited completion record")) return;
                    // The order is charge, save, then re-stamp the matching library entry's
                    // completion date from the edited record; a refused charge skips both.
                    await UpdateGameAsync(dialog.Result);
                    Helpers.CompletionFlowHelper.RestampLibraryCompletionDate(
                        dialog.Result, Window.GetWindow(this));
                }
            }
            catch (Exception ex)
            { Helpers.CrashLogger.Breadcrumb($"CompletedPage.OnEditRequested (suppressed): {ex.Message}"); }
        }

        private async Task UpdateGameAsync(CompletedGame updated)
        {
            // When the service cannot be resolved, nothing is saved and no error is raised, so the
            // callers' success messages and counts do not depend on it.
            var service = App.Services.GetService<CompletedGameService>();
            if (service != null)
                await service.UpdateAsync(updated);
        }

        /// <summary>Duplicate a CompletedGame for editing without mutating
        /// the cached row before the user confirms changes. Every field
        /// is copied here - leaving one out silently resets it to its
        /// default on every edit.</summary>
        private static CompletedGame CloneGame(CompletedGame src) => new()
        {
            Id = src.Id,
            GameTitle = src.GameTitle,
            Developer = src.Developer,
            Publisher = src.Publisher,
            Genre = src.Genre,
            ReleaseDate = src.ReleaseDate,
            CompletedDate = src.CompletedDate,
            YearsLate = src.YearsLate,
            HundredPercent = src.HundredPercent,
            Region = src.Region,
            CheatsUsed = src.CheatsUsed,
            Difficulty = src.Difficulty,
            TimesCompleted = src.TimesCompleted,
            Rarity = src.Rarity,
            Value = src.Value,
            Comment = src.Comment,
            CoverImagePath = src.CoverImagePath,
            Category = src.Category,
            System = src.System,
            CompletedWith = src.CompletedWith,
            Format = src.Format,
            SaveStatesUsed = src.SaveStatesUsed,
            Emulated = src.Emulated,
            CompletedOnDevice = src.CompletedOnDevice,
            LooseValue = src.LooseValue,
            CiBValue = src.CiBValue,
            SourceGameId = src.SourceGameId,
            Source = src.Source,
            DateRecorded = src.DateRecorded,
            StartedUtc = src.StartedUtc,
            CompletedUtc = src.CompletedUtc,
            Rating = src.Rating,
            PersonalReview = src.PersonalReview,
            Tags = src.Tags,
            IsHallOfFame = src.IsHallOfFame,
            JournalEntryCount = src.JournalEntryCount,
            PlaytimeMinutes = src.PlaytimeMinutes,
            HltbMainHours = src.HltbMainHours,
            SealedValue = src.SealedValue,
        };
    }
}
