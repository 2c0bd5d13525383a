using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using EvmeRen.Commands;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Help;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models;
using EvmeRen.Models.Speedrun;
using EvmeRen.Services.Career;
using EvmeRen.Services.Speedrun;

namespace EvmeRen.ViewModels.Speedrun
{
    /// <summary>
    /// Top-level ViewModel for the Speedrun feature (Target + run-category model).
    /// Left column: live list of resolved speedrun Targets driven by
    /// <see cref="SpeedrunTargetService"/>. Right column: the full per-Target
    /// subtabbed view (Dashboard / Splits / History / Leaderboards / Stage /
    /// Recordings) that one clicked Target owns — each Target has its own set of
    /// run categories.
    /// </summary>
    public sealed class SpeedrunPageViewModel : INotifyPropertyChanged
    {
        private readonly SpeedrunTargetService _targetService;
        private readonly SpeedrunDataStore _dataStore;
        private readonly SpeedrunLaunchService _launchService;
        private readonly SpeedrunProvenanceStore _provenanceStore;
        private readonly StageThemeService _stageThemeService;
        private readonly ListCollectionView _targetsView;
        private bool _isCustomizing;
        private int _runnableTitlesCount;
        private int _selectedSortIndex;
        private SpeedrunTargetRowViewModel? _selectedTargetRow;
        private string? _loadedTargetId;
        private bool _attached;
        // True while we rebuild the target list, so the SelectedTargetRow setter doesn't treat the
        // transient null (from Targets.Clear) as "detail removed" and flip IsEmptyState mid-rebuild.
        private bool _rebuilding;
        private SpeedrunStreamLayout? _activeStreamLayout;
        private bool _targetsRebuildQueued;

        public ICommand ClearSearchCommand { get; }

        private static string L(string key) => LocalizationManager.Instance[key];

        private void RefreshSortOptions()
        {
            // The four labels are replaced in place so the bound selection index survives a
            // language switch.
            if (SortOptions.Count < 4) return;
            SortOptions[0] = L("Speedrun_Sort_RecentlyRun");
            SortOptions[1] = L("Speedrun_Sort_MostAttempts");
            SortOptions[2] = L("Speedrun_Sort_BestPb");
            SortOptions[3] = L("Speedrun_Sort_Az");
        }
        private bool _isEmptyState = true;
        private string _searchText = string.Empty;
        private SearchTerms _searchTerms = SearchTerms.Empty;
        private string _activeFilter = SpeedrunPreferences.ListFilter;
        private SpeedrunSubTab _selectedSubTab = SpeedrunSubTab.Dashboard;

