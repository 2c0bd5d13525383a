/*
 * Runs the games library search and filter, plus the window chrome buttons. Each keystroke in the
 * toolbar search box restarts two DispatcherTimers. The first (120 ms) sends the search to the
 * History page or re-runs ApplyGamesFilter; the second (800 ms) handles the search reward.
 * ApplyGamesFilter rebuilds the title groups, filters ViewModel.Games, then updates the
 * empty-state flag, the filter dropdown and the placeholder text. The History page can push its
 * text back into the box under _suppressSplitSearchSync, so mirroring its text does not start
 * another search. The title-bar handlers count clicks in CareerStats before acting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models;
using EvmeRen.Services.Core;
using EvmeRen.Services.Data;

namespace EvmeRen
{
    public partial class MainWindow
    {
        /// <summary>
        /// Returns early when either deferral helper says the filter should wait; any exception
        /// later in the pass ends it silently.
        /// </summary>
        internal void ApplyGamesFilter()
        {
            if (DeferGamesFilterWhileRowMenuOpen()) return;
            if (DeferGamesFilterWhileOffList()) return;
            try
            {
                // Only leading spaces are removed and the text is lowercased: "  Halo " becomes
                // "halo ", which keeps the trailing space.
                string searchTextVal = SplitDetailSearchBox.Text.TrimStart().ToLower();
                // Account-bar filter: when an account badge is selected, its narrowed
                // platform key is dropped from the platform filter keys.
                var activeAccountPred = BuildActiveAccountPredicate();
                var platformKeys = GetSelectedPlatformFilterKeys();
                // The key is removed only when an account predicate exists, so with no badge
                // selected the platform keys pass through unchanged.
                if (activeAccountPred != null)
                {
                    string? narrowedKey = ActiveNarrowedPlatformKey;
                    if (!string.IsNullOrEmpty(narrowedKey)) platformKeys.Remove(narrowedKey);
                }
                // Groups are rebuilt before filtering, using the same GroupLibraryByTitle setting
                // that is passed to the filter, so the filter works on the current grouping.
                GameGroupingService.RebuildGroups(ViewModel.Games, ViewModel.GroupLibraryByTitle);
                FilterService.ApplyGamesFilter(
                    ViewModel.Games,
                    searchTextVal,
                    ViewModel.CurrentGamesFilter,
                    platformKeys,
                    activeAccountPred,
                    ViewModel.GroupLibraryByTitle);
                UpdatePcGamesClearFiltersState();
                UpdatePcGamesGroupButtonState();

                // Global empty state.
                var v = CollectionViewSource.GetDefaultView(ViewModel.Games);
                if (v != null)
                {
                    // Enumerates the default view, which reflects the filter just applied. Any
                    // stops at the first visible item, and an empty result sets IsGamesListVisible
                    // to false.
                    bool anyVisible = v.Cast<object>().Any();
                    ViewModel.IsGamesListVisible = anyVisible;
                }

                // The dropdown and the placeholder are updated last, so they describe the filter
                // that was just applied.
                SyncPcGamesViewFilterControl();
                RefreshSearchPlaceholderForFilters();
            }
            catch { }
        }

        private void RefreshSearchPlaceholderForFilters()
        {
            // The search box placeholder reflects the active filter, so any filter
            // change must re-run the placeholder construction. Cache the last
            // output so we don't re-dispatch updates when nothing actually changed.
            try
            {
                string newText = ViewModel.GetSearchPlaceholderText();
                if (string.Equals(newText, _lastSearchPlaceholderText, StringComparison.Ordinal)) return;

                _lastSearchPlaceholderText = newText;
                ViewModel.RefreshSearchPlaceholder();
                UpdateSearchPlaceholders();
            }
            catch { }
        }

        /// <summary>Selects the dropdown item matching the current games filter.</summary>
        private void SyncPcGamesViewFilterControl()
        {
            if (PcGamesViewFilterCombo == null) return;
            // A null filter counts as "All". Items are matched by their string Tag using an
            // ordinal, case-sensitive comparison.
            string want = ViewModel.CurrentGamesFilter ?? "All";
            // The flag stays raised while SelectedItem is changed here, and is cleared in finally
            // even if a step throws.
            _syncingPcGamesViewFilter = true;
            try
            {
                foreach (var raw in PcGamesViewFilterCombo.Items)
                {
                    if (raw is not ComboBoxItem item) continue;
                    if (item.Tag is string tag && string.Equals(tag, want, StringComparison.Ordinal))
                    {
                        // Assigning only when the selection differs avoids a selection change for
                        // an item that is already selected.
                        if (!ReferenceEquals(PcGamesViewFilterCombo.SelectedItem, item))
                            PcGamesViewFilterCombo.SelectedItem = item;
                        return;
                    }
                }
                // When no item matched, the first item is selected only if nothing is selected
                // yet; otherwise the current selection is kept.
                if (PcGamesViewFilterCombo.SelectedIndex < 0)
                    PcGamesViewFilterCombo.SelectedIndex = 0;
            }
            finally
            {
                _syncingPcGamesViewFilter = false;
            }
        }

        private void SplitDetailSearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The flag is set while OnHistorySearchTextChangedFromPage writes the box, so text
            // mirrored from the History page reschedules neither the search nor the reward.
            if (_suppressSplitSearchSync) return;
            string needle = SplitDetailSearchBox.Text.TrimStart();
            // The placeholder and the clear button always have opposite visibility.
            // Whitespace-only text counts as empty here, and TrimStart also makes its needle
            // empty.
            SplitDetailSearchPlaceholder.Visibility = string.IsNullOrWhiteSpace(SplitDetailSearchBox.Text)
                ? Visibility.Visible
                : Visibility.Collapsed;
            SplitDetailSearchClearButton.Visibility = string.IsNullOrWhiteSpace(SplitDetailSearchBox.Text)
                ? Visibility.Collapsed
                : Visibility.Visible;
            // Clearing the box stops a pending reward and resets _searchRewarded, so a later
            // search can earn the reward again.
            if (string.IsNullOrEmpty(needle))
            {
                _searchRewardTimer?.Stop();
                _searchRewarded = false;
            }
            else
            {
                ScheduleSearchRewardDebounced(needle);
            }

            // The filter is scheduled even for an empty needle, so clearing the box also clears
            // the search filter.
            ScheduleSearchFilterDebounced(needle);
        }

        /// <summary>Keeps the toolbar search field in sync with the History page's search text.</summary>
        internal void OnHistorySearchTextChangedFromPage(object? sender, string text)
        {
            if (SplitDetailSearchBox == null) return;
            text ??= string.Empty;
            // Returning on identical text skips a write that would raise TextChanged when nothing
            // has changed.
            if (string.Equals(SplitDetailSearchBox.Text, text, StringComparison.Ordinal)) return;
            _suppressSplitSearchSync = true;
            try
            {
                SplitDetailSearchBox.Text = text;
                if (SplitDetailSearchPlaceholder != null)
                    SplitDetailSearchPlaceholder.Visibility = string.IsNullOrWhiteSpace(text)
                        ? Visibility.Visible
                        : Visibility.Collapsed;
                if (SplitDetailSearchClearButton != null)
                    SplitDetailSearchClearButton.Visibility = string.IsNullOrWhiteSpace(text)
                        ? Visibility.Collapsed
                        : Visibility.Visible;
            }
            finally
            {
                _suppressSplitSearchSync = false;
            }
        }

        private void ScheduleSearchFilterDebounced(string searchText)
        {
            // The text is stored in a field so that the tick reads the latest text, not the text
            // from the first keystroke.
            _pendingSearchText = searchText;
            // The timer and its Tick handler are created only once; later calls reuse them, so
            // handlers never pile up.
            if (_searchDebounceTimer == null)
            {
                _searchDebounceTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(120) };
                _searchDebounceTimer.Tick += (_, _) =>
                {
                    _searchDebounceTimer.Stop();
                    string t = _pendingSearchText;
                    // On the History page the search goes to that page's own view; elsewhere
                    // ApplyGamesFilter reads the box text itself instead of t.
                    if (ViewModel.ActivePage == "History" && HistoryPageViewControl != null)
                        HistoryPageViewControl.ApplySearch(t);
                    else
                        ApplyGamesFilter();
                };
            }

            // Stop followed by Start restarts the 120 ms countdown. Typing "halo" with keys less
            // than 120 ms apart fires one tick, 120 ms after the last key.
            _searchDebounceTimer.Stop();
            _searchDebounceTimer.Start();
        }

        private void ScheduleSearchRewardDebounced(string searchText)
        {
            // The text is recorded before the rewarded check. Once a reward has been given, no
            // timer starts until the box is cleared.
            _pendingRewardSearchText = searchText;
            if (_searchRewarded) return;
            if (_searchRewardTimer == null)
            {
                _searchRewardTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(800) };
                _searchRewardTimer.Tick += SearchRewardTimer_Tick;
            }

            // Uses the same restart pattern as the search timer, with an 800 ms quiet period
            // before the tick.
            _searchRewardTimer.Stop();
            _searchRewardTimer.Start();
        }

        public void UpdateSearchBoxStateBasedOnAddingGames()
        {
            // Search must be usable from the very first moment.
            if (SplitDetailSearchBox != null)
            {
                SplitDetailSearchBox.IsEnabled = true;
                SplitDetailSearchBox.Focusable = true;
                
                if (ViewModel.IsAddingGames)
                {
                    ViewModel.IsSearchPlaceholderVisible = true;
                }
            }
        }

        private void SplitDetailSearchBox_GotFocus(object sender, RoutedEventArgs e)
        {
            SplitDetailSearchPlaceholder.Visibility = Visibility.Collapsed;
        }

        private void SplitDetailSearchBox_LostFocus(object sender, RoutedEventArgs e)
        {
            // Whitespace-only text is reset to empty so the placeholder shows. While games are
            // being added, the placeholder shows progress: 3 added of 10 fills the untranslated
            // format as "ADDED 3 OF 10 GAMES".
            if (string.IsNullOrWhiteSpace(SplitDetailSearchBox.Text))
            {
                SplitDetailSearchBox.Text = "";
                SplitDetailSearchPlaceholder.Visibility = Visibility.Visible;
                if (ViewModel.IsAddingGames)
                {
                    string formatted = LocalizationManager.Tr("ADDED {0} OF {1} GAMES");
                    ViewModel.SearchPlaceholderText = string.Format(formatted, ViewModel.GamesAddedCount, ViewModel.TotalGamesToAdd);
                    UpdateSearchPlaceholders();
                }
            }
        }

        private void SplitDetailSearchBoxBorder_MouseDown(object sender, MouseButtonEventArgs e)
        {
            SplitDetailSearchBox.Focus();
        }

        private void Minimize_Click(object sender, RoutedEventArgs e)
        {
            ViewModel.CareerStats.MinimizeClicked++;
            ViewModel.CareerStats.TotalMouseClicks++;
            WindowState = WindowState.Minimized;
        }

        private void Maximize_Click(object sender, RoutedEventArgs e)
        {
            ViewModel.CareerStats.MaximizeClicked++;
            ViewModel.CareerStats.TotalMouseClicks++;
            // Pressing maximize while in fullscreen leaves fullscreen and ends in the maximized
            // state, instead of switching to normal size.
            if (_isFullScreen)
            {
                // The fullscreen notification timer is stopped and cleared so it cannot fire after
                // fullscreen ends.
                if (NotificationTimerService.FullscreenNotificationTextTimer != null)
                {
                    NotificationTimerService.FullscreenNotificationTextTimer.Stop();
                    NotificationTimerService.FullscreenNotificationTextTimer = null;
                }

                _isFullScreen = false;
                // Restores _previousWindowStyle, turns resizing back on, drops the fullscreen
                // z-order and restores the maximized bounds.
                WindowStyle = _previousWindowStyle;
                WindowState = WindowState.Maximized;
                ResizeMode = ResizeMode.CanResize; // Restore resizing
                SetFullscreenZOrder(false);
                RestoreMaximizedWorkAreaBounds();
                ViewModel.IsNotificationVisible = false;
                // Resets the notification text's vertical offset to -50 while the notification is
                // hidden.
                if (NotificationText.RenderTransform is System.Windows.Media.TranslateTransform transform)
                {
                    transform.Y = -50;
                }
                if (FullscreenIconPath != null)
                {
                    FullscreenIconPath.Data = System.Windows.Media.Geometry.Parse("M 15,3 L 21,3 21,9 M 21,3 L 14,10 M 9,21 L 3,21 3,15 M 3,21 L 10,14");
                }

                this.Focus();
            }
            else
            {
                // Outside fullscreen the button switches between Maximized and Normal and sets the
                // matching icon string.
                if (this.WindowState == WindowState.Maximized)
                {
                    this.WindowState = WindowState.Normal;
                    ViewModel.MaximizeButtonIcon = "□";
                }
                else
                {
                    this.WindowState = WindowState.Maximized;
                    ViewModel.MaximizeButtonIcon = "❐";
                }
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            // Stats updates sit in a try, so the window still closes in finally even if counting
            // throws.
            try
            {
                ViewModel.CareerStats.CloseClicked++;
                ViewModel.CareerStats.TotalMouseClicks++;
            }
            catch { }
            finally
            {
                this.Close();
            }
        }

        private void RefreshLibrary_Click(object sender, RoutedEventArgs e)
        {
            // Every press counts as a mouse click, but RefreshLibraryClicked only counts presses
            // that start a refresh.
            ViewModel.CareerStats.TotalMouseClicks++;

            // The shared select button flips to Cancel while a refresh runs; pressing it
            // then aborts whichever refresh is active.
            if (ViewModel.IsLibraryRefreshing)
            {
                // The Pulse page cancels its own everything-refresh; any other active refresh is
                // stopped through CancelLibraryRefresh.
                if (ViewModel.ActivePage == "Pulse" && (PulsePageContent?.IsRefreshingEverything ?? false))
                    PulsePageContent!.CancelRefreshEverything();
                else
                    CancelLibraryRefresh();
                return;
            }

            ViewModel.CareerStats.RefreshLibraryClicked++;
            // The press is ignored while the metadata download indicator is visible.
            if (DownloadingMetadataContainer.Visibility == Visibility.Visible)
                return;

            if (ViewModel.ActivePage == "Spotlight")
            {
                var spotlightService = App.Services.GetService<EvmeRen.Services.Social.SpotlightService>();
                if (spotlightService != null)
                {
                    // The scan runs on the thread pool, and the page refresh is sent back to the
                    // UI thread with Dispatcher.Invoke. The task is discarded, so the click
                    // returns at once.
                    _ = System.Threading.Tasks.Task.Run(async () =>
                    {
                        await spotlightService.ScanAllCaptureDirectoriesAsync();

                        this.Dispatcher.Invoke(() => 
                        {
                            SpotlightPageContent?.RefreshFromService();
                        });
                    });
                }
            }
            else if (ViewModel.ActivePage == "Pulse")
            {
                PulsePageContent?.RefreshEverythingAsync();
            }
            else if (ViewModel.ActivePage == "Retro")
            {
                RetroPageContent?.StartFullMetadataRefresh(null, null);
            }
            else
            {
                RefreshInstalledGamesMetadataAsync();
            }
        }

        private void Settings_Click(object sender, RoutedEventArgs e)
        {
            // If the lock lookup throws, the exception is caught and Settings opens anyway; only
            // an IsLocked value of true blocks it.
            try
            {
                // Onboarding: Settings unavailable while the tutorial is running.
                if (App.Services?.GetService<EvmeRen.Services.Core.OnboardingLockService>()?.IsLocked == true) return;
            }
            catch { }
            ViewModel.CareerStats.SettingsClicked++;
            ViewModel.CareerStats.TotalMouseClicks++;
            Helpers.Sfx.Window();

            // Opens modally; ShowDialog blocks until the window closes.
            var dialog = new Views.Windows.SettingsWindow(GameAddingInitiated, false, false);
            dialog.ShowDialog();
        }
    }
}
