using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using EvmeRen.Commands;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models;
using EvmeRen.Models.Retro;
using EvmeRen.Services.Completion;
using EvmeRen.Services.Core;
using EvmeRen.Services.Economy;
using EvmeRen.Views.Dialogs;

namespace EvmeRen.ViewModels
{
    /// <summary>
    /// The Completed page's Records tab: the completion list with its search, system filter, sort
    /// and quick filters (saved through <see cref="CompletedViewPrefs"/>), the add box that finds
    /// library games, ROMs and web hits and runs them through the mark-complete flow, the detail
    /// panel selection, and bulk selection with edit / remove (removals charge the removal fee and
    /// can be undone).
    /// </summary>
    public class CompletedPageViewModel : INotifyPropertyChanged
    {
        public const string AllSystems = "All Systems";
        private const int AddSearchDebounceMs = 350;
        private const int MaxLocalAddResults = 25;

        private readonly CompletedGameService _gameService;
        private readonly CompletedStatsService _statsService;
        private readonly Func<List<GameData>> _snapshotLibrary;
        private readonly Func<List<RetroGame>> _snapshotRetro;
        private readonly CompletedWebGameSearchService _webSearch = new();

        private CompletedGame? _selectedGame;
        private bool _isDetailPanelOpen;
        private string _selectedTab = "RECORDS";
        private string _searchText = string.Empty;
        private SearchTerms _searchTerms = SearchTerms.Empty;
        private string _selectedSystem = AllSystems;
        private string _sortBy = "CompletedDate";
        private bool _sortReversed;
        private bool _filterHundredPercentOnly;
        private bool _filterBeatFirstYearOnly;
        private bool _filterEmulatedOnly;
        private bool _isBulkMode;
        private int _bulkSelectedCount;
        private bool _isAddDropdownOpen;
        private string _addSearchText = string.Empty;
        private CancellationTokenSource? _addSearchCts;
        /// <summary>The records of the last removal, for the toast's undo.</summary>
        private List<CompletedGame> _lastRemoved = new();

        public CompletedPageViewModel(
            CompletedGameService gameService,
            CompletedStatsService statsService,
            Func<List<GameData>> snapshotLibrary,
            Func<List<RetroGame>> snapshotRetro)
        {
            _gameService = gameService ?? throw new ArgumentNullException(nameof(gameService));
            _statsService = statsService ?? throw new ArgumentNullException(nameof(statsService));
            _snapshotLibrary = snapshotLibrary ?? (() => new List<GameData>());
            _snapshotRetro = snapshotRetro ?? (() => new List<RetroGame>());

            GamesView = CollectionViewSource.GetDefaultView(CompletedGames);
            GamesView.Filter = o => o is CompletedGame g && PassesFilters(g);
            ApplySort();

            EditCommand = new RelayCommand(() => { if (SelectedGame != null) EditRequested?.Invoke(); }, () => SelectedGame != null);
            RemoveCommand = new AsyncRelayCommand(RemoveSelectedAsync, () => SelectedGame != null);

            // A completion added or removed elsewhere (sync sweeps, the library) reloads the list.
            _gameService.DataChanged += (_, _) => _ = LoadDataAsync();
        }

        public event Action? FiltersCleared;
        public event Action<CompletedGame>? RemovalCompleted;
        public event Action? EditRequested;

        public ObservableCollection<CompletedGame> CompletedGames { get; } = new();
        public ICollectionView GamesView { get; }
        public ObservableCollection<string> Systems { get; } = new() { AllSystems };
        public ObservableCollection<CompletedAddCandidate> AddResults { get; } = new();

        public ICommand EditCommand { get; }
        public ICommand RemoveCommand { get; }

        // ─────────────── selection and tabs ───────────────

        public CompletedGame? SelectedGame
        {
            get => _selectedGame;
            set
            {
                if (ReferenceEquals(_selectedGame, value)) return;
                _selectedGame = value;
                OnPropertyChanged();
                // Picking a record opens the detail panel; clearing it closes the panel.
                IsDetailPanelOpen = value != null;
                CommandManager.InvalidateRequerySuggested();
            }
        }