        public SpeedrunPageViewModel()
        {
            _targetService = App.Services.GetService<SpeedrunTargetService>()!;
            _dataStore = App.Services.GetService<SpeedrunDataStore>()!;
            _launchService = App.Services.GetService<SpeedrunLaunchService>()!;
            _provenanceStore = App.Services.GetService<SpeedrunProvenanceStore>()!;

            LanguageChangeListener.Attach(this, () =>
            {
                // An empty property name tells WPF that every binding on this object should
                // re-read, which picks up all the localized text.
                OnPropertyChanged(string.Empty);
                RefreshSortOptions();
            });

            // Registration is checked here, before any of the sub-tab view models are built. The
            // later null-forgiving uses depend on this check.
            Dashboard = new SpeedrunDashboardViewModel(
                _dataStore ?? throw new InvalidOperationException("SpeedrunDataStore not registered"),
                _launchService ?? throw new InvalidOperationException("SpeedrunLaunchService not registered"));
            var lssService = App.Services.GetService<SpeedrunLssService>()
                ?? throw new InvalidOperationException("SpeedrunLssService not registered");
            SplitsEditor = new SpeedrunSplitsEditorViewModel(_dataStore!, lssService);
            History = new SpeedrunHistoryTabViewModel(_dataStore!);
            Leaderboards = new SpeedrunLeaderboardsTabViewModel();
            SplitsEditor.DataChanged += OnSplitsDataChanged;
            // Leaderboard submissions are routed through the dashboard's submit command, so there
            // is a single submit path.
            Leaderboards.SubmitRequested += () => Dashboard.SubmitRunCommand.Execute(null);
            Recordings = new SpeedrunRecordingsViewModel(_dataStore!);
            _stageThemeService = App.Services.GetService<StageThemeService>()
                ?? throw new InvalidOperationException("StageThemeService not registered");
            var overlayStore = App.Services.GetService<SpeedrunOverlayStore>()
                ?? throw new InvalidOperationException("SpeedrunOverlayStore not registered");
            StageEditor = new StageLayoutEditorViewModel(_stageThemeService!, _dataStore!, overlayStore!);
            // Re-apply + hydrate the editor when the per-game run look changes.
            Dashboard.CurrentCategoryChanged += OnCurrentCategoryChanged;

            SetupWizard = new SpeedrunSetupWizardViewModel();
            SetupWizard.RunCreated += OnWizardRunCreated;
            SetupWizard.Closed += OnWizardClosed;
            OpenSetupWizardCommand = new RelayCommand(_ => SetupWizard.Open());

            // Enter the layout editor in FULL-STAGE look-editing mode (the whole-page Customize view): edit the
            // global default look and open on the STAGE tab in the STREAMCONTAINER editor.
            OpenCustomizeCommand = new RelayCommand(_ =>
            {
                IsCustomizing = true;
                // A null run means the editor works on the global default look, not on one
                // category's look.
                StageEditor.SetActiveRun(null);   // edit the global default look (no run)
                StageEditor.IsStreamMode = true;  // open on the STREAMCONTAINER editor
                SelectedSubTab = SpeedrunSubTab.Stage;
                // Trigger a load as part of opening Customize, so the whole-stage editor is actually set up.
                _ = StageEditor.LoadAsync();
            });

            CloseCustomizeCommand = new RelayCommand(_ => IsCustomizing = false);


            MyRuns = new ObservableCollection<SpeedrunRunEntryViewModel>();
            SelectRunCommand = new RelayCommand(p => { if (p is SpeedrunRunEntryViewModel e) _ = SelectTargetAndCategoryAsync(e.TargetId, e.CategoryId, false); });

            Targets = new ObservableCollection<SpeedrunTargetRowViewModel>();
            _targetsView = (ListCollectionView)CollectionViewSource.GetDefaultView(Targets);
            _targetsView.Filter = FilterTarget;
            // The comparer reads the sort mode through a delegate on every comparison, so changing
            // SelectedSortIndex only needs a RefreshView, not a new comparer.
            _targetsView.CustomSort = new TargetRowComparer(() => _selectedSortIndex);

            SortOptions = new ObservableCollection<string>
            {
                L("Speedrun_Sort_RecentlyRun"),
                L("Speedrun_Sort_MostAttempts"),
                L("Speedrun_Sort_BestPb"),
                L("Speedrun_Sort_Az")
            };

            // Filter toolbar commands.
            SetFilterCommand = new RelayCommand(p => ActiveFilter = p as string ?? "All");
            ClearSearchCommand = new RelayCommand(_ => SearchText = string.Empty);

            // Load the active stream layout once, without blocking the UI.
            _ = LoadActiveStreamLayoutAsync();
        }

        #region Selection / state

        /// <summary>True when no target is selected — drives the empty-state panel.</summary>
        public bool IsEmptyState
        {
            get => _isEmptyState;
            set
            {
                // The dependent Show* flags are raised here because they are computed from both
                // IsEmptyState and IsCustomizing.
                if (_isEmptyState == value) return;
                _isEmptyState = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(HasSelection));
                // Visibility: empty state XOR editor region (mandatory, non-overlapping).
                OnPropertyChanged(nameof(ShowEmptyState));
                OnPropertyChanged(nameof(ShowEditorRegion));
                OnPropertyChanged(nameof(ShowSubTabStrip));
            }
        }

        /// <summary>Convenience inverse, for bindings that prefer "HasSelection".</summary>
        public bool HasSelection => !_isEmptyState;

