/*
 * Drives a four-step setup wizard that takes a user from picking a game to a saved speedrun
 * category with its splits and a chosen look. The wizard resolves its target, data-store and theme
 * services when constructed. Open or OpenForTarget resets all state before each session, loading
 * games asynchronously and the built-in looks synchronously. CurrentStep decides which panel shows
 * and, through CanGoNext, requires a game before leaving step 1, while choosing a look applies it
 * as a live preview. SaveAsync builds the category and ordered splits from the edited rows,
 * persists both, raises RunCreated and closes. A second class holds one editable split row seeded
 * from an existing split.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Data;
using System.Windows.Input;
using EvmeRen.Commands;
using EvmeRen.Models.Speedrun;
using EvmeRen.Services.Speedrun;
using EvmeRen.Helpers.Localization;

namespace EvmeRen.ViewModels.Speedrun;

/// <summary>
/// Guided Setup Wizard (RUN-UX-01-01,02): new-user path from "Add a Game" to a
/// saved run in four linear steps — 1 Game, 2 Category Plan, 3 Look (live
/// transparent-preview theming, RUN-JUICE-01-02), 4 Summary + arm/start. This
/// is configuration editing only.
/// </summary>
public sealed class SpeedrunSetupWizardViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Any of these services may be null when it is not registered, so every use below checks for
    /// null first.
    /// </summary>
    private readonly SpeedrunTargetService? _targetService;
    private readonly SpeedrunDataStore? _dataStore;
    private readonly StageThemeService? _themeService;

    private bool _isOpen;
    private int _currentStep = 1;
    private string _gameSearch = string.Empty;
    private SpeedrunWizardGameViewModel? _selectedGame;
    private string _runName = "Any%";
    private StageThemePreset? _selectedLook;
    private bool _busy;

    public SpeedrunSetupWizardViewModel()
    {
        _targetService = App.Services.GetService<SpeedrunTargetService>();
        _dataStore = App.Services.GetService<SpeedrunDataStore>();
        _themeService = App.Services.GetService<StageThemeService>();

        Games = new ObservableCollection<SpeedrunWizardGameViewModel>();
        Splits = new ObservableCollection<SpeedrunWizardSplitViewModel>();
        Looks = new ObservableCollection<StageThemePreset>();

        // The summary count properties are computed from Splits, so each add, remove or move must
        // re-announce them.
        Splits.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(SummarySplitCount));
            OnPropertyChanged(nameof(SummarySplitCountText));
        };

        GamesView = CollectionViewSource.GetDefaultView(Games);
        GamesView.Filter = FilterGame;

        // Back is enabled only past step 1, and Next follows CanGoNext, which only blocks on step
        // 1 without a game.
        NextCommand = new RelayCommand(_ => GoNext(), _ => CanGoNext);
        BackCommand = new RelayCommand(_ => GoBack(), _ => CurrentStep > 1);
        CancelCommand = new RelayCommand(_ => Close());

        AddSplitCommand = new RelayCommand(_ => AddSplit());
        RemoveSplitCommand = new RelayCommand(p => RemoveSplit(p as SpeedrunWizardSplitViewModel));
        MoveSplitUpCommand = new RelayCommand(p => MoveSplit(p as SpeedrunWizardSplitViewModel, -1));
        MoveSplitDownCommand = new RelayCommand(p => MoveSplit(p as SpeedrunWizardSplitViewModel, +1));

        SelectLookCommand = new RelayCommand(p =>
        {
            if (p is StageThemePreset preset) SelectedLook = preset;
        });

        // Both save commands are disabled while a save is in flight, because _busy is part of
        // their CanExecute.
        SaveCommand = new AsyncRelayCommand(_ => SaveAsync(arm: false), _ => SelectedGame != null && !_busy);
        SaveAndGoCommand = new AsyncRelayCommand(_ => SaveAsync(arm: true), _ => SelectedGame != null && !_busy);

        // Raising PropertyChanged with an empty name tells WPF bindings that every property
        // changed, so all localized texts are re-read after a language switch.
        Helpers.Localization.LanguageChangeListener.Attach(this, () =>
        {
            OnPropertyChanged(string.Empty);
            RefreshLooksGallery();
        });
    }

    /// <summary>Fired after the category (and its splits, for Start Run) is
    /// persisted so the parent window can adopt it and arm the run. <paramref name="arm"/>
    /// means "and I'm also ready" — hand off to the run-start ceremony.</summary>
    public event Action<string, string, bool>? RunCreated;
    public event Action? Closed;

    public void Open() => OpenInternal(null);
    public void OpenForTarget(string? targetId) => OpenInternal(targetId);

    /// <summary>
    /// Resets every field so a reopened wizard never shows the previous session's game, name or
    /// split rows, then seeds three rows named Split 1 to Split 3.
    /// </summary>
    private void OpenInternal(string? prefTargetId)
    {
        CurrentStep = 1;
        GameSearch = string.Empty;
        SelectedGame = null;
        RunName = "Any%";
        Splits.Clear();
        for (int i = 1; i <= 3; i++) Splits.Add(new SpeedrunWizardSplitViewModel(DefaultSplitName(i)));
        // LoadGames is async void, so this returns at its first await and IsOpen can become true
        // before the game list is filled.
        LoadGames(prefTargetId);
        LoadLooks();
        IsOpen = true;
    }

    /// <summary>
    /// A failure while loading the catalog is swallowed, and the targets already known to the
    /// service are still listed. A preferred id is matched case-insensitively, and if nothing
    /// matches, no game is selected and Next stays disabled.
    /// </summary>
    private async void LoadGames(string? prefTargetId)
    {
        if (_targetService == null) return;
        try { await _targetService.EnsureLoadedAsync(); } catch { /* catalog optional */ }
        Games.Clear();
        foreach (var t in _targetService.GetTargets()) Games.Add(new SpeedrunWizardGameViewModel(t));
        GamesView.Refresh();
        OnPropertyChanged(nameof(HasNoGamesMatch));
        if (!string.IsNullOrEmpty(prefTargetId))
            SelectedGame = Games.FirstOrDefault(g => string.Equals(g.Target.Id, prefTargetId, StringComparison.OrdinalIgnoreCase));
    }

    private void LoadLooks()
    {
        Looks.Clear();
        if (_themeService != null)
        {
            foreach (var preset in _themeService.GetBuiltInPresets()) Looks.Add(preset);
        }
        // Going through the SelectedLook setter both selects the first preset and applies its
        // preview when the reference changes. An empty gallery leaves it null.
        SelectedLook = Looks.FirstOrDefault();
    }

    /// <summary>Re-translate the gallery labels for the live language switch.</summary>
    private void RefreshLooksGallery()
    {
        if (_themeService == null) return;
        var selectedKey = _selectedLook?.Name;
        Looks.Clear();
        foreach (var preset in _themeService.GetBuiltInPresets()) Looks.Add(preset);
        _selectedLook = (string.IsNullOrEmpty(selectedKey) ? null
                                                           : Looks.FirstOrDefault(p => string.Equals(p.Name, selectedKey, StringComparison.OrdinalIgnoreCase)))
                        ?? Looks.FirstOrDefault();
        OnPropertyChanged(nameof(SelectedLook));
        OnPropertyChanged(nameof(SelectedLookKey));
        OnPropertyChanged(nameof(SummaryLook));
    }

    private void Close()
    {
        IsOpen = false;
        Closed?.Invoke();
    }

    public bool IsOpen
    {
        get => _isOpen;
        private set { if (_isOpen == value) return; _isOpen = value; OnPropertyChanged(); }
    }

    public int CurrentStep
    {
        get => _currentStep;
        private set
        {
            if (_currentStep == value) return;
            _currentStep = value;
            OnPropertyChanged();
            RaiseStepState();
        }
    }

    public bool IsStep1 => _currentStep == 1;
    public bool IsStep2 => _currentStep == 2;
    public bool IsStep3 => _currentStep == 3;
    public bool IsStep4 => _currentStep == 4;
    public bool ShowBack => _currentStep > 1;
    public bool ShowNext => _currentStep < 4;
    public bool IsLastStep => _currentStep == 4;

    /// <summary>
    /// Only step 1 has a requirement, and steps 2 to 4 always allow Next. GoNext still refuses to
    /// pass step 4.
    /// </summary>
    public bool CanGoNext => _currentStep switch
    {
        1 => SelectedGame != null,
        _ => true,
    };

    /// <summary>
    /// The localized format receives the current step and the fixed total, for example 2 and 4 on
    /// the Category Plan step.
    /// </summary>
    public string StepIndicatorText => string.Format(CultureInfo.CurrentCulture,
        L("Speedrun_Wizard_StepFormat"), _currentStep, 4);

    private void RaiseStepState()
    {
        OnPropertyChanged(nameof(IsStep1));
        OnPropertyChanged(nameof(IsStep2));
        OnPropertyChanged(nameof(IsStep3));
        OnPropertyChanged(nameof(IsStep4));
        OnPropertyChanged(nameof(ShowBack));
        OnPropertyChanged(nameof(ShowNext));
        OnPropertyChanged(nameof(IsLastStep));
        OnPropertyChanged(nameof(CanGoNext));
        OnPropertyChanged(nameof(StepIndicatorText));
        // Forces WPF to re-evaluate command CanExecute, since Back and Next depend on the step
        // just changed.
        CommandManager.InvalidateRequerySuggested();
    }

    private void GoNext()
    {
        if (!CanGoNext || _currentStep >= 4) return;
        CurrentStep++;
        // Re-applies the chosen look on entering step 3, so the preview reflects the selection
        // even if it was made when the wizard opened. Going back does not undo it.
        if (_currentStep == 3) ApplyLookPreview();
    }

    private void GoBack()
    {
        if (_currentStep <= 1) return;
        CurrentStep--;
    }

    // ── Step 1: Game ──
    public ObservableCollection<SpeedrunWizardGameViewModel> Games { get; }
    public ICollectionView GamesView { get; }

    public string GameSearch
    {
        get => _gameSearch;
        // The equality check runs before null is turned into an empty string, so null and empty
        // are both stored as empty.
        set
        {
            if (_gameSearch == value) return;
            _gameSearch = value ?? string.Empty;
            OnPropertyChanged();
            GamesView.Refresh();
            OnPropertyChanged(nameof(HasNoGamesMatch));
        }
    }

    /// <summary>
    /// True only while a non-blank search hides every game. An empty catalog with no search text
    /// does not count as a failed match.
    /// </summary>
    public bool HasNoGamesMatch => !string.IsNullOrWhiteSpace(_gameSearch) && GamesView != null && GamesView.IsEmpty;

    public SpeedrunWizardGameViewModel? SelectedGame
    {
        get => _selectedGame;
        set
        {
            if (ReferenceEquals(_selectedGame, value)) return;
            _selectedGame = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(CanGoNext));
            OnPropertyChanged(nameof(SummaryGame));
            CommandManager.InvalidateRequerySuggested();
        }
    }

    public string RunName
    {
        get => _runName;
        set { if (_runName == value) return; _runName = value ?? string.Empty; OnPropertyChanged(); OnPropertyChanged(nameof(SummaryRunName)); }
    }

    /// <summary>
    /// Matches a trimmed, case-insensitive substring of the title, so "  mario " matches "Super
    /// Mario 64". A game with a null title is shown only when the search is empty.
    /// </summary>
    private bool FilterGame(object o)
    {
        if (o is not SpeedrunWizardGameViewModel g) return false;
        var q = _gameSearch?.Trim();
        return string.IsNullOrEmpty(q) || (g.Title?.IndexOf(q, StringComparison.OrdinalIgnoreCase) ?? -1) >= 0;
    }

    // ── Step 2: Category Plan ──
    public ObservableCollection<SpeedrunWizardSplitViewModel> Splits { get; }
    public bool HasSplits => Splits.Count > 0;

    /// <summary>
    /// The default number comes from the current count, so with two rows the new one is named Split
    /// 3.
    /// </summary>
    private void AddSplit() => Splits.Add(new SpeedrunWizardSplitViewModel(DefaultSplitName(Splits.Count + 1)));

    private void RemoveSplit(SpeedrunWizardSplitViewModel? row)
    {
        if (row != null) Splits.Remove(row);
    }

    /// <summary>
    /// dir is -1 for up and +1 for down. A row not in the list gives i = -1, and moving the last of
    /// three rows down gives j = 3, which is out of range, so both cases return unchanged.
    /// </summary>
    private void MoveSplit(SpeedrunWizardSplitViewModel? row, int dir)
    {
        if (row == null) return;
        int i = Splits.IndexOf(row), j = i + dir;
        if (i < 0 || j < 0 || j >= Splits.Count) return;
        Splits.Move(i, j);
    }

    // ── Step 3: Look (RUN-JUICE-01-02) ──
    public ObservableCollection<StageThemePreset> Looks { get; }

    public StageThemePreset? SelectedLook
    {
        get => _selectedLook;
        set
        {
            if (ReferenceEquals(_selectedLook, value)) return;
            _selectedLook = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(SelectedLookKey));
            OnPropertyChanged(nameof(SummaryLook));
            // Setting the look applies it at once through the theme service, which is the live
            // preview; selecting the same instance again does nothing.
            ApplyLookPreview();
        }
    }

    /// <summary>Stable key of the selected look.</summary>
    public string? SelectedLookKey => _selectedLook?.Name;

    private void ApplyLookPreview()
    {
        if (_selectedLook?.Theme != null) _themeService?.ApplyRunLook(_selectedLook.Theme);
    }

    // ── Step 4: Summary ──
    public string SummaryGame => SelectedGame?.Title ?? string.Empty;
    public string SummaryRunName => string.IsNullOrWhiteSpace(RunName) ? "Any%" : RunName.Trim();
    public int SummarySplitCount => Splits.Count;
    public string SummarySplitCountText => string.Format(CultureInfo.CurrentCulture, L("Speedrun_Wizard_SplitCountFormat"), Splits.Count);
    /// <summary>
    /// Built-in presets are shown by a localization key built from the name with spaces removed, so
    /// "Dark Blue" looks up Speedrun_Look_DarkBlue. Custom presets show their raw name.
    /// </summary>
    public string SummaryLook => _selectedLook == null ? string.Empty
        : _selectedLook.IsBuiltIn ? L("Speedrun_Look_" + _selectedLook.Name.Replace(" ", string.Empty))
        : _selectedLook.Name;

    // ── Commands ──
    public ICommand NextCommand { get; }
    public ICommand BackCommand { get; }
    public ICommand CancelCommand { get; }
    public ICommand AddSplitCommand { get; }
    public ICommand RemoveSplitCommand { get; }
    public ICommand MoveSplitUpCommand { get; }
    public ICommand MoveSplitDownCommand { get; }
    public ICommand SelectLookCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand SaveAndGoCommand { get; }

    private async Task SaveAsync(bool arm)
    {
        // The _busy check together with the disabled commands keeps a double click from saving two
        // categories.
        if (SelectedGame == null || _dataStore == null || _busy) return;
        _busy = true;
        CommandManager.InvalidateRequerySuggested();
        try
        {
            var targetId = SelectedGame.Target.Id;
            var cat = new SpeedrunCategory
            {
                Id = Guid.NewGuid().ToString("N"),
                TargetId = targetId,
                Name = string.IsNullOrWhiteSpace(RunName) ? "Any%" : RunName.Trim(),
                TimingMethod = SpeedrunTimingMethod.Rta,
                ComparisonKey = "PersonalBest",
                Look = _selectedLook?.Theme?.Clone(),
            };
            // Order is the zero-based row index, and a blank row name falls back by position, so
            // an empty third row is saved as Split 3.
            var splitModels = new System.Collections.Generic.List<SpeedrunSplit>();
            for (int i = 0; i < Splits.Count; i++)
            {
                var nm = Splits[i].Name;
                splitModels.Add(new SpeedrunSplit
                {
                    Id = Guid.NewGuid().ToString("N"), CategoryId = cat.Id, Order = i,
                    Name = string.IsNullOrWhiteSpace(nm) ? DefaultSplitName(i + 1) : nm.Trim(),
                });
            }
            // SplitIds keeps the same order as the rows, matching each split's Order value.
            cat.SplitIds = splitModels.Select(s => s.Id).ToList();

            // The category is saved before its splits. When there are no rows, only the category
            // is written.
            await _dataStore.SaveCategoryAsync(cat);
            if (splitModels.Count > 0) await _dataStore.SaveSplitsAsync(cat.Id, splitModels);

            // RunCreated fires only after both saves complete. If a save throws, the exception
            // leaves the method, the wizard stays open, and finally still clears _busy.
            RunCreated?.Invoke(targetId, cat.Id, arm);
            Close();
        }
        finally
        {
            _busy = false;
            CommandManager.InvalidateRequerySuggested();
        }
    }

    private static string L(string key) => Helpers.Localization.LocalizationManager.Instance[key];

    /// <summary>
    /// Invariant culture keeps the digits in default names the same in every UI language.
    /// </summary>
    private static string DefaultSplitName(int number)
        => "Split " + number.ToString(System.Globalization.CultureInfo.InvariantCulture);

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? n = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
}

