/*
 * View model for the retro ROM library page. Sidebar selection, search text (debounced by 200 ms),
 * sort and filter lists all feed RefreshGames. RefreshGames builds a LibraryQuery from the
 * sidebar, merges in ActiveFilters and AdvancedFilters, runs it against the library service and
 * replaces DisplayedGames in place. A CollectionViewSource then groups that collection by each
 * game's computed GroupLabel. LibraryChanged events are coalesced onto the UI dispatcher and held
 * back while SuppressRefresh calls are outstanding. View preferences go to RetroViewStateStore,
 * but only after InitializeAsync has restored them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Data;
using System.Runtime.CompilerServices;
using EvmeRen.Helpers;
using EvmeRen.Models;
using EvmeRen.Models.Retro;
using EvmeRen.Services;
using EvmeRen.Services.Retro;
using EvmeRen.Views;

namespace EvmeRen.ViewModels.Retro;

public partial class RetroPageViewModel : INotifyPropertyChanged
{
    private readonly IRomLibraryService _libraryService;
    private readonly IRetroLaunchService _launchService;
    private readonly IConsoleArtResolver _artResolver;
    private readonly IPlaySessionLog _playSessionLog;
    private readonly RetroPlatformCatalog _catalog;
    private readonly IPlatformDetector _detector;
    /// <summary>
    /// Restarted by every SearchText change; its tick runs one forced refresh once typing pauses.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _searchDebounce;
    /// <summary>
    /// Nesting depth of SuppressRefresh calls. While it is above zero, non-forced refreshes only
    /// set _refreshPending.
    /// </summary>
    private int _suppressRefreshCount;
    /// <summary>
    /// Set when a refresh was skipped during suppression; the ResumeRefresh call that brings the
    /// count back to zero consumes it.
    /// </summary>
    private bool _refreshPending;
    private readonly IScreenScraperAuthService? _screenScraperAuth;
    /// <summary>
    /// Created lazily by PersistPreferencesDebounced on first use.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? _prefsSaveDebounce;
    /// <summary>
    /// Stays false until InitializeAsync finishes, even if it fails. Until then PersistPreferences
    /// and PersistPreferencesDebounced write nothing, so changes made while state is restored are
    /// not saved back.
    /// </summary>
    private bool _preferencesRestored;

    /// <summary>
    /// False when the auth service could not be resolved in the constructor.
    /// </summary>
    public bool IsScreenScraperConnected => _screenScraperAuth?.IsSignedIn ?? false;

    public ObservableCollection<RetroGame> DisplayedGames { get; } = new();
    /// <summary>
    /// Neither filter list triggers a refresh when set; ApplyFilterState reads both on the next
    /// RefreshGames, so callers must refresh afterwards.
    /// </summary>
    public List<string> ActiveFilters { get; set; } = new();
    public List<string> AdvancedFilters { get; set; } = new();
    private string _groupBy = string.Empty;
    /// <summary>
    /// The setter persists only on an ordinal change. It raises no PropertyChanged and does not
    /// regroup; the new grouping takes effect on the next RefreshGames.
    /// </summary>
    public string GroupBy
    {
        get => _groupBy;
        set
        {
            bool changed = !string.Equals(_groupBy, value, StringComparison.Ordinal);
            _groupBy = value;
            if (changed) PersistPreferences();
        }
    }

    /// <summary>
    /// Assigned in the constructor with DisplayedGames as its source. ApplyGrouping changes its
    /// group descriptions.
    /// </summary>
    private System.Windows.Data.CollectionViewSource _groupedCvs = null!;

    public ICollectionView GroupedGamesView => _groupedCvs.View;

    private bool _isLoading;
    public bool IsLoading
    {
        get => _isLoading;
        set { _isLoading = value; OnPropertyChanged(nameof(IsLoading)); }
    }

    /// <summary>
    /// The three empty states are distinct. IsEmpty means a non-empty search matched nothing.
    /// IsLibraryEmpty means no non-hidden game exists at all. IsPlatformEmpty means the current
    /// view is empty without a search while the library still has visible games.
    /// </summary>
    private bool _isEmpty;
    public bool IsEmpty
    {
        get => _isEmpty;
        set { _isEmpty = value; OnPropertyChanged(nameof(IsEmpty)); }
    }

    private bool _isLibraryEmpty;
    public bool IsLibraryEmpty
    {
        get => _isLibraryEmpty;
        set { _isLibraryEmpty = value; OnPropertyChanged(nameof(IsLibraryEmpty)); }
    }

    private bool _isPlatformEmpty;
    public bool IsPlatformEmpty
    {
        get => _isPlatformEmpty;
        set { _isPlatformEmpty = value; OnPropertyChanged(nameof(IsPlatformEmpty)); }
    }

    /// <summary>
    /// The setter always raises ViewMode and ViewModeIndex but persists only when the value
    /// actually changed.
    /// </summary>
    private RetroViewMode _viewMode = RetroViewMode.Grid;
    public RetroViewMode ViewMode
    {
        get => _viewMode;
        set
        {
            bool changed = _viewMode != value;
            _viewMode = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(ViewModeIndex));
            if (changed) PersistPreferences();
        }
    }
    /// <summary>
    /// Same notifications as the ViewMode setter but never calls PersistPreferences.
    /// </summary>
    public void SetViewModeWithoutPersisting(RetroViewMode mode)
    {
        _viewMode = mode;
        OnPropertyChanged(nameof(ViewMode));
        OnPropertyChanged(nameof(ViewModeIndex));
    }

    /// <summary>
    /// Index and enum value are the same integer; setting the index goes through ViewMode, so it
    /// persists.
    /// </summary>
    public int ViewModeIndex
    {
        get => (int)_viewMode;
        set { ViewMode = (RetroViewMode)value; }
    }

    // Continuous zoom multiplier for the library view. 1.0 = default sizing.
    private double _viewScale = 1.0;
    /// <summary>
    /// Values are clamped to 0.5–2.0, e.g. 3.0 becomes 2.0. Differences under 0.0001 count as no
    /// change. Saves are debounced, so a run of changes produces one write 300 ms after the last.
    /// </summary>
    public double ViewScale
    {
        get => _viewScale;
        set
        {
            var clamped = Math.Clamp(value, 0.5, 2.0);
            var changed = Math.Abs(_viewScale - clamped) > 0.0001;
            _viewScale = clamped;
            OnPropertyChanged();
            OnPropertyChanged(nameof(TileWidth));
            OnPropertyChanged(nameof(TileHeight));
            if (changed) PersistPreferencesDebounced();
        }
    }

    // Tile dimensions scaled by ViewScale; 150 x 210 at 100%.
    public double TileWidth => 150.0 * _viewScale;
    /// <summary>
    /// At ViewScale 1.5 a tile is 225 x 315.
    /// </summary>
    public double TileHeight => 210.0 * _viewScale;

    private string _searchText = string.Empty;
    /// <summary>
    /// Parsed once per SearchText change and reused by MatchesActiveView for each game it checks.
    /// </summary>
    private SearchTerms _searchTerms = SearchTerms.Empty;
    /// <summary>
    /// Parsing, notification and activity reporting happen on every keystroke. Only the refresh
    /// waits for the debounce timer.
    /// </summary>
    public string SearchText
    {
        get => _searchText;
        set
        {
            _searchText = value;
            _searchTerms = SearchTerms.Parse(_searchText);
            OnPropertyChanged();
            _searchDebounce.Stop();
            _searchDebounce.Start();
            Services.Career.SearchActivityReporter.Report("retro", _searchText);
        }
    }

    private SortField _sortField = SortField.Title;
    /// <summary>
    /// The setter refreshes and persists even when the value is unchanged. SetSort changes both
    /// sort values with a single refresh.
    /// </summary>
    public SortField SortField
    {
        get => _sortField;
        set { _sortField = value; OnPropertyChanged(); RefreshGames(force: true); PersistPreferences(); }
    }

    private bool _sortAscending = true;
    public bool SortAscending
    {
        get => _sortAscending;
        set { _sortAscending = value; OnPropertyChanged(); RefreshGames(force: true); PersistPreferences(); }
    }

    private RetroGame? _selectedGame;
    /// <summary>
    /// Mirrored into QuickInfo so the info panel follows the selection.
    /// </summary>
    public RetroGame? SelectedGame
    {
        get => _selectedGame;
        set { _selectedGame = value; OnPropertyChanged(); QuickInfo.SelectedGame = value; }
    }

    /// <summary>
    /// Counts the whole library's non-hidden games, not the current view. The same holds for
    /// TotalSystems.
    /// </summary>
    public int TotalGames => _libraryService.Games.Count(g => !g.Hidden);
    public int TotalSystems => _libraryService.Games.Where(g => !g.Hidden).Select(g => g.PlatformId).Distinct().Count();
    public string StatsText => string.Format(Helpers.Localization.LocalizationManager.Tr("{0} GAMES · {1} SYSTEMS"), TotalGames, TotalSystems);

    /// <summary>
    /// System shelves take the full platform name from the catalog; every other shelf uses its
    /// sidebar DisplayName.
    /// </summary>
    public string CurrentViewName
    {
        get
        {
            var item = Sidebar.SelectedItem;
            if (item == null) return string.Empty;
            return item.ShelfType == "system"
                ? Helpers.Retro.RetroPlatformDisplayName.Full(_catalog.GetById(item.Id))
                : item.DisplayName;
        }
    }

    private EvmeRen.Services.Retro.ConsoleInfoService _consoleInfoService = null!;
    private ConsoleInfoViewModel? _currentConsoleInfo;

    // Populated when the active sidebar view is a specific system, null otherwise.
    public ConsoleInfoViewModel? CurrentConsoleInfo
    {
        get => _currentConsoleInfo;
        private set { _currentConsoleInfo = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// Builds console info only for a system shelf, keyed by the shelf item's Id; other shelves
    /// clear it to null.
    /// </summary>
    private void UpdateCurrentConsoleInfo()
    {
        var item = Sidebar.SelectedItem;
        CurrentConsoleInfo = item != null && item.ShelfType == "system"
            ? _consoleInfoService.Build(item.Id)
            : null;
    }

    /// <summary>
    /// The sidebar is reloaded after the save so the new playlist appears there. A null playlist is
    /// ignored.
    /// </summary>
    public async Task SaveNewPlaylistAsync(RetroPlaylist playlist)
    {
        if (playlist is null) return;
        await _libraryService.AddOrUpdatePlaylistAsync(playlist);
        Sidebar.ReloadPlaylists();
    }

    public RetroSidebarViewModel Sidebar { get; }
    public QuickInfoViewModel QuickInfo { get; }

    /// <summary>
    /// Keeps a burst of LibraryChanged events down to one queued dispatcher callback.
    /// </summary>
    private bool _retroRebuildQueued;

    /// <summary>
    /// Sidebar must exist before its SelectionChanged is hooked, and _groupedCvs before any
    /// ApplyGrouping call. The LibraryChanged subscription comes last, after everything a rebuild
    /// touches is set up.
    /// </summary>
    public RetroPageViewModel(IRomLibraryService libraryService,
                              IRetroLaunchService launchService,
                              IConsoleArtResolver artResolver,
                              IPlaySessionLog playSessionLog,
                              RetroPlatformCatalog catalog,
                              IPlatformDetector detector)
    {
        _libraryService = libraryService;
        _launchService = launchService;
        _artResolver = artResolver;
        _playSessionLog = playSessionLog;
        _catalog = catalog;
        _detector = detector;

        // On a language change, every binding is re-read and groups are relabelled, since some
        // group labels are localized.
        EvmeRen.Helpers.Localization.LanguageChangeListener.Attach(this, RefreshLocalizedText);

        try
        {
            // Any failure resolving the auth service is swallowed, leaving the field null and
            // IsScreenScraperConnected false.
            _screenScraperAuth = App.Services.GetService<IScreenScraperAuthService>();
            if (_screenScraperAuth != null)
            {
                _screenScraperAuth.SessionChanged += (_, __) => OnPropertyChanged(nameof(IsScreenScraperConnected));
            }
        }
        catch { }

        Sidebar = new RetroSidebarViewModel(libraryService, artResolver, catalog);
        _consoleInfoService = new EvmeRen.Services.Retro.ConsoleInfoService(catalog, artResolver);
        QuickInfo = new QuickInfoViewModel(libraryService, artResolver, catalog);

        // The view stays bound to this one collection instance, which is why BatchReplaceGames
        // edits it in place.
        _groupedCvs = new System.Windows.Data.CollectionViewSource { Source = DisplayedGames };

        _searchDebounce = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(200)
        };
        // Stopping the timer makes it fire once per pause. The refresh is forced, so a search
        // still updates during suppression.
        _searchDebounce.Tick += (s, e) =>
        {
            _searchDebounce.Stop();
            RefreshGames(force: true);
        };

        // A sidebar change re-queries and updates the title and console panel. It persists the new
        // shelf unless preferences have not yet been restored.
        Sidebar.SelectionChanged += (s, e) =>
        {
            RefreshGames(force: true);
            OnPropertyChanged(nameof(CurrentViewName));
            UpdateCurrentConsoleInfo();
            PersistPreferences();
        };

        _libraryService.LibraryChanged += OnLibraryChanged;
    }

    /// <summary>
    /// Marshals the rebuild onto the UI dispatcher at Background priority. The flag is cleared at
    /// the start of the callback, so a change arriving during the rebuild queues another one. With
    /// no Application the event is ignored. If BeginInvoke throws, the flag is reset so later
    /// changes are not blocked.
    /// </summary>
    private void OnLibraryChanged(object? sender, EventArgs e)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null) return;
        if (_retroRebuildQueued) return;
        _retroRebuildQueued = true;
        try
        {
            dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
            {
                _retroRebuildQueued = false;
                try
                {
                    // Deferred rather than dropped: ResumeRefresh runs it once the last
                    // suppression ends.
                    if (_suppressRefreshCount > 0)
                    {
                        _refreshPending = true;
                        return;
                    }
                    RefreshGames(force: false);
                    Sidebar.UpdateCounts();
                    OnPropertyChanged(nameof(TotalGames));
                    OnPropertyChanged(nameof(TotalSystems));
                    OnPropertyChanged(nameof(StatsText));
                }
                catch { }
            }));
        }
        catch { _retroRebuildQueued = false; }
    }

    /// <summary>
    /// Calls nest and must be paired with ResumeRefresh. After two SuppressRefresh calls, the first
    /// ResumeRefresh leaves the count at 1 and does nothing more.
    /// </summary>
    public void SuppressRefresh()
    {
        _suppressRefreshCount++;
    }
    
    /// <summary>
    /// An extra call clamps at zero. Each return to zero clears the box-art cache, whether or not a
    /// refresh is pending.
    /// </summary>
    public void ResumeRefresh()
    {
        _suppressRefreshCount = Math.Max(0, _suppressRefreshCount - 1);
        if (_suppressRefreshCount == 0)
        {
            EvmeRen.Helpers.BoxArtConverter.ClearCache();
            // Only the last resumer processes a pending refresh.
            if (_refreshPending)
            {
                _refreshPending = false;
                RefreshGames(force: false);
                Sidebar.UpdateCounts();
            }
        }
    }

    /// <summary>
    /// The library loads on the thread pool. Restored values are written straight to fields,
    /// bypassing the setters, so no per-field refresh or save runs. One query then fills the view.
    /// The query executes on the thread pool and its results are applied after the await.
    /// </summary>
    public async Task InitializeAsync()
    {
        IsLoading = true;
        try
        {
            await Task.Run(() => _libraryService.LoadAsync());

            var settings = _libraryService.Settings;

            // Saved view state wins over the library settings where present.
            var saved = EvmeRen.Helpers.RetroViewStateStore.Load();
            _viewMode = saved.ViewMode ?? settings.ViewMode;
            var savedScale = saved.ViewScale ?? settings.ViewScale;
            // A scale of zero or below falls back to 1.0, e.g. a saved 0 gives 1.0 and a saved 2.5
            // gives 2.0.
            _viewScale = savedScale > 0 ? Math.Clamp(savedScale, 0.5, 2.0) : 1.0;
            _sortField = saved.SortField ?? settings.SortField;
            _sortAscending = saved.SortAscending ?? settings.SortAscending;
            _groupBy = saved.GroupBy ?? settings.DefaultGroupBy;
            OnPropertyChanged(nameof(ViewMode));
            OnPropertyChanged(nameof(ViewModeIndex));
            OnPropertyChanged(nameof(ViewScale));
            OnPropertyChanged(nameof(SortField));
            OnPropertyChanged(nameof(SortAscending));

            // Shelf and platform each fall back to library settings independently of the other.
            Sidebar.RestoreSelection(saved.LastSelectedShelf ?? settings.LastSelectedShelf,
                                     saved.LastSelectedPlatformId ?? settings.LastSelectedPlatformId);
            OnPropertyChanged(nameof(CurrentViewName));
            UpdateCurrentConsoleInfo();

            var query = Sidebar.BuildQuery(_searchText, _sortField, _sortAscending);
            ApplyFilterState(query);
            var results = await Task.Run(() => _libraryService.Query(query).ToList());
            BatchReplaceGames(results);
            ApplyGrouping();
            IsEmpty = DisplayedGames.Count == 0 && !string.IsNullOrEmpty(_searchText);
            IsLibraryEmpty = !_libraryService.Games.Any(g => !g.Hidden);
            IsPlatformEmpty = DisplayedGames.Count == 0 && string.IsNullOrEmpty(_searchText) && !IsLibraryEmpty;
            Sidebar.UpdateCounts();
            OnPropertyChanged(nameof(TotalGames));
            OnPropertyChanged(nameof(TotalSystems));
            OnPropertyChanged(nameof(StatsText));
        }
        finally
        {
            IsLoading = false;
            _preferencesRestored = true;
        }
    }

    /// <summary>
    /// A non-forced call during suppression only marks a pending refresh; a forced call always
    /// runs. Unlike InitializeAsync, the query runs synchronously on the calling thread. Sidebar
    /// counts are not updated here; callers that need them call UpdateCounts.
    /// </summary>
    public void RefreshGames(bool force = false)
    {
        if (!force && _suppressRefreshCount > 0)
        {
            _refreshPending = true;
            return;
        }

        var query = Sidebar.BuildQuery(_searchText, _sortField, _sortAscending);
        ApplyFilterState(query);
        var results = _libraryService.Query(query).ToList();
        BatchReplaceGames(results);
        ApplyGrouping();
        IsEmpty = DisplayedGames.Count == 0 && !string.IsNullOrEmpty(_searchText);
        IsLibraryEmpty = !_libraryService.Games.Any(g => !g.Hidden);
        IsPlatformEmpty = DisplayedGames.Count == 0 && string.IsNullOrEmpty(_searchText) && !IsLibraryEmpty;
        OnPropertyChanged(nameof(TotalGames));
        OnPropertyChanged(nameof(TotalSystems));
        OnPropertyChanged(nameof(StatsText));
    }

    /// <summary>
    /// Frees the per-game library view when the Retro page is hidden. The view rebuilds
    /// on <see cref="RehydrateForShow"/>.
    /// </summary>
    public void ReleaseForHide()
    {
        // Exceptions from clearing are ignored.
        try { DisplayedGames.Clear(); } catch { }
    }

    /// <summary>
    /// Re-applies the current view when the page is shown again, restoring
    /// what <see cref="ReleaseForHide"/> cleared.
    /// </summary>
    public void RehydrateForShow()
    {
        try { RefreshGames(force: true); } catch { }
    }

    /// <summary>
    /// The lists are concatenated, e.g. Active ["favorites"] plus Advanced ["signature"] gives
    /// both. Any case of "signature" triggers the sidebar reset below.
    /// </summary>
    private void ApplyFilterState(LibraryQuery query)
    {
        var combined = new List<string>();
        if (ActiveFilters != null) combined.AddRange(ActiveFilters);
        if (AdvancedFilters != null) combined.AddRange(AdvancedFilters);
        // Null rather than an empty list when neither list has entries.
        query.Filters = combined.Count > 0 ? combined : null;
        query.GroupBy = _groupBy;

        // Signature filter shows platform-independent games; clear any conflicting
        // sidebar-driven filters so the user actually sees what they asked for.
        if (combined.Any(f => string.Equals(f, "signature", StringComparison.OrdinalIgnoreCase)))
        {
            query.PlatformId = null;
            query.FavoritesOnly = false;
            query.RecentlyAddedOnly = false;
            query.RecentlyPlayedOnly = false;
            query.ShowOnlyHidden = false;
            query.Shelf = null;
        }
    }

    /// <summary>
    /// An empty property name tells bindings that every property changed. Regrouping recomputes the
    /// localized play-status labels.
    /// </summary>
    private void RefreshLocalizedText()
    {
        OnPropertyChanged(string.Empty);
        ApplyGrouping();
    }

    // Populates each game's transient GroupLabel and (re)wires the grouped collection view.
    private void ApplyGrouping()
    {
        if (_groupedCvs == null) return;

        bool grouped = !string.IsNullOrEmpty(_groupBy)
                       && !string.Equals(_groupBy, "none", StringComparison.OrdinalIgnoreCase);

        if (grouped)
        {
            foreach (var g in DisplayedGames)
                g.GroupLabel = ComputeGroupLabel(g);
        }

        // Clearing and re-adding the description makes the view regroup with freshly computed
        // labels. Grouping is on only when GroupBy is non-empty and not "none"; when off, old
        // GroupLabel values are left on the games.
        _groupedCvs.GroupDescriptions.Clear();
        if (grouped)
            _groupedCvs.GroupDescriptions.Add(new PropertyGroupDescription(nameof(RetroGame.GroupLabel)));
    }

    /// <summary>
    /// The key is matched case-insensitively. Missing values collapse into one "—" group. Only the
    /// first genre counts, e.g. ["RPG", "Action"] groups under "RPG". An unknown key yields an
    /// empty label.
    /// </summary>
    private string ComputeGroupLabel(RetroGame g)
    {
        switch ((_groupBy ?? string.Empty).ToLowerInvariant())
        {
            case "console":
                return Sidebar.GetPlatformName(g.PlatformId);
            case "genre":
                return g.Genres.Count > 0 ? g.Genres[0] : "—";
            case "series":
                return string.IsNullOrEmpty(g.Series) ? "—" : g.Series;
            case "developer":
                return string.IsNullOrEmpty(g.Developer) ? "—" : g.Developer;
            case "year":
                return EvmeRen.Helpers.Retro.ReleaseDateHelper.GetYear(g.ReleaseDate)?.ToString() ?? "—";
            case "region":
            {
                var r = EvmeRen.Helpers.RegionFlags.GetShortName(g.Region);
                return string.IsNullOrEmpty(r) ? "—" : r;
            }
            case "playstatus":
                // Completed wins over play count, so a completed game with zero plays still groups
                // as completed.
                if (g.Completed) return Helpers.Localization.LocalizationManager.Tr("RetroGroup_Completed");
                return g.PlayCount > 0 ? Helpers.Localization.LocalizationManager.Tr("RetroGroup_Played") : Helpers.Localization.LocalizationManager.Tr("RetroGroup_Unplayed");
            default:
                return string.Empty;
        }
    }

    /// <summary>
    /// Sets both values before one refresh and one save. Setting SortField and SortAscending
    /// separately would refresh and save twice.
    /// </summary>
    public void SetSort(SortField field, bool ascending)
    {
        _sortField = field;
        _sortAscending = ascending;
        OnPropertyChanged(nameof(SortField));
        OnPropertyChanged(nameof(SortAscending));
        RefreshGames(force: true);
        PersistPreferences();
    }

    /// <summary>
    /// Appends without re-querying, so the game lands at the end rather than in sort position, and
    /// no GroupLabel is computed for it. Totals are raised even when the game falls outside the
    /// view, since library counts still change.
    /// </summary>
    public void AddGameToView(RetroGame game)
    {
        if (game == null) return;
        if (MatchesActiveView(game))
        {
            DisplayedGames.Add(game);
            IsLibraryEmpty = false;
            IsEmpty = false;
            IsPlatformEmpty = false;
        }
        OnPropertyChanged(nameof(TotalGames));
        OnPropertyChanged(nameof(TotalSystems));
        OnPropertyChanged(nameof(StatsText));
    }

    /// <summary>
    /// Approximates the current view for a single game without running a query. A game passes only
    /// when its hidden state matches the shelf. Shelves not listed below, including no selection,
    /// apply only the hidden and search checks.
    /// </summary>
    private bool MatchesActiveView(RetroGame game)
    {
        var item = Sidebar.SelectedItem;
        bool viewingHidden = item != null && (item.ShelfType == "hidden" || item.ShelfType == "hidden_system");
        if (game.Hidden != viewingHidden) return false;

        switch (item?.ShelfType)
        {
            case "system":
                if (game.PlatformId != item.Id) return false;
                break;
            case "hidden_system":
                if (game.PlatformId != item.Id) return false;
                break;
            case "favorites":
                if (!game.IsFavorite) return false;
                break;
            case "recent_played":
                // Recently played means within 30 days in UTC, e.g. a game last played 31 days ago
                // is excluded.
                if (game.LastPlayed is null || game.LastPlayed.Value < DateTime.UtcNow.AddDays(-30)) return false;
                break;
            case "playlist":
                if (!game.PlaylistIds.Contains(item.Id)) return false;
                break;
            case "smart_playlist":
                if (!game.PlaylistIds.Contains(item.Id)) return false;
                break;
        }

        // The search matches against title, platform id, developer, publisher and custom tags.
        if (!_searchTerms.IsEmpty)
        {
            var match = _searchTerms.Begin();
            match.Add(game.Title);
            match.Add(game.PlatformId);
            match.Add(game.Developer);
            match.Add(game.Publisher);
            match.AddRange(game.CustomTags);
            if (!match.Matched) return false;
        }

        return true;
    }

    // Replace DisplayedGames contents in-place so the collection view bound to it
    // stays wired.
    public void BatchReplaceGames(List<RetroGame> newGames)
    {
        DisplayedGames.Clear();
        // Keeps the query's order, so the sort chosen in the query is the order shown.
        foreach (var g in newGames)
        {
            DisplayedGames.Add(g);
        }
    }

    public void RemoveHiddenFromView()
    {
        bool removed = false;
        // Walks backwards so RemoveAt does not shift items not yet visited. With indices 1 and 2
        // hidden, 2 is removed first, then 1.
        for (int i = DisplayedGames.Count - 1; i >= 0; i--)
        {
            if (DisplayedGames[i].Hidden)
            {
                DisplayedGames.RemoveAt(i);
                removed = true;
            }
        }
        // Nothing removed means no state or totals changed, so the flags and notifications are
        // skipped.
        if (!removed) return;

        IsLibraryEmpty = !_libraryService.Games.Any(g => !g.Hidden);
        IsEmpty = DisplayedGames.Count == 0 && !string.IsNullOrEmpty(_searchText);
        IsPlatformEmpty = DisplayedGames.Count == 0 && string.IsNullOrEmpty(_searchText) && !IsLibraryEmpty;
        OnPropertyChanged(nameof(TotalGames));
        OnPropertyChanged(nameof(TotalSystems));
        OnPropertyChanged(nameof(StatsText));
    }

    public string ResolveBoxArt(RetroGame game) => _artResolver.ResolveBox(game);

    public string ResolvePlatformLogo(string platformId)
    {
        var platform = _catalog.GetById(platformId);
        // An unknown platform id gives an empty string.
        return platform != null ? _artResolver.ResolveClearLogo(platform) : string.Empty;
    }

    public string GetPlatformShortCode(string platformId)
    {
        var platform = _catalog.GetById(platformId);
        // An id missing from the catalog is shown upper-cased, e.g. "gba" becomes "GBA".
        return platform?.ShortCode ?? platformId.ToUpperInvariant();
    }

    /// <summary>
    /// Each detected ROM posts updateEmptyState to the given dispatcher; the file path is not used.
    /// Does nothing if no watcher is registered.
    /// </summary>
    public void SubscribeToAutoImport(System.Windows.Threading.Dispatcher dispatcher, Action updateEmptyState)
    {
        var watcher = App.Services.GetService<IAutoImportWatcher>();
        if (watcher == null) return;

        watcher.RomDetected += (s, filePath) =>
        {
            try
            {
                dispatcher.BeginInvoke(new Action(() => updateEmptyState()));
            }
            catch { }
        };
    }

    /// <summary>
    /// Adds a ROM in this order: check the removed list, parse the file name, detect candidate
    /// platforms and confirm in a dialog, build the game, then optionally copy or move the file.
    /// After that it computes CRC32, saves, optionally queues a scrape and bumps the import
    /// counter. Cancelling the dialog or choosing no platform adds nothing.
    /// </summary>
    public async Task AddGameFromFileAsync(string filePath)
    {
        var removedRomService = App.Services.GetService<EvmeRen.Services.Retro.IRemovedRomService>();
        if (removedRomService != null && removedRomService.Contains(filePath))
        {
            EvmeRen.Views.Dialogs.DarkMessageBox.Show(
                EvmeRen.Helpers.Localization.LocalizationManager.Tr("This ROM was removed from your library. Unhide it from Hidden ROMs to add it back."),
                EvmeRen.Helpers.Localization.LocalizationManager.Tr("ROM REMOVED"),
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);
            return;
        }
        var fileName = Path.GetFileName(filePath);
        var parsed = EvmeRen.Helpers.RomNameParser.Parse(fileName);

        var candidates = _detector.Detect(filePath);
        var confirmVm = new AddGameConfirmViewModel(_catalog);
        confirmVm.Initialize(filePath, candidates, parsed);

        var dialog = new EvmeRen.Views.Dialogs.AddGameConfirmDialog(confirmVm);
        var result = dialog.ShowDialog();
        if (result != true || confirmVm.SelectedPlatform == null) return;

        var fileInfo = new FileInfo(filePath);
        var game = new RetroGame
        {
            Title = confirmVm.CleanTitle,
            SortTitle = parsed.SortTitle,
            RawFileName = fileName,
            PlatformId = confirmVm.SelectedPlatform.Id,
            RomPath = filePath,
            Region = parsed.Region,
            Version = parsed.Version,
            FileSizeBytes = fileInfo.Length,
            DateAdded = DateTime.UtcNow
        };

        var settings = _libraryService.Settings;
        // InPlace keeps the original path. Copy and Move place the file in ROMS under the
        // platform's ShortCode, replacing any file there with the same name.
        if (settings.DefaultFileHandling != FileHandling.InPlace)
        {
            var retroBase = Helpers.Retro.RetroPaths.GetBasePath();
            var destDir = Path.Combine(retroBase, "ROMS", confirmVm.SelectedPlatform.ShortCode);
            Directory.CreateDirectory(destDir);
            var destPath = Path.Combine(destDir, fileName);

            if (settings.DefaultFileHandling == FileHandling.Copy)
                File.Copy(filePath, destPath, overwrite: true);
            else
                File.Move(filePath, destPath, overwrite: true);

            // Updated before hashing so both the CRC and the saved record refer to the new
            // location.
            game.RomPath = destPath;
        }

        try
        {
            // A hashing failure leaves Crc32 unset; the game is still added.
            game.Crc32 = await Helpers.HashUtil.ComputeCrc32Async(game.RomPath);
        }
        catch { }

        await _libraryService.AddOrUpdateGameAsync(game);

        if (settings.ScrapeOnImport)
        {
            var scrapeQueue = App.Services.GetService<IMediaScrapeQueue>();
            if (scrapeQueue != null)
            {
                scrapeQueue.Enqueue(new ScrapeJob
                {
                    GameId = game.Id,
                    GameTitle = game.Title,
                    PlatformId = confirmVm.SelectedPlatform.Id,
                    ScrapeMedia = true,
                    ScrapeMetadata = true
                });
            }
        }

        var mainWindow = System.Windows.Application.Current?.MainWindow as MainWindow;
        if (mainWindow != null)
        {
            mainWindow.ViewModel.CareerStats.RomsImported++;
        }
    }

    /// <summary>
    /// Resolves an emulator in three steps: the configured one, then RetroArch auto-setup and a
    /// fresh lookup, then a browse dialog. Closing the dialog without a result returns without
    /// launching. A failed launch shows the service's LastLaunchError, or a fixed fallback message
    /// when that is null.
    /// </summary>
    public async Task PlayGameAsync(RetroGame game)
    {
        var emulator = _libraryService.GetEmulatorForPlatform(game.PlatformId);
        if (emulator == null || string.IsNullOrEmpty(emulator.ExecutablePath) || !File.Exists(emulator.ExecutablePath))
        {
            var autoSetup = App.Services.GetService<EvmeRen.Services.Retro.RetroArchAutoSetupService>();
            bool autoOk = autoSetup != null && await autoSetup.EnsureConfiguredAsync();
            if (autoOk)
            {
                // Not awaited: the launch continues without waiting for this call to finish.
                _ = autoSetup!.EnsureAllCoresAsync();
                emulator = _libraryService.GetEmulatorForPlatform(game.PlatformId);
            }

            if (emulator == null || string.IsNullOrEmpty(emulator.ExecutablePath) || !File.Exists(emulator.ExecutablePath))
            {
                var browseDialog = new EvmeRen.Views.Dialogs.EmulatorBrowseDialog(
                    game, _catalog.GetById(game.PlatformId));
                browseDialog.ShowDialog();
                if (browseDialog.ResultEmulator != null)
                {
                    await _libraryService.AddOrUpdateEmulatorAsync(browseDialog.ResultEmulator);
                    emulator = browseDialog.ResultEmulator;
                }
                else return;
            }
        }

        // Per-game core and argument overrides go straight to the launch service.
        var core = game.CoreOverride;
        var args = game.LaunchArgsOverride;

        bool launched = await _launchService.LaunchAsync(game, emulator, core, args);

        if (launched)
        {
            var mainWindow = System.Windows.Application.Current?.MainWindow as MainWindow;
            if (mainWindow != null)
            {
                mainWindow.ViewModel.CareerStats.RetroGamesLaunched++;
            }
        }
        else
        {
            var reason = _launchService.LastLaunchError
                         ?? "The game couldn't be launched.";
            EvmeRen.Views.Dialogs.DarkMessageBox.Show(
                reason,
                EvmeRen.Helpers.Localization.LocalizationManager.Tr("Couldn't Launch Game"),
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Runs entirely on the thread pool. Failures are recorded as crash-log breadcrumbs instead of
    /// surfacing.
    /// </summary>
    public void StartRetroArchAutoSetup()
    {
        _ = Task.Run(async () =>
        {
            try
            {
                var auto = App.Services.GetService<EvmeRen.Services.Retro.RetroArchAutoSetupService>();
                if (auto != null && await auto.EnsureConfiguredAsync())
                    await auto.EnsureAllCoresAsync();
            }
            catch (Exception ex)
            {
                EvmeRen.Helpers.CrashLogger.Breadcrumb("RetroArch auto-setup (suppressed): " + ex.Message);
            }
        });
    }

    /// <summary>
    /// Sends the inverse of the current flag and does not change the local object. SetRatingAsync,
    /// by contrast, also sets PersonalRating after the save.
    /// </summary>
    public async Task ToggleFavoriteAsync(RetroGame game)
    {
        await _libraryService.SetFavoriteAsync(game.Id, !game.IsFavorite);
    }

    public async Task SetRatingAsync(RetroGame game, int rating)
    {
        await _libraryService.SetRatingAsync(game.Id, rating);
        game.PersonalRating = rating;
    }

    // Panel state (view mode, scale, group, sort, selected shelf/platform) lives in
    // RetroViewStateStore's own file and never round-trips through RetroSettings.
    // Nothing is written until the saved state has been restored.
    private void PersistPreferences()
    {
        if (!_preferencesRestored) return;
        _prefsSaveDebounce?.Stop();
        // An immediate save also covers any pending debounced one, so that timer is stopped first.
        _ = SaveSettingsAsync();
    }

    /// <summary>
    /// One timer, created on first use and restarted on each call. Ten changes within 300 ms
    /// produce a single save.
    /// </summary>
    private void PersistPreferencesDebounced()
    {
        if (!_preferencesRestored) return;
        if (_prefsSaveDebounce == null)
        {
            _prefsSaveDebounce = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(300)
            };
            _prefsSaveDebounce.Tick += (s, e) =>
            {
                _prefsSaveDebounce.Stop();
                _ = SaveSettingsAsync();
            };
        }
        _prefsSaveDebounce.Stop();
        _prefsSaveDebounce.Start();
    }

    /// <summary>
    /// Writes synchronously and ignores errors. The returned task is always already completed.
    /// </summary>
    public Task SaveSettingsAsync()
    {
        try
        {
            EvmeRen.Helpers.RetroViewStateStore.Save(new EvmeRen.Helpers.RetroViewStateStore.RetroViewState
            {
                ViewMode = _viewMode,
                ViewScale = _viewScale,
                SortField = _sortField,
                SortAscending = _sortAscending,
                GroupBy = _groupBy,
                LastSelectedShelf = Sidebar.SelectedItem?.ShelfType,
                LastSelectedPlatformId = Sidebar.SelectedItem?.Id
            });
        }
        catch { }
        return Task.CompletedTask;
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName fills in the calling property's name when no name is passed.
    /// </summary>
    protected void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>
    /// Saves view state, then flushes the library only when the service is the concrete
    /// RomLibraryService.
    /// </summary>
    public async Task FlushAsync()
    {
        await SaveSettingsAsync();
        if (_libraryService is RomLibraryService concrete)
            await concrete.FlushAsync();
    }

    /// <summary>
    /// Returns null when the scanner or import service is not registered.
    /// </summary>
    public RomImportWizardViewModel? CreateImportWizardViewModel()
    {
        var scanner = App.Services.GetService<IRomScannerService>();
        var importSvc = App.Services.GetService<IRomImportService>();
        if (scanner == null || importSvc == null) return null;

        return new RomImportWizardViewModel(scanner, importSvc, _detector, _libraryService, _catalog);
    }

    /// <summary>
    /// Resolves the discard-prompt copy for an orphaned import session — how many of its
    /// games are still in the library, the platform(s) they landed in, and the IDs of
    /// those games. Re-locates games by ID first, then by ROM/M3U path.
    /// </summary>
    public (int GameCount, string PlatformNamesJoined, System.Collections.Generic.List<string> RomPaths)
        GetImportSessionDiscardInfo(EvmeRen.Services.Retro.RomImportResumeState state)
    {
        var matched = ResolveImportSessionGames(state);

        // The third tuple element carries these distinct, non-empty game IDs, in the form
        // DiscardImportSessionAsync accepts. GameCount still counts matched games that have no ID.
        var gameIds = matched
            .Select(g => g.Id)
            .Where(id => !string.IsNullOrEmpty(id))
            .Distinct()
            .ToList();

        // Each distinct platform id is looked up in Platforms and unnamed results are dropped.
        // Names are sorted case-insensitively in the current culture; if none remain, the
        // localized "Unknown" is used.
        var platformNames = matched.Select(g => g.PlatformId)
            .Where(pid => !string.IsNullOrEmpty(pid))
            .Distinct()
            .Select(pid => _libraryService.Platforms.FirstOrDefault(p => p.Id == pid)?.Name)
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .Select(n => n!)
            .OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        var platformJoined = platformNames.Count > 0
            ? string.Join(", ", platformNames)
            : Helpers.Localization.LocalizationManager.Tr("Unknown");

        return (matched.Count, platformJoined, gameIds);
    }

    private List<RetroGame> ResolveImportSessionGames(EvmeRen.Services.Retro.RomImportResumeState? state)
    {
        var matched = new List<RetroGame>();
        if (state == null) return matched;

        var allGames = _libraryService.Games;

        // ID matching is ordinal and case-sensitive.
        if (state.CompletedGameIds != null && state.CompletedGameIds.Count > 0)
        {
            var idSet = new HashSet<string>(state.CompletedGameIds, StringComparer.Ordinal);
            foreach (var g in allGames)
                if (!string.IsNullOrEmpty(g.Id) && idSet.Contains(g.Id))
                    matched.Add(g);
        }

        // Fall back to path matching when ID matching produced nothing.
        if (matched.Count == 0 && state.CompletedFilePaths is { Count: > 0 })
        {
            // Path matching ignores case. A game matches on its main ROM path, any additional ROM
            // path or its M3U path. The continue statements keep each game from being added twice.
            var pathSet = new HashSet<string>(state.CompletedFilePaths, StringComparer.OrdinalIgnoreCase);
            foreach (var g in allGames)
            {
                if (!string.IsNullOrEmpty(g.RomPath) && pathSet.Contains(g.RomPath))
                {
                    matched.Add(g);
                    continue;
                }
                if (g.AdditionalRomPaths is { Count: > 0 } additional &&
                    additional.Any(p => !string.IsNullOrEmpty(p) && pathSet.Contains(p)))
                {
                    matched.Add(g);
                    continue;
                }
                if (!string.IsNullOrEmpty(g.M3uPath) && pathSet.Contains(g.M3uPath))
                    matched.Add(g);
            }
        }

        return matched;
    }

    /// <summary>
    /// A null or empty list does nothing. Removal errors are logged, and the view and sidebar
    /// counts are refreshed either way. The refresh is non-forced, so it is deferred while
    /// suppressed.
    /// </summary>
    public async Task DiscardImportSessionAsync(System.Collections.Generic.List<string> gameIds)
    {
        if (gameIds == null || gameIds.Count == 0) return;

        try
        {
            await _libraryService.RemoveGamesAsync(gameIds);
        }
        catch (Exception ex)
        {
            EvmeRen.Helpers.CrashLogger.Breadcrumb("DiscardImportSession (suppressed): " + ex.Message);
        }

        RefreshGames(force: false);
        Sidebar.UpdateCounts();
    }

}