        public bool IsDetailPanelOpen
        {
            get => _isDetailPanelOpen;
            private set { if (_isDetailPanelOpen == value) return; _isDetailPanelOpen = value; OnPropertyChanged(); }
        }

        public void CloseDetailPanel() => SelectedGame = null;

        /// <summary>RECORDS, STATS, CHARTS, RECAP or MILESTONES.</summary>
        public string SelectedTab
        {
            get => _selectedTab;
            set { if (_selectedTab == value || string.IsNullOrWhiteSpace(value)) return; _selectedTab = value; OnPropertyChanged(); }
        }

        // ─────────────── search, filters and sort ───────────────

        public string SearchText
        {
            get => _searchText;
            set
            {
                value ??= string.Empty;
                if (_searchText == value) return;
                _searchText = value;
                _searchTerms = SearchTerms.Parse(value);
                OnPropertyChanged();
                GamesView.Refresh();
            }
        }

        public string SelectedSystem
        {
            get => _selectedSystem;
            set
            {
                value = string.IsNullOrWhiteSpace(value) ? AllSystems : value;
                if (_selectedSystem == value) return;
                _selectedSystem = value;
                OnPropertyChanged();
                GamesView.Refresh();
            }
        }

        /// <summary>The sort key: CompletedDate, GameTitle, System or Value.</summary>
        public string SortBy
        {
            get => _sortBy;
            set
            {
                var key = NormalizeSortKey(value);
                if (_sortBy == key) return;
                _sortBy = key;
                OnPropertyChanged();
                ApplySort();
                SaveViewPrefs();
            }
        }

        public bool SortReversed
        {
            get => _sortReversed;
            set { if (_sortReversed == value) return; _sortReversed = value; OnPropertyChanged(); ApplySort(); SaveViewPrefs(); }
        }

        public bool FilterHundredPercentOnly
        {
            get => _filterHundredPercentOnly;
            set { if (_filterHundredPercentOnly == value) return; _filterHundredPercentOnly = value; OnPropertyChanged(); GamesView.Refresh(); SaveViewPrefs(); }
        }

        public bool FilterBeatFirstYearOnly
        {
            get => _filterBeatFirstYearOnly;
            set { if (_filterBeatFirstYearOnly == value) return; _filterBeatFirstYearOnly = value; OnPropertyChanged(); GamesView.Refresh(); SaveViewPrefs(); }
        }

        public bool FilterEmulatedOnly
        {
            get => _filterEmulatedOnly;
            set { if (_filterEmulatedOnly == value) return; _filterEmulatedOnly = value; OnPropertyChanged(); GamesView.Refresh(); SaveViewPrefs(); }
        }

        public void ClearAllFilters()
        {
            _searchText = string.Empty;
            _searchTerms = SearchTerms.Empty;
            _selectedSystem = AllSystems;
            _filterHundredPercentOnly = _filterBeatFirstYearOnly = _filterEmulatedOnly = false;
            OnPropertyChanged(nameof(SearchText));
            OnPropertyChanged(nameof(SelectedSystem));
            OnPropertyChanged(nameof(FilterHundredPercentOnly));
            OnPropertyChanged(nameof(FilterBeatFirstYearOnly));
            OnPropertyChanged(nameof(FilterEmulatedOnly));
            GamesView.Refresh();
            SaveViewPrefs();
            FiltersCleared?.Invoke();
        }

        /// <summary>
        /// Reads the saved sort and quick filters and applies them here; the page stamps its own
        /// toggles from the returned data.
        /// </summary>
        public CompletedViewPrefsData LoadViewPrefs()
        {
            var p = CompletedViewPrefs.Load();
            _sortBy = NormalizeSortKey(p.SortBy);
            p.SortBy = _sortBy;
            _sortReversed = p.SortReversed;
            _filterHundredPercentOnly = p.HundredPercentOnly;
            _filterBeatFirstYearOnly = p.BeatFirstYearOnly;
            _filterEmulatedOnly = p.EmulatedOnly;
            OnPropertyChanged(string.Empty);
            ApplySort();
            GamesView.Refresh();
            return p;
        }

