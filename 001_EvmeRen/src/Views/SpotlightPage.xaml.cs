/*
 * Drives a page that lists captured screenshots and videos, filters them, and previews the
 * selected one inline or in a separate fullscreen window. Data flows from the spotlight service
 * into _allMedia. It then passes through the type, favorites and game filters into _filteredItems,
 * and from there into cards built in batches. Every index handed to cards, the hero card and the
 * fullscreen players refers to _filteredItems. Two counters guard async work: _refreshGeneration
 * abandons stale card builds, and _previewLoadToken drops stale image decodes. Video plays through
 * a MediaElement, with a WebView2 page as the fallback when that fails, and _usingWebPlayer
 * decides which player the shared transport controls talk to.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using EvmeRen.Helpers;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Globalization;
using Microsoft.Web.WebView2.Core;
using EvmeRen.Helpers.Imaging;
using EvmeRen.Helpers.Localization;
using EvmeRen.Helpers.Animations;
using EvmeRen.Services.Core;
using EvmeRen.Services.Economy;
using EvmeRen.Services.Platform;
using EvmeRen.Services.Social;
using SysControl = System.Windows.Controls.Control;

namespace EvmeRen.Views
{
    public partial class SpotlightPage : UserControl
    {
        /// <summary>
        /// Service instance taken from the app container, or created and registered here when
        /// absent. It supplies media, albums and storage insight, and raises the change events the
        /// page listens to.
        /// </summary>
        private SpotlightService? _spotlightService;
        /// <summary>
        /// Holds favorite file paths. Its IsLocked state hides the favorites filter, and IsFavorite
        /// drives both filtering and the star glyphs on cards.
        /// </summary>
        private SpotlightFavoritesService? _favoritesService;

        /// <summary>
        /// Every item the service returned on the last load. The stats bar and heatmap are built
        /// from this full list, not the filtered one.
        /// </summary>
        private List<SpotlightMediaItem> _allMedia = new();
        /// <summary>
        /// Items that passed the current filters, in the order the grid shows them. Card indexes,
        /// _selectedIndex and fullscreen navigation all index into this list, so replacing it
        /// requires resetting those indexes, as ApplyFiltersAndRefresh does.
        /// </summary>
        private List<SpotlightMediaItem> _filteredItems = [];
        private List<SpotlightAlbum> _albums = [];
        /// <summary>
        /// One of "all", "screenshots", "videos" or "favorites"; any other value applies no type
        /// filter in ApplyFiltersAndRefresh.
        /// </summary>
        private string _activeFilter = "all";
        /// <summary>
        /// Game name matched case-insensitively, or empty for every game. It equals the Tag of the
        /// selected combo entry.
        /// </summary>
        private string _gameFilter = "";
        /// <summary>
        /// Index into _filteredItems of the previewed item, or -1 when nothing is selected. Readers
        /// range-check it before use because the list can be rebuilt underneath it.
        /// </summary>
        private int _selectedIndex = -1;

        // Media controls state
        private bool _isPlaying;
        /// <summary>
        /// Mute is kept apart from _volumeLevel so that unmuting restores the last level; both
        /// values are persisted together.
        /// </summary>
        private bool _isMuted;
        private double _volumeLevel = 0.7;
        /// <summary>
        /// True while the slider thumb is being dragged. During a drag the scrub timer stops
        /// writing the slider and ValueChanged stops seeking; DragCompleted then seeks once.
        /// </summary>
        private bool _isDraggingScrub;
        /// <summary>
        /// Set only around programmatic slider writes, so ScrubSlider_ValueChanged can tell them
        /// apart from user input and does not seek the player to where it already is.
        /// </summary>
        private bool _isUpdatingSlider;
        private bool _isFullscreen;
        /// <summary>
        /// Created lazily by EnsureScrubTimer and reused afterwards. It is stopped through
        /// StopVideoPlayback on every selection change and again on unload.
        /// </summary>
        private DispatcherTimer? _scrubTimer;
        /// <summary>
        /// Incremented on each refilter. A card build compares the value it captured against this
        /// one and stops once a newer refilter has begun.
        /// </summary>
        private int _refreshGeneration;
        /// <summary>
        /// Incremented on each new preview or fullscreen image load. Background decodes and logo
        /// loads compare the value they captured on return, and discard their result if another
        /// load started meanwhile.
        /// </summary>
        private int _previewLoadToken;
        /// <summary>
        /// True while the WebView2 fallback is the active inline player. Play, volume and seek then
        /// go through page scripts instead of PreviewVideo.
        /// </summary>
        private bool _usingWebPlayer;
        private Window? _fullscreenWindow;
        /// <summary>
        /// Selection index at the moment fullscreen opened. ExitVideoFullscreen compares it with
        /// _selectedIndex to decide whether the inline preview must load a different item.
        /// </summary>
        private int _fullscreenStartIndex = -1;
        /// <summary>
        /// How many filtered items have been requested as cards. It is reset to 120 on every
        /// refilter and raised by 120 with each load-more click.
        /// </summary>
        private int _displayLimit = 120;

        /// <summary>
        /// One frozen brush shared by every combo entry instead of a new brush per entry.
        /// </summary>
        private static readonly SolidColorBrush _comboItemGrayBrush = CreateFrozenBrush(Colors.Gray);

        /// <summary>
        /// Freezing makes the brush immutable, which lets one static instance be shared by every
        /// element and used from any thread.
        /// </summary>
        private static SolidColorBrush CreateFrozenBrush(Color c)
        {
            var brush = new SolidColorBrush(c);
            brush.Freeze();
            return brush;
        }

        // Segoe MDL2 icon glyphs
        internal static readonly string GlyphPlay = char.ConvertFromUtf32(0xE102);
        internal static readonly string GlyphPause = char.ConvertFromUtf32(0xE103);
        internal static readonly string GlyphMuted = char.ConvertFromUtf32(0xE74F);
        internal static readonly string GlyphVolume = char.ConvertFromUtf32(0xE767);
        internal static readonly string GlyphPrev = char.ConvertFromUtf32(0xE100);
        internal static readonly string GlyphNext = char.ConvertFromUtf32(0xE101);
        internal static readonly string GlyphBack = char.ConvertFromUtf32(0xE10A);

        /// <summary>
        /// Wires the language-change repaints, obtains or creates both services, subscribes to
        /// service changes and restores the saved volume before the page is shown.
        /// </summary>
        public SpotlightPage()
        {
            InitializeComponent();

            // The callback touches only text that depends on the language: the empty-state text
            // when it is visible, the All Games combo entry and the preview source label.
            EvmeRen.Helpers.Localization.LocalizationRefresh.OnLanguageChanged(this, () =>
            {
                if (EmptyStatePanel != null && EmptyStatePanel.Visibility == Visibility.Visible)
                    ApplyEmptyStateText();
                RepaintGameFilterAllGamesSentinel();
                RepaintPreviewSourceLabel();
            });
            // Reusing a registered service lets every page share one media index. When none
            // exists, one is created, linked to the discovery service if that is present, and
            // registered for later lookups.
            _spotlightService = App.Services.GetService<SpotlightService>();
            if (_spotlightService == null)
            {
                _spotlightService = new SpotlightService();
                var discovery = App.Services.GetService<CaptureDiscoveryService>();
                if (discovery != null)
                    _spotlightService.SetDiscoveryService(discovery);
                App.Services.RegisterService(_spotlightService);
            }

            _favoritesService = App.Services.GetService<SpotlightFavoritesService>();
            if (_favoritesService == null)
            {
                _favoritesService = new SpotlightFavoritesService();
                App.Services.RegisterService(_favoritesService);
            }

            // Each handler queues a full reload on the dispatcher instead of updating the lists
            // directly.
            if (_spotlightService != null)
            {
                _spotlightService.MediaAdded += OnSpotlightMediaAdded;
                _spotlightService.MediaRemoved += OnSpotlightMediaRemoved;
                _spotlightService.ScanCompleted += OnSpotlightScanCompleted;
            }

            // Runs after InitializeComponent so that VolumeIcon exists when its glyph is set.
            LoadVolumeSettings();
        }

        /// <summary>
        /// Reads the persisted volume and mute state. For example, a stored volume of 1.4 is
        /// clamped to 1.0. If the preferences throw, the defaults of 0.7 and unmuted stay in place.
        /// </summary>
        private void LoadVolumeSettings()
        {
            try
            {
                double vol = SpotlightPreferences.Volume;
                _volumeLevel = Math.Clamp(vol, 0.0, 1.0);
                _isMuted = SpotlightPreferences.Muted;
                VolumeIcon.Text = _isMuted ? GlyphMuted : GlyphVolume;
            }
            catch { }
        }

        /// <summary>
        /// Persists both values together. Failures are ignored so that a mute toggle never fails
        /// because of settings storage.
        /// </summary>
        private void SaveVolumeSettings()
        {
            try
            {
                SpotlightPreferences.Volume = _volumeLevel;
                SpotlightPreferences.Muted = _isMuted;
            }
            catch { }
        }

        /// <summary>
        /// Returns 0 when muted and the stored level otherwise, for example 0.7 when unmuted. Every
        /// player takes its volume from here.
        /// </summary>
        private double GetEffectiveVolume() => _isMuted ? 0 : _volumeLevel;

        /// <summary>
        /// Reloads everything from the service without rescanning. Favorites load first so the
        /// favorites filter sees current data. The combo is rebuilt before refiltering because it
        /// may clear a game filter whose album vanished. As an async void method it swallows any
        /// exception here.
        /// </summary>
        public async void RefreshFromService()
        {
            try
            {
                if (_spotlightService == null) return;
                await EnsureFavoritesLoadedAsync();
                _allMedia = await _spotlightService.GetAllMediaAsync();
                _albums = await _spotlightService.GetAlbumsByGameAsync();
                var insight = await _spotlightService.GetStorageInsightAsync();
                StorageInsightText.Text = insight.Summary;
                PopulateGameFilterCombo();
                ApplyFiltersAndRefresh();
            }
            catch { }
        }

        private async Task EnsureFavoritesLoadedAsync()
        {
            if (_favoritesService == null)
                return;

            try { await _favoritesService.EnsureLoadedAsync(); } catch { }

            // The lock state is read even if loading threw, and a locked store hides the favorites
            // button.
            bool locked = _favoritesService.IsLocked;
            FilterFavoritesButton.Visibility = locked ? Visibility.Collapsed : Visibility.Visible;

            // A favorites view cannot stay active while locked, so it falls back to "all". Only
            // the button styles change here because every caller refilters right after this
            // returns.
            if (locked && _activeFilter == "favorites")
            {
                _activeFilter = "all";
                FilterAllButton.Style = (Style)FindResource("SpotFilterButtonActive");
                FilterFavoritesButton.Style = (Style)FindResource("SpotFilterButton");
            }
        }

        /// <summary>
        /// F, F11 and Alt+Enter toggle fullscreen. Escape only exits, and only while fullscreen.
        /// Keys pressed inside the fullscreen window go to that window's own handler.
        /// </summary>
        private void SpotlightPage_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.F || (e.Key == Key.Enter && (Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt) || e.Key == Key.F11)
            {
                ToggleVideoFullscreen();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape && _isFullscreen)
            {
                ExitVideoFullscreen();
                e.Handled = true;
            }
        }

        /// <summary>
        /// If the service is already ready, its data is only re-read; otherwise a full discovery
        /// and scan runs. ApplyFiltersAndRefresh hides the overlay shown here, or the catch hides
        /// it if loading fails.
        /// </summary>
        private async void SpotlightPage_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_spotlightService != null && _spotlightService.IsReady)
                {
                    ShowScanningState(LocalizationManager.Tr("Scanning capture directories..."));
                    await EnsureFavoritesLoadedAsync();
                    _allMedia = await _spotlightService.GetAllMediaAsync();
                    _albums = await _spotlightService.GetAlbumsByGameAsync();
                    var insight = await _spotlightService.GetStorageInsightAsync();
                    StorageInsightText.Text = insight.Summary;
                    PopulateGameFilterCombo();
                    ApplyFiltersAndRefresh();
                }
                else
                {
                    await PerformScanAsync();
                }
            }
            catch
            {
                HideScanningState();
            }
        }

        /// <summary>
        /// Each added item triggers a full reload. The shutdown check avoids queuing work on a
        /// closing dispatcher, and BeginInvoke keeps the reload on the UI thread.
        /// </summary>
        private void OnSpotlightMediaAdded(object? sender, SpotlightMediaItem item)
        {
            if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
                return;

            try
            {
                Dispatcher.BeginInvoke(new Action(() => RefreshFromService()));
            }
            catch { }
        }

        /// <summary>
        /// Takes the same reload path as added media. The removed path itself is not used because
        /// the whole list is read again.
        /// </summary>
        private void OnSpotlightMediaRemoved(object? sender, string path)
        {
            if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
                return;

            try
            {
                Dispatcher.BeginInvoke(new Action(() => RefreshFromService()));
            }
            catch { }
        }

        /// <summary>
        /// A finished scan likewise reloads the whole list from the service.
        /// </summary>
        private void OnSpotlightScanCompleted(object? sender, EventArgs e)
        {
            if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
                return;

            try
            {
                Dispatcher.BeginInvoke(new Action(() => RefreshFromService()));
            }
            catch { }
        }

        /// <summary>
        /// Stops any playback and the scrub timer, and detaches from the service events so the
        /// service stops calling into this page.
        /// </summary>
        private void SpotlightPage_Unloaded(object sender, RoutedEventArgs e)
        {
            StopVideoPlayback();
            _scrubTimer?.Stop();

            if (_spotlightService != null)
            {
                _spotlightService.MediaAdded -= OnSpotlightMediaAdded;
                _spotlightService.MediaRemoved -= OnSpotlightMediaRemoved;
                _spotlightService.ScanCompleted -= OnSpotlightScanCompleted;
            }
        }

        // ================================================================
        // SCAN
        // ================================================================

        private async void ScanButton_Click(object sender, RoutedEventArgs e)
        {
            await PerformScanAsync();
        }

        /// <summary>
        /// Captures the primary screen, rescans without rediscovery, then selects the new capture.
        /// On success PerformScanAsync re-enables the buttons in its finally block. If anything in
        /// this flow throws, the catch restores the buttons and hides the overlay.
        /// </summary>
        private async void CaptureNow_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var svc = App.Services.GetService<ScreenshotCaptureService>();
                if (svc == null) return;
                // Reuse the existing scanning overlay so the user gets the same loader the normal media
                // scan and add flows use. Stays visible through reload.
                ShowScanningState(LocalizationManager.Tr("Scanning capture directories..."));
                CaptureNowButton.IsEnabled = false;
                ScanButton.IsEnabled = false;
                string? capturedPath = await svc.CapturePrimaryScreenAsync("Spotlight");
                string path = capturedPath!;
                // Reset to "all" so the capture is guaranteed visible in the grouped view (favorites
                // or other filters could hide a fresh screenshot).
                SetActiveFilter("all", refresh: false);
                // Rescan without rediscovering directories to bring the new screenshot into view.
                await PerformScanAsync(false);
                // Auto-select the new capture in the grid and focus it.
                if (!string.IsNullOrEmpty(path))
                {
                    // The path comparison ignores case, so a capture whose stored path differs
                    // only in letter case is still found.
                    int idx = _filteredItems.FindIndex(m =>
                        string.Equals(m.FilePath, path, StringComparison.OrdinalIgnoreCase));
                    if (idx >= 0)
                    {
                        MediaScrollViewer.ScrollToTop();
                        SelectItem(idx);
                    }
                }
            }
            catch
            {
                HideScanningState();
                CaptureNowButton.IsEnabled = true;
                ScanButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Shows the overlay, optionally reruns directory discovery, scans every capture directory,
        /// then reloads media, albums and insight and refilters. On failure it still refilters with
        /// whatever _allMedia holds, which also hides the overlay. The finally block re-enables
        /// both buttons in either case.
        /// </summary>
        private async Task PerformScanAsync(bool rediscover = true)
        {
            if (_spotlightService == null) return;

            // Show the loading overlay immediately so there are no blank frame stalls
            ShowScanningState(LocalizationManager.Tr("Scanning capture directories..."));
            ScanButton.IsEnabled = false;
            CaptureNowButton.IsEnabled = false;

            try
            {
                if (rediscover)
                {
                    var discovery = App.Services.GetService<CaptureDiscoveryService>();
                    if (discovery != null)
                    {
                        LoadingText.Text = LocalizationManager.Tr("Discovering capture directories...");
                        await discovery.InitializeAsync();
                    }
                }

                LoadingText.Text = LocalizationManager.Tr("Scanning capture directories...");
                await _spotlightService.ScanAllCaptureDirectoriesAsync();

                await EnsureFavoritesLoadedAsync();
                _allMedia = await _spotlightService.GetAllMediaAsync();
                _albums = await _spotlightService.GetAlbumsByGameAsync();
                var insight = await _spotlightService.GetStorageInsightAsync();
                StorageInsightText.Text = insight.Summary;
                PopulateGameFilterCombo();
                ApplyFiltersAndRefresh();
            }
            catch (Exception ex)
            {
                WriteDebug($"Scan error: {ex.Message}");
                ApplyFiltersAndRefresh();
            }
            finally
            {
                ScanButton.IsEnabled = true;
                CaptureNowButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Hides the grid and the empty panel so that only the overlay and spinner are visible
        /// while work runs.
        /// </summary>
        private void ShowScanningState(string status)
        {
            LoadingText.Text = status;
            ScanningOverlay.Visibility = Visibility.Visible;
            MediaScrollViewer.Visibility = Visibility.Collapsed;
            EmptyStatePanel.Visibility = Visibility.Collapsed;
            StartScanSpinner();
        }

        private void HideScanningState()
        {
            StopScanSpinner();
            ScanningOverlay.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Spins the indicator from 0 to 360 degrees every 0.9 seconds, repeating until
        /// StopScanSpinner clears the animation.
        /// </summary>
        private void StartScanSpinner()
        {
            var anim = new System.Windows.Media.Animation.DoubleAnimation(
                0, 360, new Duration(TimeSpan.FromSeconds(0.9)))
            {
                RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever
            };
            ScanSpinnerRotate.BeginAnimation(System.Windows.Media.RotateTransform.AngleProperty, anim);
        }

        private void StopScanSpinner()
        {
            // Passing null removes the running animation, so the angle returns to its base value
            // instead of holding the last animated one.
            ScanSpinnerRotate.BeginAnimation(System.Windows.Media.RotateTransform.AngleProperty, null);
        }

        private void PopulateGameFilterCombo()
        {
            // Unhooked while rebuilding so Clear and SelectedIndex = 0 do not each trigger a full
            // refilter. The selection keeps the active game when it is still listed; otherwise it
            // resets to All Games and _gameFilter is cleared.
            GameFilterCombo.SelectionChanged -= GameFilterCombo_SelectionChanged;
            GameFilterCombo.Items.Clear();

            GameFilterCombo.Items.Add(new ComboBoxItem
            {
                Content = LocalizationManager.Tr("All Games"),
                Foreground = _comboItemGrayBrush,
                Tag = ""
            });

            // Entries are sorted by game name. For example, albums Zeta with 3 items and Alpha
            // with 5 give All Games, Alpha (5), Zeta (3), and each Tag holds the bare name.
            foreach (var album in _albums.OrderBy(a => a.GameName))
            {
                GameFilterCombo.Items.Add(new ComboBoxItem
                {
                    Content = album.GameName + " (" + album.ItemCount + ")",
                    Foreground = _comboItemGrayBrush,
                    Tag = album.GameName
                });
            }

            GameFilterCombo.SelectedIndex = 0;
            // The search starts at 1 to skip All Games and runs only while a game filter is set.
            // Matching compares Tags ignoring case, so a filter of "zeta" selects Zeta (3).
            for (int i = 1; i < GameFilterCombo.Items.Count && !string.IsNullOrEmpty(_gameFilter); i++)
            {
                if (GameFilterCombo.Items[i] is ComboBoxItem gi &&
                    string.Equals(gi.Tag as string, _gameFilter, StringComparison.OrdinalIgnoreCase))
                {
                    GameFilterCombo.SelectedIndex = i;
                    break;
                }
            }
            if (GameFilterCombo.SelectedIndex == 0)
                _gameFilter = "";
            GameFilterCombo.SelectionChanged += GameFilterCombo_SelectionChanged;
        }

        /// <summary>
        /// Repaints the "All Games" entry of the game filter combo in the
        /// current language.
        /// </summary>
        private void RepaintGameFilterAllGamesSentinel()
        {
            try
            {
                if (GameFilterCombo == null) return;
                foreach (var raw in GameFilterCombo.Items)
                {
                    if (raw is not ComboBoxItem cbi) continue;
                    // The All Games entry is the only one added with an empty Tag, so it is found
                    // by Tag rather than by position.
                    if (!string.IsNullOrEmpty(cbi.Tag as string)) continue;
                    cbi.Content = LocalizationManager.Tr("All Games");
                    break;
                }
            }
            catch { /* never let a language-swap repaint blow up the UI thread */ }
        }

        // ================================================================
        // FILTERS
        // ================================================================

        private void FilterAll_Click(object sender, RoutedEventArgs e) => SetActiveFilter("all");
        private void FilterScreenshots_Click(object sender, RoutedEventArgs e) => SetActiveFilter("screenshots");
        private void FilterVideos_Click(object sender, RoutedEventArgs e) => SetActiveFilter("videos");
        private void FilterFavorites_Click(object sender, RoutedEventArgs e) => SetActiveFilter("favorites");

        /// <summary>
        /// Reading the Tag rather than the display text keeps the item count out of the filter. The
        /// All Games entry yields an empty filter, which matches every game.
        /// </summary>
        private void GameFilterCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            _gameFilter = (GameFilterCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "";
            ApplyFiltersAndRefresh();
        }

        /// <summary>
        /// Sets the filter and restyles all four buttons so that only the active one uses the
        /// active style. Passing refresh false lets a caller that refilters later, such as the
        /// capture flow, avoid building the grid twice.
        /// </summary>
        private void SetActiveFilter(string filter, bool refresh = true)
        {
            _activeFilter = filter;
            string activeStyle = "SpotFilterButtonActive";
            string style = "SpotFilterButton";
            FilterAllButton.Style = (Style)FindResource(filter == "all" ? activeStyle : style);
            FilterScreenshotsButton.Style = (Style)FindResource(filter == "screenshots" ? activeStyle : style);
            FilterVideosButton.Style = (Style)FindResource(filter == "videos" ? activeStyle : style);
            FilterFavoritesButton.Style = (Style)FindResource(filter == "favorites" ? activeStyle : style);
            if (refresh)
                ApplyFiltersAndRefresh();
        }

        /// <summary>
        /// The favorites view gets its own hint; every other filter shows the general no-captures
        /// text from the resource keys.
        /// </summary>
        private void ApplyEmptyStateText()
        {
            if (_activeFilter == "favorites")
            {
                EmptyStateTitle.Text = LocalizationManager.Tr("No favorites yet");
                EmptyStateHint.Text = LocalizationManager.Tr("Tap the star on any capture to save it here.");
            }
            else
            {
                EmptyStateTitle.Text = LocalizationManager.Instance["SpotlightPage_NoCapturesFound"];
                EmptyStateHint.Text = LocalizationManager.Instance["SpotlightPage_LaunchGamesHint"];
            }
        }

        /// <summary>
        /// Rebuilds the whole content panel. It filters _allMedia, resets the selection and the
        /// display limit, then adds the stats bar, heatmap, hero card and first batch of cards. The
        /// generation taken at the start lets a later call stop this call's card build.
        /// </summary>
        private async void ApplyFiltersAndRefresh()
        {
            try
            {
                int generation = ++_refreshGeneration;
                IEnumerable<SpotlightMediaItem> filtered = _allMedia;

                // The filters stack: a type or favorites filter runs first, then the game filter,
                // so both narrow the same sequence.
                if (_activeFilter == "screenshots")
                    filtered = filtered.Where(m => m.MediaType == SpotlightMediaType.Screenshot);
                else if (_activeFilter == "videos")
                    filtered = filtered.Where(m => m.MediaType == SpotlightMediaType.Video);
                else if (_activeFilter == "favorites")
                    filtered = filtered.Where(m => _favoritesService?.IsFavorite(m.FilePath) == true);

                if (!string.IsNullOrEmpty(_gameFilter))
                    filtered = filtered.Where(m => m.GameName.Equals(_gameFilter, StringComparison.OrdinalIgnoreCase));

                // The list is materialized once, so later index lookups and counts all see the
                // same snapshot.
                _filteredItems = filtered.ToList();
                _selectedIndex = -1;
                _displayLimit = 120;

                ContentPanel.Children.Clear();

                WriteDebug($"ApplyFiltersAndRefresh: filter={_activeFilter}, allMedia={_allMedia.Count}, filtered={_filteredItems.Count}");

                if (_filteredItems.Count == 0)
                {
                    WriteDebug("  No items after filter — showing empty state");
                    ApplyEmptyStateText();
                    MediaScrollViewer.Visibility = Visibility.Collapsed;
                    HideScanningState();

                    // The running opacity animation must be cleared first, because an active
                    // animation overrides the local Opacity value set on the next line.
                    EmptyStatePanel.BeginAnimation(UIElement.OpacityProperty, null);
                    EmptyStatePanel.Opacity = 1.0;
                    EmptyStatePanel.Visibility = Visibility.Visible;
                    return;
                }

                EmptyStatePanel.Visibility = Visibility.Collapsed;
                HideScanningState();

                MediaScrollViewer.BeginAnimation(UIElement.OpacityProperty, null);
                MediaScrollViewer.Opacity = 1.0;
                MediaScrollViewer.Visibility = Visibility.Visible;

                int totalGames = EvmeRen.Helpers.SpotlightPanelHelper.GetTotalGamesInLibrary();

                // STATS BAR
                var statsBar = EvmeRen.Helpers.SpotlightPanelHelper.BuildStatsBar(_allMedia, _albums, totalGames);
                AnimateSpotlightEntrance(statsBar, 0);
                ContentPanel.Children.Add(statsBar);

                // CAPTURE ACTIVITY HEAT GRID (IN A ROUNDED BOX)
                var heatmapRaw = EvmeRen.Helpers.SpotlightPanelHelper.BuildCaptureHeatmap(_allMedia);
                var heatmap = EvmeRen.Helpers.SpotlightPanelHelper.ChromeContainer(heatmapRaw, LocalizationManager.Tr("CAPTURE ACTIVITY"));
                AnimateSpotlightEntrance(heatmap, 1);
                ContentPanel.Children.Add(heatmap);

                // The hero card shows the first filtered item. Its click looks the item up with
                // IndexOf in the list current at click time to get the index to select.
                var heroItem = _filteredItems.FirstOrDefault();
                if (heroItem != null)
                {
                    var hero = EvmeRen.Helpers.SpotlightPanelHelper.BuildHeroCard(heroItem, (item) =>
                    {
                        int idx = _filteredItems.IndexOf(item);
                        if (idx >= 0) SelectItem(idx);
                    });
                    var heroChrome = EvmeRen.Helpers.SpotlightPanelHelper.ChromeContainer(hero, LocalizationManager.Tr("SPOTLIGHT PICK"));
                    AnimateSpotlightEntrance(heroChrome, 2);
                    ContentPanel.Children.Add(heroChrome);
                }

                // Cards start at index 0 with the freshly reset limit of 120.
                await BuildCardsAsync(0, _displayLimit, generation);
            }
            catch (Exception ex)
            {
                // A single bad capture cell would otherwise abort the whole render
                // loop and leave the page half-built with the scanning overlay
                // still spinning. Show whatever state we have and log the cause.
                CrashLogger.Breadcrumb($"SpotlightPage ApplyFiltersAndRefresh (suppressed): {ex.Message}");
                try
                {
                    HideScanningState();
                    if (_filteredItems.Count == 0)
                    {
                        MediaScrollViewer.Visibility = Visibility.Collapsed;
                        EmptyStatePanel.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        EmptyStatePanel.Visibility = Visibility.Collapsed;
                        MediaScrollViewer.Visibility = Visibility.Visible;
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Builds cards for filtered items startIdx through startIdx + count - 1 under timeline
        /// headers, and appends a load-more button when items remain. Worked example with 300
        /// items: the first call shows items 0 to 119 and offers 180 more. The next click builds
        /// 120 to 239 with 60 remaining, and the third batch ends the list.
        /// </summary>
        private async Task BuildCardsAsync(int startIdx, int count, int generation)
        {
            var itemsToShow = _filteredItems.Skip(startIdx).Take(count).ToList();
            if (itemsToShow.Count == 0) return;

            // Each entry keeps its index in the whole filtered list, so card callbacks receive
            // indexes that are valid for _filteredItems rather than for this batch. GroupBy keeps
            // groups in order of first appearance, so group order follows list order.
            var groups = itemsToShow
                .Select((item, i) => new { item, globalIdx = startIdx + i })
                .GroupBy(x => SpotlightPanelHelper.GetTimelineGroup(x.item.CaptureDate))
                .ToList();

            int batchCount = 0;
            foreach (var group in groups)
            {
                // A newer refilter has already cleared the panel, so this build stops instead of
                // adding cards for an old list.
                if (generation != _refreshGeneration)
                    return;

                var groupStack = new StackPanel();
                groupStack.Children.Add(SpotlightPanelHelper.BuildTimelineHeader(group.Key));

                var wrap = new WrapPanel
                {
                    Margin = new Thickness(0, 4, 0, 0)
                };

                foreach (var entry in group)
                {
                    bool isFav = _favoritesService?.IsFavorite(entry.item.FilePath) == true;
                    var card = SpotlightPanelHelper.BuildMediaCard(entry.item, entry.globalIdx, isFav, SelectItem, ToggleFavorite);
                    wrap.Children.Add(card);

                    batchCount++;
                    // Every 12 cards the loop yields for a millisecond so the dispatcher can
                    // render and handle input. It then re-checks the generation, because a
                    // refilter may have started during the pause.
                    if (batchCount % 12 == 0)
                    {
                        await Task.Delay(1);
                        if (generation != _refreshGeneration)
                            return;
                    }
                }

                groupStack.Children.Add(wrap);
                var chromeContent = SpotlightPanelHelper.ChromeContainer(groupStack, null);
                // The stagger uses the group's position within this batch.
                // AnimateSpotlightEntrance caps that value, so groups after the seventh share the
                // same delay.
                AnimateSpotlightEntrance(chromeContent, groups.IndexOf(group));
                ContentPanel.Children.Add(chromeContent);
            }

            // shown counts requested items, not built ones. Once it reaches or passes the list
            // size, no button is added.
            int shown = startIdx + count;
            if (shown < _filteredItems.Count)
            {
                int remaining = _filteredItems.Count - shown;
                var loadMoreBtn = new Button
                {
                    Content = string.Format(LocalizationManager.Tr("LOAD MORE ({0} remaining)"), remaining),
                    FontFamily = new FontFamily("Segoe UI"),
                    FontSize = FontScaleService.Scaled(12),
                    FontWeight = FontWeights.Bold,
                    Padding = new Thickness(20, 10, 20, 10),
                    Margin = new Thickness(0, 16, 0, 16),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Cursor = Cursors.Hand,
                    Style = (Style)FindResource("SpotFilterButtonActive")
                };
                // The click removes its own button before building the next 120 items, and passes
                // the generation that is current at click time.
                loadMoreBtn.Click += async (s, e) =>
                {
                    ContentPanel.Children.Remove(loadMoreBtn);
                    _displayLimit = shown + 120;
                    await BuildCardsAsync(shown, 120, _refreshGeneration);
                };
                ContentPanel.Children.Add(loadMoreBtn);
            }
        }

        // ================================================================
        // FAVORITES
        // ================================================================

        private async void ToggleFavorite(int index)
        {
            // Toggles the favorite for the card at this filtered index. In the favorites view the
            // whole list is rebuilt, because the item may no longer belong in it. Otherwise only
            // the star glyph on the existing card is updated.
            if (index < 0 || index >= _filteredItems.Count) return;
            var item = _filteredItems[index];

            if (_favoritesService != null)
                await _favoritesService.ToggleAsync(item.FilePath);

            if (_activeFilter == "favorites")
            {
                ApplyFiltersAndRefresh();
                return;
            }

            // The lookup walks the panel for a Border tagged with this index. The star is the
            // TextBlock, inside the card's first Grid, whose text is one of the two star glyphs.
            var card = FindMediaCardByTag(ContentPanel, index);
            if (card?.Child is StackPanel sp && sp.Children.Count > 0)
            {
                if (sp.Children[0] is Grid thumbGrid)
                {
                    foreach (var child in thumbGrid.Children)
                    {
                        if (child is TextBlock tb && (tb.Text == "★" || tb.Text == "☆"))
                        {
                            // The state is read back from the service after the toggle rather than
                            // flipped locally.
                            bool isFav = _favoritesService?.IsFavorite(item.FilePath) == true;
                            tb.Text = isFav ? "★" : "☆";
                            tb.Foreground = isFav
                                ? new SolidColorBrush(Color.FromRgb(255, 215, 0))
                                : new SolidColorBrush(Color.FromRgb(58, 58, 58));
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Depth-first search. A Border whose Tag matches the index is returned; otherwise its
        /// single child is searched. A Panel searches each child in order and returns the first
        /// hit. Other element types are not descended into, so a card is found only beneath Borders
        /// and Panels.
        /// </summary>
        private static Border? FindMediaCardByTag(DependencyObject root, int index)
        {
            if (root is Border border)
            {
                if (border.Tag is int tagIndex && tagIndex == index)
                    return border;

                return border.Child != null ? FindMediaCardByTag(border.Child, index) : null;
            }

            if (root is Panel panel)
            {
                foreach (var child in panel.Children)
                {
                    if (child is DependencyObject dep)
                    {
                        var result = FindMediaCardByTag(dep, index);
                        if (result != null) return result;
                    }
                }
            }

            return null;
        }

        // ================================================================
        // ANIMATIONS
        // ================================================================

        private static void AnimateSpotlightEntrance(UIElement element, int staggerIndex)
        {
            // The stagger index is capped at 6, so the longest delay is 72 ms; index 2, for
            // example, starts after 24 ms. Elements start 10 pixels low, at 96 percent scale and
            // fully transparent, before PopIn animates them in.
            if (staggerIndex > 6) staggerIndex = 6;
            TimeSpan delay = TimeSpan.FromMilliseconds(staggerIndex * 12);
            var translate = new TranslateTransform(0, 10);
            var scale = new ScaleTransform(0.96, 0.96);
            element.RenderTransform = new TransformGroup { Children = { scale, translate } };
            element.RenderTransformOrigin = new Point(0.5, 0.5);
            element.Opacity = 0.0;
            EvmeRen.Helpers.Animations.Motion.PopIn(scale, translate, element, MotionTokens.Base, false, delay);
        }

        // ================================================================
        // FULLSCREEN VIDEO PLAYBACK
        // ================================================================

        private void Fullscreen_Click(object sender, RoutedEventArgs e)
        {
            ToggleVideoFullscreen();
        }

        /// <summary>
        /// Entering fullscreen picks the image window or the video window based on the selected
        /// item.
        /// </summary>
        private void ToggleVideoFullscreen()
        {
            if (_isFullscreen)
                ExitVideoFullscreen();
            else
                EnterVideoFullscreen();
        }

        /// <summary>
        /// Builds a borderless, maximized, topmost window with its own MediaElement and transport,
        /// with all its state held in locals captured by the handlers. It does nothing when already
        /// fullscreen or when no valid item is selected; screenshots go to EnterImageFullscreen.
        /// </summary>
        private void EnterVideoFullscreen()
        {
            if (_isFullscreen) return;
            if (_selectedIndex < 0 || _selectedIndex >= _filteredItems.Count) return;

            var selectedItem = _filteredItems[_selectedIndex];
            if (selectedItem.MediaType == SpotlightMediaType.Screenshot)
            {
                EnterImageFullscreen(selectedItem);
                return;
            }

            // The web player stands in for a file that the MediaElement failed to play, so a
            // fullscreen MediaElement would stay blank while the web player kept playing.
            if (_usingWebPlayer) return;

            // While this is set, ToggleVideoFullscreen routes the next toggle to exit, and
            // StopVideoPlayback closes this window before touching the preview.
            _isFullscreen = true;

            var item = _filteredItems[_selectedIndex];

            // fsIndex follows fullscreen navigation. The start index is kept so that exit can tell
            // whether the selection moved.
            int fsIndex = _selectedIndex;
            _fullscreenStartIndex = _selectedIndex;
            _fullscreenWindow = new Window
            {
                WindowStyle = WindowStyle.None,
                WindowState = WindowState.Maximized,
                Background = Brushes.Black,
                Topmost = true,
                ShowInTaskbar = false
            };

            var fsGrid = new Grid();

            // Manual load behavior means playback starts only through the explicit Play calls
            // below.
            var videoElement = new MediaElement
            {
                LoadedBehavior = System.Windows.Controls.MediaState.Manual,
                UnloadedBehavior = System.Windows.Controls.MediaState.Manual,
                Stretch = Stretch.Uniform,
                Source = new Uri(item.FilePath),
                Volume = GetEffectiveVolume()
            };
            fsGrid.Children.Add(videoElement);

            // Transport overlay matching the production layout
            bool fsPlaying = true;
            // fsPlaying starts true because the window calls Play when shown. fsResumePending
            // makes only the first MediaOpened seek to the inline position. fsDragging and
            // fsUpdatingSlider play the same roles for this slider as the page's flags do for the
            // inline one.
            bool fsResumePending = true;
            bool fsDragging = false;
            bool fsUpdatingSlider = false;
            DispatcherTimer? clickTimer = null;

            var transportBorder = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(0xDD, 0x0A, 0x0A, 0x0A)),
                Padding = new Thickness(24, 12, 24, 14),
                VerticalAlignment = VerticalAlignment.Bottom
            };
            // The transport sits above the video in the same grid cell.
            Panel.SetZIndex(transportBorder, 10);

            var transportPanel = new StackPanel();

            // Row 1: timeline
            var timelineRow = new Grid { Margin = new Thickness(0, 0, 0, 10) };
            timelineRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            timelineRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            timelineRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var fsTimeCurrent = new TextBlock
            {
                Text = "0:00",
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = FontScaleService.Scaled(12),
                Foreground = new SolidColorBrush(Color.FromRgb(0xAA, 0xAA, 0xAA)),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 12, 0)
            };

            var fsScrub = new Slider
            {
                Minimum = 0, Maximum = 100, Value = 0,
                VerticalAlignment = VerticalAlignment.Center,
                Cursor = Cursors.Hand, IsMoveToPointEnabled = true
            };

            var fsTimeTotal = new TextBlock
            {
                Text = "0:00",
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = FontScaleService.Scaled(12),
                Foreground = new SolidColorBrush(Color.FromRgb(0xAA, 0xAA, 0xAA)),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(12, 0, 0, 0)
            };

            Grid.SetColumn(fsTimeCurrent, 0);
            Grid.SetColumn(fsScrub, 1);
            Grid.SetColumn(fsTimeTotal, 2);
            timelineRow.Children.Add(fsTimeCurrent);
            timelineRow.Children.Add(fsScrub);
            timelineRow.Children.Add(fsTimeTotal);
            transportPanel.Children.Add(timelineRow);

            // Row 2: playback controls (same as main panel)
            var controlRow = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center
            };

            var segoeMdl = new FontFamily("Segoe MDL2 Assets");
            var transportStyle = (Style)FindResource("TransportBtn");
            var playBtnStyle = (Style)FindResource("PlayBtn");

            // Local factory for the small transport buttons; they all share the TransportBtn style
            // and the MDL2 font.
            Button TransportBtn(string mdlGlyph, double fontSize = 16) => new()
            {
                Content = new TextBlock { Text = mdlGlyph, FontFamily = segoeMdl, FontSize = fontSize },
                Width = 40, Height = 40,
                Background = Brushes.Transparent, Foreground = Brushes.White, BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand, Style = transportStyle
            };

            var prevBtn = TransportBtn(GlyphPrev);
            // Starts with the pause glyph because playback begins as soon as the window is shown.
            var playBtnIcon = new TextBlock { Text = GlyphPause, FontFamily = segoeMdl, FontSize = FontScaleService.Scaled(22) };
            var fsPlayBtn = new Button
            {
                Content = playBtnIcon,
                Width = 52, Height = 52,
                Background = new SolidColorBrush(Color.FromRgb(0x00, 0xC8, 0x53)),
                Foreground = Brushes.Black, BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand,
                Margin = new Thickness(12, 0, 12, 0),
                Style = playBtnStyle
            };
            var nextBtn = TransportBtn(GlyphNext);

            var volBtnIcon = new TextBlock { Text = _isMuted ? GlyphMuted : GlyphVolume, FontFamily = segoeMdl, FontSize = FontScaleService.Scaled(16) };
            var fsVolBtn = new Button
            {
                Content = volBtnIcon,
                Width = 40, Height = 40,
                Background = Brushes.Transparent, Foreground = Brushes.White, BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand,
                Style = transportStyle,
                Margin = new Thickness(20, 0, 0, 0)
            };

            var exitBtn = new Button
            {
                Width = 40, Height = 40,
                Background = Brushes.Transparent, BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand,
                Margin = new Thickness(12, 0, 0, 0),
                Style = transportStyle,
                Content = new Viewbox 
                { 
                    Width = 20, 
                    Height = 20, 
                    Child = new Canvas 
                    { 
                        Width = 24, 
                        Height = 24, 
                        Children = 
                        {
                            new System.Windows.Shapes.Path
                            {
                                Stroke = Brushes.White,
                                StrokeThickness = 2,
                                StrokeStartLineCap = PenLineCap.Round,
                                StrokeEndLineCap = PenLineCap.Round,
                                StrokeLineJoin = PenLineJoin.Round,
                                Data = System.Windows.Media.Geometry.Parse("M 4,14 L 10,14 10,20 M 10,14 L 3,21 M 20,10 L 14,10 14,4 M 14,10 L 21,3")
                            }
                        }
                    }
                }
            };

            // Past 2 seconds, Previous restarts the current video. Otherwise it searches backward
            // for the nearest earlier video, skipping screenshots, and Math.Min keeps the starting
            // point inside the list if it has shrunk.
            prevBtn.Click += (s, ev) =>
            {
                if (videoElement.Position.TotalSeconds > 2)
                {
                    videoElement.Position = TimeSpan.Zero;
                    fsScrub.Value = 0;
                    fsTimeCurrent.Text = "0:00";
                }
                else
                {
                    int prevIdx = -1;
                    for (int i = Math.Min(fsIndex, _filteredItems.Count) - 1; i >= 0; i--)
                    {
                        if (_filteredItems[i].MediaType == SpotlightMediaType.Video)
                        { prevIdx = i; break; }
                    }
                    if (prevIdx >= 0)
                    {
                        fsIndex = prevIdx;
                        _selectedIndex = prevIdx;
                        try { videoElement.Stop(); } catch { }
                        videoElement.Source = new Uri(_filteredItems[prevIdx].FilePath);
                        videoElement.Volume = GetEffectiveVolume();
                        videoElement.Play();
                        fsPlaying = true;
                        playBtnIcon.Text = GlyphPause;
                    }
                }
            };

            // Switches between pause and play and keeps fsPlaying and the glyph in step; the
            // page's _isPlaying is not touched here.
            fsPlayBtn.Click += (s, ev) =>
            {
                if (fsPlaying)
                {
                    videoElement.Pause();
                    playBtnIcon.Text = GlyphPlay;
                }
                else
                {
                    videoElement.Play();
                    playBtnIcon.Text = GlyphPause;
                }
                fsPlaying = !fsPlaying;
            };

            // Shared logic: load and play a video at the given filtered index, updates the selection
            void LoadVideoAtIndex(int idx)
            {
                // Ignores out-of-range indexes and non-video items. It updates both fsIndex and
                // the page's _selectedIndex, so exit can load the same item inline.
                if (idx < 0 || idx >= _filteredItems.Count) return;
                var target = _filteredItems[idx];
                if (target.MediaType != SpotlightMediaType.Video) return;

                fsIndex = idx;
                _selectedIndex = idx;

                // Stopping first releases the old source before the new Uri is assigned, and any
                // failure there is ignored.
                try { videoElement.Stop(); }
                catch { }
                videoElement.Source = new Uri(target.FilePath);
                videoElement.Volume = GetEffectiveVolume();
                videoElement.Play();
                fsPlaying = true;
                playBtnIcon.Text = GlyphPause;
            }

            // Steps one item at a time in the given direction until it finds a video or runs off
            // the list. Worked example: for video, screenshot, video, starting from 0 with
            // direction 1 it returns 2; it returns -1 when no video exists that way.
            int FindVideoInDirection(int from, int direction)
            {
                int i = from + direction;
                while (i >= 0 && i < _filteredItems.Count)
                {
                    if (_filteredItems[i].MediaType == SpotlightMediaType.Video)
                        return i;
                    i += direction;
                }
                return -1;
            }

            // Next skips screenshots through FindVideoInDirection and does nothing after the last
            // video.
            nextBtn.Click += (s, ev) =>
            {
                int nextIdx = FindVideoInDirection(fsIndex, 1);
                if (nextIdx >= 0)
                {
                    LoadVideoAtIndex(nextIdx);
                    playBtnIcon.Text = GlyphPause;
                }
            };

            // Mute is shared with the page, so it is persisted and both the fullscreen and inline
            // icons are updated.
            fsVolBtn.Click += (s, ev) =>
            {
                _isMuted = !_isMuted;
                SaveVolumeSettings();
                videoElement.Volume = GetEffectiveVolume();
                volBtnIcon.Text = _isMuted ? GlyphMuted : GlyphVolume;
                VolumeIcon.Text = _isMuted ? GlyphMuted : GlyphVolume;
            };

            exitBtn.Click += (s, ev) => ExitVideoFullscreen();

            controlRow.Children.Add(prevBtn);
            controlRow.Children.Add(fsPlayBtn);
            controlRow.Children.Add(nextBtn);
            controlRow.Children.Add(fsVolBtn);
            controlRow.Children.Add(exitBtn);

            transportPanel.Children.Add(controlRow);
            transportBorder.Child = transportPanel;
            fsGrid.Children.Add(transportBorder);

            // Auto-hide timer
            var hideTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            // After 2 seconds without mouse movement the transport hides and the cursor is set to
            // none; any movement shows them again and restarts the countdown.
            hideTimer.Tick += (s, ev) =>
            {
                hideTimer.Stop();
                transportBorder.Visibility = Visibility.Collapsed;
                if (_fullscreenWindow != null) _fullscreenWindow.Cursor = Cursors.None;
            };
            // Calling Stop and then Start restarts the 2-second countdown on every move.
            _fullscreenWindow.MouseMove += (s, ev) =>
            {
                if (_fullscreenWindow != null && _fullscreenWindow.IsMouseOver)
                {
                    transportBorder.Visibility = Visibility.Visible;
                    _fullscreenWindow.Cursor = Cursors.Arrow;
                    hideTimer.Stop(); hideTimer.Start();
                }
            };
            _fullscreenWindow.MouseLeave += (s, ev) =>
            {
                // Quick hide when cursor leaves the player area so the chrome doesn't
                // hover over the rest of the desktop while the user is reaching for another window.
                hideTimer.Stop();
                hideTimer.Interval = TimeSpan.FromMilliseconds(500);
                hideTimer.Start();
                hideTimer.Interval = TimeSpan.FromSeconds(2);
            };
            // Hovering over the transport stops the countdown, so the transport stays visible
            // while the pointer is over it.
            transportBorder.MouseEnter += (s, ev) => hideTimer.Stop();
            transportBorder.MouseLeave += (s, ev) =>
            {
                // Only resume auto-hide if the pointer is still over the player window.
                if (_fullscreenWindow?.IsMouseOver == true)
                    hideTimer.Start();
            };
            hideTimer.Start();

            // Double-click on video area = exit (not click = pause)
            fsGrid.MouseLeftButtonDown += (s, ev) =>
            {
                // A double-click cancels the single-click pause still pending from the first
                // click's mouse-up, and exits instead.
                if (ev.ClickCount >= 2)
                {
                    clickTimer?.Stop();
                    ExitVideoFullscreen();
                    ev.Handled = true;
                    return;
                }
            };
            // Each mouse-up waits 250 ms before toggling play. A second press within that time
            // arrives on the grid as ClickCount 2 and stops this timer, so a double-click does not
            // also pause.
            videoElement.MouseLeftButtonUp += (s, ev) =>
            {
                clickTimer?.Stop();
                clickTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
                clickTimer.Tick += (s2, e2) =>
                {
                    clickTimer.Stop();
                    fsPlayBtn.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                };
                clickTimer.Start();
            };

            var fsTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
            // Every 250 ms the slider and time label follow the position while playing and not
            // dragging. fsUpdatingSlider stops ValueChanged from seeking during this write.
            fsTimer.Tick += (s, ev) =>
            {
                if (fsPlaying && !fsDragging && videoElement.NaturalDuration.HasTimeSpan)
                {
                    fsUpdatingSlider = true;
                    fsScrub.Value = videoElement.Position.TotalSeconds;
                    fsTimeCurrent.Text = FormatTime(videoElement.Position);
                    fsUpdatingSlider = false;
                }
            };

            // The slider range is in seconds; a 95-second clip gives Maximum 95 and a total of
            // 1:35. On the first open only, the position copies the inline preview, so a clip at
            // 42 seconds inline resumes at 42 seconds here. Later opens after Previous or Next
            // start at zero.
            videoElement.MediaOpened += (s, ev) =>
            {
                if (videoElement.NaturalDuration.HasTimeSpan)
                {
                    fsScrub.Maximum = videoElement.NaturalDuration.TimeSpan.TotalSeconds;
                    fsTimeTotal.Text = FormatTime(videoElement.NaturalDuration.TimeSpan);

                    if (fsResumePending && !_usingWebPlayer && PreviewVideo.NaturalDuration.HasTimeSpan)
                        videoElement.Position = PreviewVideo.Position;
                }
                fsResumePending = false;
            };

            // At the end the clip rewinds and shows the play glyph, so the next click plays it
            // again from the start.
            videoElement.MediaEnded += (s, ev) =>
            {
                fsPlaying = false;
                playBtnIcon.Text = GlyphPlay;
                videoElement.Position = TimeSpan.Zero;
            };

            // Only user changes seek. Timer writes and drags are filtered out here, and a drag
            // seeks once when it completes.
            fsScrub.ValueChanged += (s, ev) =>
            {
                if (!fsUpdatingSlider && !fsDragging)
                    videoElement.Position = TimeSpan.FromSeconds(fsScrub.Value);
            };

            fsScrub.AddHandler(System.Windows.Controls.Primitives.Thumb.DragStartedEvent,
                new System.Windows.Controls.Primitives.DragStartedEventHandler((s2, e2) => fsDragging = true));
            fsScrub.AddHandler(System.Windows.Controls.Primitives.Thumb.DragCompletedEvent,
                new System.Windows.Controls.Primitives.DragCompletedEventHandler((s2, e2) =>
                {
                    fsDragging = false;
                    videoElement.Position = TimeSpan.FromSeconds(fsScrub.Value);
                }));

            // The exit keys match the page's toggle keys plus Escape. Space, M and the arrow keys
            // reuse the button logic by raising the buttons' Click events.
            _fullscreenWindow.KeyDown += (s, ev) =>
            {
                if (ev.Key == Key.Escape || ev.Key == Key.F11 || ev.Key == Key.F ||
                    (ev.Key == Key.Enter && (Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt))
                {
                    ExitVideoFullscreen();
                    ev.Handled = true;
                }
                else if (ev.Key == Key.Space)
                {
                    fsPlayBtn.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                    ev.Handled = true;
                }
                else if (ev.Key == Key.M)
                {
                    _isMuted = !_isMuted;
                    SaveVolumeSettings();
                    videoElement.Volume = GetEffectiveVolume();
                    volBtnIcon.Text = _isMuted ? GlyphMuted : GlyphVolume;
                    VolumeIcon.Text = _isMuted ? GlyphMuted : GlyphVolume;
                    ev.Handled = true;
                }
                else if (ev.Key == Key.Left)
                {
                    prevBtn.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                    ev.Handled = true;
                }
                else if (ev.Key == Key.Right)
                {
                    nextBtn.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                    ev.Handled = true;
                }
            };

            // Runs however the window closes, including through ExitVideoFullscreen. It stops all
            // three timers, releases the media source and clears the fullscreen state.
            _fullscreenWindow.Closed += (s, ev) =>
            {
                hideTimer.Stop();
                fsTimer.Stop();
                clickTimer?.Stop();
                try
                {
                    videoElement.Stop();
                    videoElement.Source = null;
                }
                catch { }
                _isFullscreen = false;
                _fullscreenWindow = null;
            };

            _fullscreenWindow.Content = fsGrid;

            // Pause the inline preview so only the fullscreen player is audible.
            if (!_usingWebPlayer)
            {
                // Pausing leaves _isPlaying unchanged, so ExitVideoFullscreen knows to resume the
                // inline video afterwards.
                try { PreviewVideo.Pause(); } catch { }
            }

            // Play and the position timer start only after the window is shown.
            _fullscreenWindow.Show();
            videoElement.Play();
            fsTimer.Start();
            _fullscreenWindow.Focus();
        }

        /// <summary>
        /// Shows one image in a borderless topmost window with Previous, Next and Back buttons.
        /// Navigation walks every filtered index, videos included, and keeps _selectedIndex in
        /// step.
        /// </summary>
        private void EnterImageFullscreen(SpotlightMediaItem item)
        {
            _isFullscreen = true;

            int fsIdx = _selectedIndex;
            _fullscreenStartIndex = _selectedIndex;
            _fullscreenWindow = new Window
            {
                WindowStyle = WindowStyle.None,
                WindowState = WindowState.Maximized,
                Background = Brushes.Black,
                Topmost = true,
                ShowInTaskbar = false
            };

            var fsGrid = new Grid();
            var fsImage = new Image { Stretch = Stretch.Uniform };
            // Decode off the UI thread; the token check drops the result if the
            // user has moved on to another item before the bitmap is ready.
            string fsInitialPath = item.FilePath;
            // Incrementing the shared token also invalidates any inline decode still in flight,
            // and an inline selection likewise invalidates this one, so only the latest request
            // paints.
            int fsInitialToken = ++_previewLoadToken;
            _ = Task.Run(() =>
            {
                BitmapSource? bmp = null;
                try { bmp = GatedBitmap.FromUri(fsInitialPath, 0, 0); }
                catch { }
                // A failed or null decode leaves the window on its black background.
                if (bmp == null) return;
                Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (fsInitialToken != _previewLoadToken)
                        return;
                    fsImage.Source = bmp;
                }));
            });
            fsGrid.Children.Add(fsImage);

            var segoeMdl = new FontFamily("Segoe MDL2 Assets");
            var imgTransportStyle = (Style)FindResource("TransportBtn");

            Button TransportBtn(string glyph) => new()
            {
                Content = new TextBlock { Text = glyph, FontFamily = segoeMdl, FontSize = FontScaleService.Scaled(16) },
                Width = 40, Height = 40,
                Background = Brushes.Transparent, Foreground = Brushes.White, BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand, Style = imgTransportStyle
            };

            var transportBorder = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(0xDD, 0x0A, 0x0A, 0x0A)),
                Padding = new Thickness(24, 12, 24, 14),
                VerticalAlignment = VerticalAlignment.Bottom
            };
            Panel.SetZIndex(transportBorder, 10);

            var imgControls = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center
            };

            var prevBtn = TransportBtn(GlyphPrev);
            var nextBtn = TransportBtn(GlyphNext);
            var exitBtn = TransportBtn(GlyphBack);
            exitBtn.Margin = new Thickness(20, 0, 0, 0);

            imgControls.Children.Add(prevBtn);
            imgControls.Children.Add(nextBtn);
            imgControls.Children.Add(exitBtn);
            transportBorder.Child = imgControls;
            fsGrid.Children.Add(transportBorder);

            // Navigate to a new image index and update display
            void NavigateTo(int idx)
            {
                // Out-of-range indexes are ignored. If a decode fails, the previously shown image
                // stays on screen while the index has already moved.
                if (idx < 0 || idx >= _filteredItems.Count) return;
                fsIdx = idx;
                _selectedIndex = idx;
                var imgItem = _filteredItems[idx];
                string fsPath = imgItem.FilePath;
                int fsToken = ++_previewLoadToken;
                _ = Task.Run(() =>
                {
                    BitmapSource? bmp = null;
                    try { bmp = GatedBitmap.FromUri(fsPath, 0, 0); }
                    catch { }
                    if (bmp == null) return;
                    Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (fsToken != _previewLoadToken)
                            return;
                        fsImage.Source = bmp;
                    }));
                });
            }

            // The bounds are checked before calling, so Previous at the first item and Next at the
            // last item do nothing.
            prevBtn.Click += (s, ev) => { if (fsIdx > 0) NavigateTo(fsIdx - 1); };
            nextBtn.Click += (s, ev) => { if (fsIdx < _filteredItems.Count - 1) NavigateTo(fsIdx + 1); };

            exitBtn.Click += (s, ev) => ExitVideoFullscreen();

            // Unlike the video window, this one does not exit on Alt+Enter.
            _fullscreenWindow.KeyDown += (s, ev) =>
            {
                if (ev.Key == Key.Escape || ev.Key == Key.F11 || ev.Key == Key.F)
                {
                    ExitVideoFullscreen();
                    ev.Handled = true;
                }
                else if (ev.Key == Key.Left)
                {
                    if (fsIdx > 0) NavigateTo(fsIdx - 1);
                    ev.Handled = true;
                }
                else if (ev.Key == Key.Right)
                {
                    if (fsIdx < _filteredItems.Count - 1) NavigateTo(fsIdx + 1);
                    ev.Handled = true;
                }
            };
            // Double-click on image area = exit (single click does nothing for images)
            fsGrid.MouseLeftButtonDown += (s, ev) =>
            {
                // Exits only on exactly a double-click; single clicks do nothing on images.
                if (ev.ClickCount == 2)
                    ExitVideoFullscreen();
            };
            // Clears the fullscreen state however the window closes.
            _fullscreenWindow.Closed += (s, ev) =>
            {
                _isFullscreen = false;
                _fullscreenWindow = null;
            };
            _fullscreenWindow.Content = fsGrid;
            _fullscreenWindow.Show();
            _fullscreenWindow.Focus();
        }

        /// <summary>
        /// Closes whichever fullscreen window is open and hands control back to the inline preview.
        /// It also runs cleanly when no window is open.
        /// </summary>
        private void ExitVideoFullscreen()
        {
            // This must be computed before Close, because the window's Closed handler sets
            // _fullscreenWindow to null. For example, opening at index 4 and stepping Next to 6
            // gives true.
            bool selectionMoved = _fullscreenWindow != null && _selectedIndex != _fullscreenStartIndex;
            if (_fullscreenWindow != null)
            {
                try { _fullscreenWindow.Close(); }
                catch { }
                _fullscreenWindow = null;
            }
            // Cleared before SelectItem runs, because its StopVideoPlayback would otherwise call
            // back into this method.
            _isFullscreen = false;

            // A selection moved by fullscreen navigation is loaded into the inline preview.
            if (selectionMoved && _selectedIndex >= 0 && _selectedIndex < _filteredItems.Count)
            {
                SelectItem(_selectedIndex);
                return;
            }

            // If the selection did not move, an inline video that was playing before fullscreen
            // paused it is resumed. The web player was never paused, so it is left alone.
            if (_isPlaying && !_usingWebPlayer)
            {
                try { PreviewVideo.Play(); }
                catch { /* preview reclaim is best-effort */ }
            }
        }


        // Refreshes the source label of the selected item; also called when the
        // language changes so the label reads in the new locale.
        private void RepaintPreviewSourceLabel()
        {
            try
            {
                // With nothing selected, the label keeps its current text.
                if (_selectedIndex < 0 || _selectedIndex >= _filteredItems.Count) return;
                if (PreviewSourceLabel == null) return;
                var item = _filteredItems[_selectedIndex];
                PreviewSourceLabel.Text = LocalizationManager.Tr(SpotlightPanelHelper.GetSourceFromPath(item.FilePath));
            }
            catch { /* best-effort refresh; failed lookups leave the previous label in place */ }
        }

        /// <summary>
        /// Loads the item at this filtered index into the inline preview. A new token is taken
        /// first, so logo and bitmap loads for an earlier selection are dropped when they return.
        /// Playback is stopped before any new source is set.
        /// </summary>
        private void SelectItem(int index)
        {
            if (index < 0 || index >= _filteredItems.Count) return;

            _selectedIndex = index;
            var item = _filteredItems[index];
            int previewToken = ++_previewLoadToken;

            // Hide placeholder and load logo
            PreviewPlaceholder.Visibility = Visibility.Collapsed;

            // Stop any current playback
            StopVideoPlayback();

            // Update preview area
            PreviewGameName.Text = item.GameName;
            RepaintPreviewSourceLabel();
            // The helper receives this selection's token and a getter for the current token, so it
            // can compare them and skip painting a logo for a stale selection.
            EvmeRen.Helpers.SpotlightPanelHelper.LoadGameLogo(item.GameName, PreviewGameLogo,
                previewToken, () => _previewLoadToken);

            // Update details text
            PreviewFileName.Text = Path.GetFileName(item.FilePath);
            PreviewFilePath.Text = Path.GetDirectoryName(item.FilePath) ?? "";
            PreviewDateText.Text = DateDisplayHelper.DateTime(item.CaptureDate);
            PreviewSizeText.Text = SpotlightPanelHelper.FormatFileSize(item.FileSize);
            // An unknown size shows blank; the bitmap decode or MediaOpened fills it in once the
            // size is known.
            PreviewDimensionText.Text = item.Width > 0 ? $"{item.Width} x {item.Height}" : "";

            // Reset zoom and replay the entrance animation
            PreviewScale.ScaleX = 1.0;
            PreviewScale.ScaleY = 1.0;
            // Resetting the motion values before PopIn replays the entrance animation from its
            // start on every selection.
            Motion.Reset(MediaDisplayScale, MediaDisplayTranslate, MediaDisplayGrid);
            Motion.PopIn(MediaDisplayScale, MediaDisplayTranslate, MediaDisplayGrid, MotionTokens.Base);


            // Transport panel slide-up (first selection only; subsequent restyles keep it visible)
            if (TransportPanel.Visibility == Visibility.Collapsed)
            {
                TransportPanel.Visibility = Visibility.Visible;
                TransportPanel.Opacity = 0.0;
                TransportTranslate.Y = 12;
                Motion.SlideIn(TransportTranslate, TransportPanel, SlideDirection.Up,
                    MotionTokens.Base, MotionTokens.Spring());
            }

            // Display based on type
            if (item.MediaType == SpotlightMediaType.Screenshot)
            {
                // Screenshots disable the play and scrub controls but keep fullscreen enabled;
                // entering fullscreen on a screenshot opens the image window.
                PreviewScrollViewer.Visibility = Visibility.Visible;
                PreviewVideo.Visibility = Visibility.Collapsed;
                PlayPauseBtn.IsEnabled = false;
                PlayPauseBtn.Opacity = 0.3;
                ScrubSlider.IsEnabled = false;
                ScrubSlider.Opacity = 0.3;
                FullscreenBtn.IsEnabled = true;
                TimeCurrentText.Text = "";
                TimeTotalText.Text = "";
                ScrubSlider.Value = 0;
                string ssPath = item.FilePath;
                var capturedItem = item;
                // The old image is cleared first so it does not show while the new one decodes.
                PreviewImage.Source = null;
                _ = Task.Run(() =>
                {
                    BitmapSource? bmp = null;
                    try { bmp = GatedBitmap.FromUri(ssPath, 0, 0); }
                    catch { }
                    // The result is posted back even if decoding failed. With a stale token
                    // nothing changes; otherwise a null bitmap leaves the preview empty. Measured
                    // pixel sizes are written back onto the item, so later selections show them at
                    // once.
                    Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (previewToken != _previewLoadToken)
                            return;
                        PreviewImage.Source = bmp;
                        if (bmp != null && bmp.PixelWidth > 0)
                        {
                            capturedItem.Width = bmp.PixelWidth;
                            capturedItem.Height = bmp.PixelHeight;
                            PreviewDimensionText.Text = $"{capturedItem.Width} x {capturedItem.Height}";
                        }
                    }));
                });
            }
            else
            {
                PreviewScrollViewer.Visibility = Visibility.Collapsed;
                PreviewVideo.Visibility = Visibility.Visible;
                PlayPauseBtn.IsEnabled = true;
                PlayPauseBtn.Opacity = 1.0;
                ScrubSlider.IsEnabled = true;
                ScrubSlider.Opacity = 1.0;

                try
                {
                    // If this throws, the MediaElement is collapsed and the WebView2 fallback
                    // starts without waiting.
                    PreviewVideo.Source = new Uri(item.FilePath);
                    PreviewVideo.Volume = GetEffectiveVolume();
                    PreviewVideo.Play();
                    _isPlaying = true;
                    PlayPauseIcon.Text = GlyphPause;
                    // The scrub timer starts only for video.
                    EnsureScrubTimer();
                }
                catch (Exception ex)
                {
                    WriteDebug($"Video play failed: {ex.Message}");
                    PreviewVideo.Visibility = Visibility.Collapsed;

                    _ = PlayInWebViewAsync(item.FilePath);
                }
            }
        }

        // ================================================================
        // MEDIA PLAYBACK
        // ================================================================

        private void PreviewVideo_MediaOpened(object sender, RoutedEventArgs e)
        {
            // The scrub range is set in seconds to match the Position.TotalSeconds values that the
            // timer writes and that seeks use.
            if (PreviewVideo.NaturalDuration.HasTimeSpan)
            {
                ScrubSlider.Maximum = PreviewVideo.NaturalDuration.TimeSpan.TotalSeconds;
                TimeTotalText.Text = FormatTime(PreviewVideo.NaturalDuration.TimeSpan);
            }

            // Detect video dimensions and update data
            if (PreviewVideo.NaturalVideoWidth > 0 && _selectedIndex >= 0 && _selectedIndex < _filteredItems.Count)
            {
                var item = _filteredItems[_selectedIndex];
                item.Width = PreviewVideo.NaturalVideoWidth;
                item.Height = PreviewVideo.NaturalVideoHeight;
                PreviewDimensionText.Text = $"{item.Width} x {item.Height}";
            }
        }

        /// <summary>
        /// Rewinds and shows the play glyph, so pressing play restarts the clip from the beginning.
        /// </summary>
        private void PreviewVideo_MediaEnded(object sender, RoutedEventArgs e)
        {
            _isPlaying = false;
            PlayPauseIcon.Text = GlyphPlay;
            PreviewVideo.Position = TimeSpan.Zero;
            ScrubSlider.Value = 0;
            TimeCurrentText.Text = "0:00";
        }

        /// <summary>
        /// Declared async void so it can await the fallback; exceptions are logged as breadcrumbs
        /// instead of being thrown on the UI thread.
        /// </summary>
        private async void PreviewVideo_MediaFailed(object sender, ExceptionRoutedEventArgs e)
        {
            // Fall back to the WebView2 player when MediaElement cannot play the file.
            try
            {
                WriteDebug($"MediaElement failed: {e.ErrorException?.Message}");
                if (_selectedIndex >= 0 && _selectedIndex < _filteredItems.Count)
                {
                    string filePath = _filteredItems[_selectedIndex].FilePath;
                    PreviewVideo.Visibility = Visibility.Collapsed;

                    await PlayInWebViewAsync(filePath);
                }
            }
            catch (Exception ex)
            {
                CrashLogger.Breadcrumb($"PreviewVideo_MediaFailed (suppressed): {ex.Message}");
            }
        }

        /// <summary>
        /// In web mode the script returns the JSON text of the new playing state, so "true" means
        /// playing after the toggle; if the call throws, the flag is simply flipped. In
        /// MediaElement mode the flag is flipped after Play or Pause.
        /// </summary>
        private async void PlayPause_Click(object sender, RoutedEventArgs e)
        {
            if (_usingWebPlayer)
            {
                try
                {
                    string result = await PreviewWebPlayer.ExecuteScriptAsync("togglePlay()");
                    _isPlaying = result == "true";
                }
                catch
                {
                    _isPlaying = !_isPlaying;
                }
            }
            else
            {
                if (_isPlaying)
                    PreviewVideo.Pause();
                else
                    PreviewVideo.Play();
                _isPlaying = !_isPlaying;
            }
            PlayPauseIcon.Text = _isPlaying ? GlyphPause : GlyphPlay;
        }



        /// <summary>
        /// Invariant culture keeps the decimal point a dot, so 0.7 is sent as setVolume(0.7). A
        /// culture that writes 0,7 would otherwise pass two arguments to the script.
        /// </summary>
        private void VolumeToggle_Click(object sender, RoutedEventArgs e)
        {
            _isMuted = !_isMuted;
            SaveVolumeSettings();
            if (_usingWebPlayer)
                _ = PreviewWebPlayer.ExecuteScriptAsync($"setVolume({GetEffectiveVolume().ToString(CultureInfo.InvariantCulture)})");
            else
                PreviewVideo.Volume = GetEffectiveVolume();
            VolumeIcon.Text = _isMuted ? GlyphMuted : GlyphVolume;
        }

        /// <summary>
        /// While a video plays past 2 seconds, Previous restarts it. Otherwise it selects the item
        /// before the current one, whatever its type.
        /// </summary>
        private void PrevMedia_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedIndex < 0 || _selectedIndex >= _filteredItems.Count) return;
            var item = _filteredItems[_selectedIndex];

            if (item.MediaType == SpotlightMediaType.Video && _isPlaying)
            {
                if (PreviewVideo.Position.TotalSeconds > 2)
                {
                    PreviewVideo.Position = TimeSpan.Zero;
                    ScrubSlider.Value = 0;
                    TimeCurrentText.Text = "0:00";
                    return;
                }
            }

            if (_selectedIndex > 0)
                SelectItem(_selectedIndex - 1);
        }

        private void NextMedia_Click(object sender, RoutedEventArgs e)
        {
            // With nothing selected (-1) and at least one item, Next selects index 0.
            if (_selectedIndex < _filteredItems.Count - 1)
                SelectItem(_selectedIndex + 1);
        }

        /// <summary>
        /// Seeks only on user changes; a web player receives the position in seconds through
        /// seekTo.
        /// </summary>
        private void ScrubSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (!_isUpdatingSlider && !_isDraggingScrub)
            {
                if (_usingWebPlayer)
                    _ = PreviewWebPlayer.ExecuteScriptAsync($"seekTo({ScrubSlider.Value.ToString(CultureInfo.InvariantCulture)})");
                else
                    PreviewVideo.Position = TimeSpan.FromSeconds(ScrubSlider.Value);
            }
        }

        private void ScrubSlider_DragStarted(object sender, System.Windows.Controls.Primitives.DragStartedEventArgs e)
        {
            _isDraggingScrub = true;
        }

        /// <summary>
        /// Seeks are suppressed while dragging, and this single seek on release jumps to the final
        /// thumb position.
        /// </summary>
        private void ScrubSlider_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        {
            _isDraggingScrub = false;
            if (_usingWebPlayer)
                _ = PreviewWebPlayer.ExecuteScriptAsync($"seekTo({ScrubSlider.Value.ToString(CultureInfo.InvariantCulture)})");
            else
                PreviewVideo.Position = TimeSpan.FromSeconds(ScrubSlider.Value);
        }

        /// <summary>
        /// Creates the scrub timer when needed.
        /// </summary>
        private void EnsureScrubTimer()
        {
            // The timer is created once, so only one Tick handler is ever attached; later calls
            // only restart it.
            if (_scrubTimer == null)
            {
                _scrubTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
                _scrubTimer.Tick += (s, e) =>
                {
                    // The slider follows PreviewVideo only when its duration is known; the web
                    // player updates the slider through its own messages instead.
                    if (_isPlaying && !_isDraggingScrub && PreviewVideo.NaturalDuration.HasTimeSpan)
                    {
                        _isUpdatingSlider = true;
                        var current = PreviewVideo.Position.TotalSeconds;
                        var display = FormatTime(PreviewVideo.Position);
                        ScrubSlider.Value = current;
                        TimeCurrentText.Text = display;
                        _isUpdatingSlider = false;
                    }
                };
            }
            _scrubTimer.Start();
        }

        private void PreviewMedia_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Each wheel notch scales by 1.15 in or out, clamped to 0.5–10. Two notches in from
            // 1.0 give 1.3225; one notch in from 9.5 would give 10.925 and is held at 10.
            double factor = e.Delta > 0 ? 1.15 : 1.0 / 1.15;
            double newScale = PreviewScale.ScaleX * factor;
            newScale = Math.Max(0.5, Math.Min(10.0, newScale));
            PreviewScale.ScaleX = newScale;
            PreviewScale.ScaleY = newScale;
            e.Handled = true;
        }

        /// <summary>
        /// A double-click toggles fullscreen for either media type, and a single click on a video
        /// toggles play.
        /// </summary>
        private void MediaDisplay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (_selectedIndex < 0 || _selectedIndex >= _filteredItems.Count) return;
            var item = _filteredItems[_selectedIndex];

            if (e.ClickCount == 2)
            {
                // Double-click = fullscreen video or image
                ToggleVideoFullscreen();
                e.Handled = true;
            }
            else if (e.ClickCount == 1 && item.MediaType == SpotlightMediaType.Video)
            {
                PlayPause_Click(sender, e);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Plays the file in a WebView2 page when MediaElement cannot. The flag is set first so the
        /// transport controls route to scripts. If setup fails, the control is hidden again and the
        /// flag cleared.
        /// </summary>
        private async Task PlayInWebViewAsync(string filePath)
        {
            try
            {
                _usingWebPlayer = true;
                PreviewWebPlayer.Visibility = Visibility.Visible;
                TransportPanel.Visibility = Visibility.Visible;


                // Gives this preview its own user data folder from WebView2DataFolder.
                PreviewWebPlayer.CreationProperties = new Microsoft.Web.WebView2.Wpf.CoreWebView2CreationProperties
                {
                    UserDataFolder = WebView2DataFolder.GetPath("Preview")
                };
                await PreviewWebPlayer.EnsureCoreWebView2Async();
                WebView2DarkScheme.Apply(PreviewWebPlayer.CoreWebView2);

                string escapedPath = filePath.Replace('\\', '/');
                string html = $@"<!DOCTYPE html>
<html><head><style>body{{margin:0;background:#050505;display:flex;align-items:center;justify-content:center;height:100vh;overflow:hidden}}
video{{max-width:100%;max-height:100%;object-fit:contain}}</style></head>
<body><video id=""v"" src=""file:///{escapedPath}"" autoplay style=""width:100%;height:100%""></video>
<script>
var v=document.getElementById('v');
v.volume={GetEffectiveVolume().ToString(CultureInfo.InvariantCulture)};
v.addEventListener('loadedmetadata',function(){{
  window.chrome.webview.postMessage(JSON.stringify({{type:'duration',value:v.duration}}));
}});
v.addEventListener('timeupdate',function(){{
  window.chrome.webview.postMessage(JSON.stringify({{type:'time',value:v.currentTime}}));
}});
v.addEventListener('ended',function(){{
  window.chrome.webview.postMessage(JSON.stringify({{type:'ended'}}));
}});
function seekTo(t){{v.currentTime=t;}}
function togglePlay(){{if(v.paused)v.play();else v.pause();return !v.paused;}}
function setVolume(vol){{v.volume=vol;}}
</script></body></html>";
                // Removing the handler before adding it keeps a single subscription when the
                // fallback runs again for another file.
                PreviewWebPlayer.CoreWebView2.WebMessageReceived -= WebPlayer_MessageReceived;
                PreviewWebPlayer.CoreWebView2.WebMessageReceived += WebPlayer_MessageReceived;
                PreviewWebPlayer.NavigateToString(html);
                _isPlaying = true;
                PlayPauseIcon.Text = GlyphPause;
            }
            catch (Exception ex)
            {
                WriteDebug($"WebView2 fallback failed: {ex.Message}");
                PreviewWebPlayer.Visibility = Visibility.Collapsed;
                _usingWebPlayer = false;
            }
        }

        /// <summary>
        /// Each message is JSON text from JSON.stringify, parsed by splitting on the value key;
        /// {"type":"time","value":12.5} yields 12.5 once the trailing brace is trimmed. A duration
        /// message sets the slider range and total time, a time message moves the slider, and ended
        /// resets it.
        /// </summary>
        private void WebPlayer_MessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                string json = e.TryGetWebMessageAsString();
                if (json.Contains("\"duration\""))
                {
                    string val = json.Split(new[] { "\"value\":" }, StringSplitOptions.None)[1].TrimEnd('}');
                    if (double.TryParse(val, NumberStyles.Any, CultureInfo.InvariantCulture, out double dur))
                    {
                        ScrubSlider.Maximum = dur;
                        TimeTotalText.Text = FormatTime(TimeSpan.FromSeconds(dur));
                    }
                }
                else if (json.Contains("\"time\""))
                {
                    string val = json.Split(new[] { "\"value\":" }, StringSplitOptions.None)[1].TrimEnd('}');
                    if (double.TryParse(val, NumberStyles.Any, CultureInfo.InvariantCulture, out double time))
                    {
                        // The guard keeps ScrubSlider_ValueChanged from sending a seekTo back to
                        // the page for a position the page itself reported.
                        _isUpdatingSlider = true;
                        ScrubSlider.Value = time;
                        TimeCurrentText.Text = FormatTime(TimeSpan.FromSeconds(time));
                        _isUpdatingSlider = false;
                    }
                }
                else if (json.Contains("\"ended\""))
                {
                    _isPlaying = false;
                    PlayPauseIcon.Text = GlyphPlay;
                    // This reset is not guarded, so it passes through ScrubSlider_ValueChanged,
                    // which sends seekTo(0) to the web page.
                    ScrubSlider.Value = 0;
                    TimeCurrentText.Text = "0:00";
                }
            }
            catch { }
        }

        /// <summary>
        /// Tears down both players and the scrub timer. Exceptions are swallowed so that selection
        /// changes and unload always go ahead.
        /// </summary>
        private void StopVideoPlayback()
        {
            try
            {
                // Exit fullscreen first so the fullscreen player is torn down
                // before the preview source is released.
                if (_isFullscreen) ExitVideoFullscreen();
                _scrubTimer?.Stop();
                PreviewVideo.Stop();
                PreviewVideo.Source = null;
                PreviewVideo.Visibility = Visibility.Collapsed;
                _isPlaying = false;
                _usingWebPlayer = false;

                if (PreviewWebPlayer.Visibility == Visibility.Visible)
                {
                    // Blank before releasing the navigated content; keeping the control out of
                    // the visual tree for short preview switches avoids WebView2's static shutdown wait.
                    try { PreviewWebPlayer.NavigateToString("<html><body style='background:#050505'></body></html>"); }
                    catch { }
                    PreviewWebPlayer.Visibility = Visibility.Collapsed;
                }
            }
            catch { }
        }

        private static string FormatTime(TimeSpan ts)
        {
            // Shows hours only when there are any: 75 seconds gives 1:15, and 3725 seconds gives
            // 1:02:05.
            return ts.Hours > 0 ? $"{ts.Hours}:{ts.Minutes:D2}:{ts.Seconds:D2}" : $"{ts.Minutes}:{ts.Seconds:D2}";
        }






        private static void WriteDebug(string message)
        {
        }

    }
}