        /// <summary>
        /// True while in the full-stage styling / Customize mode (the editor region shows the layout editor).
        /// </summary>
        public bool IsCustomizing
        {
            get => _isCustomizing;
            set
            {
                if (_isCustomizing == value) return;
                _isCustomizing = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(ShowEmptyState));
                OnPropertyChanged(nameof(ShowEditorRegion));
                OnPropertyChanged(nameof(ShowSubTabStrip));
                OnPropertyChanged(nameof(ShowBackBar));
            }
        }

        /// <summary>True only when there is no selected target AND we aren't customizing.</summary>
        public bool ShowEmptyState => _isEmptyState && !_isCustomizing;

        /// <summary>True when there IS something to show in the editor region (a target OR the layout editor).</summary>
        public bool ShowEditorRegion => !_isEmptyState || _isCustomizing;

        /// <summary>Sub-tab strip only applies to a selected target, never to the customize editor.</summary>
        public bool ShowSubTabStrip => !_isEmptyState && !_isCustomizing;

        /// <summary>The composite Back/Apply toolbar above the editor region — only while customizing.</summary>
        public bool ShowBackBar => _isCustomizing;

        /// <summary>The active stream layout, exposed for the Customize toolbar.</summary>
        public SpeedrunStreamLayout? ActiveStreamLayout
        {
            get => _activeStreamLayout;
            private set
            {
                _activeStreamLayout = value;
                OnPropertyChanged();
            }
        }

        private string _activeStreamLayoutName = string.Empty;

        /// <summary>The active stream layout's NAME (empty when there is none), exposed for the toolbar.</summary>
        public string ActiveStreamLayoutName
        {
            get => _activeStreamLayoutName;
            private set
            {
                if (_activeStreamLayoutName == value) return;
                _activeStreamLayoutName = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Loads the single active stream layout. Never throws so it can't disturb the rest of the
        /// Customize view if storage is briefly unavailable.
        /// </summary>
        private async Task LoadActiveStreamLayoutAsync()
        {
            try
            {
                var store = App.Services?.GetService<SpeedrunStreamLayoutStore>();
                if (store == null) return;
                // ConfigureAwait(true) resumes on the UI thread, so setting the bound properties
                // below raises notifications on that thread.
                await store.EnsureLoadedAsync().ConfigureAwait(true);
                var active = store.Active;
                ActiveStreamLayout = active;
                ActiveStreamLayoutName = active?.Name ?? string.Empty;
            }
            catch { /* no layout data yet — defaults apply; not fatal */ }
        }

        /// <summary>The currently-selected target row; selecting one focuses the editor and hides the empty state.</summary>
        public SpeedrunTargetRowViewModel? SelectedTargetRow
        {
            get => _selectedTargetRow;
            set
            {
                // The value and change notification are stored even while rebuilding, so bindings
                // stay in sync. Only the side effects below are suppressed.
                _selectedTargetRow = value;
                OnPropertyChanged();
                // A transient / throwaway re-bind during a list rebuild, or a re-selection of the
                // same target, must not pull the editor out from under the user.
                if (_rebuilding) return;
                IsEmptyState = value == null;
                // Selecting a target always leaves Customize mode, so the sub-tab view replaces
                // the layout editor.
                if (value != null) IsCustomizing = false;
                var newId = value?.Target.Id;
                // A sub-tab reset and reload happen only when the target id actually changes.
                // Re-selecting the same target keeps the current tab and loaded data.
                if (newId != _loadedTargetId)
                {
                    _loadedTargetId = newId;
                    if (value != null)
                    {
                        // Default into the Dashboard for the newly-selected Target.
                        SelectedSubTab = SpeedrunSubTab.Dashboard;
                        _ = LoadTargetAsync(value.Target);
                    }
                }
            }
        }

        /// <summary>Populates all sub-tab VMs for a Target.</summary>
        private async Task LoadTargetAsync(SpeedrunTarget target)
        {
            // These loads run one after another because Leaderboards needs
            // Dashboard.CurrentCategory, which is only settled once Dashboard has loaded.
            await Dashboard.LoadAsync(target);
            if (_loadedTargetId != target.Id) return;
            await SplitsEditor.LoadAsync(target);
            if (_loadedTargetId != target.Id) return;
            await History.LoadAsync(target);
            if (_loadedTargetId != target.Id) return;
            // Pass the current category so the leaderboard's "flag my local run" matches the right rows.
            await Leaderboards.LoadAsync(target, Dashboard.CurrentCategory);
            // Targets/categories may have changed (e.g. a new category from the wizard) — keep My Runs fresh.
            RebuildMyRuns();
        }

        /// <summary>Category switched (local or leaderboard): re-apply + hydrate the location-based look.</summary>
        private void OnCurrentCategoryChanged(SpeedrunCategory? category)
        {
            // A null category or look is passed through, so the default look is applied.
            _stageThemeService!.ApplyRunLook(category?.Look);
            StageEditor!.SetActiveRun(category, Dashboard.TargetTitle, category?.TargetId);
        }

        /// <summary>A run was created/duplicated by the wizard: refresh, select it, surface its look.</summary>
        private void OnWizardRunCreated(string targetId, string categoryId, bool arm) => _ = OnWizardRunCreatedAsync(targetId, categoryId, arm);

        private async Task OnWizardRunCreatedAsync(string targetId, string categoryId, bool arm)
        {
            await SelectTargetAndCategoryAsync(targetId, categoryId, arm);
            RebuildMyRuns();
        }

        /// <summary>Selects a target (and a specific category on it); optionally arms it.</summary>
        private async Task SelectTargetAndCategoryAsync(string targetId, string categoryId, bool arm)
        {
            try
            {
                await EnsureAttachedAsync();
                // If the id is not in the current list, one rebuild from the service catalog is
                // tried before giving up. This covers a target added since the last rebuild.
                var row = Targets.FirstOrDefault(r => string.Equals(r.Target.Id, targetId, StringComparison.OrdinalIgnoreCase));
                if (row == null)
                {
                    RebuildTargets();
                    row = Targets.FirstOrDefault(r => string.Equals(r.Target.Id, targetId, StringComparison.OrdinalIgnoreCase));
                }
                if (row == null) return;

                SelectedTargetRow = row;
                // Forced to Dashboard even when the same target was already selected, because the
                // setter only resets the tab on an id change.
                SelectedSubTab = SpeedrunSubTab.Dashboard;
                // Loaded again here and awaited, so Categories is populated before the category
                // lookup below. The load started by the setter is not awaited.
                await Dashboard.LoadAsync(row.Target);

                if (!string.IsNullOrEmpty(categoryId))
                {
                    // Category ids are compared exactly here, unlike the case-insensitive target
                    // id match.
                    var cat = Dashboard.Categories.FirstOrDefault(c => c.Id == categoryId);
                    if (cat != null) Dashboard.SelectedCategory = cat;
                }

                // Arming is skipped silently when the command is not executable. No error is
                // surfaced to the user.
                if (arm && Dashboard.LaunchAndArmCommand.CanExecute(null))
                    Dashboard.LaunchAndArmCommand.Execute(null);
            }
            catch { /* best effort; leave the user on the list */ }
        }

        /// <summary>Rebuilds the flat "My Runs" list (every configured run) from local data + the target catalog.</summary>
        private void RebuildMyRuns()
        {
            if (_dataStore == null) return;
            // Grouping before ToDictionary means duplicate target ids differing only in case keep
            // the first title instead of throwing.
            var targetTitles = _targetService?.GetTargets()
                .GroupBy(t => t.Id, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First().Title, StringComparer.OrdinalIgnoreCase)
                ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            MyRuns.Clear();
            foreach (var cat in _dataStore.GetAllCategories().OrderBy(c => c.TargetId))
            {
                targetTitles.TryGetValue(cat.TargetId, out var title);
                // A run whose target is not in the catalog is still listed, shown under its raw
                // target id.
                MyRuns.Add(new SpeedrunRunEntryViewModel(cat, title ?? cat.TargetId));
            }

            // HasMyRuns is computed, so it has to be raised by hand after every rebuild.
            OnPropertyChanged(nameof(HasMyRuns));
        }

        private void OnWizardClosed()
        {
            // Settle back to the editor's current category look (or Default) when the wizard closes.
            _stageThemeService!.ApplyRunLook(Dashboard.CurrentCategory?.Look);
        }

        /// <summary>Auto-open the setup wizard once for first-time users (no existing runs).</summary>
        public async Task MaybeAutoOpenSetupWizardAsync()
        {
            try
            {
                // The flag is set on both paths, so the wizard opens automatically at most once,
                // even if the user closes it straight away.
                if (SpeedrunPreferences.SetupWizardSeen) return;
                if (_dataStore != null)
                {
                    await _dataStore.EnsureLoadedAsync();
                    // Existing users who already have runs are marked as seen without ever being
                    // shown the wizard.
                    if (_dataStore.HasAnyCategories()) { SpeedrunPreferences.SetupWizardSeen = true; return; }
                }
                // First time: mark seen, and offer the wizard.
                SpeedrunPreferences.SetupWizardSeen = true;
                SetupWizard.Open();
            }
            catch { /* non-fatal */ }
        }

        private void OnSplitsDataChanged(string? activateCategoryId)
        {
            // Splits changes are only applied to the currently selected target. With nothing
            // selected the event is dropped.
            var t = _selectedTargetRow?.Target;
            if (t != null) _ = RefreshAfterSplitsChangeAsync(t, activateCategoryId);
        }

        private async Task RefreshAfterSplitsChangeAsync(SpeedrunTarget t, string? activateCategoryId)
        {
            // Awaited so Categories includes a newly created category before it is activated.
            await Dashboard.LoadAsync(t);
            if (!string.IsNullOrEmpty(activateCategoryId))
            {
                var cat = Dashboard.Categories.FirstOrDefault(c => c.Id == activateCategoryId);
                if (cat != null) Dashboard.SelectedCategory = cat;
            }
            _ = History.LoadAsync(t);   // fire-and-forget
            RebuildMyRuns();
        }

        #endregion

        #region Sub-tabs

        public SpeedrunDashboardViewModel Dashboard { get; }
        public SpeedrunSplitsEditorViewModel SplitsEditor { get; }
        public SpeedrunHistoryTabViewModel History { get; }
        public SpeedrunLeaderboardsTabViewModel Leaderboards { get; }
        public SpeedrunRecordingsViewModel Recordings { get; }
        public StageLayoutEditorViewModel StageEditor { get; }

        /// <summary>Setup wizard for quick-start category setup.</summary>
        public SpeedrunSetupWizardViewModel SetupWizard { get; }

        /// <summary>Opens the Setup Wizard (from the empty-state "Setup Wizard" card).</summary>
        public ICommand OpenSetupWizardCommand { get; }

        /// <summary>Enter full-stage styling mode (the whole page becomes the layout editor).</summary>
        public ICommand OpenCustomizeCommand { get; }

        /// <summary>Leave full-stage styling mode.</summary>
        public ICommand CloseCustomizeCommand { get; }

        /// <summary>Flat, ordered "My Runs" list shown by the empty-state card (every configured run).</summary>
        public ObservableCollection<SpeedrunRunEntryViewModel> MyRuns { get; }

        /// <summary>True when there is at least one configured run to show.</summary>
        public bool HasMyRuns => MyRuns.Count > 0;

        /// <summary>Selects the run's target, focuses the editor, switches to Dashboard.</summary>
        public ICommand SelectRunCommand { get; }

        /// <summary>Currently-selected sub-tab.</summary>
        public SpeedrunSubTab SelectedSubTab
        {
            get => _selectedSubTab;
            set
            {
                if (_selectedSubTab == value) return;
                _selectedSubTab = value;
                // Help context is secondary, so a failure there must not block the tab switch or
                // its notifications.
                try { HelpContextProvider.SetTab("speedrun", value.ToString()); } catch { }
                OnPropertyChanged();
                OnPropertyChanged(nameof(IsDashboardTab));
                OnPropertyChanged(nameof(IsSplitsTab));
                OnPropertyChanged(nameof(IsHistoryTab));
                OnPropertyChanged(nameof(IsLeaderboardsTab));
                OnPropertyChanged(nameof(IsRecordingsTab));
                OnPropertyChanged(nameof(IsStageTab));

                // Lazy-load heavy tabs the first time the user switches into them.
                if (value == SpeedrunSubTab.Recordings)
                    Recordings.LoadAsync();
                else if (value == SpeedrunSubTab.Stage)
                    StageEditor.LoadAsync();
            }
        }

        public bool IsDashboardTab => _selectedSubTab == SpeedrunSubTab.Dashboard;
        public bool IsSplitsTab => _selectedSubTab == SpeedrunSubTab.Splits;
        public bool IsHistoryTab => _selectedSubTab == SpeedrunSubTab.History;
        public bool IsLeaderboardsTab => _selectedSubTab == SpeedrunSubTab.Leaderboards;
        public bool IsRecordingsTab => _selectedSubTab == SpeedrunSubTab.Recordings;
        public bool IsStageTab => _selectedSubTab == SpeedrunSubTab.Stage;

        /// <summary>Switches sub-tabs; the command parameter is the tab name (e.g. "Dashboard").</summary>
        public ICommand SelectSubTabCommand => new RelayCommand(p =>
        {
            // Enum names are matched case-sensitively, so an unknown name leaves the tab
            // unchanged.
            if (p is string s && Enum.TryParse<SpeedrunSubTab>(s, out var tab)) SelectedSubTab = tab;
        });

        #endregion

        #region Left list (live targets)

        /// <summary>All resolved targets; filtering and sorting happen in <see cref="TargetsView"/>.</summary>
        public ObservableCollection<SpeedrunTargetRowViewModel> Targets { get; }

        /// <summary>Filtered view of targets — used by the XAML list.</summary>
        public ICollectionView TargetsView => _targetsView;

        /// <summary>Sort chip labels (Recently run / Most attempts / Best PB / A-Z).</summary>
        public ObservableCollection<string> SortOptions { get; }

        public ICommand SetFilterCommand { get; }

        /// <summary>Active radio filter: All / Pc / Installed / NotInstalled / Rom / HasPb / InProgress / Favorites.</summary>
        public string ActiveFilter
        {
            get => _activeFilter;
            set
            {
                // Null or empty means "All". The chosen filter is persisted to preferences before
                // the view refreshes.
                var v = string.IsNullOrEmpty(value) ? "All" : value;
                if (_activeFilter == v) return;
                _activeFilter = v;
                SpeedrunPreferences.ListFilter = v;
                OnPropertyChanged();
                RefreshView();
            }
        }

        public string SearchText
        {
            get => _searchText;
            set
            {
                if (_searchText == value) return;
                // The equality check runs before null is normalized, so setting null when the text
                // is already empty still raises a change.
                _searchText = value ?? string.Empty;
                // The search text is parsed once per change, so FilterTarget can reuse the terms
                // for every row.
                _searchTerms = SearchTerms.Parse(_searchText);
                OnPropertyChanged();
                RefreshView();
                // Reported on every keystroke that changes the text, including clearing it.
                SearchActivityReporter.Report("speedrun", _searchText);
            }
        }

        public int SelectedSortIndex
        {
            get => _selectedSortIndex;
            set
            {
                if (_selectedSortIndex == value) return;
                _selectedSortIndex = value;
                OnPropertyChanged();
                RefreshView();
            }
        }

        public int RunnableTitlesCount
        {
            get => _runnableTitlesCount;
            private set
            {
                if (_runnableTitlesCount == value) return;
                _runnableTitlesCount = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(SearchPlaceholderText));
            }
        }

        public string SearchPlaceholderText
        {
            get => string.Format(CultureInfo.CurrentCulture, L("Speedrun_SearchTitlesFormat"), _runnableTitlesCount);
        }

        /// <summary>
        /// Fired when a speedrun event warrants a user-visible notification (launch failure, tampering).
        /// The Windows page forwards this into its inline notification control.
        /// </summary>
        public event Action<string, string>? NotificationRequested;

        /// <summary>
        /// Binds the EvmeRen PC library to the <see cref="SpeedrunTargetService"/> and wires
        /// its events. Safe to call multiple times — only the first call has effect.
        /// </summary>
        public async Task AttachLibraryAsync(ObservableCollection<GameData> pcGames)
        {
            // _attached is set before the first await, so a second caller arriving during loading
            // returns at once instead of subscribing twice.
            if (_targetService == null || _attached) return;
            _attached = true;

            _targetService.TargetsChanged += OnTargetsChanged;
            if (_launchService != null)
                _launchService.LaunchFailed += OnLaunchFailed;
            if (_dataStore != null)
                _dataStore.Tampered += OnTampered;
            if (_provenanceStore != null)
                _provenanceStore.Tampered += OnTampered;

            // The catalog must be loaded before the PC games are bound and before the list is
            // rebuilt from it.
            await _targetService.EnsureLoadedAsync();
            _targetService.BindPcGames(pcGames);
            RebuildTargets();

            // Keep "My Runs" fresh once the local data is loaded.
            if (_dataStore != null)
            {
                await _dataStore.EnsureLoadedAsync();
                RebuildMyRuns();
            }

            // Warm the ROM identities in the background (fire-and-forget).
            _targetService.WarmRomIdentitiesAsync();
        }

        /// <summary>
        /// Select a speedrun Target (optionally arm it). <paramref name="subTab"/> focuses a specific tab,
        /// or null to leave the tab untouched.
        /// </summary>
        public async Task SelectTargetByIdAsync(string targetId, bool arm, SpeedrunSubTab? subTab = null)
        {
            if (string.IsNullOrEmpty(targetId)) return;
            await EnsureAttachedAsync();

            var row = Targets.FirstOrDefault(r => string.Equals(r.Target.Id, targetId, StringComparison.OrdinalIgnoreCase));
            if (row == null)
            {
                RebuildTargets();
                row = Targets.FirstOrDefault(r => string.Equals(r.Target.Id, targetId, StringComparison.OrdinalIgnoreCase));
            }
            // Unknown ids are ignored silently, even after one rebuild has been tried.
            if (row == null) return;
            SelectedTargetRow = row;
            // A null subTab keeps the tab chosen by the selection setter, which is Dashboard for a
            // newly selected target.
            if (subTab.HasValue) SelectedSubTab = subTab.Value;
            if (arm)
            {
                try
                {
                    await Dashboard.LoadAsync(row.Target);
                    if (Dashboard.LaunchAndArmCommand.CanExecute(null))
                        Dashboard.LaunchAndArmCommand.Execute(null);
                }
                catch { /* launch errors surface through the normal channel */ }
            }
        }

        private async Task EnsureAttachedAsync()
        {
            // Lazy attach from the main window's game list, for selection requests that arrive
            // before the page has attached.
            if (!_attached && System.Windows.Application.Current?.MainWindow is MainWindow mw)
                await AttachLibraryAsync(mw.ViewModel.Games);
        }

        /// <summary>
        /// Can run on a worker thread, so every Targets mutation is routed through the UI
        /// dispatcher.
        /// </summary>
        private void OnTargetsChanged(object? sender, EventArgs e)
        {
            // The target service can fire TargetsChanged from a background thread. RebuildTargets
            // mutates Targets and the SpeedrunTargetRowViewModel ctor builds ImageSources, so it
            // MUST run on the UI thread. Marshal when a dispatcher is available.
            try
            {
                var dispatcher = System.Windows.Application.Current?.Dispatcher;
                if (dispatcher is null)
                {
                    // With no application dispatcher, for example during shutdown or in a test
                    // host, the rebuild runs inline on the calling thread.
                    RebuildTargets();
                    return;
                }
                // Only one rebuild is queued at a time. Events that arrive before it runs are
                // absorbed, because the rebuild reads the service's current catalog anyway.
                if (_targetsRebuildQueued) return; // coalesce a burst of change events into one rebuild
                _targetsRebuildQueued = true;
                dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,
                    new Action(() =>
                    {
                        // The flag is cleared before rebuilding, so a change raised during the
                        // rebuild queues a fresh pass instead of being lost.
                        _targetsRebuildQueued = false;
                        try { RebuildTargets(); } catch { /* best effort */ }
                    }));
            }
            catch { _targetsRebuildQueued = false; }
        }

        /// <summary>Rebuilds the visible target list from the service's current catalog.</summary>
        private void RebuildTargets()
        {
            if (_targetService == null) return;

            // Preserve the user's selection across the list rebuild.
            var prevId = _selectedTargetRow?.Target.Id;
            // Must be set before Targets.Clear. Clearing the collection nulls the bound selection,
            // and the setter must ignore that transient null.
            _rebuilding = true;
            try
            {
                Targets.Clear();
                foreach (var t in _targetService.GetTargets())
                    Targets.Add(new SpeedrunTargetRowViewModel(t, id => _targetService.ToggleFavoriteAsync(id)));
                RefreshView();
                if (prevId != null)
                {
                    // This is an ordinal, case-sensitive match, unlike the OrdinalIgnoreCase
                    // lookups used by the select methods.
                    var keep = Targets.FirstOrDefault(r => r.Target.Id == prevId);
                    if (keep != null) SelectedTargetRow = keep;
                }
            }
            finally
            {
                // Reset in finally so an exception from the service or a row constructor cannot
                // leave the selection setter permanently suppressed.
                _rebuilding = false;
            }

            // Empty-state decision happens ONCE, after a truly-final state is reached. The setter above is
            // suppressed while rebuilding, so a transient setter hit can't flip IsEmptyState mid-rebuild.
            var hasSelection = _selectedTargetRow != null;
            // Runs after _rebuilding is cleared, so the empty state reflects only the final
            // selection. Forgetting _loadedTargetId makes re-selecting the same target reload it.
            IsEmptyState = !hasSelection;
            if (!hasSelection)
                _loadedTargetId = null;
        }

        private void RefreshView()
        {
            _targetsView.Refresh();
            // The view count reflects the filter, so the placeholder shows how many titles match
            // right now, not the catalog total.
            RunnableTitlesCount = _targetsView.Count;
        }

        /// <summary>
        /// Releases thumbnail/icon image memory when the Speedrun page is hidden.
        /// <see cref="RestoreImages"/> rebuilds the images on next show.
        /// </summary>
        public void ReleaseImages()
        {
            try
            {
                // A failure while releasing images is swallowed so hiding the page never throws.
                // The cache prefix drops every shared speedrun art entry, not just the visible
                // rows.
                Dashboard.ReleaseImages();
                foreach (var row in Targets)
                    row.ReleaseThumbnail();
                // Drop the shared decoded thumbnail art so the memory is actually reclaimed.
                EvmeRen.Services.Data.ImageCacheService.InvalidateByPrefix("srart_");
            }
            catch { }
        }

        /// <summary>
        /// Restores image sources after a page reload, undoing <see cref="ReleaseImages"/> on the
        /// dashboard and every target row.
        /// </summary>
        public void RestoreImages()
        {
            try
            {
                Dashboard.RestoreImages();
                foreach (var row in Targets)
                    row.RestoreThumbnail();
            }
            catch { }
        }

        private bool FilterTarget(object? item)
        {
            if (item is not SpeedrunTargetRowViewModel vm) return false;

            // Only the title is searched. The other match fields are always passed as null.
            if (!_searchTerms.Matches(vm.Title, null, null, null, null, null, null, null))
                return false;

            return _activeFilter switch
            {
                "Pc" => vm.Kind == SpeedrunTargetKind.Pc,
                "Installed" => vm.Kind == SpeedrunTargetKind.Pc && vm.Target.IsInstalled,
                "NotInstalled" => vm.Kind == SpeedrunTargetKind.Pc && !vm.Target.IsInstalled,
                "Rom" => vm.Kind == SpeedrunTargetKind.Rom,
                "HasPb" => vm.HasPb,
                "InProgress" => vm.InProgress,
                "Favorites" => vm.IsFavorite,
                _ => true,
            };
        }

        #endregion

        #region Event handlers

        private void OnLaunchFailed(string keyOrMessage)
        {
            // The argument can be a localization key or literal text. The localization indexer is
            // relied on to resolve whichever is passed.
            var msg = LocalizationManager.Instance[keyOrMessage];
            NotificationRequested?.Invoke(L("Speedrun_LaunchFailedTitle"), msg);
        }

        /// <summary>
        /// The path is not shown. Both stores raise the same generic tampering notice.
        /// </summary>
        private void OnTampered(string path)
        {
            NotificationRequested?.Invoke(
                L("Speedrun_TamperTitle"),
                L("Speedrun_TamperMessage"));
        }

        #endregion

        private sealed class TargetRowComparer : System.Collections.IComparer
        {
            private readonly Func<int> _modeProvider;
            public TargetRowComparer(Func<int> modeProvider) => _modeProvider = modeProvider;
            public int Compare(object? x, object? y)
            {
                // Non-row items compare as equal, so a foreign item in the view keeps no stable
                // position rather than throwing.
                if (x is not SpeedrunTargetRowViewModel a || y is not SpeedrunTargetRowViewModel b) return 0;
                switch (_modeProvider())
                {
                    case 0: // Recently run
                    {
                        var aLast = a.Target.LastRunUtc;
                        var bLast = b.Target.LastRunUtc;
                        if (aLast.HasValue && bLast.HasValue)
                        {
                            // b before a gives newest-first. Example: a ran at 10:00 and b at
                            // 12:00, so the result is positive and b sorts above a.
                            var desc = bLast.Value.CompareTo(aLast.Value);
                            return desc != 0 ? desc : ByTitle(a, b);
                        }
                        // A target that has been run always sorts above one that never has,
                        // whichever argument it is.
                        if (aLast.HasValue) return -1;
                        if (bLast.HasValue) return 1;
                        return ByTitle(a, b);
                    }
                    case 1: // Most attempts
                    {
                        // Descending by attempts: 5 attempts sorts above 2. Ties fall back to
                        // title so the order stays stable across refreshes.
                        var cmp = b.AttemptCount.CompareTo(a.AttemptCount);
                        return cmp != 0 ? cmp : ByTitle(a, b);
                    }
                    case 2: // Best PB
                    {
                        if (a.HasPb && b.HasPb)
                        {
                            // Ascending, so the fastest PB comes first. A target that reports
                            // HasPb but has a null PbMs is treated as slowest.
                            var cmp = (a.Target.PbMs ?? long.MaxValue).CompareTo(b.Target.PbMs ?? long.MaxValue);
                            return cmp != 0 ? cmp : ByTitle(a, b);
                        }
                        // Targets without a PB always sink below those with one.
                        if (a.HasPb) return -1;
                        if (b.HasPb) return 1;
                        return ByTitle(a, b);
                    }
                    default:
                        return ByTitle(a, b);
                }
            }
            private static int ByTitle(SpeedrunTargetRowViewModel a, SpeedrunTargetRowViewModel b)
                => string.Compare(a.Title, b.Title, StringComparison.CurrentCultureIgnoreCase);
        }

        #region INotifyPropertyChanged

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        #endregion

    }
}