        private void SaveViewPrefs()
            => CompletedViewPrefs.Save(new CompletedViewPrefsData
            {
                SortBy = _sortBy,
                SortReversed = _sortReversed,
                HundredPercentOnly = _filterHundredPercentOnly,
                BeatFirstYearOnly = _filterBeatFirstYearOnly,
                EmulatedOnly = _filterEmulatedOnly,
            });

        /// <summary>"Completed Date" (the stored default) and "CompletedDate" name the same key.</summary>
        private static string NormalizeSortKey(string? key)
        {
            var k = (key ?? string.Empty).Replace(" ", string.Empty);
            return k.ToLowerInvariant() switch
            {
                "gametitle" or "title" => "GameTitle",
                "system" => "System",
                "value" => "Value",
                _ => "CompletedDate",
            };
        }

        private void ApplySort()
        {
            // Dates and values read newest / largest first; titles and systems A to Z. Reversed
            // flips the direction.
            bool descendingByDefault = _sortBy is "CompletedDate" or "Value";
            var direction = descendingByDefault ^ _sortReversed ? ListSortDirection.Descending : ListSortDirection.Ascending;
            using (GamesView.DeferRefresh())
            {
                GamesView.SortDescriptions.Clear();
                GamesView.SortDescriptions.Add(new SortDescription(_sortBy, direction));
                if (_sortBy != nameof(CompletedGame.GameTitle))
                    GamesView.SortDescriptions.Add(new SortDescription(nameof(CompletedGame.GameTitle), ListSortDirection.Ascending));
            }
        }

        private bool PassesFilters(CompletedGame g)
        {
            if (!string.Equals(_selectedSystem, AllSystems, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(g.System, _selectedSystem, StringComparison.OrdinalIgnoreCase))
                return false;
            if (_filterHundredPercentOnly && !g.HundredPercent) return false;
            // Beaten in its first year: a known release date and no years late.
            if (_filterBeatFirstYearOnly && !(g.HasKnownReleaseDate && g.YearsLate == 0)) return false;
            if (_filterEmulatedOnly && g.Emulated != true) return false;
            return _searchTerms.Matches(g.GameTitle, g.System, g.Developer, g.Genre);
        }

        // ─────────────── loading ───────────────

        public async Task LoadDataAsync()
        {
            var games = await _gameService.GetAllAsync();
            var list = games.Where(g => g != null).ToList();
            RunOnUi(() =>
            {
                var selectedId = _selectedGame?.Id;
                foreach (var g in CompletedGames) g.PropertyChanged -= OnGamePropertyChanged;
                CompletedGames.Clear();
                foreach (var g in list)
                {
                    g.PropertyChanged += OnGamePropertyChanged;
                    CompletedGames.Add(g);
                }
                OnPropertyChanged(nameof(CompletedGames));

                var systems = list.Select(g => g.System)
                    .Where(s => !string.IsNullOrWhiteSpace(s))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(s => s, StringComparer.OrdinalIgnoreCase)
                    .ToList();
                Systems.Clear();
                Systems.Add(AllSystems);
                foreach (var s in systems) Systems.Add(s);
                // A filter on a system that no longer has records falls back to every system.
                if (!Systems.Contains(_selectedSystem, StringComparer.OrdinalIgnoreCase))
                {
                    _selectedSystem = AllSystems;
                    OnPropertyChanged(nameof(SelectedSystem));
                }

                GamesView.Refresh();
                // The selection follows the record by id across reloads (UpdateAsync swaps in a new
                // instance).
                _selectedGame = selectedId == null ? null : CompletedGames.FirstOrDefault(g => g.Id == selectedId);
                OnPropertyChanged(nameof(SelectedGame));
                IsDetailPanelOpen = _selectedGame != null;
                RecountBulk();
            });
        }

        /// <summary>The page was hidden: drop the add box's results and stop its search.</summary>
        public void ReleaseForHide()
        {
            try { _addSearchCts?.Cancel(); } catch { }
            _addSearchCts = null;
            AddResults.Clear();
        }

        /// <summary>The page is shown again: reload what changed while it was hidden.</summary>
        public void RehydrateForShow() => _ = LoadDataAsync();

        // ─────────────── bulk selection ───────────────

        public bool IsBulkMode
        {
            get => _isBulkMode;
            private set { if (_isBulkMode == value) return; _isBulkMode = value; OnPropertyChanged(); }
        }

        public int BulkSelectedCount
        {
            get => _bulkSelectedCount;
            private set { if (_bulkSelectedCount == value) return; _bulkSelectedCount = value; OnPropertyChanged(); }
        }

        public void EnterBulkMode()
        {
            ClearSelection();
            IsBulkMode = true;
        }

        public void ExitBulkMode()
        {
            ClearSelection();
            IsBulkMode = false;
        }

        /// <summary>The checked records, in list order.</summary>
        public List<CompletedGame> CurrentBulkSelection()
            => CompletedGames.Where(g => g.IsBulkSelected).ToList();

        public void SelectAllVisible()
        {
            foreach (var g in VisibleGames()) g.IsBulkSelected = true;
            RecountBulk();
        }

        public void InvertSelectionVisible()
        {
            foreach (var g in VisibleGames()) g.IsBulkSelected = !g.IsBulkSelected;
            RecountBulk();
        }

        public void ClearSelection()
        {
            foreach (var g in CompletedGames) g.IsBulkSelected = false;
            RecountBulk();
        }

        private IEnumerable<CompletedGame> VisibleGames() => GamesView.Cast<object>().OfType<CompletedGame>().ToList();

        private void OnGamePropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(CompletedGame.IsBulkSelected)) RecountBulk();
        }

