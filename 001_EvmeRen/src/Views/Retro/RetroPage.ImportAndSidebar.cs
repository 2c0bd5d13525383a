using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models.Retro;
using EvmeRen.Services.Retro;
using EvmeRen.ViewModels.Retro;
using EvmeRen.Views.Windows;

namespace EvmeRen.Views.Retro
{
    public partial class RetroPage
    {
        private async System.Threading.Tasks.Task ResumeOneSessionAsync(
            RomImportResumeState pendingState)
        {
            // Both guards return silently. The resume state is left untouched, so the session can
            // still be resumed later.
            if (pendingState == null || _viewModel == null) return;

            // Snapshot the already-imported count at session start so the
            // resumed session continues from there ("13 / 62") instead of
            // resetting to "0 / 13".
            int baseImportedBeforeResume = pendingState.GamesImported;
            int remaining = pendingState.RemainingItems.Count;
            // A session with no remaining items is cleared here rather than run. Running it would
            // show a banner for an empty pass.
            if (remaining == 0)
            {
                // Nothing left — session was actually complete, clear it.
                RomImportResumeService.ClearState(pendingState.SessionId);
                return;
            }

            // Build the wizard ViewModel that runs the resumed pass.
            var wizardVm = _viewModel.CreateImportWizardViewModel();
            // Clearing the state when no wizard can be built stops the same unresumable session
            // from being retried every time.
            if (wizardVm == null)
            {
                // Nothing to resume against (services missing) —
                // drop the state so we don't loop forever.
                RomImportResumeService.ClearState(pendingState.SessionId);
                return;
            }

            // Show the banner and the import controls for the resumed pass.
            ImportProgressBanner.Visibility = Visibility.Visible;
            ShowImportControls(wizardVm);

            // Select the console whose remaining items are being resumed so
            // new tiles land where the user is looking.
            try
            {
                // All remaining items' platform ids are passed, and the helper decides which
                // console to select. Any throw is swallowed because console selection is cosmetic
                // and must not block the resume.
                var resumingPlatformId = pendingState.RemainingItems
                    .Select(i => i.PlatformId);
                SelectImportTargetConsole(resumingPlatformId);
            }
            catch { }

            // Hand the aggregator the already-imported count as the job
            // baseline so the reported count continues from where it left off.
            EnsureImportAggregator();
            // Reset the ETA only when no other job is running; a concurrent import keeps its
            // estimate, and this job is folded into the shared aggregate.
            if (!_importAggregator!.IsActive) _etaEstimator!.Reset();
            // The job covers TotalGames and starts at the baseline. With 13 of 62 done, the shared
            // progress begins at 13/62 instead of 0/49.
            var aggJob = _importAggregator!.BeginJob(
                pendingState.TotalGames, baseImportedBeforeResume);

            SetImportBannerStatus(string.Format(
                LocalizationManager.Tr("RESUMING — {0} OF {1} ADDED"),
                baseImportedBeforeResume, pendingState.TotalGames));
            ImportBannerEta.Text = string.Empty;

            var importedGames = new System.Collections.Generic.List<RetroGame>();
            var batchGamesSnapshot =
                new System.Collections.Generic.List<RetroGame>();
            // ImportPercent is raised from the Task.Run thread, so the banner text is set through
            // the dispatcher.
            wizardVm.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(RomImportWizardViewModel.ImportPercent))
                {
                    Dispatcher.Invoke(() =>
                    {
                        ImportBannerPercent.Text = $"{wizardVm.ImportPercent}%";
                    });
                }
            };
            _viewModel.SuppressRefresh();
            try
            {
                // The import runs on a pool thread to keep the UI responsive. Code after the await
                // continues on the UI thread because it touches controls.
                await System.Threading.Tasks.Task.Run(async () =>
                {
                    await wizardVm.RunImportWithNewServicesAsync(game =>
                    {
                        importedGames.Add(game);
                        aggJob.AddGame(game);
                        aggJob.ReportProgress(baseImportedBeforeResume + importedGames.Count);
                    }, pendingState);
                });
            }
            finally
            {
                // ResumeRefresh sits in the finally so a throw from the import pass can't leave
                // library refreshes suppressed for good.
                _viewModel.ResumeRefresh();
                // Snapshot the batch games before the job is disposed.
                batchGamesSnapshot = _importAggregator.BatchGamesSnapshot();
                aggJob.Dispose();
            }
            HideImportControls();

