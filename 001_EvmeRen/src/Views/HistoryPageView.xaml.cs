/*
 * Code-behind for the history page. It holds the imported PC history, sometimes merged with
 * synthesized retro rows, as one source list, and rebuilds everything on the page from that list:
 * the filtered and grouped grid, the overview KPI and record panels, and the analytics, insights,
 * collections, atlas, time-machine and heatmap tabs. LoadData stores the history and calls
 * RebuildSourceAndRefresh, which picks or builds the source from the include toggles, binds the
 * grid and then queues the overview aggregates at background priority. RefreshGrid is the one path
 * that applies filter, collection membership, search, ComboBox sort, grouping and header sort
 * before binding. Most row actions are raised as events for the host to carry out, and column
 * layout and visibility are persisted through settings services.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using EvmeRen.Controls.History;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models;
using EvmeRen.Models.Playtime;
using EvmeRen.Services.Career;
using EvmeRen.Services.Completion;
using EvmeRen.Services.Core;
using EvmeRen.Services.Data;
using EvmeRen.Services.Economy;
using EvmeRen.Services.Platform;
using EvmeRen.Services.Retro;
using EvmeRen.Services.Social;
using EvmeRen.Views.Dialogs;
using Microsoft.Web.WebView2.Wpf;
using MImage = System.Windows.Controls.Image;
using MButton = System.Windows.Controls.Button;

namespace EvmeRen.Views
{
    public partial class HistoryPageView : UserControl
    {
        /// <summary>
        /// Column chooser shown on a right-click over a column header. It is created on the first
        /// use and reused afterwards, and ColumnHeaderMenu_Opened refills its items every time it
        /// opens.
        /// </summary>
        private ContextMenu _columnMenu;
        /// <summary>
        /// True only while PopulateHeatmapYears clears and refills the year ComboBox, so the
        /// SelectionChanged events raised during that rebuild don't render the heatmap halfway
        /// through.
        /// </summary>
        private bool _suppressHeatmapYear;

        /// <summary>
        /// Lets the hosting window reach the grid and its loading overlay. RebuildSourceAndRefresh
        /// collapses the overlay once the first data is bound.
        /// </summary>
        public DataGrid HistoricalDataGridRef => HistoricalDataGrid;
        public Grid LoadingOverlayRef => HistoricalDataGridLoadingOverlay;
        /// <summary>
        /// Raised on a row double-click and from the insights, collections and time-machine
        /// callbacks, always with the chosen row.
        /// </summary>
        public event EventHandler<GameData> GameSelected;
        public event EventHandler<GameData> GameLaunchRequested;  // Play/Resume an installed game
        public event EventHandler<GameData> GameReplayRequested;  // Start a brand-new run of an already-completed title
        public event EventHandler<GameData> GameMoveToBacklogRequested;
        public event EventHandler<GameData> GameRemoveFromHistoryRequested;
        /// <summary>
        /// Raised only after the mark-complete flow returns a result and the row has been flagged
        /// completed.
        /// </summary>
        public event EventHandler<GameData> GameCompletedToggled;
        /// <summary>
        /// Raised after an in-page change to a row (Hall of Fame, rating, review, tags, uninstall
        /// reason) so the host can persist it. For a Hall of Fame toggle it is raised once, with
        /// the first affected row.
        /// </summary>
        public event EventHandler<GameData> GameEdited;
        /// <summary>
        /// Raised right after GameEdited, and only when the rating dialog is confirmed.
        /// </summary>
        public event EventHandler<GameData> GameRated;
        /// <summary>Raised when the page's own search box text changes (not when the
        /// text is pushed in through ApplySearch).</summary>
        public event EventHandler<string> SearchTextChangedByPage;

        /// <summary>
        /// The rows every view reads. With the default toggles this is the host's own collection;
        /// otherwise it is a newly merged collection. It is null before LoadData and after
        /// DisposeData, and most refresh paths return early on null.
        /// </summary>
        private ObservableCollection<GameData> _sourceGames;
        /// <summary>
        /// Optional current PC library passed to LoadData. Insights, atlas and time machine read it
        /// alongside the history, and it may be null.
        /// </summary>
        private ObservableCollection<GameData> _currentGames;
        /// <summary>
        /// Collection list returned by the last HistoryCollectionsBuilder.BuildAsync. The text-only
        /// rebuild reuses it, and "collection:" filters look up their ids in it.
        /// </summary>
        private List<HistoryCollection> _collections;
        /// <summary>
        /// InternalHistoryIds of the collection chosen in the collections tab, compared
        /// case-insensitively. RefreshGrid reads it only while _currentFilter is "Collection".
        /// </summary>
        private HashSet<string> _activeCollectionIds;
        /// <summary>
        /// Set from a filter radio's Tag ("All", "Completed", "Installed", "NotInstalled",
        /// "HallOfFame"), set to "Collection" for a custom collection, or set to any other string
        /// the collections tab passes back.
        /// </summary>
        private string _currentFilter = "All";
        /// <summary>
        /// Tag of the selected sort ComboBox item, passed to HistorySearchFilter.Apply. An active
        /// header sort is applied on top of that order.
        /// </summary>
        private string _currentSort = "DateDesc";
        private string _currentSearch = string.Empty;
        private string _headerSortPath;               // SortMemberPath of the active header sort, or null
        /// <summary>
        /// Used only while _headerSortPath is non-null. It is passed into the comparer and also
        /// drives the column glyph.
        /// </summary>
        private ListSortDirection _headerSortDirection = ListSortDirection.Ascending;
        /// <summary>
        /// Row hover and selection highlighting helper attached to the grid in the constructor.
        /// Mouse and selection events are forwarded to it.
        /// </summary>
        private HistoryRowHoverBehavior _hover;
        /// <summary>
        /// When on, the grid uses Extended selection, and context actions that go through
        /// GetCtxGames apply to every selected row once more than one is selected.
        /// </summary>
        private bool _bulkEditMode = false;
        /// <summary>
        /// True only while ApplySearch writes into the search box, so the TextChanged handler
        /// refreshes the grid but does not echo SearchTextChangedByPage back to the host.
        /// </summary>
        private bool _suppressSearchSync = false;
        /// <summary>
        /// True only inside SyncFilterRadios, so the Checked events its assignments raise don't
        /// overwrite _currentFilter.
        /// </summary>
        private bool _suppressFilterSync = false;
        private int _lastFilteredRowCount = 0;  // number of rows in the most recent RefreshGrid — used only for the search placeholder

        // PC/PlayStation/Retro include toggles
        private const string IncludeRetroSettingKey = "History_IncludeRetro";
        /// <summary>
        /// Each key is read once in the constructor with its default and written again on every
        /// click of its toggle. A failed write is ignored and only loses persistence.
        /// </summary>
        private const string IncludePcSettingKey = "History_IncludePc";
        private const string IncludePlayStationSettingKey = "History_IncludePlayStation";
        /// <summary>
        /// Compared case-insensitively in BuildMergedHistorySource. Any other Platform value,
        /// including null or empty, is treated as a PC row.
        /// </summary>
        private const string PlayStationPlatformToken = "PSN";  // exact Platform value marking PlayStation rows
        private bool _includePc = true;
        private bool _includePlayStation = true;
        private bool _includeRetro = false;
        /// <summary>
        /// Despite its name, this guards all three include-toggle click handlers while the
        /// constructor sets their initial check state.
        /// </summary>
        private bool _suppressRetroToggle = false;
        /// <summary>
        /// The collection passed to LoadData, kept so toggle clicks can rebuild _sourceGames
        /// without the host calling LoadData again. DisposeData leaves it in place.
        /// </summary>
        private ObservableCollection<GameData> _pcHistorySource;
        /// <summary>
        /// Non-null only while subscribed. Unloaded sets it back to null so the next Loaded
        /// subscribes again instead of leaving a stale handler.
        /// </summary>
        private InstallStateWatcher _installStateWatcher;

        public HistoryPageView()
        {
            InitializeComponent();
            // The hover helper wraps the grid created by InitializeComponent, so it must be built
            // after that call.
            _hover = new HistoryRowHoverBehavior(HistoricalDataGrid);

            // Restore the include-source toggles. PC and PlayStation default ON;
            // Retro stays OFF until the user opts in.
            _includePc = SettingsService.GetSetting<bool>(IncludePcSettingKey, true);
            _includePlayStation = SettingsService.GetSetting<bool>(IncludePlayStationSettingKey, true);
            _includeRetro = SettingsService.GetSetting<bool>(IncludeRetroSettingKey, false);
            // The initial check states are set with suppression on, so the toggle handlers ignore
            // anything raised meanwhile and don't rewrite settings. _pcHistorySource is still null
            // at this point, so a rebuild would return at once anyway.
            _suppressRetroToggle = true;
            HistoryIncludePcToggle.IsChecked = _includePc;
            HistoryIncludePlayStationToggle.IsChecked = _includePlayStation;
            HistoryIncludeRetroToggle.IsChecked = _includeRetro;
            _suppressRetroToggle = false;

            // Re-text the page when the user switches language.
            LocalizationRefresh.OnLanguageChanged(this, RefreshLiveLocalizedText);
        }

        /// <summary>
        /// Retextures the elements no other path refreshes live: the bulk
        /// "add to collection" button, the search placeholder, and the content
        /// of whichever tab is currently visible.
        /// </summary>
        private void RefreshLiveLocalizedText()
        {
            // Any failure while re-texting is swallowed so a language switch never throws out of
            // this page.
            try
            {
                // The bulk button text is built in code, not bound, so it has to be re-translated
                // here as well as on Loaded.
                BulkAddToCollectionBtn.Content = "📁  " + LocalizationManager.Tr("Add to Collection");
                UpdateSearchPlaceholder();
                // Tab builders need source rows. Before LoadData only the button and placeholder
                // are re-texted. Hidden tabs are skipped because SwitchTab rebuilds a tab whenever
                // it is shown.
                if (_sourceGames != null)
                {
                    if (TabOverviewContent != null
                        && TabOverviewContent.Visibility == Visibility.Visible)
                    {
                        // Only the anniversary and milestone panels are rebuilt for the overview
                        // tab. KPI cards and personal records keep their current text until the
                        // next data refresh.
                        RefreshAnniversaries();
                        RefreshMilestones();
                    }
                    if (TabAnalyticsContent != null
                        && TabAnalyticsContent.Visibility == Visibility.Visible)
                        HistoryAnalyticsBuilder.Build(AnalyticsStackPanel, _sourceGames);
                    // The collections tab uses the synchronous rebuild over the cached list, so
                    // the panels are cleared and refilled with no await in between.
                    if (TabCollectionsContent != null
                        && TabCollectionsContent.Visibility == Visibility.Visible)
                        RefreshCollectionsTabTextOnly();
                    if (TabAtlasContent != null
                        && TabAtlasContent.Visibility == Visibility.Visible)
                        RefreshAtlasTab();
                    if (TabTimeMachineContent != null
                        && TabTimeMachineContent.Visibility == Visibility.Visible)
                        RefreshTimeMachineTab();
                    // Re-renders for the year already selected without rebuilding the year list.
                    if (TabHeatmapContent != null
                        && TabHeatmapContent.Visibility == Visibility.Visible)
                        RenderHeatmap();
                }
            }
            catch { }
        }

        #region Loaded / Unloaded

        /// <summary>
        /// Runs on every load, including returns to the page after Unloaded. It restores column
        /// layout and visibility, applies server feature gates, resubscribes to install-state
        /// changes and re-texts the bulk button.
        /// </summary>
        private void HistoryPageView_Loaded(object sender, RoutedEventArgs e)
        {
            // Restore column widths + display order saved on the previous
            // visit. Fires on every load, overriding XAML values either way.
            HistoryColumnSettingsService.LoadColumnSettings(HistoricalDataGrid);
            ApplyColumnVisibility();
            ApplyHistoryFeatureGates();
            SubscribeInstallStateWatcher();
            BulkAddToCollectionBtn.Content = "📁  " + LocalizationManager.Tr("Add to Collection");
        }

        private void SubscribeInstallStateWatcher()
        {
            try
            {
                // Loaded can fire again without a matching Unloaded. The early return stops the
                // handler from being attached twice.
                if (_installStateWatcher != null) return;
                // If the service isn't registered, no subscription is made and the next Loaded
                // tries again.
                _installStateWatcher = App.Services.GetService<InstallStateWatcher>();
                if (_installStateWatcher != null)
                    _installStateWatcher.LibraryInstallStateChanged += OnLibraryInstallStateChanged;
            }
            catch { }
        }

        private void UnsubscribeInstallStateWatcher()
        {
            try
            {
                if (_installStateWatcher != null)
                {
                    _installStateWatcher.LibraryInstallStateChanged -= OnLibraryInstallStateChanged;
                    _installStateWatcher = null;
                }
            }
            catch { }
        }

        /// <summary>
        /// The refresh touches the grid, so it runs directly when already on the UI thread and is
        /// otherwise queued to the dispatcher asynchronously.
        /// </summary>
        private void OnLibraryInstallStateChanged()
        {
            try
            {
                if (Dispatcher.CheckAccess()) ApplyInstallStateRefresh(); else Dispatcher.BeginInvoke(new Action(ApplyInstallStateRefresh));
            }
            catch { }
        }

        /// <summary>
        /// Reruns the full grid pipeline and KPI cards so install status, the
        /// Installed/NotInstalled filters and installed counts reflect the library change.
        /// </summary>
        private void ApplyInstallStateRefresh()
        {
            try { RefreshGrid(); RefreshKpiCards(); } catch { }
        }

        /// <summary>Feature gates: heatmap tab, CSV export, bulk edit.</summary>
        private void ApplyHistoryFeatureGates()
        {
            try
            {
                // With no gate service every gated control keeps the visibility set in XAML.
                var gate = App.FeatureGate;
                if (gate == null) return;
                if (TabHeatmapBtn != null)
                    TabHeatmapBtn.Visibility = gate.IsEnabled("feature.history_heatmap") ? Visibility.Visible : Visibility.Collapsed;
                if (ExportCsvBtn != null)
                    ExportCsvBtn.Visibility = gate.IsEnabled("feature.history_export") ? Visibility.Visible : Visibility.Collapsed;
                bool bulk = gate.IsEnabled("feature.history_bulk_curate");
                if (BulkEditToggleBtn != null) BulkEditToggleBtn.Visibility = bulk ? Visibility.Visible : Visibility.Collapsed;
                // When bulk curation is gated off, the action bar is collapsed too, in case an
                // earlier bulk toggle had shown it.
                if (!bulk && BulkActionBar != null) BulkActionBar.Visibility = Visibility.Collapsed;
            }
            catch { }
        }

        private void HistoryPageView_Unloaded(object sender, RoutedEventArgs e)
        {
            // Final flush so the last resize/reorder before a tab switch
            // persists; the queued save may not have run yet.
            HistoryColumnSettingsService.SaveColumnSettings(HistoricalDataGrid);
            UnsubscribeInstallStateWatcher();
            // DisposeData drops _sourceGames and unbinds the grid, but _pcHistorySource survives.
            // The grid stays empty until LoadData or an include toggle rebuilds the source.
            DisposeData();
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Host entry point. sourceGames is enumerated directly, so it must not be null.
        /// currentPcGames may be null, and the atlas, time-machine and insights tabs then see only
        /// history rows.
        /// </summary>
        public void LoadData(ObservableCollection<GameData> sourceGames, ObservableCollection<GameData> currentPcGames = null)
        {
            _pcHistorySource = sourceGames;
            _currentGames = currentPcGames;

            // Backfill InternalHistoryId on rows that don't have one yet.
            foreach (var game in sourceGames)
            {
                // Collections store membership by InternalHistoryId, so every history row gets one
                // here. Null and empty both count as missing. The id is written onto the row
                // object itself, so it lasts as long as the host keeps that object.
                if (string.IsNullOrEmpty(game.InternalHistoryId))
                    game.InternalHistoryId = Guid.NewGuid().ToString();
            }

            RebuildSourceAndRefresh();
        }

        // Rebuilds _sourceGames from the cached PC history filtered by the PC/PSN/Retro
        // toggles, then refreshes the grid + aggregates. No-op when the PC source isn't
        // loaded yet — LoadData() calls this again once it arrives.
        private void RebuildSourceAndRefresh()
        {
            // Toggle clicks can arrive before LoadData. With no PC source cached there is nothing
            // to rebuild.
            if (_pcHistorySource == null) return;

            // With PC on, PlayStation on and Retro off, the host's collection is bound directly
            // and nothing is copied. Any other combination builds a fresh collection on every
            // call; for example, switching Retro on yields every PC and PSN row plus one
            // synthesized row per eligible ROM.
            _sourceGames = (_includePc && _includePlayStation && !_includeRetro)
                ? _pcHistorySource
                : BuildMergedHistorySource(_pcHistorySource, _includePc, _includePlayStation, _includeRetro);

            RefreshGrid();
            UpdateSearchPlaceholder();
            // The overlay covers the grid until the first rebuild. It is collapsed right after
            // binding so the first painted frame shows rows.
            HistoricalDataGridLoadingOverlay.Visibility = Visibility.Collapsed;

            // Each aggregate is queued on its own at Background priority after the grid bind, so
            // the grid can paint first, and an exception in one panel is swallowed without
            // stopping the others.
            StageOverviewAggregate(RefreshKpiCards);
            StageOverviewAggregate(RefreshPersonalRecords);
            StageOverviewAggregate(RefreshAnniversaries);
            StageOverviewAggregate(RefreshMilestones);
        }

        /// <summary>
        /// Builds a new collection holding the history rows allowed by the PC and PSN toggles,
        /// then, if Retro is on, virtual rows for ROMs the history doesn't already cover. The row
        /// objects themselves are shared with pcHistory, not copied.
        /// </summary>
        private ObservableCollection<GameData> BuildMergedHistorySource(
            ObservableCollection<GameData> pcHistory,
            bool includePc,
            bool includePlayStation,
            bool includeRetro)
        {
            var merged = new ObservableCollection<GameData>();
            try
            {
                // With both PC and PlayStation off the history loop is skipped entirely, leaving
                // at most retro rows.
                if (includePc || includePlayStation)
                {
                    foreach (var g in pcHistory)
                    {
                        if (g == null) continue;
                        // Each history row lands in exactly one bucket. For example, with PC on
                        // and PlayStation off, a row with Platform "psn" is dropped and a row with
                        // Platform "PC" or a null Platform is kept.
                        bool isPsn = string.Equals(g.Platform, PlayStationPlatformToken, StringComparison.OrdinalIgnoreCase);
                        if (isPsn ? includePlayStation : includePc) merged.Add(g);
                    }
                }

                // Synthesize virtual rows for visible, present retro ROMs
                // unless the imported history already represents that title.
                if (includeRetro)
                {
                    // A missing ROM service or an empty ROM list adds no retro rows and leaves the
                    // history rows merged so far.
                    var romSvc = App.Services?.GetService<IRomLibraryService>();
                    var retroGames = romSvc?.Games;
                    if (retroGames != null && retroGames.Count > 0)
                    {
                        // Retro ids already present in the imported history.
                        var retroAppIds = new HashSet<string>(
                            pcHistory
                                .Where(g => g != null && g.IsRetro && !string.IsNullOrEmpty(g.RetroId))
                                .Select(g => g.RetroId),
                            StringComparer.OrdinalIgnoreCase);
                        // Holds only the synthesized rows so the thumbnail pass below never
                        // touches imported history rows.
                        var retroRows = new List<GameData>();
                        foreach (var r in retroGames)
                        {
                            // Hidden ROMs and ROMs whose files are marked missing never get a row.
                            if (r == null || r.Hidden || r.IsMissing) continue;
                            // A ROM already in the imported history (matching RetroId, ignoring
                            // case) is skipped so the title appears only once. A ROM with an empty
                            // Id can't be matched and always gets a row.
                            if (!string.IsNullOrEmpty(r.Id) && retroAppIds.Contains(r.Id)) continue;
                            var syn = RetroHistoryMapper.ToHistoryGameData(r);
                            if (syn != null)
                            {
                                merged.Add(syn);
                                retroRows.Add(syn);
                            }
                        }
                        // Not awaited. The merged list returns at once with retro rows lacking
                        // thumbnails, and images are filled in on a background thread as they
                        // load.
                        LoadRetroRowThumbnailsAsync(retroRows);
                    }
                }
            }
            catch (Exception ex) { CrashLogger.Breadcrumb("BuildMergedHistorySource (suppressed): " + ex.Message); }

            // On an exception the catch logs a breadcrumb, and whatever rows were merged before
            // the failure are returned.
            return merged;
        }

        /// <summary>
        /// Loads row thumbnails for retro rows off the UI thread. pack:// boxart is
        /// resolved via the static cache; other art goes through ImageStorageService.
        /// </summary>
        private void LoadRetroRowThumbnailsAsync(List<GameData> retroRows)
        {
            // Gets the rows added by BuildMergedHistorySource and fills their RowThumbnail in the
            // background. An empty or null list starts no task.
            if (retroRows == null || retroRows.Count == 0) return;
            // The task works on its own array copy, so it doesn't enumerate the caller's list
            // while that list is still in use.
            var rows = retroRows.ToArray();
            Task.Run(() =>
            {
                foreach (var row in rows)
                {
                    try
                    {
                        // A row already holding a thumbnail is skipped, so a rerun never decodes
                        // it twice.
                        if (row.RowThumbnail != null) continue; // already decoded
                        var cover = row.CoverImagePath ?? string.Empty;
                        if (cover.StartsWith("pack://", StringComparison.OrdinalIgnoreCase))
                        {
                            var cached = ResolvePackImageCached(cover);
                            // A cache hit or a successful decode assigns the shared frozen image.
                            // A null result, whether a failed decode or an earlier cached failure,
                            // falls back to the storage service's loader.
                            if (cached != null) row.RowThumbnail = cached;
                            else ImageStorageService.LoadCoverImageForRow(row);
                        }
                        else
                        {
                            ImageStorageService.LoadCoverImageForRow(row);
                        }
                    }
                    catch (Exception ex) { CrashLogger.Breadcrumb("LoadRetroRowThumbnailsAsync (suppressed): " + ex.Message); }
                }
            });
        }

        /// <summary>
        /// Static, so every page instance shares it. Keys are pack URIs, compared
        /// case-insensitively, and entries are never removed. A failed decode is stored as null, so
        /// later lookups of that URI return null without decoding again.
        /// </summary>
        private static readonly Dictionary<string, BitmapImage> _packImageCache =
            new Dictionary<string, BitmapImage>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Guards the dictionary only. Both the background thumbnail task and any caller may read
        /// and write it.
        /// </summary>
        private static readonly object _packImageCacheLock = new object();

        /// <summary>
        /// Looks up the URI under the lock and, on a miss, decodes outside the lock on the UI
        /// thread, then stores the result under the lock. The lock is never held while waiting on
        /// the dispatcher. Two threads that miss at once may both decode, and the later store wins.
        /// </summary>
        private BitmapImage ResolvePackImageCached(string packUri)
        {
            lock (_packImageCacheLock)
            {
                if (_packImageCache.TryGetValue(packUri, out var cached)) return cached;
            }
            BitmapImage decoded = null;
            try
            {
                // Decode on the UI thread so pack:// resource resolution works;
                // Freeze so the image is safely shareable across threads.
                decoded = Dispatcher.Invoke(() =>
                {
                    try
                    {
                        var bmp = new BitmapImage();
                        bmp.BeginInit();
                        // IgnoreImageCache skips WPF's own URI image cache, and OnLoad reads the
                        // whole image during EndInit, so the bitmap needs no open source once
                        // frozen.
                        bmp.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                        bmp.CacheOption = BitmapCacheOption.OnLoad;
                        // Decodes at 100 px wide with height scaled to keep the aspect ratio,
                        // enough for a grid thumbnail and far smaller in memory than the full
                        // boxart.
                        bmp.DecodePixelWidth = 100;
                        bmp.UriSource = new Uri(packUri, UriKind.Absolute);
                        bmp.EndInit();
                        bmp.Freeze();
                        return bmp;
                    }
                    catch { return null; }
                });
            }
            catch { decoded = null; }

            lock (_packImageCacheLock) { _packImageCache[packUri] = decoded; }
            return decoded;
        }

        /// <summary>
        /// Reads the new state, persists it and rebuilds the source. The PC and PlayStation
        /// handlers below follow the same steps and share the same suppression flag.
        /// </summary>
        private void HistoryIncludeRetroToggle_Click(object sender, RoutedEventArgs e)
        {
            if (_suppressRetroToggle) return;
            // Compared with true, so an indeterminate or null check state counts as off.
            _includeRetro = HistoryIncludeRetroToggle.IsChecked == true;
            try { SettingsService.SetSetting(IncludeRetroSettingKey, _includeRetro); }
            catch { }
            RebuildSourceAndRefresh();
        }

        private void HistoryIncludePcToggle_Click(object sender, RoutedEventArgs e)
        {
            if (_suppressRetroToggle) return;
            // Turning PC off keeps PSN rows, and retro rows too if Retro is on. With all three
            // off, the source becomes empty.
            _includePc = HistoryIncludePcToggle.IsChecked == true;
            try { SettingsService.SetSetting(IncludePcSettingKey, _includePc); }
            catch { }
            RebuildSourceAndRefresh();
        }

        private void HistoryIncludePlayStationToggle_Click(object sender, RoutedEventArgs e)
        {
            if (_suppressRetroToggle) return;
            // Affects only rows whose Platform equals the PSN token; all other history rows follow
            // the PC toggle.
            _includePlayStation = HistoryIncludePlayStationToggle.IsChecked == true;
            try { SettingsService.SetSetting(IncludePlayStationSettingKey, _includePlayStation); }
            catch { }
            RebuildSourceAndRefresh();
        }

        /// <summary>
        /// Defers overview aggregate work until the grid has painted.
        /// </summary>
        private void StageOverviewAggregate(Action refresh)
        {
            // Background priority runs after input and render work, so the grid from the preceding
            // RefreshGrid is painted before the aggregates compute. Each action's exception is
            // swallowed.
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                try { refresh(); }
                catch { }
            }));
        }

        /// <summary>
        /// Lets the host push a search term into the page. If the box text differs, writing it
        /// raises TextChanged, which updates _currentSearch and refreshes the grid, while the flag
        /// stops SearchTextChangedByPage from echoing back. If the text already matches, no
        /// TextChanged fires, so the search is applied and the grid refreshed directly.
        /// </summary>
        public void ApplySearch(string query)
        {
            // A null query is treated as empty, which clears the search.
            if (query == null) query = string.Empty;
            if (!string.Equals(HistorySearchBox.Text, query, StringComparison.Ordinal))
            {
                _suppressSearchSync = true;
                HistorySearchBox.Text = query;
                _suppressSearchSync = false;
            }
            else
            {
                _currentSearch = query;
                RefreshGrid();
            }
        }

        /// <summary>
        /// Releases the page's references to the host's collections and unbinds the grid. Refresh
        /// methods that check for null then return early until data is loaded again.
        /// </summary>
        public void DisposeData()
        {
            _sourceGames = null;
            _currentGames = null;
            HistoricalDataGrid.ItemsSource = null;
        }

        /// <summary>
        /// Save column settings (called when navigating away)
        /// </summary>
        public void SaveColumnSettings()
        {
            // Same write as the one in Unloaded, exposed so the host can flush widths and order
            // before navigating away.
            HistoryColumnSettingsService.SaveColumnSettings(HistoricalDataGrid);
        }

        #endregion

        #region Tabs

        private void TabBtn_Click(object sender, RoutedEventArgs e)
        {
            // The tab index comes from the button's Tag: 0 overview, 1 analytics, 2 insights, 3
            // collections, 4 atlas, 5 time machine, 6 heatmap. A missing or non-numeric Tag is
            // ignored.
            if (sender is Button b && b.Tag is string tag && int.TryParse(tag, out int idx))
                SwitchTab(idx);
        }

        /// <summary>
        /// Shows exactly one content panel and gives its button the active style. An index outside
        /// 0–6 collapses every panel. Data-driven tabs are rebuilt on every switch, so they always
        /// reflect the current rows and toggles.
        /// </summary>
        private void SwitchTab(int idx)
        {
            TabOverviewContent.Visibility = idx == 0 ? Visibility.Visible : Visibility.Collapsed;
            TabAnalyticsContent.Visibility = idx == 1 ? Visibility.Visible : Visibility.Collapsed;
            TabInsightsContent.Visibility = idx == 2 ? Visibility.Visible : Visibility.Collapsed;
            TabCollectionsContent.Visibility = idx == 3 ? Visibility.Visible : Visibility.Collapsed;
            TabAtlasContent.Visibility = idx == 4 ? Visibility.Visible : Visibility.Collapsed;
            TabTimeMachineContent.Visibility = idx == 5 ? Visibility.Visible : Visibility.Collapsed;
            TabHeatmapContent.Visibility = idx == 6 ? Visibility.Visible : Visibility.Collapsed;

            TabOverviewBtn.Style = (Style)FindResource(idx == 0 ? "HistTabActiveStyle" : "HistTabInactiveStyle");
            TabAnalyticsBtn.Style = (Style)FindResource(idx == 1 ? "HistTabActiveStyle" : "HistTabInactiveStyle");
            TabInsightsBtn.Style = (Style)FindResource(idx == 2 ? "HistTabActiveStyle" : "HistTabInactiveStyle");
            TabCollectionsBtn.Style = (Style)FindResource(idx == 3 ? "HistTabActiveStyle" : "HistTabInactiveStyle");
            TabAtlasBtn.Style = (Style)FindResource(idx == 4 ? "HistTabActiveStyle" : "HistTabInactiveStyle");
            TabTimeMachineBtn.Style = (Style)FindResource(idx == 5 ? "HistTabActiveStyle" : "HistTabInactiveStyle");
            TabHeatmapBtn.Style = (Style)FindResource(idx == 6 ? "HistTabActiveStyle" : "HistTabInactiveStyle");

            // Before data is loaded only the panel and button visuals change.
            if (_sourceGames == null) return;

            if (idx == 1) HistoryAnalyticsBuilder.Build(AnalyticsStackPanel, _sourceGames);
            // Insights also receives the current library and callbacks that raise GameSelected and
            // GameReplayRequested for the chosen row.
            if (idx == 2) HistoryInsightsBuilder.Build(InsightsStackPanel, this, _sourceGames, _currentGames,
                g => GameSelected?.Invoke(this, g),
                g => GameReplayRequested?.Invoke(this, g));
            if (idx == 3) RefreshCollectionsTab();
            if (idx == 4) RefreshAtlasTab();
            if (idx == 5) RefreshTimeMachineTab();
            // The heatmap tab repopulates its year list before rendering, since new sessions may
            // add years.
            if (idx == 6) BuildHeatmapTab();
        }

        #endregion

        #region Filter / Sort

        /// <summary>
        /// Checked fires only for the radio becoming selected, and its Tag becomes the filter.
        /// Picking a radio also leaves any collection filter, because _currentFilter no longer
        /// equals "Collection".
        /// </summary>
        private void HistFilter_Checked(object sender, RoutedEventArgs e)
        {
            if (_suppressFilterSync) return; // External sync — don't re-fire.
            if (sender is RadioButton rb && rb.Tag is string tag)
            {
                _currentFilter = tag;
                RefreshGrid();
            }
        }

        /// <summary>
        /// Sync the page's filter RadioButton group to a filter chosen elsewhere.
        /// Guarded by <see cref="_suppressFilterSync"/> so the check events this fires don't
        /// loop back through <see cref="HistFilter_Checked"/>.
        /// </summary>
        private void SyncFilterRadios(string filter)
        {
            // A filter with no matching radio, such as "Collection", leaves all five unchecked,
            // because each assignment is a plain equality test.
            _suppressFilterSync = true;
            try
            {
                FilterAll.IsChecked = filter == "All";
                FilterCompleted.IsChecked = filter == "Completed";
                FilterInstalled.IsChecked = filter == "Installed";
                FilterNotInstalled.IsChecked = filter == "NotInstalled";
                FilterHallOfFame.IsChecked = filter == "HallOfFame";
            }
            finally
            {
                _suppressFilterSync = false;
            }
        }

        /// <summary>
        /// Applies filter, search and sort to the source rows, stamps the groups and
        /// binds the grouped output to the grid.
        /// </summary>
        private void RefreshGrid()
        {
            // Pipeline: filter (or collection membership), search and ComboBox sort; record the
            // count; stamp groups; header sort; emit the grouped rows; bind. Nothing happens
            // before data is loaded.
            if (_sourceGames == null) return;

            ObservableCollection<GameData> filtered;
            // Collection mode keeps only rows whose InternalHistoryId is in the active set, then
            // calls Apply with "All" because membership already did the filtering. Rows without an
            // id never match, and an unknown collection gives an empty set and so an empty grid.
            if (_currentFilter == "Collection")
            {
                var ids = _activeCollectionIds ?? new HashSet<string>();
                var members = new ObservableCollection<GameData>(_sourceGames
                    .Where(g => !string.IsNullOrEmpty(g.InternalHistoryId) && ids.Contains(g.InternalHistoryId)));
                filtered = HistorySearchFilter.Apply(members, "All", _currentSort, _currentSearch);
            }
            else
            {
                filtered = HistorySearchFilter.Apply(_sourceGames, _currentFilter, _currentSort, _currentSearch);
            }

            // Counted before Emit, so the placeholder shows how many rows matched, not how many
            // grid lines the grouping produces.
            _lastFilteredRowCount = filtered.Count;
            // Group stamping runs on the filtered rows, so grouping only considers rows that
            // survived filter and search.
            HistoryGroupingService.StampGroups(filtered);
            // The header sort runs before Emit so grouping places child rows after the sorted
            // leaders. The emitted collection is the one HistoryGroupExpander_Click later edits in
            // place.
            HistoricalDataGrid.ItemsSource = HistoryGroupingService.Emit(SortByHeaderColumn(filtered));

            UpdateHeaderSortGlyphs();
            UpdateSearchPlaceholder();
        }

        /// <summary>
        /// Column-header click sort. Suppresses the grid's own SortDescriptions
        /// (Handled=true) and drives the sort through RefreshGrid instead, so the
        /// grouping emit step keeps child rows next to their group leader.
        /// </summary>
        private void HistoricalDataGrid_Sorting(object sender, DataGridSortingEventArgs e)
        {
            // Columns without a SortMemberPath return with Handled still false, so the grid
            // applies its own default sorting for them.
            var path = e.Column.SortMemberPath;
            if (string.IsNullOrEmpty(path)) return;

            // Toggle the direction; the group-size column starts descending —
            // largest clusters first is the more informative default.
            _headerSortDirection = e.Column.SortDirection == ListSortDirection.Ascending
                ? ListSortDirection.Descending
                : ListSortDirection.Ascending;
            // Only applies when the group-count column has no glyph yet. A second click then flips
            // it to Ascending through the toggle above.
            if (path == "HistoryGroupCount" && e.Column.SortDirection == null)
                _headerSortDirection = ListSortDirection.Descending;
            // Replaces any earlier header sort. Only one column is sorted at a time, layered over
            // the ComboBox order.
            _headerSortPath = path;
            e.Handled = true; // suppress built-in SortDescriptions; we drive the view
            RefreshGrid();
        }

        /// <summary>
        /// Orders a filtered/searched row collection by the active header column
        /// sort. Identity when no header sort is active — the ComboBox/_currentSort
        /// order then stands.
        /// </summary>
        private ObservableCollection<GameData> SortByHeaderColumn(ObservableCollection<GameData> rows)
        {
            // An empty, null or single-row list, or no active header sort, comes back as the same
            // instance unchanged.
            if (rows == null || rows.Count < 2 || string.IsNullOrEmpty(_headerSortPath))
                return rows;
            try
            {
                var comparer = BuildHeaderComparer(_headerSortPath, _headerSortDirection);
                // OrderBy is a stable sort, so rows the column comparer calls equal keep the
                // ComboBox order as a tiebreak. Comparer.Create adapts the non-generic IComparer
                // to the generic form.
                var ordered = rows.OrderBy(g => g, Comparer<GameData>.Create((a, b) => comparer.Compare(a, b)));
                return new ObservableCollection<GameData>(ordered);
            }
            catch (Exception ex)
            {
                // If a comparer throws, the rows keep the ComboBox order instead of leaving the
                // grid unbound.
                CrashLogger.Breadcrumb("SortByHeaderColumn (suppressed): " + ex.Message);
                return rows;
            }
        }

        /// <summary>
        /// Maps a DataGrid column's SortMemberPath to the right comparer: dates by
        /// parsed instant, numbers by value, text case-insensitively.
        /// </summary>
        private static IComparer BuildHeaderComparer(string path, ListSortDirection direction)
        {
            // The direction is passed into the comparer, so the caller just orders ascending by
            // it. Any path not listed, including unknown ones, falls to the text comparer.
            switch (path)
            {
                // Date columns — parsed by instant, never a string compare.
                case "DateInstalled":
                case "DeletedOn":
                case "ReleaseDate":
                case "LastPlayedUtcResolved":
                case "AddedToLibraryUtc":
                    return new HistoryDateColumnComparer(path, direction);

                // Numeric columns — compared as numbers.
                case "GamePrice":
                case "MetacriticScore":
                case "PersonalRating":
                case "EffectivePlaytimeMinutes":
                case "HistoryGroupCount":
                    return new HistoryNumericColumnComparer(path, direction);

                default:
                    return new HistoryTextColumnComparer(path, direction);
            }
        }

        /// <summary>
        /// Reflects the active header sort as a glyph on the matching column.
        /// </summary>
        private void UpdateHeaderSortGlyphs()
        {
            if (HistoricalDataGrid == null) return;
            // Every glyph is cleared first so at most one column shows a sort direction.
            foreach (var col in HistoricalDataGrid.Columns)
                col.SortDirection = null;
            if (string.IsNullOrEmpty(_headerSortPath)) return;
            var match = HistoricalDataGrid.Columns
                .FirstOrDefault(c => c.SortMemberPath == _headerSortPath);
            // If no column carries the stored path, no glyph is shown, but the rows are still
            // sorted by it.
            if (match != null) match.SortDirection = _headerSortDirection;
        }

        private void HistSortComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The null-conditional access and the grid null check let this handler run when it
            // fires before the named elements are assigned, as can happen while XAML loads.
            // RefreshGrid itself returns early until data arrives.
            if (HistSortComboBox?.SelectedItem is ComboBoxItem item && item.Tag is string tag)
            {
                _currentSort = tag;
                // Picking from the ComboBox discards any active header sort so
                // the pick takes effect immediately.
                _headerSortPath = null;
                if (HistoricalDataGrid != null)
                    foreach (var col in HistoricalDataGrid.Columns)
                        col.SortDirection = null;
                RefreshGrid();
            }
        }

        #endregion

        #region Bulk Edit

        private void BulkEditToggleBtn_Click(object sender, RoutedEventArgs e)
        {
            // Extended selection allows Ctrl and Shift multi-select, and context actions that use
            // GetCtxGames then cover every selected row. Turning the mode off returns the grid to
            // Single selection.
            _bulkEditMode = !_bulkEditMode;
            HistoricalDataGrid.SelectionMode = _bulkEditMode
                ? DataGridSelectionMode.Extended
                : DataGridSelectionMode.Single;
            BulkActionBar.Visibility = _bulkEditMode ? Visibility.Visible : Visibility.Collapsed;
            UpdateBulkSelectedCount();
        }

        private void UpdateBulkSelectedCount()
        {
            // The count text lives in the bulk bar and can be absent, so the update is skipped
            // rather than failing.
            if (BulkSelectedCountText == null) return;
            int count = HistoricalDataGrid.SelectedItems?.Count ?? 0;
            // Localized format with the current selection size; for example, three selected rows
            // fill {0} with 3.
            BulkSelectedCountText.Text = string.Format(LocalizationManager.Tr("{0} SELECTED"), count);
        }

        /// <summary>Public toggle for bulk edit mode; focuses the grid when it turns on.</summary>
        public void ToggleBulkMode()
        {
            // Reuses the click handler with placeholder arguments so keyboard or host toggles go
            // through the same state change as the button.
            BulkEditToggleBtn_Click(this, new RoutedEventArgs());
            if (_bulkEditMode)
            {
                // Focus goes to the grid so the Space shortcut below reaches it immediately. A
                // focus failure is ignored.
                try { HistoricalDataGrid?.Focus(); } catch { }
            }
        }

        /// <summary>Bulk Edit convenience: Space adds/removes the current row to/from the
        /// multi-select set (power users only).</summary>
        private void HistoricalDataGrid_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Only Space in bulk mode is handled. Every other key keeps the grid's normal
            // behaviour.
            if (!_bulkEditMode || e.Key != Key.Space) return;
            if (Keyboard.FocusedElement is TextBox) return; // Search box keeps the keystroke.
            // Without an active power-user gate, Space falls through to the grid's default
            // handling.
            var gate = App.Services?.GetService<PowerUserGate>();
            if (gate == null || !gate.IsActive) return;
            // CurrentItem, the row with keyboard focus, is preferred, so Space toggles the row the
            // user navigated to even when it isn't selected.
            var item = HistoricalDataGrid.CurrentItem ?? HistoricalDataGrid.SelectedItem;
            if (item == null) return;
            if (HistoricalDataGrid.SelectedItems.Contains(item)) HistoricalDataGrid.SelectedItems.Remove(item);
            else HistoricalDataGrid.SelectedItems.Add(item);
            UpdateBulkSelectedCount();
            // Marked handled so the grid doesn't also apply its own Space selection and undo the
            // toggle.
            e.Handled = true;
        }

        #endregion

        #region Overview panels

        private void RefreshKpiCards()
        {
            if (_sourceGames == null) return;
            // KPI cards are computed from every source row under the current include toggles, not
            // from the filtered or searched grid.
            HistoryKpiBuilder.Refresh(new HistoryKpiTextRefs
            {
                TotalGames     = KpiTotalGames,
                UniqueGames    = KpiUniqueGames,
                Installed      = KpiInstalled,
                InstalledSize  = KpiInstalledSize,
                Completed      = KpiCompleted,
                CompletionRate = KpiCompletionRate,
                Playtime       = KpiPlaytime,
                LibraryValue   = KpiLibraryValue,
                HealthScore    = KpiHealthScore
            }, _sourceGames);
        }

        private void RefreshPersonalRecords()
        {
            if (_sourceGames == null) return;
            // Builder fills the record text blocks and the container from all source rows,
            // independent of grid filters.
            HistoryPersonalRecordsBuilder.Refresh(new HistoryPersonalRecordTextRefs
            {
                Container = PersonalRecordsBorder,
                LongestSession = RecordLongestSession,
                MostPlayed = RecordMostPlayed,
                HighestRated = RecordHighestRated,
                FastestComplete = RecordFastestComplete,
                BestValue = RecordBestValue,
                DaysActive = RecordDaysActive,
                AvgSession = RecordAvgSession
            }, _sourceGames);
        }

        private void RefreshAnniversaries()
        {
            if (_sourceGames == null) return;
            // Builder decides whether the anniversary banner shows and what it says, based on the
            // source rows.
            HistoryAnniversaryBuilder.Refresh(AnniversaryBanner, AnniversaryText, _sourceGames);
        }


        private void RefreshMilestones()
        {
            if (_sourceGames == null) return;
            // Builder fills the milestone panel and its border from the source rows.
            HistoryMilestonesBuilder.Refresh(MilestonesPanel, MilestonesBorder, _sourceGames);
        }

        /// <summary>
        /// async void with a catch-all, so failures are logged instead of escaping. It rebuilds
        /// both collection panels from storage and caches the result in _collections. The refresh
        /// callback it passes calls this method again and returns a completed task at once, without
        /// waiting for that rebuild.
        /// </summary>
        private async void RefreshCollectionsTab()
        {
            try
            {
                if (_sourceGames == null) return;
                _collections = await HistoryCollectionsBuilder.BuildAsync(
                    CollectionContentPanel, CollectionsSidebarPanel, _sourceGames,
                    game => GameSelected?.Invoke(this, game),
                    OnCollectionsFilterSwitch,
                    () =>
                    {
                        RefreshCollectionsTab();
                        return Task.CompletedTask;
                    });
                // When the last history load was locked, the freshly built panels are replaced by
                // the unlock message.
                ApplyCollectionsLockedNoticeIfNeeded();
            }
            catch (Exception ex) { CrashLogger.Breadcrumb("RefreshCollectionsTab (suppressed): " + ex.Message); }
        }

        /// <summary>Synchronous collections rebuild over the cached collection set,
        /// used for the language hot-swap so there is no await between clearing and
        /// refilling the panels.</summary>
        private void RefreshCollectionsTabTextOnly()
        {
            try
            {
                // Copied to a local first, so a concurrent async rebuild replacing _collections
                // can't change the list partway through this synchronous pass.
                var cached = _collections;
                if (_sourceGames == null || cached == null) return;
                HistoryCollectionsBuilder.BuildFromCollections(
                    CollectionContentPanel, CollectionsSidebarPanel, cached, _sourceGames,
                    game => GameSelected?.Invoke(this, game),
                    OnCollectionsFilterSwitch,
                    () =>
                    {
                        RefreshCollectionsTab();
                        return Task.CompletedTask;
                    });
                ApplyCollectionsLockedNoticeIfNeeded();
            }
            catch (Exception ex) { CrashLogger.Breadcrumb("RefreshCollectionsTabTextOnly (suppressed): " + ex.Message); }
        }

        /// <summary>
        /// A filter of the form "collection:&lt;id&gt;" selects a custom collection. For example,
        /// "collection:abc" loads the GameIds of the collection whose Id is "abc" into the active
        /// set, and an unknown id gives an empty set. Any other string is used as a plain filter.
        /// </summary>
        private void OnCollectionsFilterSwitch(string filter)
        {
            if (!string.IsNullOrEmpty(filter) && filter.StartsWith("collection:", StringComparison.Ordinal))
            {
                var collId = filter.Substring("collection:".Length);
                var coll = _collections?.FirstOrDefault(c => c.Id == collId);
                _activeCollectionIds = coll != null
                    ? new HashSet<string>(coll.GameIds, StringComparer.OrdinalIgnoreCase)
                    : new HashSet<string>();
                _currentFilter = "Collection";
            }
            else
            {
                _currentFilter = filter;
            }
            // Radios are synced under suppression so their Checked events don't overwrite the
            // filter just chosen.
            SyncFilterRadios(_currentFilter);
            RefreshGrid();
            SwitchTab(0); // Switch back to Overview to see the filtered grid
        }

        private void ApplyCollectionsLockedNoticeIfNeeded()
        {
            // Reflects the most recent HistoryDataService load, whichever code path performed it.
            if (!HistoryDataService.LastLoadLocked) return;

            // Both panels are cleared and a single centred message is shown, so no collection
            // content stays visible.
            CollectionsSidebarPanel.Children.Clear();
            CollectionContentPanel.Children.Clear();
            CollectionContentPanel.Children.Add(new TextBlock
            {
                Text = LocalizationManager.Tr("Unlock this premium feature to enhance your EvmeRen experience."),
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = FontScaleService.Scaled(12),
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#777777")),
                HorizontalAlignment = HorizontalAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 40, 0, 0)
            });
        }

        private void RefreshAtlasTab()
        {
            // History rows are added before current-library rows, so when both hold the same game
            // the history row is the one passed to the atlas. Either list may be null.
            var allGames = new List<GameData>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            AddToList(_sourceGames, allGames, seen);
            AddToList(_currentGames, allGames, seen);

            HistoryAtlasBuilder.Refresh(Dispatcher, AtlasCountriesList, AtlasErasList, AtlasCountryCount, AtlasTopCountry, AtlasGoldenEra, allGames);
        }

        /// <summary>Adds each game once, keyed by AppId, or by name when there is no AppId.</summary>
        private static void AddToList(IEnumerable<GameData> list, List<GameData> allGames, HashSet<string> seen)
        {
            if (list == null) return;
            foreach (var game in list)
            {
                if (game == null) continue;
                // The "a:" and "n:" prefixes keep an AppId from colliding with a name, so AppId
                // "10" and a game named "10" stay separate. Rows with neither an AppId nor a name
                // all share the key "n:" and only the first is kept. Keys compare
                // case-insensitively through the caller's set.
                var key = !string.IsNullOrEmpty(game.AppId) ? "a:" + game.AppId : "n:" + (game.Name ?? string.Empty);
                if (seen.Add(key)) allGames.Add(game);
            }
        }

        private void RefreshTimeMachineTab()
        {
            // Both inputs are copied into new lists, and missing collections become empty lists,
            // so the builder always gets non-null data.
            var historyRows = _sourceGames != null ? new List<GameData>(_sourceGames) : new List<GameData>();
            var recentRows = _currentGames != null ? new List<GameData>(_currentGames) : new List<GameData>();
            HistoryTimeMachineBuilder.Refresh(Dispatcher, TimeMachineMemoriesList, TimeMachineDateText, historyRows, recentRows, game => GameSelected?.Invoke(this, game));
        }

        /// <summary>
        /// Hides the tab content only when a gate service exists and reports the heatmap off. With
        /// no gate service the heatmap is built.
        /// </summary>
        private void BuildHeatmapTab()
        {
            try
            {
                // Server-driven visibility: hide the whole heatmap when
                // feature.history_heatmap is gated off.
                if (App.FeatureGate != null && !App.FeatureGate.IsEnabled("feature.history_heatmap"))
                {
                    // Clearing the panel removes any heatmap drawn before the gate turned off.
                    HeatmapStackPanel.Children.Clear();
                    if (HeatmapYearBar != null) HeatmapYearBar.Visibility = Visibility.Collapsed;
                    return;
                }
                if (HeatmapYearBar != null) HeatmapYearBar.Visibility = Visibility.Visible;
                PopulateHeatmapYears();
                RenderHeatmap();
            }
            catch (Exception ex) { CrashLogger.Breadcrumb("BuildHeatmapTab (suppressed): " + ex.Message); }
        }

        /// <summary>
        /// Populate the year-selector dropdown from the distinct years of recorded sessions
        /// (plus always the current year). Preserves the current selection across rebuilds
        /// and never fires a re-render while it's being repopulated.
        /// </summary>
        private void PopulateHeatmapYears()
        {
            // Sessions come from the playtime service. A missing service means no sessions, and
            // only the current year is offered.
            var playtimeService = App.Services?.GetService<GamePlaytimeService>();
            IReadOnlyList<GamePlaySession> sessions = playtimeService?.GetAllSessions()
                ?? new List<GamePlaySession>();

            var years = new SortedSet<int>();
            foreach (var s in sessions)
            {
                if (s == null) continue;
                // Start time is preferred and end time is used when start is unset. Sessions with
                // neither are skipped.
                var when = s.StartedUtc != default(DateTime) ? s.StartedUtc : s.EndedUtc;
                if (when == default(DateTime)) continue;
                // Years are local, so in a zone ahead of UTC a session started at 23:30 UTC on 31
                // December is counted in the following year.
                try { years.Add(when.ToLocalTime().Year); } catch { }
            }
            // The current year is always added, so the dropdown never comes out empty.
            years.Add(DateTime.Now.Year);

            // The previous selection is read from the item's Tag before the items are cleared.
            int? previous = (HeatmapYearCombo.SelectedItem as ComboBoxItem)?.Tag as int?;

            _suppressHeatmapYear = true;
            HeatmapYearCombo.Items.Clear();
            ComboBoxItem selected = null;
            // Years are listed newest first because SortedSet enumerates ascending and is then
            // reversed.
            foreach (var y in years.Reverse())
            {
                var item = new ComboBoxItem { Content = y.ToString(CultureInfo.InvariantCulture), Tag = y };
                HeatmapYearCombo.Items.Add(item);
                // The previous year is restored if it is still listed. On the first population the
                // current year is chosen instead.
                if (previous.HasValue ? previous.Value == y : y == DateTime.Now.Year)
                    selected = item;
            }
            // If the previous year vanished, the first item (the newest year) is selected.
            HeatmapYearCombo.SelectedItem = selected
                ?? (HeatmapYearCombo.Items.Count > 0 ? HeatmapYearCombo.Items[0] : null);
            // Suppression ends after SelectedItem is set, so that SelectionChanged is ignored too.
            // The caller renders once afterwards.
            _suppressHeatmapYear = false;
        }

        private void RenderHeatmap()
        {
            var playtimeService = App.Services?.GetService<GamePlaytimeService>();
            IReadOnlyList<GamePlaySession> sessions = playtimeService?.GetAllSessions()
                ?? new List<GamePlaySession>();

            // Uses the Tag of the selected year item, falling back to the current year when
            // nothing is selected.
            int year = (HeatmapYearCombo.SelectedItem as ComboBoxItem)?.Tag is int y ? y : DateTime.Now.Year;
            HistoryHeatmapBuilder.Build(HeatmapStackPanel, sessions, _sourceGames, year);
        }

        private void HeatmapYearCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressHeatmapYear) return;
            try { RenderHeatmap(); } catch (Exception ex) { CrashLogger.Breadcrumb("HeatmapYearCombo (suppressed): " + ex.Message); }
        }

        private void ExportAnalyticsCsv_Click(object sender, RoutedEventArgs e)
        {
            if (_sourceGames == null) return;

            // Exports what the grid shows now, meaning the filtered, searched, sorted and emitted
            // rows including expanded child rows. If the bound source isn't a sequence of
            // GameData, all source rows are exported instead.
            var itemsSource = HistoricalDataGrid.ItemsSource as IEnumerable<GameData>;
            var toExport = itemsSource != null ? new ObservableCollection<GameData>(itemsSource) : _sourceGames;
            HistoryCsvExporter.Export(toExport);
        }

        private async void NewCollectionBtn_Click(object sender, RoutedEventArgs e)
        {
            // A null name means the prompt was cancelled, and nothing is created.
            var name = HistoryNewCollectionDialog.PromptForName(Window.GetWindow(this));
            if (name == null) return;

            var result = await HistoryDataService.CreateCollectionAsync(name);
            // A duplicate name gets a message but no new collection. The tab is refreshed in
            // either case.
            if (result.DuplicateName)
                DarkMessageBox.Show(LocalizationManager.Tr("A collection with that name already exists."), LocalizationManager.Tr("NEW COLLECTION"), MessageBoxButton.OK, MessageBoxImage.None);
            RefreshCollectionsTab();
        }

        /// <summary>
        /// Expands or collapses a group by editing the bound collection in place instead of
        /// rebinding, so the grid keeps its other rows and the leader is reselected. If the grid
        /// isn't bound to an ObservableCollection, or the leader isn't in it, the flag is flipped
        /// and RefreshGrid rebuilds the view.
        /// </summary>
        private void HistoryGroupExpander_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!(sender is Button b) || !(b.DataContext is GameData leader)) return;
                // Handled so the expander click doesn't go on to trigger other row handling.
                e.Handled = true;

                var col = (HistoricalDataGrid)?.ItemsSource as ObservableCollection<GameData>;
                if (col == null)
                {
                    leader.IsHistoryTreeExpanded = !leader.IsHistoryTreeExpanded;
                    RefreshGrid();
                    return;
                }

                int leaderIdx = col.IndexOf(leader);
                if (leaderIdx < 0)
                {
                    leader.IsHistoryTreeExpanded = !leader.IsHistoryTreeExpanded;
                    RefreshGrid();
                    return;
                }

                // Collapsing clears each sibling's child flag and removes it from the bound rows.
                if (leader.IsHistoryTreeExpanded)
                {
                    foreach (var sib in leader.HistorySiblings)
                    {
                        if (sib == null) continue;
                        sib.IsHistoryTreeChild = false;
                        col.Remove(sib);
                    }
                    leader.IsHistoryTreeExpanded = false;
                }
                else
                {
                    // Siblings are inserted directly after the leader in HistorySiblings order.
                    // For example, a leader at index 4 with two siblings puts them at 5 and 6,
                    // shifting later rows down by two.
                    int insertAt = leaderIdx + 1;
                    foreach (var sib in leader.HistorySiblings)
                    {
                        if (sib == null) continue;
                        sib.IsHistoryTreeChild = true;
                        col.Insert(insertAt++, sib);
                    }
                    leader.IsHistoryTreeExpanded = true;
                }

                // The leader is reselected so the highlight stays on the group just toggled.
                HistoricalDataGrid.SelectedItem = leader;
            }
            catch (Exception ex) { CrashLogger.Breadcrumb("HistoryGroupExpander_Click (suppressed): " + ex.Message); }
        }
        #endregion

        #region DataGrid Events

        private void HistoricalDataGrid_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            // Forwards the pointer to the hover helper, which works out which row to highlight.
            _hover?.OnPreviewMouseMove(e);
        }

        private void HistoricalDataGrid_MouseLeave(object sender, MouseEventArgs e)
        {
            // Lets the hover helper clear its highlight once the pointer leaves the grid.
            _hover?.OnMouseLeave();
        }

        private void HistoricalDataGrid_PreviewRightClick(object sender, MouseButtonEventArgs e)
        {
            // Walks up the visual tree from the clicked element to its row and selects it, so the
            // context menu acts on the row under the pointer. A click outside any row leaves the
            // selection unchanged.
            var dep = (System.Windows.DependencyObject)e.OriginalSource;
            while (dep != null && !(dep is DataGridRow)) dep = System.Windows.Media.VisualTreeHelper.GetParent(dep);
            if (dep is DataGridRow row) HistoricalDataGrid.SelectedItem = row.DataContext;
        }

        private void HistoricalDataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Moves the selected-row background from the row that lost selection to the one that
            // gained it.
            if (e.RemovedItems.Count > 0 && e.RemovedItems[0] is GameData prev) _hover?.SetSelectedRowBackground(prev, isSelected: false);
            if (e.AddedItems.Count > 0 && e.AddedItems[0] is GameData selectedGame)
            {
                _hover?.SetSelectedRowBackground(selectedGame, isSelected: true);
            }
            // In bulk mode every selection change updates the selected-count label.
            if (_bulkEditMode) UpdateBulkSelectedCount();
        }

        private void HistoricalDataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var dep = (System.Windows.DependencyObject)e.OriginalSource;
            // The walk stops at the DataGrid, so double-clicks on headers or empty space raise
            // nothing.
            while (dep != null && !(dep is DataGridRow) && !(dep is DataGrid))
                dep = System.Windows.Media.VisualTreeHelper.GetParent(dep);
            if (dep is DataGridRow row && row.DataContext is GameData game)
                GameSelected?.Invoke(this, game);
        }

        /// <summary>Column-layout capture: a left-button release over the grid
        /// can end a column resize or a sort click.</summary>
        private void HistoricalDataGrid_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
            => QueueColumnSettingsSave();

        /// <summary>
        /// Dragging a column to a new position also queues a layout save.
        /// </summary>
        private void HistoricalDataGrid_ColumnReordering(object sender, DataGridColumnReorderingEventArgs e)
            => QueueColumnSettingsSave();

        /// <summary>
        /// Display-index changes cover reorders made in code as well as by dragging.
        /// </summary>
        private void HistoricalDataGrid_ColumnDisplayIndexChanged(object sender, DataGridColumnEventArgs e)
            => QueueColumnSettingsSave();

        /// <summary>
        /// Defers the save to an idle dispatch instead of writing synchronously
        /// inside the input/layout pass that triggered it.
        /// </summary>
        private void QueueColumnSettingsSave()
        {
            // ContextIdle runs after layout and render, when the column widths and order have
            // settled. Several quick events each queue their own save.
            Dispatcher.BeginInvoke(
                new Action(() => HistoryColumnSettingsService.SaveColumnSettings(HistoricalDataGrid)),
                DispatcherPriority.ContextIdle);
        }

        private void UpdateSearchPlaceholder()
        {
            // Count comes from the last RefreshGrid's own filter pass.
            int count = _lastFilteredRowCount;
            // Example: if the last RefreshGrid matched 42 rows, {0} is filled with 42 in the
            // localized text.
            HistorySearchPlaceholder.Text = string.Format(LocalizationManager.Tr("{0} GAMES IN HISTORICAL RECORD"), count);
        }

        #region History Search Box Events

        private void HistorySearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            string content = HistorySearchBox.Text;

            // The placeholder shows only with empty text, and the clear button only with non-empty
            // text.
            HistorySearchPlaceholder.Visibility = string.IsNullOrEmpty(content)
                ? Visibility.Visible
                : Visibility.Collapsed;

            HistorySearchClearButton.Visibility = string.IsNullOrEmpty(content)
                ? Visibility.Collapsed
                : Visibility.Visible;

            // Every keystroke reruns the full RefreshGrid pipeline with the new search.
            _currentSearch = content ?? string.Empty;
            RefreshGrid();

            // The host is told only about edits typed on this page; pushes from ApplySearch are
            // not echoed.
            if (!_suppressSearchSync)
                SearchTextChangedByPage?.Invoke(this, _currentSearch);

            // Search activity is reported on every change, including text pushed in by
            // ApplySearch.
            SearchActivityReporter.Report("history", _currentSearch);
        }

        private void HistorySearchBox_GotFocus(object sender, RoutedEventArgs e)
        {
            // The placeholder is hidden while the box has focus, even when the box is empty.
            HistorySearchPlaceholder.Visibility = Visibility.Collapsed;
        }

        private void HistorySearchBox_LostFocus(object sender, RoutedEventArgs e)
        {
            // On losing focus the placeholder returns only if the box is still empty.
            HistorySearchPlaceholder.Visibility = string.IsNullOrEmpty(HistorySearchBox.Text)
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        private void HistorySearchClearButton_Click(object sender, RoutedEventArgs e)
        {
            // Clearing the text goes through TextChanged, which resets the search and refreshes
            // the grid. Focus then returns to the box for new typing.
            HistorySearchBox.Text = string.Empty;
            HistorySearchBox.Focus();
        }

        #endregion

        private void HistoryUrl_Click(object sender, MouseButtonEventArgs e)
        {
            // The URL comes from the cell's Tag. Blank values and the placeholder "N/A" (any case)
            // open nothing, and real URLs open in the main window's in-app browser.
            if (sender is TextBlock tb && tb.Tag is string url && !string.IsNullOrWhiteSpace(url) && !string.Equals(url, "N/A", StringComparison.OrdinalIgnoreCase))
            {
                MainWindow mw = System.Windows.Application.Current.MainWindow as MainWindow;
                mw?.OpenInPulseBrowser(url, "");
            }
        }
        #endregion

        #region Context Menu

        private void HistoricalDataGrid_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            try
            {
                // Only right-clicks inside a column header are taken over here. Right-clicks on
                // rows are left to the row context menu.
                var originalSource = e.OriginalSource as System.Windows.DependencyObject;
                var headerAncestor = originalSource == null
                    ? null
                    : FindVisualAncestor<DataGridColumnHeader>(originalSource);
                if (headerAncestor != null)
                {
                    // Handled stops the grid's own context menu from opening over the header.
                    e.Handled = true;
                    ShowColumnMenu();
                }
            }
            catch (Exception ex) { CrashLogger.Breadcrumb("HistoricalDataGrid_ContextMenuOpening (suppressed): " + ex.Message); }
        }

        private void ShowColumnMenu()
        {
            if (_columnMenu == null)
            {
                // Placed at the mouse point so the menu opens where the header was clicked.
                _columnMenu = new ContextMenu { Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint };
                _columnMenu.Opened += ColumnHeaderMenu_Opened;
            }
            _columnMenu.PlacementTarget = HistoricalDataGrid;

            // Opened on a later dispatch, once the current ContextMenuOpening handling has
            // finished.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try { _columnMenu.IsOpen = true; } catch { }
            }));
        }

        /// <summary>
        /// Walks visual parents for Visual and Visual3D elements and falls back to logical parents,
        /// so walks that start on content elements such as a text run still reach the header.
        /// </summary>
        private static T FindVisualAncestor<T>(System.Windows.DependencyObject start) where T : System.Windows.DependencyObject
        {
            System.Windows.DependencyObject current = start;
            while (current != null)
            {
                if (current is T typed) return typed;
                System.Windows.DependencyObject next = null;
                if (current is System.Windows.Media.Visual || current is System.Windows.Media.Media3D.Visual3D)
                    next = System.Windows.Media.VisualTreeHelper.GetParent(current);
                if (next == null) next = System.Windows.LogicalTreeHelper.GetParent(current);
                current = next;
            }
            return null;
        }

        /// <summary>
        /// Builds a new list on every call, so descriptors carry no state; the columns' own
        /// Visibility is the only state. Key is the persisted id, cover and name are locked, and
        /// rating and tags start hidden.
        /// </summary>
        private System.Collections.Generic.List<ColumnDescriptor> GetColumnDescriptors() => new System.Collections.Generic.List<ColumnDescriptor>
        {
            new ColumnDescriptor { Column = ColCover,       Key = "cover",       LocKey = "HistoryPageView_ColCover",       Locked = true,  DefaultVisible = true },
            new ColumnDescriptor { Column = ColName,        Key = "name",        LocKey = "HistoryPageView_ColGame",        Locked = true,  DefaultVisible = true },
            new ColumnDescriptor { Column = ColHallOfFame,  Key = "halloffame",  LocKey = "HistoryPageView_ColHallOfFame",  Locked = false, DefaultVisible = true },
            new ColumnDescriptor { Column = ColPlatform,    Key = "platform",    LocKey = "HistoryPageView_ColPlatform",    Locked = false, DefaultVisible = true },
            new ColumnDescriptor { Column = ColStatus,      Key = "status",      LocKey = "HistoryPageView_ColStatus",      Locked = false, DefaultVisible = true },
            new ColumnDescriptor { Column = ColType,        Key = "type",        LocKey = "HistoryPageView_ColType",        Locked = false, DefaultVisible = true },
            new ColumnDescriptor { Column = ColCompleted,   Key = "completed",   LocKey = "HistoryPageView_Completed",      Locked = false, DefaultVisible = true },
            new ColumnDescriptor { Column = ColPlaytime,    Key = "playtime",    LocKey = "PLAYTIME",                       Locked = false, DefaultVisible = true },
            new ColumnDescriptor { Column = ColLastPlayed,  Key = "lastplayed",  LocKey = "LAST PLAYED",                    Locked = false, DefaultVisible = true },
            new ColumnDescriptor { Column = ColDateAdded,   Key = "dateadded",   LocKey = "ADDED",                          Locked = false, DefaultVisible = true },
            new ColumnDescriptor { Column = ColInstalled,   Key = "installed",   LocKey = "HistoryPageView_Installed",      Locked = false, DefaultVisible = true },
            new ColumnDescriptor { Column = ColUninstalled, Key = "uninstalled", LocKey = "HistoryPageView_ColUninstalled",  Locked = false, DefaultVisible = true },
            new ColumnDescriptor { Column = ColPrice,       Key = "price",       LocKey = "HistoryPageView_ColPrice",       Locked = false, DefaultVisible = true },
            new ColumnDescriptor { Column = ColGenre,       Key = "genre",       LocKey = "HistoryPageView_ColGenre",       Locked = false, DefaultVisible = true },
            new ColumnDescriptor { Column = ColDescription, Key = "description", LocKey = "HistoryPageView_ColDescription", Locked = false, DefaultVisible = true },
            new ColumnDescriptor { Column = ColReleaseDate, Key = "releasedate", LocKey = "HistoryPageView_ColReleaseDate", Locked = false, DefaultVisible = true },
            new ColumnDescriptor { Column = ColDeveloper,   Key = "developer",   LocKey = "HistoryPageView_ColDeveloper",   Locked = false, DefaultVisible = true },
            new ColumnDescriptor { Column = ColPublisher,   Key = "publisher",   LocKey = "HistoryPageView_ColPublisher",   Locked = false, DefaultVisible = true },
            new ColumnDescriptor { Column = ColMetacritic,  Key = "metacritic",  LocKey = "HistoryPageView_ColMetacritic",  Locked = false, DefaultVisible = true },
            new ColumnDescriptor { Column = ColUrl,         Key = "url",         LocKey = "HistoryPageView_ColUrl",         Locked = false, DefaultVisible = true },
            new ColumnDescriptor { Column = ColRating,      Key = "rating",      LocKey = "HistoryPageView_ColRating",      Locked = false, DefaultVisible = false },
            new ColumnDescriptor { Column = ColTags,        Key = "tags",        LocKey = "HistoryPageView_ColTags",        Locked = false, DefaultVisible = false }
        };

        private static string Tr(string key) => LocalizationManager.Tr(key);

        /// <summary>
        /// Pairs a grid column with its persistence key, localization key, locked flag and default
        /// visibility.
        /// </summary>
        private sealed class ColumnDescriptor
        {
            public DataGridColumn Column = null;
            public string Key = "";
            public string LocKey = "";
            public bool Locked;
            public bool DefaultVisible;
        }

        /// <summary>Apply the saved column visibility choices; locked columns
        /// (cover/name) are always forced visible. Columns without a stored
        /// choice use their default.</summary>
        public void ApplyColumnVisibility()
        {
            // A locked column is always shown, even if the stored map says otherwise. An unlocked
            // column uses its stored value, or its default when the map lacks its key or can't be
            // loaded.
            try
            {
                var stored = EvmeRen.Services.Data.HistoryColumnVisibilityService.Load();
                foreach (var d in GetColumnDescriptors())
                {
                    if (d.Column == null) continue;
                    bool visible;
                    if (d.Locked)
                        visible = true;
                    else if (stored != null && stored.TryGetValue(d.Key, out var v))
                        visible = v;
                    else
                        visible = d.DefaultVisible;
                    d.Column.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
                }
            }
            catch (Exception ex)
            {
                CrashLogger.Breadcrumb("ApplyColumnVisibility (suppressed): " + ex.Message);
            }
        }

        /// <summary>Persist toggles made through the column header menu so they
        /// survive restart.</summary>
        private void SaveColumnVisibility()
        {
            try
            {
                // Writes the current state of every unlocked column, not just the one changed.
                // Locked columns are never written.
                var state = new System.Collections.Generic.Dictionary<string, bool>();
                foreach (var d in GetColumnDescriptors())
                    if (!d.Locked && d.Column != null)
                        state[d.Key] = d.Column.Visibility == Visibility.Visible;
                EvmeRen.Services.Data.HistoryColumnVisibilityService.Save(state);
            }
            catch (Exception ex)
            {
                CrashLogger.Breadcrumb("SaveColumnVisibility (suppressed): " + ex.Message);
            }
        }


        private void ColumnHeaderMenu_Opened(object sender, RoutedEventArgs e)
        {
            // Rebuild menu each time it opens (in case columns were toggled)
            if (!(sender is ContextMenu menu)) return;

            try
            {
                // Items are rebuilt on every open, so check marks always match the current column
                // visibility.
                menu.Items.Clear();

                // Header (disabled, just a label)
                var header = new MenuItem
                {
                    Header = LocalizationManager.Tr("HistoryPageView_ColMenuTitle"),
                    IsEnabled = false
                };
                menu.Items.Add(header);
                menu.Items.Add(MakeSeparator());

                foreach (var d in GetColumnDescriptors())
                {
                    if (d.Column == null) continue;
                    // Locked columns appear checked and disabled. The Tag carries the descriptor
                    // key used by the click handler.
                    var item = new MenuItem
                    {
                        Header = LocalizationManager.Tr(d.LocKey),
                        IsCheckable = true,
                        IsChecked = d.Column.Visibility == Visibility.Visible,
                        IsEnabled = !d.Locked,
                        Tag = d.Key
                    };
                    item.Click += ColumnMenuItem_Click;
                    menu.Items.Add(item);
                }

                menu.Items.Add(MakeSeparator());
                var reset = new MenuItem { Header = LocalizationManager.Tr("HistoryPageView_ColMenuReset") };
                // Reset restores defaults and saves them at once.
                reset.Click += (s, _) => ResetColumnsToDefault();
                menu.Items.Add(reset);
            }
            catch (Exception ex) { CrashLogger.Breadcrumb("ColumnHeaderMenu_Opened (suppressed): " + ex.Message); }
        }

        private Separator MakeSeparator()
        {
            var s = new Separator();
            // The separator style is optional; without the resource a plain separator is used.
            try { s.Style = (Style)FindResource("CtxSep"); } catch { }
            return s;
        }

        private void ColumnMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is MenuItem mi) || !(mi.Tag is string key)) return;
            try
            {
                // A checkable MenuItem has already flipped IsChecked by the time Click runs, so
                // the new state can be read straight from it.
                var target = GetColumnDescriptors().FirstOrDefault(x => x.Key == key);
                if (target?.Column == null) return;
                // Locked columns are re-checked and left visible, and nothing is saved.
                if (target.Locked)
                {
                    // Locked columns can't be hidden; force back on
                    mi.IsChecked = true;
                    return;
                }
                target.Column.Visibility = mi.IsChecked ? Visibility.Visible : Visibility.Collapsed;
                SaveColumnVisibility();
            }
            catch (Exception ex) { CrashLogger.Breadcrumb("ColumnMenuItem_Click (suppressed): " + ex.Message); }
        }

        /// <summary>Restore every unlocked column to its default visibility
        /// (Name/Cover always visible).</summary>
        private void ResetColumnsToDefault()
        {
            try
            {
                foreach (var d in GetColumnDescriptors())
                {
                    if (d.Column == null) continue;
                    // Locked columns come out visible whatever their default. Every other column
                    // returns to its default, and the result is saved.
                    bool defaultVisible = d.Locked || d.DefaultVisible;
                    d.Column.Visibility = defaultVisible ? Visibility.Visible : Visibility.Collapsed;
                }
                SaveColumnVisibility();
            }
            catch (Exception ex) { CrashLogger.Breadcrumb("ResetColumnsToDefault (suppressed): " + ex.Message); }
        }

        /// <summary>
        /// async void with a catch-all, so any failure while filling the menu is logged and the
        /// menu opens as it is.
        /// </summary>
        private async void CtxMenu_Opened(object sender, RoutedEventArgs e)
        {
            // async void: every awaited call is wrapped so a failure can't escape.
            try { await CtxMenuOpenedCoreAsync(sender); }
            catch (Exception ex) { CrashLogger.Breadcrumb("CtxMenu_Opened (suppressed): " + ex.Message); }
        }

        private async Task CtxMenuOpenedCoreAsync(object sender)
        {
            if (!(sender is ContextMenu ctx)) return;
            // The right-click handler has already selected the row under the pointer, so the menu
            // describes that single row.
            var game = HistoricalDataGrid.SelectedItem as GameData;
            if (game == null) return;

            // Rating is hidden for retro rows.
            if (CtxRateGameItem != null)
                CtxRateGameItem.Visibility = game.IsRetro ? Visibility.Collapsed : Visibility.Visible;

            // Update Play/Install label (shows game name)
            object item0 = ctx.Items[0];
            // The first menu item is expected to be Play/Install. If the item there is not a
            // MenuItem, it is left untouched.
            if (item0 is MenuItem playItem)
            {
                // Shows PLAY when the game is in the current PC library, otherwise INSTALL, with
                // the game name in either case.
                playItem.Header = game.IsCurrentlyInPcGames
                    ? string.Format(LocalizationManager.Tr("PLAY {0}"), game.Name)
                    : string.Format(LocalizationManager.Tr("INSTALL {0}"), game.Name);

                // Thumbnail — load cover if not already cached
                if (game.RowThumbnail == null)
                    EvmeRen.Services.Platform.ImageStorageService.LoadCoverImageForRow(game);

                // Drill: MenuItem.Icon (Border) → Child (Image)
                object icon = playItem.Icon;
                // The thumbnail is set only when the icon is a Border wrapping an Image. An image
                // still loading may leave the source null.
                if (icon is System.Windows.Controls.Border border
                    && border.Child is System.Windows.Controls.Image img)
                {
                    img.Source = game.RowThumbnail;
                }
            }

            // Mark Completed: shown as done and disabled when the game is already
            // completed; otherwise enabled unless the completed page is owned and
            // the wallet can't cover the fee.
            var sourceId = !string.IsNullOrEmpty(game.ID) ? game.ID : game.AppId;
            var completedSvc = App.Services.GetService<EvmeRen.Services.Completion.CompletedGameService>();
            var entitlementsService = App.Services.GetService<EntitlementsService>();
            var walletService = App.Services.GetService<WalletService>();
            if (completedSvc != null && CtxMarkAsCompletedItem != null)
            {
                // The completion store is loaded first so both checks below run against current
                // data.
                await completedSvc.LoadAsync();
                // A quick id lookup comes first. If that misses, the mapped-entry check can still
                // find the game by other fields, and its failure counts as not completed.
                bool alreadyCompleted = completedSvc.IsAlreadyCompleted(sourceId);
                if (!alreadyCompleted)
                {
                    try { alreadyCompleted = await completedSvc.IsAlreadyCompletedAsync(Helpers.LibraryGameToCompletedMapper.FromGameData(game)); }
                    catch { }
                }

                bool ownsCompletedPage = false;
                bool hasSufficientCredits = false;
                if (entitlementsService != null)
                {
                    try { ownsCompletedPage = await entitlementsService.IsOwnedAsync("completed_page_unlocked"); } catch { }
                }
                if (walletService != null && ownsCompletedPage)
                {
                    try
                    {
                        var walletData = await walletService.LoadAsync();
                        // The wallet is read only when the completed page is owned, because only
                        // then does marking complete charge the fee.
                        hasSufficientCredits = walletData.CurrentCredits >= EvmeRen.Services.Economy.ActionFeeService.MarkComplete;
                    }
                    catch { }
                }

                // Not completed and page not owned: enabled, with a lock glyph. Page owned with
                // credits at or above the fee: enabled. Page owned but credits short: disabled.
                // Already completed: disabled and shown as completed.
                bool canMarkComplete = !alreadyCompleted && (!ownsCompletedPage || hasSufficientCredits);
                CtxMarkAsCompletedItem.IsEnabled = canMarkComplete;
                if (alreadyCompleted)
                {
                    CtxMarkAsCompletedItem.Header = "🏆  " + LocalizationManager.Tr("Completed").ToUpperInvariant();
                }
                else if (!ownsCompletedPage)
                {
                    CtxMarkAsCompletedItem.Header = "🔒  " + LocalizationManager.Tr("MARK AS COMPLETED") + $"  ·  {ActionFeeService.MarkComplete} CR";
                }
                else
                {
                    CtxMarkAsCompletedItem.Header = "✅  " + LocalizationManager.Tr("MARK AS COMPLETED") + $"  ·  {ActionFeeService.MarkComplete} CR";
                }
            }

            // Move To Backlog: lock glyph unless the backlog page is owned.
            bool ownsBacklogPage = false;
            // An ownership check that fails counts as not owned, which shows the lock glyph.
            if (entitlementsService != null)
            {
                try { ownsBacklogPage = await entitlementsService.IsOwnedAsync("backlog_page_unlocked"); } catch { }
            }
            if (CtxMoveToBacklogItem != null)
            {
                CtxMoveToBacklogItem.Header = (ownsBacklogPage ? "➕  " : "🔒  ") + LocalizationManager.Tr("MOVE TO BACKLOG");
            }

            // "View speedruns" — only when speedrun affordances are visible and this
            // game has a personal best on record.
            if (CtxViewSpeedrunsItem != null)
            {
                // Both conditions are needed: speedrun affordances visible in the main window and
                // a personal best on this game.
                bool show = MainWindow.IsSpeedrunAffordanceVisible() && game.HasSpeedrunPb;
                CtxViewSpeedrunsItem.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            }

            // Populate "Add to Collection" submenu from the user's custom collections
            if (CtxAddToCollectionItem != null)
            {
                CtxAddToCollectionItem.Header = "📁  " + LocalizationManager.Tr("Add to Collection");
                // The submenu is rebuilt on every open. It is disabled when there are no custom
                // collections or when loading them fails.
                CtxAddToCollectionItem.Items.Clear();
                try
                {
                    var collections = await HistoryDataService.GetCustomCollectionsAsync();
                    if (collections == null || collections.Count == 0)
                    {
                        CtxAddToCollectionItem.IsEnabled = false;
                    }
                    else
                    {
                        CtxAddToCollectionItem.IsEnabled = true;
                        foreach (var c in collections)
                        {
                            var mi = new MenuItem { Header = c.Name, Tag = c.Id };
                            mi.Click += Ctx_AddToCollectionChild_Click;
                            CtxAddToCollectionItem.Items.Add(mi);
                        }
                    }
                }
                catch { CtxAddToCollectionItem.IsEnabled = false; }
            }
        }

        /// <summary>The game(s) a context-menu action applies to: every
        /// multi-selected row in Bulk Edit mode (when more than one is
        /// selected), otherwise just the single selected row.</summary>
        private System.Collections.Generic.List<GameData> GetCtxGames()
        {
            // In bulk mode with two or more rows selected, every selected row is returned.
            // Otherwise the single selected row is returned, or an empty list when nothing is
            // selected.
            if (_bulkEditMode && HistoricalDataGrid.SelectedItems != null && HistoricalDataGrid.SelectedItems.Count > 1)
                return HistoricalDataGrid.SelectedItems.OfType<GameData>().ToList();
            var g = HistoricalDataGrid.SelectedItem as GameData;
            return g != null ? new System.Collections.Generic.List<GameData> { g } : new System.Collections.Generic.List<GameData>();
        }

        private async void Ctx_AddToCollectionChild_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!(sender is MenuItem mi) || !(mi.Tag is string collectionId)) return;
                // Each game gets an InternalHistoryId first if it lacks one, then is added one at
                // a time, each call awaited before the next.
                foreach (var game in GetCtxGames())
                {
                    if (string.IsNullOrEmpty(game.InternalHistoryId))
                        game.InternalHistoryId = Guid.NewGuid().ToString();
                    await HistoryDataService.AddGameToCollectionAsync(collectionId, game.InternalHistoryId);
                }
                // The collections tab is rebuilt afterwards so new counts and members show.
                RefreshCollectionsTab();
            }
            catch { }
        }

        /// <summary>Bulk-toolbar "Add to Collection" button — opens a ContextMenu listing the
        /// user's custom collections. When no custom collection exists, opens the
        /// New Collection prompt instead.</summary>
        private void BulkAddToCollection_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Fetches the collection list synchronously before building the menu.
                var collections = HistoryDataService.GetCustomCollectionsAsync().GetAwaiter().GetResult();
                if (collections == null || collections.Count == 0)
                {
                    // With no custom collections, the click goes to the new-collection prompt
                    // instead.
                    NewCollectionBtn_Click(sender, e);
                    return;
                }

                var menu = new ContextMenu();
                foreach (var c in collections)
                {
                    var mi = new MenuItem { Header = c.Name, Tag = c.Id };
                    mi.Click += Ctx_AddToCollectionChild_Click;
                    menu.Items.Add(mi);
                }
                if (sender is System.Windows.FrameworkElement fe)
                {
                    menu.PlacementTarget = fe;
                    menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
                }
                // When the sender is an element the menu opens below it; otherwise it opens with
                // default placement.
                menu.IsOpen = true;
            }
            catch { }
        }

        private void Ctx_ViewSpeedruns(object sender, RoutedEventArgs e)
        {
            try
            {
                // Opens the main window's speedrun view for the selected row's speedrun target. It
                // does nothing without a selection or a MainWindow.
                var game = GetCtxGame();
                if (game == null) return;
                if (System.Windows.Application.Current?.MainWindow is MainWindow mw)
                    mw.ViewSpeedrunsForTarget(game.SpeedrunTargetId);
            }
            catch { }
        }

        private GameData GetCtxGame() => HistoricalDataGrid.SelectedItem as GameData;

        // Context menu handlers
        private void Ctx_LaunchGame(object sender, RoutedEventArgs e)
        {
            var game = GetCtxGame();
            // Single selected row only, even in bulk mode.
            if (game != null) GameLaunchRequested?.Invoke(this, game);
        }

        private void Ctx_ReplayGame(object sender, RoutedEventArgs e)
        {
            var game = GetCtxGame();
            if (game != null)
            {
                // The activity call is not awaited. Its key combines the game ID with the UTC date
                // in yyyy-MM-dd form, so replays of one game on one UTC day share a key.
                GameReplayRequested?.Invoke(this, game);
                // The idempotency key is per game and day.
                App.Services.GetService<EvmeRen.Services.Career.ActivityTracker>()?.TrackWithIdempotencyAsync(
                    EvmeRen.Models.ActivityType.GameReplayed, game.Name,
                    $"replay:{game.ID}:{DateTime.UtcNow:yyyy-MM-dd}");
            }
        }

        private void Ctx_MoveToBacklog(object sender, RoutedEventArgs e)
        {
            // Raised once per affected game, so bulk selections move every selected row.
            foreach (var game in GetCtxGames())
                GameMoveToBacklogRequested?.Invoke(this, game);
        }

        private void Ctx_ToggleHallOfFame(object sender, RoutedEventArgs e)
        {
            var games = GetCtxGames();
            if (games.Count == 0) return;
            foreach (var game in games)
            {
                // Each game flips on its own, so a mixed selection swaps states: rows in the Hall
                // of Fame leave it and the others join. The key "halloffame:" plus ID repeats for
                // the same game, so later entries reuse it.
                game.IsHallOfFame = !game.IsHallOfFame;
                // Record the activity only when a game enters the Hall of Fame.
                if (game.IsHallOfFame)
                    App.Services.GetService<EvmeRen.Services.Career.ActivityTracker>()?.TrackWithIdempotencyAsync(
                        EvmeRen.Models.ActivityType.HallOfFameToggled, game.Name, "halloffame:" + game.ID);
            }
            RefreshGrid();
            RefreshKpiCards();
            // After the refresh the host is notified once, with the first game only.
            GameEdited?.Invoke(this, games[0]);
        }

        private void Ctx_RateGame(object sender, RoutedEventArgs e)
        {
            var game = GetCtxGame();
            if (game == null) return;
            var dialog = new HistoryRatingDialog(game) { Owner = Window.GetWindow(this) };
            // The grid, KPIs and events update only when the rating dialog is confirmed.
            if (dialog.ShowDialog() == true)
            {
                RefreshGrid();
                RefreshKpiCards();
                GameEdited?.Invoke(this, game);
                GameRated?.Invoke(this, game);
            }
        }

        private void Ctx_WriteReview(object sender, RoutedEventArgs e)
        {
            var game = GetCtxGame();
            if (game == null) return;
            var dialog = new GameReviewDialog(game) { Owner = Window.GetWindow(this) };
            // Only a confirmed review refreshes the grid and notifies the host. KPIs are not
            // recomputed.
            if (dialog.ShowDialog() == true)
            {
                RefreshGrid();
                GameEdited?.Invoke(this, game);
            }
        }

        private void Ctx_OpenJournal(object sender, RoutedEventArgs e)
        {
            var game = GetCtxGame();
            if (game == null) return;
            var dialog = new HistoryJournalDialog(game) { Owner = Window.GetWindow(this) };
            // The journal dialog's result is ignored, and no refresh or event follows.
            dialog.ShowDialog();
        }

        private async void Ctx_NewStickyNote(object sender, RoutedEventArgs e)
        {
            try
            {
                var game = GetCtxGame();
                if (game == null) return;
                var stickyService = App.Services.GetService<StickyNoteService>();
                var windowManager = App.Services.GetService<StickyNoteWindowManager>();
                if (stickyService == null || windowManager == null) return;

                var notes = await stickyService.LoadAsync();
                // Three steps, each able to stop the flow: the content-limit check on the current
                // note count, then charging the fee, then creating the note and opening its
                // window.
                if (!ProContentLimitGate.EnsureCanAdd(notes.Notes.Count)) return;
                if (!await ActionFeeService.TryChargeAsync(ActionFeeService.CreateStickyNote, "sticky_create", "Created sticky note for " + game.Name)) return;
                var note = await stickyService.AddNoteAsync(game.Name);
                await windowManager.OpenNoteAsync(note, false);
            }
            catch { }
        }

        private void Ctx_ManageTags(object sender, RoutedEventArgs e)
        {
            var game = GetCtxGame();
            if (game == null) return;
            var dialog = new TagEditorDialog(game.Name, game.CustomTags) { Owner = Window.GetWindow(this) };
            if (dialog.ShowDialog() == true)
            {
                // The dialog's tag list replaces the row's tags entirely before the grid refreshes
                // and the host is notified.
                game.CustomTags = dialog.ResultTags;
                RefreshGrid();
                GameEdited?.Invoke(this, game);
            }
        }

        private async void Ctx_MarkCompleted(object sender, RoutedEventArgs e)
        {
            try
            {
                var game = GetCtxGame();
                if (game == null) return;
                // Missing completion metadata is filled in before the row is mapped, so the flow
                // gets a complete entry.
                await CompletionMetadataEnsurer.EnsureAsync(game);
                var seeded = LibraryGameToCompletedMapper.FromGameData(game);
                var result = await CompletionFlowHelper.RunMarkCompleteFlowAsync(seeded, Window.GetWindow(this), game, null);
                // A null result means the flow did not finish, and the row is left unchanged.
                if (result == null) return;

                game.IsCompleted = true;
                // An existing completion date is kept. Otherwise today's local date is written as
                // yyyy-MM-dd.
                if (string.IsNullOrEmpty(game.DateCompleted))
                    game.DateCompleted = DateTime.Now.ToString("yyyy-MM-dd");
                GameCompletedToggled?.Invoke(this, game);
                RefreshGrid();
                RefreshKpiCards();
                App.Services.GetService<EvmeRen.Services.Career.ActivityTracker>()?.Track(
                    EvmeRen.Models.ActivityType.GameCompletedHistory, game.Name);
            }
            catch { }
        }

        private void Ctx_WhyUninstalled(object sender, RoutedEventArgs e)
        {
            var game = GetCtxGame();
            if (game == null) return;
            var dialog = new HistoryWhyUninstalledDialog { Owner = Window.GetWindow(this) };
            // A reason is saved only when the dialog is confirmed with a non-empty selection.
            if (dialog.ShowDialog() == true && !string.IsNullOrEmpty(dialog.SelectedReason))
            {
                game.WhyUninstalled = dialog.SelectedReason;
                RefreshGrid();
                RefreshKpiCards();
                GameEdited?.Invoke(this, game);
                App.Services.GetService<EvmeRen.Services.Career.ActivityTracker>()?.Track(
                    EvmeRen.Models.ActivityType.MetadataEdited, game.Name);
            }
        }

        private void Ctx_RemoveFromHistory(object sender, RoutedEventArgs e)
        {
            var games = GetCtxGames();
            if (games.Count == 0) return;
            // A single removal shows the game's name above the warning; a bulk removal shows only
            // the warning.
            string message = games.Count == 1
                ? games[0].Name + "\n\n" + LocalizationManager.Tr("This cannot be undone.")
                : LocalizationManager.Tr("This cannot be undone.");
            var answer = DarkMessageBox.Show(message, LocalizationManager.Tr("Are you sure?"), MessageBoxButton.YesNo, MessageBoxImage.None);
            if (answer != MessageBoxResult.Yes) return;
            // The host performs the removal, with one event per confirmed game.
            foreach (var game in games)
                GameRemoveFromHistoryRequested?.Invoke(this, game);
        }

        private void Ctx_CopyGameName(object sender, RoutedEventArgs e)
        {
            var game = GetCtxGame();
            if (game == null || string.IsNullOrEmpty(game.Name)) return;
            // The clipboard can be briefly locked by another process; retry a few times.
            for (int attempt = 0; attempt < 5; attempt++)
            {
                try
                {
                    // Passing true keeps the text on the clipboard after the application exits.
                    Clipboard.SetDataObject(game.Name, true);
                    return;
                }
                catch (Exception ex)
                {
                    // The fifth failure is logged and dropped. At most four 100 ms waits run, so
                    // the UI thread blocks for about 400 ms in the worst case.
                    if (attempt == 4)
                    {
                        CrashLogger.Breadcrumb("Ctx_CopyGameName (suppressed): " + ex.Message);
                        return;
                    }
                    System.Threading.Thread.Sleep(100);
                }
            }
        }

        private void Ctx_OpenGameFolder(object sender, RoutedEventArgs e)
        {
            var game = GetCtxGame();
            // Nothing happens when no row is selected; otherwise the folder opener is given the
            // selected row.
            if (game != null)
                GameFolderOpener.Reveal(game);
        }

        #endregion
    }
}