/// <summary>
/// One editable split row. Carries the source split's immutable id so a
/// metadata rename patches the existing split instead of duplicating it.
/// </summary>
public sealed class SpeedrunSplitEditViewModel : INotifyPropertyChanged
{
    private string _name;
    private bool _isSubsplit;
    private string _subsplitSection;

    /// <summary>
    /// Empty for a row created without a source split, meaning the row has no existing split to
    /// patch.
    /// </summary>
    public string SourceId { get; }

    /// <summary>
    /// Timing values are copied once from the source split and are read-only here; they are null
    /// for new rows or when the source lacks them.
    /// </summary>
    public long? PbSplitMs { get; }
    public long? BestSegmentMs { get; }
    public long? AverageSegmentMs { get; }

    public SpeedrunSplitEditViewModel(SpeedrunSplit? source = null)
    {
        SourceId = source?.Id ?? string.Empty;
        _name = source?.Name ?? string.Empty;
        _isSubsplit = source?.IsSubsplit ?? false;
        _subsplitSection = source?.SubsplitSection ?? string.Empty;
        PbSplitMs = source?.PbSplitMs;
        BestSegmentMs = source?.BestSegmentMs;
        AverageSegmentMs = source?.AverageSegmentMs;
    }

    public string Name
    {
        get => _name;
        // Null is stored as an empty string, so Name is never null after construction or
        // assignment.
        set { if (_name == value) return; _name = value ?? string.Empty; OnPropertyChanged(); }
    }

    public bool IsSubsplit
    {
        get => _isSubsplit;
        set { if (_isSubsplit == value) return; _isSubsplit = value; OnPropertyChanged(); }
    }

    public string SubsplitSection
    {
        get => _subsplitSection;
        set { if (_subsplitSection == value) return; _subsplitSection = value ?? string.Empty; OnPropertyChanged(); }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? n = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
}