            // Update career stats
            var mainWindow = Application.Current?.MainWindow as MainWindow;
            if (mainWindow != null)
                mainWindow.ViewModel.CareerStats.RomsImported += wizardVm.ImportProgress - baseImportedBeforeResume;

            // Only show "DONE" when no other import job is still active.
            if (!_importAggregator.IsActive)
            {
                SetImportBannerStatus(string.Format(
                    LocalizationManager.Tr("DONE — {0} GAMES ADDED"),
                    wizardVm.ImportProgress));
                ImportBannerPercent.Text = "100%";
                // Fill the bar to the full track width so it shows complete regardless of the last
                // reported percent.
                ImportBannerBar.Width = ImportBannerTrack.ActualWidth;
                ImportBannerEta.Text = string.Empty;
            }

            // Surface the Import Batch Complete overlay on resume too, unless
            // another job is still running.
            if (batchGamesSnapshot.Count > 0 && !_importAggregator.IsActive)
            {
                // The overlay is labelled with the first imported game's platform. When the batch
                // is empty this falls back to an empty id.
                string importPlatformId =
                    batchGamesSnapshot.FirstOrDefault()?.PlatformId ?? string.Empty;
                await Controls.RetroImportCompleteOverlay.PresentAsync(
                    batchGamesSnapshot, importPlatformId, null);
            }

