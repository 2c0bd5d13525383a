/*
 * Code-behind for the retro ROM library page. The constructor wires the rating-star hover, the
 * visibility handler and a language-change repaint. On the first Loaded event it resolves
 * services, builds the view model, restores filters, starts background subscriptions and only then
 * sets _viewReady. After that the visibility handler can release the view model while hidden and
 * rehydrate it when shown. The per-game context menu and the Quick Info buttons route actions to
 * the view model, the ROM library service or the main window, then refresh the game list so the
 * grid reflects the changed state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models.Retro;
using EvmeRen.Services.Career;
using EvmeRen.Services.Completion;
using EvmeRen.Services.Core;
using EvmeRen.Services.Economy;
using EvmeRen.Services.Social;
using EvmeRen.ViewModels.Retro;
using EvmeRen.Views.Dialogs;
using LibsPlatformCatalog = EvmeRen.Services.Retro.RetroPlatformCatalog;

namespace EvmeRen.Views.Retro
{
    /// <summary>
    /// The RETRO page — Code-Behind.
    /// Handles the View toggle, Sort filter, Zoom slider, context menus, and ViewModel binding.
    /// </summary>
    public partial class RetroPage : UserControl
    {
        private readonly List<Border> _coverflowItems = new List<Border>();

        /// <summary>
        /// Decodes box art at 48 pixels wide, smaller than the 80-pixel thumbnails the context menu
        /// builds for its Play item.
        /// </summary>
        private readonly BoxArtConverter _bannerThumbConverter = new BoxArtConverter { DecodeWidth = 48 };

        // Import ETA
        private readonly Services.Retro.RomImportProgressAggregator _importAggregator = new Services.Retro.RomImportProgressAggregator();

        private readonly Services.Retro.ImportEtaEstimator _etaEstimator = new Services.Retro.ImportEtaEstimator();

        // =====================================================================================
        // PAGE LIFECYCLE
        // =====================================================================================

        public RetroPage()
        {
            // Must run first: the star, rating panel and overlay fields used below are only
            // assigned once the XAML has been loaded.
            InitializeComponent();

            // Hover is tracked on each of the five stars separately, while leaving is tracked once
            // on the enclosing rating panel.
            foreach (var star in new[] { QiStar1, QiStar2, QiStar3, QiStar4, QiStar5 })
                star.MouseEnter += QiStar_MouseEnter;
            QiRatingPanel.MouseLeave += QiRatingPanel_MouseLeave;

            // Hiding and showing the page drives release and rehydration of the view model's data,
            // but only after loading has finished.
            IsVisibleChanged += RetroPage_IsVisibleChanged;

            // On a language change, text built in code is repainted. Backlog wording depends on
            // the selected game, so it is skipped when nothing is selected. The welcome overlay is
            // reworded only while it is visible.
            LocalizationRefresh.OnLanguageChanged(this, () =>
            {
                var game = _viewModel?.SelectedGame;
                if (game != null) RepaintRightPanelMetadata(game);
                if (game != null)
                {
                    // When the main window is not a MainWindow, the game is treated as not in the
                    // backlog, so the button shows the add wording.
                    var mw = System.Windows.Application.Current?.MainWindow as MainWindow;
                    bool inBacklog = mw != null && mw.IsRetroInBacklog(game);
                    RepaintQuickInfoButtons(inBacklog);
                }
                if (RetroWelcomeOverlay != null && RetroWelcomeOverlay.Visibility == Visibility.Visible)
                {
                    ApplyArcadeWelcomeWording();
                    UpdateWelcomeGate();
                }
            });
        }

        private void RetroPage_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            try
            {
                // _viewReady is set only at the very end of a successful Loaded, so visibility
                // changes during loading, or after a failed load, do nothing.
                if (!_viewReady || _viewModel == null) return;

                // NewValue arrives boxed. Anything that is not a true bool is treated as hidden.
                bool visible = e.NewValue is bool isVisible && isVisible;
                if (!visible)
                {
                    // _released makes the release happen once: a second hidden notification
                    // without a show in between is ignored.
                    if (_released) return;
                    _released = true;
                    _viewModel.ReleaseForHide();
                }
                else
                {
                    // Rehydration runs only after a release. The first show after loading finds
                    // _released false and leaves the already loaded data alone.
                    if (!_released) return;
                    _released = false;
                    // The overlay is made visible at once, and rehydration is queued at Background
                    // priority. WPF renders at a higher priority than Background, so the overlay
                    // can appear before the work starts.
                    try { LoadingOverlay.Visibility = Visibility.Visible; } catch { }

                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        try
                        {
                            // A rehydrate failure is swallowed, and the finally block collapses
                            // the overlay either way, so the page is never left covered.
                            try { _viewModel.RehydrateForShow(); } catch { }
                        }
                        finally
                        {
                            try { LoadingOverlay.Visibility = Visibility.Collapsed; } catch { }
                        }
                    }), DispatcherPriority.Background);
                }
            }
            catch { }
        }

        /// <summary>
        /// Loaded can fire again each time the control re-enters the visual tree. _isInitialized
        /// limits setup to the first time, even if that attempt returned early or threw.
        /// </summary>
        private async void RetroPage_Loaded(object sender, RoutedEventArgs e)
        {
            if (_isInitialized) return;
            _isInitialized = true;

            try
            {
                var libraryService = App.Services.GetService<Services.Retro.IRomLibraryService>();
                var launchService = App.Services.GetService<Services.Retro.IRetroLaunchService>();
                var artResolver = App.Services.GetService<Services.Retro.IConsoleArtResolver>();
                var playLog = App.Services.GetService<Services.Retro.IPlaySessionLog>();
                var catalog = App.Services.GetService<LibsPlatformCatalog>();
                var detector = App.Services.GetService<Services.Retro.IPlatformDetector>();

                // If any one of the six services is missing, setup stops silently with no view
                // model or DataContext. _viewReady stays false, so later visibility changes are
                // ignored.
                if (libraryService == null || launchService == null || artResolver == null
                    || playLog == null || catalog == null || detector == null)
                    return;

                _viewModel = new RetroPageViewModel(libraryService, launchService, artResolver, playLog, catalog, detector);
                DataContext = _viewModel;
                _viewModel.PropertyChanged += ViewModel_PropertyChanged;
                _viewModel.DisplayedGames.CollectionChanged += DisplayedGames_CollectionChanged;

                // The filter bar's saved state is restored before the library loads. The restored
                // filters are applied only once InitializeAsync has completed.
                RestoreRetroFilterBar();

                LoadingOverlay.Visibility = Visibility.Visible;
                await _viewModel.InitializeAsync();
                ApplyRestoredRetroFilters();
                LoadingOverlay.Visibility = Visibility.Collapsed;

                UpdateViewVisibility();
                UpdateEmptyState();
                UpdateQuickInfo();

                // The view slider holds the ViewMode enum as its integer value, so the slider
                // position and the mode share one numbering.
                ViewSlider.Value = (int)_viewModel.ViewMode;
                ScaleSlider.Value = _viewModel.ViewScale;
                UpdateViewModeButtons();
                RestoreSortControls();

                SubscribeToScrapeQueue();
                SubscribeToAutoImportWatcher();
                _viewModel.StartRetroArchAutoSetup();
                UpdateScreenScraperStatusDot();
                UpdateRaStatusDot();
                WireOverlays();
                WireAdvancedFiltersGate();

                // The ROM import resume check is awaited before the welcome overlay is considered,
                // so the two are never decided at the same time.
                await CheckAndResumeRomImportAsync();
                ShowRetroWelcomeIfNeeded();

                // Set last so the visibility handler never releases or rehydrates a page that is
                // still loading.
                _viewReady = true;
            }
            catch (Exception ex)
            {
                // On any failure the overlay is hidden and the error shown. _viewReady is never
                // set, so release and rehydrate stay disabled.
                LoadingOverlay.Visibility = Visibility.Collapsed;
                DarkMessageBox.Show(
                    string.Format(LocalizationManager.Tr("Failed to load Retro page: {0}"), FriendlyError.For(ex, null)),
                    LocalizationManager.Tr("Error"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Subscribes once to feature changes and applies the feature gate to this page's advanced-filter controls.
        /// </summary>
        private void WireAdvancedFiltersGate()
        {
            // With no feature gate available, no handler is attached and the controls are left as
            // they are.
            var gate = App.FeatureGate;
            if (gate is null) return;

            // The flag keeps repeated calls from subscribing the same handler twice, while the
            // gate is still reapplied on every call.
            if (!_filterGateWired)
            {
                gate.FeaturesChanged += OnFilterFeaturesChanged;
                _filterGateWired = true;
            }

            ApplyAdvancedFiltersGate();
        }

        /// <summary>
        /// A feature change can land from any thread; the gate setters it drives touch live WPF controls, so
        /// every write comes through the UI dispatcher.
        /// </summary>
        private void OnFilterFeaturesChanged()
        {
            try
            {
                // When called off the UI thread, the apply is posted to the dispatcher and this
                // call returns without waiting. Exceptions from either path are swallowed.
                if (!Dispatcher.CheckAccess())
                {
                    Dispatcher.BeginInvoke((Action)ApplyAdvancedFiltersGate);
                    return;
                }

                ApplyAdvancedFiltersGate();
            }
            catch
            {
            }
        }

        // ------------------------------------------------------------
        // Context menu
        // ------------------------------------------------------------

        internal ContextMenu BuildGameContextMenu(RetroGame game)
        {
            // A fresh menu is built on each call. Labels for favorite, completed, backlog and
            // hidden reflect the game's state at that moment and are not updated while the menu is
            // open.
            var menu = new ContextMenu();

            // Play (with a small box-art thumbnail)
            var playItem = new MenuItem
            {
                Header = string.Format(CtxTr("RetroPage_CtxPlay"), game.Title.ToUpperInvariant()),
                FontSize = FontScaleService.Scaled(13)
            };
            // If the converter yields no ImageSource, the Play item simply has no icon.
            var thumbConverter = new BoxArtConverter { DecodeWidth = 80 };
            if (thumbConverter.Convert(game, typeof(ImageSource), null, CultureInfo.InvariantCulture) is ImageSource thumb)
            {
                playItem.Icon = new Border
                {
                    Width = 36,
                    Height = 22,
                    CornerRadius = new CornerRadius(2),
                    ClipToBounds = true,
                    Background = Brushes.Black,
                    Child = new Image { Source = thumb, Stretch = Stretch.UniformToFill }
                };
            }
            // Each handler captures the game instance, so actions apply to the game the menu was
            // built for, not to the current selection.
            playItem.Click += async (s, e) =>
            {
                if (_viewModel != null) await _viewModel.PlayGameAsync(game);
            };

            var detailsItem = new MenuItem { Header = "ℹ  " + CtxTr("RetroPage_CtxDetails") };
            detailsItem.Click += (s, e) => OpenGameDetails(game);

            var openFolderItem = new MenuItem { Header = "📂  " + CtxTr("RetroPage_CtxOpenRomFolder") };
            openFolderItem.Click += (s, e) =>
            {
                try
                {
                    // A null or empty RomPath gives no folder, and a folder that no longer exists
                    // is skipped, so nothing opens. Any other error is swallowed.
                    var folder = Path.GetDirectoryName(game.RomPath);
                    if (!string.IsNullOrEmpty(folder) && Directory.Exists(folder))
                        Process.Start("explorer.exe", new[] { folder });
                }
                catch { }
            };

            var copyNameItem = new MenuItem { Header = "📋  " + CtxTr("RetroPage_CtxCopyGameName") };
            copyNameItem.Click += (s, e) =>
            {
                try { Clipboard.SetText(game.Title); } catch { }
            };

            var favoriteItem = new MenuItem
            {
                Header = game.IsFavorite
                    ? "⭐  " + CtxTr("RetroPage_CtxUnfavorite")
                    : "⭐  " + CtxTr("RetroPage_CtxFavorite")
            };
            favoriteItem.Click += async (s, e) =>
            {
                if (_viewModel != null) await _viewModel.ToggleFavoriteAsync(game);
            };

            var completedToggleItem = new MenuItem
            {
                Header = game.Completed
                    ? "✅  " + CtxTr("RetroPage_CtxMarkNotCompleted")
                    : "✅  " + CtxTr("RetroPage_CtxMarkCompleted")
            };
            completedToggleItem.Click += async (s, e) =>
            {
                // Marking complete runs the completion flow, and a null result means it was
                // cancelled, so nothing changes or is saved. Unmarking is immediate and skips the
                // flow.
                if (!game.Completed)
                {
                    var seeded = LibraryGameToCompletedMapper.FromRetroGame(game);
                    var done = await CompletionFlowHelper.RunMarkCompleteFlowAsync(seeded, Window.GetWindow(this), null, game);
                    if (done == null) return;
                    game.Completed = true;
                }
                else
                {
                    game.Completed = false;
                }

                // The changed flag is saved through the library service, when it resolves, before
                // the list is refreshed, so the refresh reads the new state.
                var library = App.Services.GetService<Services.Retro.IRomLibraryService>();
                if (library != null) await library.AddOrUpdateGameAsync(game);
                _viewModel?.RefreshGames(false);
            };

            var completedService = App.Services.GetService<CompletedGameService>();
            // When the completed-game service is missing, the game counts as not completed and the
            // item stays enabled.
            bool alreadyCompleted = completedService != null && completedService.IsAlreadyCompleted(game.Id);
            var addToCompletedItem = new MenuItem
            {
                Header = alreadyCompleted
                    ? "🏆  " + CtxTr("RetroPage_CtxCompleted")
                    : "🏆  " + CtxTr("RetroPage_CtxAddToCompletedPage"),
                IsEnabled = !alreadyCompleted
            };
            // Unlike the toggle above, this item only moves forward. The game is saved and the
            // list refreshed only when the flow returns a result.
            addToCompletedItem.Click += async (s, e) =>
            {
                var seeded = LibraryGameToCompletedMapper.FromRetroGame(game);
                var done = await CompletionFlowHelper.RunMarkCompleteFlowAsync(seeded, Window.GetWindow(this), null, game);
                if (done != null)
                {
                    game.Completed = true;
                    var library = App.Services.GetService<Services.Retro.IRomLibraryService>();
                    if (library != null) await library.AddOrUpdateGameAsync(game);
                    _viewModel?.RefreshGames(false);
                }
            };

            var editMetadataItem = new MenuItem { Header = "✏  " + CtxTr("RetroPage_CtxEditMetadata") };
            editMetadataItem.Click += (s, e) => OpenEditMetadata(game);

            var resetBoxItem = new MenuItem { Header = "↺  " + CtxTr("Reset 3D box view") };
            resetBoxItem.Click += async (s, e) =>
            {
                // Clearing the angle removes the game's saved box pose. A failed save is
                // swallowed, but the coverflow is still re-rendered and the notice still shown.
                game.Box3DAngle = null;
                try
                {
                    var library = App.Services.GetService<Services.Retro.IRomLibraryService>();
                    if (library != null) await library.AddOrUpdateGameAsync(game).ConfigureAwait(true);
                }
                catch { }
                RenderCoverflowIfActive();
                ShowRetroNotice(string.Format(CtxTr("Reset the box view for {0}."), game.Title));
            };

            var fetchMetadataItem = new MenuItem { Header = "🔄  " + CtxTr("Fetch metadata") };
            fetchMetadataItem.Click += async (s, e) =>
            {
                var refresh = App.Services.GetService<Services.Retro.RetroMetadataRefreshService>();
                if (refresh == null) return;

                ShowRetroNotice(string.Format(CtxTr("Fetching details for {0}..."), game.Title));
                // ConfigureAwait(true) keeps the continuation on the UI thread, which
                // ShowRetroNotice needs because it updates page controls.
                var outcome = await refresh.RefreshSingleGameAsync(game, default).ConfigureAwait(true);

                // Each known outcome gets its own notice. Any other outcome falls through to the
                // "no new details" wording.
                string notice = outcome switch
                {
                    Services.Retro.RetroMetadataRefreshService.SingleFetchOutcome.Updated =>
                        string.Format(CtxTr("Updated {0}."), game.Title),
                    Services.Retro.RetroMetadataRefreshService.SingleFetchOutcome.AlreadyCurrent =>
                        string.Format(CtxTr("{0} is already up to date."), game.Title),
                    Services.Retro.RetroMetadataRefreshService.SingleFetchOutcome.Busy =>
                        CtxTr("A metadata refresh is already running. It will reach this game shortly."),
                    Services.Retro.RetroMetadataRefreshService.SingleFetchOutcome.Failed =>
                        string.Format(CtxTr("Could not fetch details for {0}. Please try again."), game.Title),
                    _ => string.Format(CtxTr("No new details found for {0}."), game.Title)
                };
                ShowRetroNotice(notice);
            };

            var mainWindow = System.Windows.Application.Current?.MainWindow as MainWindow;
            bool inBacklog = mainWindow != null && mainWindow.IsRetroInBacklog(game);
            // The add label includes the credit fee read from ActionFeeService, so the price shows
            // before the user clicks.
            var backlogItem = new MenuItem
            {
                Header = inBacklog
                    ? "📋  " + LocalizationManager.Tr("MainWindow_RemoveFromBacklog")
                    : "📋  " + string.Format(CtxTr("RetroPage_CtxAddToBacklogCr"), ActionFeeService.AddToBacklog)
            };
            backlogItem.Click += async (s, e) =>
            {
                // Backlog membership is checked again at click time rather than using the label's
                // captured value, so a state change after the menu opened is still honoured.
                if (System.Windows.Application.Current?.MainWindow is not MainWindow mw) return;
                if (mw.IsRetroInBacklog(game))
                    await mw.RemoveRetroGameFromBacklogAsync(game);
                else
                    await mw.AddRetroGameToBacklogAsync(game);
            };

            // Journal submenu
            var journalItem = new MenuItem { Header = "📓  " + CtxTr("RetroPage_CtxJournal") };

            var journalEntryItem = new MenuItem
            {
                Header = "✏  " + string.Format(CtxTr("RetroPage_CtxWriteJournalEntryCr"), ActionFeeService.CreateJournalEntry)
            };
            journalEntryItem.Click += async (s, e) =>
            {
                // Order matters: the journal must be unlocked, then the current entry count is
                // checked against the content limit, and only then is the fee charged. A refusal
                // at either earlier step costs nothing.
                if (!await JournalAccessGate.EnsureUnlockedAsync()) return;

                var journalForLimit = App.Services.GetService<JournalService>();
                if (journalForLimit != null
                    && !ProContentLimitGate.EnsureCanAdd((await journalForLimit.LoadAsync()).Entries.Count))
                    return;

                if (!await ActionFeeService.TryChargeAsync(ActionFeeService.CreateJournalEntry, "create_journal_entry", "New journal entry"))
                    return;

                var journalService = App.Services.GetService<JournalService>();
                if (journalService != null)
                    await journalService.AddEntryAsync(game.Title, "");
            };

            var stickyNoteItem = new MenuItem
            {
                Header = "📌  " + string.Format(CtxTr("RetroPage_CtxNewStickyNoteCr"), ActionFeeService.CreateStickyNote)
            };
            stickyNoteItem.Click += async (s, e) =>
            {
                // Sticky notes follow the same limit-then-charge order as journal entries, without
                // the unlock step. The note is created only when both services resolve.
                var stickyForLimit = App.Services.GetService<StickyNoteService>();
                if (stickyForLimit != null
                    && !ProContentLimitGate.EnsureCanAdd((await stickyForLimit.LoadAsync()).Notes.Count))
                    return;

                if (!await ActionFeeService.TryChargeAsync(ActionFeeService.CreateStickyNote, "sticky_create", "Created sticky note"))
                    return;

                var stickyService = App.Services.GetService<StickyNoteService>();
                var windowManager = App.Services.GetService<StickyNoteWindowManager>();
                if (stickyService != null && windowManager != null)
                {
                    var note = await stickyService.AddNoteAsync(game.Title);
                    await windowManager.OpenNoteAsync(note, false);
                }
            };

            journalItem.Items.Add(journalEntryItem);
            journalItem.Items.Add(stickyNoteItem);

            var removeItem = new MenuItem { Header = "✖  " + CtxTr("RetroPage_CtxRemoveFromLibrary") };
            removeItem.Click += (s, e) =>
            {
                // The remove overlay is set up lazily, so WireOverlays must run before Open is
                // called on it.
                WireOverlays();
                RemoveFromLibraryOverlay.Open(game);
            };

            var showHiddenItem = new MenuItem { Header = "👁  " + CtxTr("RetroPage_CtxShowHiddenGames") };
            // Switches the sidebar to the hidden-games view for this game's platform.
            showHiddenItem.Click += (s, e) => _viewModel?.Sidebar.SelectHiddenSystem(game.PlatformId);

            var unhideItem = new MenuItem { Header = "♻  " + CtxTr("RetroPage_CtxUnhide") };
            unhideItem.Click += async (s, e) =>
            {
                try
                {
                    // Unhiding clears the flag, saves the game and removes it from the removed-ROM
                    // blocklist, then refreshes the list and sidebar counts. Any failure is only
                    // logged as a breadcrumb.
                    game.Hidden = false;
                    var library = App.Services.GetService<Services.Retro.IRomLibraryService>();
                    if (library != null) await library.AddOrUpdateGameAsync(game);
                    var removed = App.Services.GetService<Services.Retro.IRemovedRomService>();
                    await Helpers.Retro.RemovedRomBlocklist.UnblockAsync(removed, game);
                    _viewModel?.RefreshGames(false);
                    _viewModel?.Sidebar.UpdateCounts();
                }
                catch (Exception ex) { CrashLogger.Breadcrumb($"Unhide (suppressed): {ex.Message}"); }
            };

            // Menu order: Play, then viewing actions, then state toggles and streaming, with
            // separators between groups.
            menu.Items.Add(playItem);
            menu.Items.Add(CtxSep());
            menu.Items.Add(detailsItem);
            menu.Items.Add(openFolderItem);
            menu.Items.Add(CtxSep());
            menu.Items.Add(favoriteItem);
            menu.Items.Add(completedToggleItem);
            menu.Items.Add(addToCompletedItem);
            menu.Items.Add(backlogItem);

            var streamItem = new MenuItem
            {
                Header = "📺  " + string.Format(LocalizationManager.Tr("STREAM {0}"), (game.Title ?? string.Empty).ToUpperInvariant())
            };
            streamItem.Click += (s, e) =>
            {
                if (System.Windows.Application.Current?.MainWindow is MainWindow mw)
                    mw.OpenStreamRom(game);
            };
            menu.Items.Add(streamItem);

            // The speedrun item is added only when the preference is on and the entitlement is
            // owned. It targets the game through a "rom:" prefixed id.
            if (IsSpeedrunAffordanceVisible())
            {
                var speedrunItem = new MenuItem
                {
                    Header = "⏱  " + LocalizationManager.Tr("Speedrun_P12_SpeedrunThisRetro")
                };
                speedrunItem.Click += (s, e) =>
                {
                    if (System.Windows.Application.Current?.MainWindow is MainWindow mw)
                        mw.SpeedrunThisTarget("rom:" + game.Id);
                };
                menu.Items.Add(speedrunItem);
            }

            menu.Items.Add(CtxSep());
            menu.Items.Add(copyNameItem);
            menu.Items.Add(CtxSep());
            menu.Items.Add(editMetadataItem);
            menu.Items.Add(fetchMetadataItem);
            // Reset is offered only when the game has a stored 3D box angle, since with none there
            // is nothing to reset.
            if (game.Box3DAngle.HasValue) menu.Items.Add(resetBoxItem);
            menu.Items.Add(journalItem);
            menu.Items.Add(CtxSep());

            // Hidden games get only Unhide. Visible games get Show hidden and Remove instead, so
            // the two sets never appear together.
            if (game.Hidden)
            {
                menu.Items.Add(unhideItem);
            }
            else
            {
                menu.Items.Add(showHiddenItem);
                menu.Items.Add(removeItem);
            }

            return menu;
        }

        /// <summary>
        /// Any exception while reading the preference or the entitlement hides the speedrun
        /// affordance rather than failing the menu.
        /// </summary>
        private static bool IsSpeedrunAffordanceVisible()
        {
            try
            {
                if (!SpeedrunPreferences.ShowSpeedrunAffordances) return false;
                var entitlements = App.Services?.GetService<EntitlementsService>();
                return entitlements != null && entitlements.IsOwned("speedrun_page_unlocked");
            }
            catch
            {
                return false;
            }
        }

        // =====================================================================================
        // Quick Info — Logic
        // =====================================================================================

        private void QiStreamThis_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Quick Info buttons act on the view model's current selection. With no selection,
                // or no view model yet, they do nothing.
                var game = _viewModel?.SelectedGame;
                if (game == null) return;

                if (System.Windows.Application.Current?.MainWindow is MainWindow mw)
                    mw.OpenStreamRom(game);
            }
            catch (Exception ex) { CrashLogger.Breadcrumb($"QiStreamThis_Click (suppressed): {ex.Message}"); }
        }

        private void QiSpeedrunThis_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var game = _viewModel?.SelectedGame;
                if (game == null) return;

                // Uses the same "rom:" target form as the context-menu speedrun item.
                if (System.Windows.Application.Current?.MainWindow is MainWindow mw)
                    mw.SpeedrunThisTarget("rom:" + game.Id);
            }
            catch (Exception ex) { CrashLogger.Breadcrumb($"QiSpeedrunThis_Click (suppressed): {ex.Message}"); }
        }

        private async void QiBacklog_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var game = _viewModel?.SelectedGame;
                if (game == null) return;

                if (System.Windows.Application.Current?.MainWindow is not MainWindow mw) return;

                // Toggles membership according to the state at click time.
                if (mw.IsRetroInBacklog(game))
                    await mw.RemoveRetroGameFromBacklogAsync(game);
                else
                    await mw.AddRetroGameToBacklogAsync(game);

                // The label is re-read after the await, so it shows the new state; if the add or
                // remove failed, it still matches the actual backlog.
                QiBacklogButton.Content = mw.IsRetroInBacklog(game)
                    ? LocalizationManager.Instance["MainWindow_RemoveFromBacklog"]
                    : LocalizationManager.Instance["MainWindow_CtxAddToBacklog"];
            }
            catch (Exception ex) { CrashLogger.Breadcrumb($"QiBacklog_Click (suppressed): {ex.Message}"); }
        }

        private async void QiComplete_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var game = _viewModel?.SelectedGame;
                if (game == null) return;

                // Same completion flow as the context menu. Nothing is saved unless the flow
                // returns a result.
                var seeded = LibraryGameToCompletedMapper.FromRetroGame(game);
                var done = await Helpers.CompletionFlowHelper.RunMarkCompleteFlowAsync(
                    seeded, Window.GetWindow(this), null, game);
                if (done != null)
                {
                    game.Completed = true;
                    var library = App.Services.GetService<Services.Retro.IRomLibraryService>();
                    if (library != null) await library.AddOrUpdateGameAsync(game);
                    _viewModel?.RefreshGames(false);
                }
            }
            catch (Exception ex) { CrashLogger.Breadcrumb($"QiComplete_Click (suppressed): {ex.Message}"); }
        }

        private void SessionLog_Click(object sender, RoutedEventArgs e)
        {
            // The button toggles the overlay open and closed.
            if (SessionLogOverlay.Visibility == Visibility.Visible)
            {
                SessionLogOverlay.Visibility = Visibility.Collapsed;
            }
            else
            {
                SessionLogOverlay.Visibility = Visibility.Visible;
                // Stats are reloaded only when opening. The task is discarded, so the overlay
                // shows at once while the refresh completes on its own.
                _ = RefreshStats();
            }
        }

        private void SessionLogClose_Click(object sender, RoutedEventArgs e)
        {
            // Closes the overlay without refreshing anything. The next open reloads the stats.
            SessionLogOverlay.Visibility = Visibility.Collapsed;
        }
    }
}