        private void RecountBulk() => BulkSelectedCount = CompletedGames.Count(g => g.IsBulkSelected);

        // ─────────────── removal ───────────────

        private async Task RemoveSelectedAsync()
        {
            var game = SelectedGame;
            if (game == null) return;
            await RemoveRecordsAsync(new List<CompletedGame> { game });
        }

        public async Task BulkRemoveSelectedAsync()
        {
            var selection = CurrentBulkSelection();
            if (selection.Count == 0) return;
            if (await RemoveRecordsAsync(selection)) ExitBulkMode();
        }

        /// <summary>
        /// Confirms, charges the removal fee once for the whole set (app-added records are free),
        /// then removes each record. Nothing is removed when the user declines or can't pay.
        /// </summary>
        private async Task<bool> RemoveRecordsAsync(List<CompletedGame> records)
        {
            long fee = records.Count == 1 ? CompletionRemovalFee.For(records[0]) : CompletionRemovalFee.ForBatch(records);
            string message = records.Count == 1
                ? string.Format(Tr("Remove \"{0}\" from your completed games?"), records[0].GameTitle)
                : string.Format(Tr("Remove {0} record(s) from your completed games?"), records.Count);
            if (fee > 0) message += "\n\n" + string.Format(Tr("This costs {0} CR."), fee);
            var answer = DarkMessageBox.Show(message, Tr("REMOVE FROM COMPLETED"),
                MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (answer != MessageBoxResult.Yes) return false;
            if (fee > 0 && !await ActionFeeService.TryChargeAsync(fee, "remove_completion",
                    records.Count == 1 ? "Removed completion record" : "Removed completion records (bulk)"))
                return false;

            var removed = new List<CompletedGame>();
            foreach (var g in records)
            {
                try
                {
                    await _gameService.RemoveAsync(g.Id);
                    removed.Add(g);
                }
                catch (Exception ex) { CrashLogger.Breadcrumb($"CompletedPage remove '{g.Id}' (suppressed): {ex.Message}"); }
            }
            if (removed.Count == 0) return false;

            _lastRemoved = removed;
            if (removed.Any(g => ReferenceEquals(g, SelectedGame))) SelectedGame = null;
            await LoadDataAsync();
            RemovalCompleted?.Invoke(removed[0]);
            return true;
        }

        /// <summary>Puts the last removed records back (no completion award); returns how many came back.</summary>
        public async Task<int> RestoreLastRemovedAsync()
        {
            var toRestore = _lastRemoved;
            _lastRemoved = new List<CompletedGame>();
            int restored = 0;
            foreach (var g in toRestore)
            {
                g.IsBulkSelected = false;
                if (await _gameService.AddAsync(g, awardEconomy: false)) restored++;
            }
            return restored;
        }

        // ─────────────── add box ───────────────

        public bool IsAddDropdownOpen
        {
            get => _isAddDropdownOpen;
            set { if (_isAddDropdownOpen == value) return; _isAddDropdownOpen = value; OnPropertyChanged(); }
        }

        public string AddSearchText
        {
            get => _addSearchText;
            set
            {
                value ??= string.Empty;
                if (_addSearchText == value) return;
                _addSearchText = value;
                OnPropertyChanged();
                _ = RunAddSearchAsync(value, browse: false);
            }
        }

        /// <summary>The ▼ button: with the list closed, browse every library game and ROM not yet completed.</summary>
        public void ToggleAddBrowse()
        {
            if (IsAddDropdownOpen) { IsAddDropdownOpen = false; return; }
            _ = RunAddSearchAsync(_addSearchText, browse: true);
        }

        /// <summary>
        /// Library games and ROMs whose title matches, without those already completed, then web
        /// hits for titles the library doesn't hold (three characters or more).
        /// </summary>
        private async Task RunAddSearchAsync(string text, bool browse)
        {
            try { _addSearchCts?.Cancel(); } catch { }
            var cts = new CancellationTokenSource();
            _addSearchCts = cts;
            var query = (text ?? string.Empty).Trim();
            if (query.Length == 0 && !browse)
            {
                AddResults.Clear();
                IsAddDropdownOpen = false;
                return;
            }

            try
            {
                if (!browse) await Task.Delay(AddSearchDebounceMs, cts.Token);
                var terms = SearchTerms.Parse(query);
                var completedIds = new HashSet<string>(
                    CompletedGames.Select(g => g.SourceGameId).Where(id => !string.IsNullOrEmpty(id))!,
                    StringComparer.OrdinalIgnoreCase);

                var local = new List<CompletedAddCandidate>();
                foreach (var g in _snapshotLibrary())
                {
                    if (g == null || string.IsNullOrWhiteSpace(g.Name) || !terms.Matches(g.Name)) continue;
                    var id = !string.IsNullOrWhiteSpace(g.ID) ? g.ID : g.AppId;
                    if (!string.IsNullOrEmpty(id) && completedIds.Contains(id)) continue;
                    local.Add(new CompletedAddCandidate
                    {
                        LibraryGame = g,
                        Title = g.Name,
                        SubLabel = g.Platform ?? string.Empty,
                        ThumbnailPath = g.RowThumbnailPath ?? g.CoverImagePath ?? string.Empty,
                        InitialLetter = FirstLetter(g.Name),
                        SourceId = id ?? string.Empty,
                    });
                }
                foreach (var rom in _snapshotRetro())
                {
                    if (rom == null || string.IsNullOrWhiteSpace(rom.Title) || !terms.Matches(rom.Title)) continue;
                    if (completedIds.Contains(rom.Id)) continue;
                    local.Add(new CompletedAddCandidate
                    {
                        IsRetro = true,
                        RetroGame = rom,
                        Title = rom.Title,
                        SubLabel = LibraryGameToCompletedMapper.ResolveSystemName(rom),
                        ThumbnailPath = rom.Media?.BoxFront ?? string.Empty,
                        InitialLetter = FirstLetter(rom.Title),
                        SourceId = rom.Id,
                    });
                }
                local = local.OrderBy(c => c.Title, StringComparer.OrdinalIgnoreCase).Take(browse ? int.MaxValue : MaxLocalAddResults).ToList();
                if (cts.IsCancellationRequested) return;
                RunOnUi(() =>
                {
                    AddResults.Clear();
                    foreach (var c in local) AddResults.Add(c);
                    IsAddDropdownOpen = true;
                });

                if (query.Length < 3) return;
                var exclude = local.Select(c => c.Title).ToList();
                var hits = await _webSearch.SearchAsync(query, exclude, cts.Token);
                if (cts.IsCancellationRequested) return;
                RunOnUi(() =>
                {
                    foreach (var h in hits)
                    {
                        AddResults.Add(new CompletedAddCandidate
                        {
                            IsFromWeb = true,
                            WebHit = h,
                            Title = h.Title,
                            SubLabel = h.SourceName,
                            ThumbnailPath = h.ThumbnailPath,
                            InitialLetter = FirstLetter(h.Title),
                            WebSourceName = h.SourceName,
                        });
                    }
                });
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { CrashLogger.Breadcrumb($"CompletedPage add search (suppressed): {ex.Message}"); }
        }

        /// <summary>Runs the picked candidate through the mark-complete flow (dialog, fee, save).</summary>
        public async Task CommitAddCandidateAsync(CompletedAddCandidate candidate, Window? owner)
        {
            if (candidate == null) return;
            IsAddDropdownOpen = false;
            CompletedGame seeded;
            if (candidate.IsRetro && candidate.RetroGame != null)
                seeded = LibraryGameToCompletedMapper.FromRetroGame(candidate.RetroGame);
            else if (!candidate.IsFromWeb && candidate.LibraryGame != null)
                seeded = LibraryGameToCompletedMapper.FromGameData(candidate.LibraryGame);
            else
                seeded = FromWebHit(candidate);

            var added = await CompletionFlowHelper.RunMarkCompleteFlowAsync(seeded, owner!,
                candidate.IsRetro ? null : candidate.LibraryGame,
                candidate.IsRetro ? candidate.RetroGame : null);
            if (added == null) return;
            AddSearchText = string.Empty;
            await LoadDataAsync();
            SelectedGame = CompletedGames.FirstOrDefault(g => g.Id == added.Id);
        }

        /// <summary>"Add manually": an empty record titled with whatever is in the add box.</summary>
        public async Task AddManualCompletionAsync(Window? owner)
        {
            IsAddDropdownOpen = false;
            var seeded = new CompletedGame
            {
                GameTitle = _addSearchText.Trim(),
                System = CompletionSystemOptions.PcSystem,
                Category = CompletionCategory.PcConsole,
                Source = CompletionSource.Manual,
                CompletedDate = DateTime.Today,
                Region = LibraryGameToCompletedMapper.GetDefaultRegion(),
                Difficulty = "Normal",
                Rarity = "Widespread",
            };
            var added = await CompletionFlowHelper.RunMarkCompleteFlowAsync(seeded, owner!);
            if (added == null) return;
            AddSearchText = string.Empty;
            await LoadDataAsync();
            SelectedGame = CompletedGames.FirstOrDefault(g => g.Id == added.Id);
        }

        private static CompletedGame FromWebHit(CompletedAddCandidate candidate)
        {
            var hit = candidate.WebHit;
            var system = hit?.Platforms?.FirstOrDefault(p => !string.IsNullOrWhiteSpace(p)) ?? CompletionSystemOptions.PcSystem;
            var game = new CompletedGame
            {
                GameTitle = hit?.Title ?? candidate.Title,
                Developer = hit?.Developer ?? string.Empty,
                Publisher = hit?.Publisher ?? string.Empty,
                Genre = hit?.Genre ?? string.Empty,
                ReleaseDate = hit?.ReleaseDate ?? default,
                System = system,
                Category = CompletionSystemOptions.CategoryFor(system),
                Source = CompletionSource.SearchAdded,
                CoverImagePath = string.IsNullOrWhiteSpace(hit?.ThumbnailPath) ? null : hit!.ThumbnailPath,
                CompletedDate = DateTime.Today,
                Region = LibraryGameToCompletedMapper.GetDefaultRegion(),
                Difficulty = "Normal",
                Rarity = "Widespread",
            };
            game.ComputeYearsLate();
            return game;
        }

        private static string FirstLetter(string? title)
        {
            foreach (var c in title ?? string.Empty)
                if (char.IsLetterOrDigit(c)) return char.ToUpperInvariant(c).ToString();
            return "#";
        }

        private static string Tr(string key) => LocalizationManager.Tr(key);

        private static void RunOnUi(Action action)
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher != null && !dispatcher.CheckAccess()) dispatcher.Invoke(action);
            else action();
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