            if (!_importAggregator.IsActive)
            {
                // Keep the DONE status on screen for three seconds before the banner collapses.
                await System.Threading.Tasks.Task.Delay(3000);
                // Check IsActive again after the delay, because another import may have started
                // during the three seconds. Collapsing the banner then would hide that import's
                // progress.
                if (!_importAggregator.IsActive)
                    ImportProgressBanner.Visibility = Visibility.Collapsed;
            }
        }

        private async void AddFolder_Click(object sender, RoutedEventArgs e)
        {
            try
            {
            // The whole handler sits inside one try because async void exceptions would otherwise
            // reach the dispatcher unobserved and could end the process.
            if (_viewModel == null) return;

            var scanner = App.Services.GetService<IRomScannerService>();
            var importService = App.Services.GetService<IRomImportService>();
            var detector = App.Services.GetService<IPlatformDetector>();
            var libraryService = App.Services.GetService<IRomLibraryService>();
            var catalog = App.Services.GetService<RetroPlatformCatalog>();
            var authService = App.Services.GetService<IScreenScraperAuthService>();
            var autoWatcher = App.Services.GetService<IAutoImportWatcher>();

            // The import can't run without all five of these, so a missing one ends the click
            // silently. The auth service and watcher may be null and are passed along as they are.
            if (scanner == null || importService == null || detector == null ||
                libraryService == null || catalog == null) return;

            // Open the new Wizard window
            var wizardVm = new RomImportWizardViewModel(
                scanner, importService, detector, libraryService, catalog);
            var wizard = new RomImportWizardWindow(wizardVm, authService, autoWatcher, catalog);
            // ShowDialog blocks until the wizard closes. ReadyToImport is set only when the user
            // finished the wizard and didn't cancel it.
            wizard.ShowDialog();

            // Only proceed if the user completed the wizard
            if (!wizard.ReadyToImport) return;

            // Show progress banner
            ImportProgressBanner.Visibility = Visibility.Visible;
            SetImportBannerStatus(LocalizationManager.Tr("STARTING..."));
            ImportBannerPercent.Text = "0%";
            ImportBannerEta.Text = string.Empty;

            var vm = wizard.ViewModel;
            ShowImportControls(vm);

            // Breadcrumb every batch-import start so the crash log shows
            // exactly what config was active: folder, selected file count,
            // file-handling mode and the two scrape toggles.
            CrashLogger.Breadcrumb(
                $"===== BATCH IMPORT START folder='{vm.FolderPath}' " +
                $"selected={vm.SelectedCount} fileHandling={vm.FileHandling} " +
                $"scrapeMedia={vm.ScrapeMedia} scrapeMeta={vm.ScrapeMetadata} =====");

            // Light the top-of-page progress strip for the duration of this
            // import. Job size = selected file count.
            EnsureImportAggregator();
            if (!_importAggregator!.IsActive) _etaEstimator!.Reset();
            // A fresh import has no baseline, so its job starts at 0 of SelectedCount.
            var aggJob = _importAggregator!.BeginJob(vm.SelectedCount, 0);

            // Select the console the detected files belong to before the
            // import starts, so new tiles land in the visible grid.
            try
            {
                // Select the console before the import starts so new tiles appear in the visible
                // grid. A failure here is ignored.
                SelectImportTargetConsole(vm.DetectedFiles.Select(f => f.PlatformId));
            }
            catch { }

            // External "import started" toast, shown under the fixed
            // "openRetro" label.
            try
            {
                // A failed toast is ignored so it never stops the import itself.
                EvmeRen.Services.Core.GameAddToastNotifier.ShowAddingGames(
                    vm.SelectedCount, "openRetro");
            }
            catch { }

            var importedGames = new System.Collections.Generic.List<EvmeRen.Models.Retro.RetroGame>();
            var batchGamesSnapshot = new System.Collections.Generic.List<EvmeRen.Models.Retro.RetroGame>();

            vm.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(RomImportWizardViewModel.ImportPercent))
                {
                    Dispatcher.Invoke(() =>
                    {
                        ImportBannerPercent.Text = $"{vm.ImportPercent}%";
                    });
                }
            };

            // Suppress library refreshes while the bulk import runs.
            _viewModel.SuppressRefresh();
            try
            {
                await System.Threading.Tasks.Task.Run(async () =>
                {
                    await vm.RunImportWithNewServicesAsync(game =>
                    {
                        importedGames.Add(game);
                        aggJob.AddGame(game);
                        aggJob.ReportProgress(importedGames.Count);
                    });
                });
            }
            finally
            {
                // Refresh suppression is always lifted and the job disposed, even when the import
                // throws. The outer catch then reports the error.
                _viewModel.ResumeRefresh();
                batchGamesSnapshot = _importAggregator.BatchGamesSnapshot();
                aggJob.Dispose();
            }

            HideImportControls();

            // Register a watch on the imported folder when the user asked
            // for it in the wizard.
            if (vm.EnableFolderWatch)
            {
                // The watch registers on the first detected file's platform only. When no file was
                // detected or the platform is unknown, no watch is added.
                var platformId = vm.DetectedFiles.FirstOrDefault()?.PlatformId;
                if (!string.IsNullOrEmpty(platformId))
                {
                    var platform = catalog.GetById(platformId);
                    if (platform != null)
                    {
                        var reconciler = App.Services.GetService<IRomWatchReconciliationService>();
                        reconciler?.AddWatch(platform, vm.FolderPath);
                    }
                }
            }

            // Update career stats
            var mainWindow = Application.Current?.MainWindow as MainWindow;
            if (mainWindow != null)
                mainWindow.ViewModel.CareerStats.RomsImported += vm.ImportProgress;

            if (!_importAggregator.IsActive)
            {
                SetImportBannerStatus(string.Format(
                    LocalizationManager.Tr("DONE — {0} GAMES ADDED"),
                    vm.ImportProgress));
                ImportBannerPercent.Text = "100%";
                ImportBannerBar.Width = ImportBannerTrack.ActualWidth;
                ImportBannerEta.Text = string.Empty;
            }

            // Show the Import Batch Complete overlay BEFORE the progress
            // banner fades; skipped if nothing made it in (e.g. all
            // duplicates).
            if (batchGamesSnapshot.Count > 0 && !_importAggregator.IsActive)
            {
                string importPlatformId =
                    batchGamesSnapshot.FirstOrDefault()?.PlatformId ?? string.Empty;
                await Controls.RetroImportCompleteOverlay.PresentAsync(
                    batchGamesSnapshot, importPlatformId, null);
            }

            if (!_importAggregator.IsActive)
            {
                await System.Threading.Tasks.Task.Delay(3000);
                if (!_importAggregator.IsActive)
                    ImportProgressBanner.Visibility = Visibility.Collapsed;
            }
            }
            catch (Exception ex)
            {
                // Catch-all so a throw anywhere in the import flow can't
                // take down the process.
                CrashLogger.Breadcrumb(
                    $"AddFolder_Click (suppressed): {ex.Message}");
                // Each recovery step is guarded on its own so one failing step doesn't stop the
                // rest. ResumeRefresh may run twice if the inner finally already ran it.
                try { _viewModel?.ResumeRefresh(); } catch { }
                try { HideImportControls(); } catch { }
                try
                {
                    // The banner is left visible while another import job is still active.
                    if (!_importAggregator.IsActive)
                        ImportProgressBanner.Visibility = Visibility.Collapsed;
                }
                catch { }
                try
                {
                    var mainWindow = Application.Current?.MainWindow as MainWindow;
                    // The user gets a short notice while the exception detail goes only to the
                    // breadcrumb log.
                    mainWindow?.ShowNotificationText(
                        LocalizationManager.Tr("Folder import finished with an error."));
                }
                catch { }
            }
        }

        private void ScreenScraperStatus_Click(object sender, RoutedEventArgs e)
        {
            var authService = App.Services.GetService<IScreenScraperAuthService>();
            if (authService == null) return;

            var dialog = new Views.Dialogs.ScreenScraperSignInDialog(authService)
            {
                Owner = Window.GetWindow(this)
            };

            dialog.ShowDialog();
            // Refresh the status dot after the modal sign-in closes, since the sign-in state may
            // have changed there.
            UpdateScreenScraperStatusDot();
        }

        private void WelcomeConnectScreenScraper_Click(object sender, RoutedEventArgs e)
        {
            // Reuse the status-strip handler, then refresh the
            // welcome-panel button label.
            ScreenScraperStatus_Click(sender, e);
            // UpdateScreenScraperStatusDot already refreshes the welcome button. This extra call
            // keeps the button current even if that path changes.
            UpdateWelcomeScreenScraperButton();
        }

        private void UpdateScreenScraperStatusDot()
        {
            var authService = App.Services.GetService<IScreenScraperAuthService>();
            bool signedIn = authService?.IsSignedIn ?? false;

            // Each named element is null-checked, so this can run before the template is loaded.
            if (ScreenScraperStatusDot != null)
            {
                ScreenScraperStatusDot.Fill = new SolidColorBrush(signedIn
                    ? Color.FromRgb(0x00, 0xC8, 0x53)
                    : Color.FromRgb(0x55, 0x55, 0x55));
            }

            if (ScreenScraperStatusText != null)
            {
                var session = authService?.Current;
                // Show the username only when signed in and a name exists. Otherwise show the
                // connect prompt.
                ScreenScraperStatusText.Text = (signedIn && !string.IsNullOrEmpty(session?.Username))
                    ? "ScreenScraper: " + session!.Username
                    : LocalizationManager.Tr("Connect ScreenScraper");
                ScreenScraperStatusText.Foreground = new SolidColorBrush(signedIn
                    ? Color.FromRgb(0xFF, 0xFF, 0xFF)
                    : Color.FromRgb(0xAA, 0xAA, 0xAA));
            }

            // Refresh welcome-panel CTA copy in lockstep with the status
            // strip so the two always agree.
            UpdateWelcomeScreenScraperButton();
        }

        private void UpdateWelcomeScreenScraperButton()
        {
            if (WelcomeScreenScraperButtonText == null) return;
            var authService = App.Services.GetService<IScreenScraperAuthService>();
            WelcomeScreenScraperButtonText.Text = (authService != null && authService.IsSignedIn)
                ? LocalizationManager.Tr("ScreenScraper Connected")
                : LocalizationManager.Tr("Connect ScreenScraper");
        }

        private void RaStatus_Click(object sender, RoutedEventArgs e)
        {
            var raService = App.Services.GetService<IRetroAchievementsService>();
            if (raService == null) return;

            var libraryService = App.Services.GetService<IRomLibraryService>();
            var catalog = App.Services.GetService<RetroPlatformCatalog>();
            if (libraryService == null || catalog == null) return;

            var vm = new RetroAchievementsViewModel(raService, libraryService, catalog);
            var dialog = new Views.Dialogs.RetroAchievementsSignInDialog(vm);
            dialog.ShowDialog();
            UpdateRaStatusDot();
            // RetroAchievements sign-in also affects the welcome gate, so the gate is re-evaluated
            // along with the dot.
            UpdateWelcomeGate();
        }

        private void UpdateRaStatusDot()
        {
            var raService = App.Services.GetService<IRetroAchievementsService>();
            bool signedIn = raService?.IsSignedIn ?? false;

            // Unlike the ScreenScraper version, RaStatusDot isn't null-checked, so this requires
            // the XAML to be loaded.
            RaStatusDot.Fill = new SolidColorBrush(signedIn
                ? Color.FromRgb(0x00, 0xC8, 0x53)
                : Color.FromRgb(0x55, 0x55, 0x55));

            if (RaStatusText != null)
            {
                var session = raService?.Current;
                RaStatusText.Text = (signedIn && !string.IsNullOrEmpty(session?.Username))
                    ? "RetroAchievements: " + session!.Username
                    : LocalizationManager.Tr("Connect RetroAchievements");
                RaStatusText.Foreground = new SolidColorBrush(signedIn
                    ? Color.FromRgb(0xFF, 0xFF, 0xFF)
                    : Color.FromRgb(0xAA, 0xAA, 0xAA));
            }
        }

        private async void AddSmartPlaylist_Click(object sender, RoutedEventArgs e)
        {
            // Wrap everything in try/catch so a missing smart-playlist
            // engine or library service can't crash the app; log + bail.
            try
            {
                var engine = App.Services.GetService<ISmartPlaylistEngine>();
                var libraryService = App.Services.GetService<IRomLibraryService>();
                if (engine == null || libraryService == null) return;

                var vm = new SmartPlaylistEditorViewModel(engine, libraryService, null);
                var dialog = new Views.Dialogs.SmartPlaylistEditDialog(vm);
                // Save only when the dialog was confirmed and produced a playlist. A cancel leaves
                // the library as it was.
                if (dialog.ShowDialog() == true && dialog.ResultPlaylist != null && _viewModel != null)
                {
                    await _viewModel.SaveNewPlaylistAsync(dialog.ResultPlaylist);
                }
            }
            catch (Exception ex)
            {
                CrashLogger.Breadcrumb($"AddSmartPlaylist failed: {ex}");
            }
        }

        private void SubscribeToScrapeQueue()
        {
            var queue = App.Services.GetService<IMediaScrapeQueue>();
            if (queue == null) return;

            queue.Progress += (s, progress) =>
            {
                // Progress may arrive off the UI thread. BeginInvoke queues the update without
                // blocking the scrape worker.
                Dispatcher.BeginInvoke(() =>
                {
                    if (progress.IsBusy)
                    {
                        ScrapeChip.Visibility = Visibility.Visible;
                        ScrapeChipText.Text = string.Format(
                            LocalizationManager.Tr("Scraping {0}/{1}"),
                            progress.CompletedJobs, progress.TotalJobs);
                    }
                    else
                    {
                        ScrapeChip.Visibility = Visibility.Collapsed;
                    }
                });
            };
        }

        private void SubscribeToAutoImportWatcher()
        {
            _viewModel!.SubscribeToAutoImport(Dispatcher, () => UpdateEmptyState());
        }

        private void Settings_Click(object sender, RoutedEventArgs e)
        {
            // Log + continue so one throw can't tear the process down.
            try
            {
                // Open the native Retro settings overlay.
                if (_retroSettingsOverlay == null)
                {
                    _retroSettingsOverlay = new EvmeRen.Views.Retro.RetroSettingsView();
                    // The high z-index puts the settings overlay above the rest of RootGrid's
                    // content.
                    Panel.SetZIndex(_retroSettingsOverlay, 5010);
                    RootGrid.Children.Add(_retroSettingsOverlay);
                }
                _retroSettingsOverlay.Visibility = Visibility.Visible;
            }
            catch (Exception ex)
            {
                CrashLogger.Breadcrumb(
                    $"Settings_Click (suppressed): {ex.Message}");
            }
        }

        private void SidebarItem_Click(object sender, RoutedEventArgs e)
        {
            // Suppress the click that immediately follows a completed drag.
            if (_sysJustDragged) { _sysJustDragged = false; return; }

            if (_viewModel == null) return;
            if (sender is not Button btn) return;
            if (btn.Tag is not SidebarItem item) return;

            // The "Hidden Systems" divider is a pseudo-entry — clicking it
            // toggles the expand/collapse of the hidden set rather than
            // navigating anywhere. Required so the user has a way to
            // reveal the hidden systems for unhiding.
            if (item.ShelfType == "hidden_systems_header")
            {
                // The header toggles expansion of the hidden set and never becomes the selected
                // item.
                _viewModel.Sidebar.ToggleHiddenSystemsExpanded();
                return;
            }

            // Clicking a hidden-system entry is a no-op; unhiding goes
            // through the right-click menu.
            if (item.ShelfType == "hidden_system_entry") return;

            _viewModel.Sidebar.SelectedItem = item;
        }

        // ── Sidebar drag-to-reorder for console systems ────────────────
        //
        // Uses WPF's DragDrop over the sidebar's plain Buttons.
        //
        // The flow is:
        //   1. MouseLeftButtonDown → remember the pressed item + start
        //      point and clear the "was just dragged" suppression flag.
        //   2. MouseMove (while left button down) once the pointer has
        //      moved past the system minimum drag distance → start
        //      DragDrop with the item as the drag data.
        //   3. DragOver → reorder the system list live, so the sidebar
        //      repaints instantly as the cursor passes over rows.
        //   4. When DoDragDrop returns, persist the final order.

        private void SystemItem_DragStart(object sender, MouseButtonEventArgs e)
        {
            _sysDragging = false;
            // A new press clears any leftover suppression, so a drag that never started doesn't
            // eat the next real click.
            _sysJustDragged = false;
            _sysDragButton = sender as Button;
            _sysDragItem = (_sysDragButton)?.Tag as SidebarItem;
            // A null position is relative to the window, which matches the coordinates DragMove
            // reads.
            _sysDragStart = e.GetPosition(null);
        }

        private void SystemItem_DragMove(object sender, MouseEventArgs e)
        {
            // Only console-system rows can be dragged.
            if (_sysDragging || _sysDragItem == null || _viewModel == null) return;
            if (e.LeftButton != MouseButtonState.Pressed) return;
            if (_sysDragItem.ShelfType != "system") return;

            var pos = e.GetPosition(null);
            // No drag starts until the pointer passes the system threshold on one axis, so an
            // ordinary click doesn't begin a reorder.
            if (Math.Abs(pos.X - _sysDragStart.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(pos.Y - _sysDragStart.Y) < SystemParameters.MinimumVerticalDragDistance)
                return;

            // Copy the fields into locals, because the finally nulls them while these references
            // are still needed.
            var item = _sysDragItem;
            var btn = _sysDragButton;
            _sysDragging = true;
            item.IsDragging = true;  // opacity dim via style trigger
            try
            {
                // Wrap DoDragDrop so an OLE/COM exception can't bubble up
                // and kill the app. The reorder has already happened
                // incrementally in SystemItem_DragOver, and the finally
                // guarantees the drag state always gets reset.
                try
                {
                    var data = new DataObject(typeof(SidebarItem), item);
                    DragDrop.DoDragDrop(btn ?? (DependencyObject)sender, data, DragDropEffects.Move);
                }
                catch
                {
                    // Silent — the reorder is captured in the
                    // ObservableCollection already.
                }
            }
            finally
            {
                item.IsDragging = false;
                // Persisting in the finally saves the live order even when DoDragDrop throws.
                // Setting _sysJustDragged suppresses the Click that follows.
                try { _viewModel?.Sidebar.PersistSystemOrder(); } catch { }
                _sysDragging = false;
                _sysJustDragged = true;
                _sysDragItem = null;
                _sysDragButton = null;
            }
        }

        private void SystemItem_GiveFeedback(object sender, GiveFeedbackEventArgs e)
        {
            // Custom cursor — generic hand keeps hit testing
            // responsive without depending on a bespoke cursor file.
            e.UseDefaultCursors = false;
            Mouse.SetCursor(Cursors.Hand);
            e.Handled = true;
        }

        private void SystemItem_DragOver(object sender, DragEventArgs e)
        {
            if (_viewModel == null || !e.Data.GetDataPresent(typeof(SidebarItem)))
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
                return;
            }
            e.Effects = DragDropEffects.Move;
            e.Handled = true;

            var dragged = e.Data.GetData(typeof(SidebarItem)) as SidebarItem;
            if (dragged == null) return;
            var target = (sender as Button)?.Tag as SidebarItem;
            if (target == null) return;
            // Hovering over the dragged row itself would move it onto its own index.
            if (ReferenceEquals(dragged, target)) return;

            // Live-reorder: move the dragged item to the cursor's drop
            // position. The ObservableCollection + CollectionView make
            // this instantly repaint the sidebar.
            int targetIdx = _viewModel.Sidebar.SystemItems.IndexOf(target);
            // A target outside SystemItems, such as a hidden entry, gives -1 and leaves the order
            // alone.
            if (targetIdx < 0) return;
            _viewModel.Sidebar.MoveSystemLive(dragged, targetIdx);
        }

        private void SystemItem_RightClick(object sender, MouseButtonEventArgs e)
        {
            if (sender is not FrameworkElement fe) return;
            // The item comes from DataContext, while click handlers read it from Tag.
            if (fe.DataContext is not SidebarItem item) return;

            var menu = new ContextMenu();

            // Console rows get the emulator, metadata and hide actions;
            // hidden entries get "Unhide"; other rows get no menu.
            if (item.ShelfType == "system")
            {
                // Opens the ChangeEmulatorDialog with the right-clicked
                // console pre-highlighted.
                var changeItem = new MenuItem { Header = LocalizationManager.Tr("Change Emulator…") };
                changeItem.Click += (_, _) => OpenChangeEmulator(item.Id);
                menu.Items.Add(changeItem);
                menu.Items.Add(CtxSep());

                var refreshItem = new MenuItem
                {
                    Header = item.Count > 0
                        ? string.Format(LocalizationManager.Tr("Fetch metadata for all {0} games"), item.Count)
                        : LocalizationManager.Tr("Fetch metadata for all games"),
                    IsEnabled = item.Count > 0,
                };
                refreshItem.Click += (_, _) => StartFullMetadataRefresh(item.Id, item.DisplayName);
                menu.Items.Add(refreshItem);

                menu.Items.Add(CtxSep());
                var hideItem = new MenuItem { Header = LocalizationManager.Tr("Hide this console") };
                hideItem.Click += (_, _) => _viewModel?.Sidebar.HideSystem(item.Id);
                menu.Items.Add(hideItem);

                // Bulk "hide everything empty" — useful after a scan that
                // detected a lot of platforms the user doesn't care about.
                var hideEmptyItem = new MenuItem { Header = LocalizationManager.Tr("Hide all consoles without a game") };
                hideEmptyItem.Click += (_, _) => _viewModel?.Sidebar.HideEmptyConsoles();
                menu.Items.Add(hideEmptyItem);
            }
            else if (item.ShelfType == "hidden_system_entry")
            {
                // Per-row "Unhide" lets the user surface a single hidden
                // platform.
                var unhideItem = new MenuItem { Header = LocalizationManager.Tr("Unhide console") };
                unhideItem.Click += (_, _) => _viewModel?.Sidebar.UnhideSystem(item.Id);
                menu.Items.Add(unhideItem);
            }
            else return;

            // The menu is built fresh on every right-click, so the labels reflect the current game
            // count.
            fe.ContextMenu = menu;
            menu.IsOpen = true;
            // Marking the event handled stops the default context menu handling from also running.
            e.Handled = true;
        }

        /// <summary>
        /// Opens <see cref="Dialogs.ChangeEmulatorDialog"/> for a single
        /// platform. Called from the right-click menu in the sidebar.
        /// </summary>
        private void OpenChangeEmulator(string focusPlatformId)
        {
            try
            {
                var dialog = new Views.Dialogs.ChangeEmulatorDialog(focusPlatformId)
                {
                    Owner = Window.GetWindow(this)
                };
                dialog.ShowDialog();
            }
            catch (Exception ex)
            {
                CrashLogger.Breadcrumb($"OpenChangeEmulator (suppressed): {ex.Message}");
            }
        }

        private void GameItem_Click(object sender, MouseButtonEventArgs e)
        {
            if (_viewModel == null) return;
            if (sender is not FrameworkElement fe) return;
            if (fe.DataContext is not RetroGame game) return;

            if (_viewModel.IsBulkMode)
            {
                // In bulk mode a click only toggles the game's selection and doesn't change
                // SelectedGame or open details.
                game.IsBulkSelected = !game.IsBulkSelected;
                e.Handled = true;
                return;
            }

            // Capture the active scroll offset BEFORE the selection change
            // repaints, and restore it afterwards so a click doesn't cause
            // a jarring scroll jump to row 0.
            var scrollViewer = GetActiveScrollViewer();
            // Capture the offset before SelectedGame changes, since the repaint can reset the
            // scroll to the top.
            double scrollOffset = scrollViewer?.VerticalOffset ?? 0;

            _viewModel.SelectedGame = game;

            // Visual highlight: Mark the clicked visual item as selected
            HighlightSelectedTile(fe);

            // Restore the scroll position after the XAML refreshed — use Dispatcher
            // so the restore happens after the layout pass, not during it.
            if (scrollViewer != null && scrollOffset > 0)
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    scrollViewer.ScrollToVerticalOffset(scrollOffset);
                }), System.Windows.Threading.DispatcherPriority.Input);
            }

            // The second click of a double-click arrives with ClickCount 2. The selection above
            // has already happened, and this opens details.
            if (e.ClickCount == 2)
            {
                OpenGameDetails(game);
            }
        }

        private void BoxTile_Clicked(object sender, RoutedEventArgs e)
        {
            if (_viewModel == null) return;
            if (sender is not Controls.Retro.RetroBoxTile tile) return;
            if (tile.DataContext is not RetroGame game) return;

            if (_viewModel.IsBulkMode)
            {
                game.IsBulkSelected = !game.IsBulkSelected;
                e.Handled = true;
                return;
            }

            // Same scroll-offset preservation as GameItem_Click — don't let the
            // XAML repaint snap the grid back to row 0 when the user just clicked
            // a tile in the middle / end of a large library.
            var scrollViewer = GetActiveScrollViewer();
            double scrollOffset = scrollViewer?.VerticalOffset ?? 0;
            _viewModel.SelectedGame = game;
            if (scrollViewer != null && scrollOffset > 0)
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    scrollViewer.ScrollToVerticalOffset(scrollOffset);
                }), System.Windows.Threading.DispatcherPriority.Input);
            }

            // The tile raises its own Clicked event, so its recorded click count stands in for the
            // mouse event's count.
            if (tile.LastClickCount >= 2)
            {
                OpenGameDetails(game);
            }
            e.Handled = true;
        }

        private ScrollViewer? GetActiveScrollViewer()
        {
            // Only the scroller for the current view mode is searched. Any other mode, or a null
            // view model, returns null.
            var itemsControl = _viewModel?.ViewMode switch
            {
                RetroViewMode.List => ListViewScroller,
                RetroViewMode.Grid => GridViewScroller,
                RetroViewMode.Boxes3D => BoxesViewScroller,
                RetroViewMode.Banners => BannersViewScroller,
                _ => null
            };

            if (itemsControl == null) return null;

            // Find the ScrollViewer inside the ItemsControl template
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(itemsControl); i++)
            {
                if (VisualTreeHelper.GetChild(itemsControl, i) is ScrollViewer sv)
                    return sv;
            }
            return null;
        }
    }
}
