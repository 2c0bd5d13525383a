using EvmeRen.Commands;
using EvmeRen.Helpers.Localization;
using EvmeRen.Helpers.Social;
using EvmeRen.Models.Social;
using EvmeRen.Models.Speedrun;
using EvmeRen.Services.Retro;
using EvmeRen.Services.Server;
using EvmeRen.ViewModels.Pages;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using StringComparer = System.StringComparer;

namespace EvmeRen.ViewModels.Speedrun;

/// <summary>
/// Powers the page's "Leaderboards" sub-tab (speedrun.md §6.3). One instance for the host
/// page; the page calls <see cref="LoadAsync"/> when it becomes visible and whenever the
/// target changes, and reads <see cref="Champions"/> (the #1 per console, shared across every
/// game) and <see cref="Rows"/> (the selected board for this game + category) to build its
/// view. Fetches go LIVE to the server's leaderboards API every time — nothing cached across
/// visits (§6.3). The fetch is best-effort: a transport error is swallowed, so the tab never
/// crashes — it just shows nothing.
/// </summary>
public sealed class SpeedrunLeaderboardsTabViewModel : INotifyPropertyChanged
{
    private const int SCOPE_ALL = 0;
    private const int SCOPE_CONSOLE = 1;
    private const int SCOPE_PLATFORM = 2;
    private const int SCOPE_GENRE = 3;

    private readonly LeaderboardsClient? _client;
    private readonly IRomLibraryService? _romLibrary;

    private SpeedrunTarget? _target;
    private SpeedrunCategory? _category;

    private int _selectedBoardIndex;
    private int _selectedScopeKindIndex;
    private SpeedrunScopeOption? _selectedScopeValue;

    private bool _isLoading;
    private bool _suppressReload;
    private int _reloadGeneration;

    public SpeedrunLeaderboardsTabViewModel()
    {
        _client = App.Services.GetService<LeaderboardsClient>();
        _romLibrary = App.Services.GetService<IRomLibraryService>();

        LanguageChangeListener.Attach(this, () =>
        {
            OnPropertyChanged(string.Empty);
            RefreshBoardOptions();
            RefreshScopeKinds();
            RefreshScopeValuesForLanguage();
        });

        Rows = new ObservableCollection<LeaderboardRow>();
        Champions = new ObservableCollection<SpeedrunChampion>();
        BoardOptions = new ObservableCollection<string>
        {
            L("Speedrun_Lb_Board_ThisRun"),
            L("Speedrun_Lb_Board_Score"),
            L("Speedrun_Lb_Board_Wr"),
            L("Speedrun_Lb_Board_Golds"),
            L("Speedrun_Lb_Board_Breadth"),
            L("Speedrun_Lb_Board_Active"),
            L("Speedrun_Lb_Board_FastestAggregate"),
        };
        ScopeKinds = new ObservableCollection<string>
        {
            L("Speedrun_Lb_Scope_All"),
            L("Speedrun_Lb_Scope_Console"),
            L("Speedrun_Lb_Scope_Platform"),
            L("Speedrun_Lb_Scope_Genre"),
        };
        ScopeValues = new ObservableCollection<SpeedrunScopeOption>();

        SubmitCommand = new RelayCommand(_ => SubmitRequested?.Invoke());
        OpenRankingsCommand = new RelayCommand(_ => OpenRankingsRequested?.Invoke());
        ReportChampionCommand = new AsyncRelayCommand(param => ReportChampionAsync(param as SpeedrunChampion));
        ReportRunnerCommand = new AsyncRelayCommand(param => ReportRunnerAsync(param as LeaderboardRow));
    }

    /// <summary>Raised by the host page's Submit button.</summary>
    public event Action? SubmitRequested;

    /// <summary>Raised by the host page's Open Rankings button.</summary>
    public event Action? OpenRankingsRequested;

    public ObservableCollection<LeaderboardRow> Rows { get; }
    public ObservableCollection<SpeedrunChampion> Champions { get; }
    public ObservableCollection<string> BoardOptions { get; }
    public ObservableCollection<string> ScopeKinds { get; }
    public ObservableCollection<SpeedrunScopeOption> ScopeValues { get; }

    public ICommand SubmitCommand { get; }
    public ICommand OpenRankingsCommand { get; }
    public ICommand ReportChampionCommand { get; }
    public ICommand ReportRunnerCommand { get; }

    public bool HasRows => Rows.Count > 0;
    public bool HasNoRows => Rows.Count == 0 && !_isLoading;
    public bool HasChampions => Champions.Count > 0;
    public bool HasNoChampions => Champions.Count == 0;

    public bool IsLoading
    {
        get => _isLoading;
        private set
        {
            _isLoading = value;
            OnPropertyChanged(nameof(IsLoading));
            OnPropertyChanged(nameof(HasNoRows));
        }
    }

    // ── "Your rank" ──────────────────────────────────────────────────────────
    //
    // The board fetch asks for the top 50. A signed-in player ranked lower is still shown
    // their OWN number when the server states one, alongside the formatted value.

    private long? _lastYourRank;
    private string? _lastYourValueDisplay;

    /// <summary>
    /// The line reporting the signed-in player's own rank and formatted value, as stated by
    /// the server; empty when no rank was returned.
    /// </summary>
    public string YourRankText =>
        _lastYourRank is { } rank
            ? string.Format(System.Globalization.CultureInfo.CurrentCulture, L("Speedrun_Lb_YourRankFormat"), rank, _lastYourValueDisplay ?? string.Empty)
            : string.Empty;

    public bool HasYourRank => _lastYourRank is not null;

    private void SetYourRank(long? rank, string? valueDisplay)
    {
        _lastYourRank = rank;
        _lastYourValueDisplay = valueDisplay;
        OnPropertyChanged(nameof(YourRankText));
        OnPropertyChanged(nameof(HasYourRank));
    }

    /// <summary>
    /// The value column header tracks the selected board rather than being a fixed "Time":
    /// the non-speedrun boards legitimately show other units (score, golds, category counts).
    /// Localized per index.
    /// </summary>
    public string ValueColumnHeader => _selectedBoardIndex switch
    {
        0 => L("Speedrun_Lb_Col_Time"),                                                  // This run
        1 => L("Speedrun_Lb_Col_Score"),
        2 => L(""),                                                       // World Record
        3 => L("Speedrun_Lb_Col_Golds"),
        4 => L("Speedrun_Lb_Col_Categories"),
        5 => L("Speedrun_Lb_Col_Runs"),
        6 => L("Speedrun_Lb_Col_Time"),                                                  // Fastest Aggregate (time metric)
        _ => L("Speedrun_Lb_Col_Time"),
    };

    /// <summary>
    /// The scope-value dropdown serves no purpose for the "Entire service" scope (there are no
    /// values to pick). Collapsed then, so the board strip reads "BOARD · SCOPE" with nothing
    /// awkward after the scope aggregate.
    /// </summary>
    public bool ShowScopeValues => _selectedScopeKindIndex != SCOPE_ALL;

    public int SelectedBoardIndex
    {
        get => _selectedBoardIndex;
        set
        {
            if (_selectedBoardIndex == value) return;
            _selectedBoardIndex = value;
            OnPropertyChanged(nameof(SelectedBoardIndex));
            OnPropertyChanged(nameof(ValueColumnHeader));
            ReloadAsync();
        }
    }

    public int SelectedScopeKindIndex
    {
        get => _selectedScopeKindIndex;
        set
        {
            if (_selectedScopeKindIndex == value) return;
            _selectedScopeKindIndex = value;
            OnPropertyChanged(nameof(SelectedScopeKindIndex));
            OnPropertyChanged(nameof(ShowScopeValues));
            RebuildScopeValues();
            ReloadAsync();
        }
    }

    public SpeedrunScopeOption? SelectedScopeValue
    {
        get => _selectedScopeValue;
        set
        {
            if (Equals(_selectedScopeValue, value)) return;
            _selectedScopeValue = value;
            OnPropertyChanged(nameof(SelectedScopeValue));
            if (!_suppressReload) ReloadAsync();
        }
    }

    /// <summary>Loads the tab for a target + category. Safe to call repeatedly as focus moves.</summary>
    public async Task LoadAsync(SpeedrunTarget target, SpeedrunCategory category)
    {
        _target = target;
        _category = category;
        await ReloadAsync().ConfigureAwait(true);
        await LoadChampionsAsync().ConfigureAwait(true);
    }

    // Console champions are profile-wide — #1 per console across every game, no window — so
    // the card zone loads once regardless of the board/scope they're looking at (§6.3).
    private async Task LoadChampionsAsync()
    {
        if (_client is null) return;
        try
        {
            var champs = await _client.FetchSpeedrunChampionsAsync().ConfigureAwait(true);
            Champions.Clear();
            foreach (var c in champs)
                Champions.Add(c with { ConsoleDisplay = ResolveConsoleName(c.Console) });
        }
        catch
        {
            // The tab just keeps its prior (or empty) cards.
        }
        finally
        {
            OnPropertyChanged(nameof(HasChampions));
            OnPropertyChanged(nameof(HasNoChampions));
        }
    }

    private async Task ReloadAsync()
    {
        var generation = ++_reloadGeneration;
        Rows.Clear();
        SetYourRank(null, null);
        OnPropertyChanged(nameof(HasRows));
        OnPropertyChanged(nameof(HasNoRows));
        if (_client is null) { OnPropertyChanged(nameof(HasNoRows)); return; }

        IsLoading = true;
        try
        {
            // "This run" measures the game's active (target, category) record; every other
            // board is scope-level and IGNORES the focused game (§6.3).
            var metric = MetricForIndex(_selectedBoardIndex);
            LeaderboardSnapshot snap;
            if (metric == "pb")
            {
                if (_target is null || _category is null)
                {
                    OnPropertyChanged(nameof(HasNoRows));
                    return;
                }
                snap = await _client.FetchSpeedrunPbBoardAsync(_target.Id, _category.Name, 50).ConfigureAwait(true);
            }
            else
            {
                var (scopeKind, scopeValue) = CurrentScope();
                snap = await _client.FetchSpeedrunRunnerBoardAsync(metric, scopeKind, scopeValue, 50).ConfigureAwait(true);
            }

            // A later reload (board or scope changed meanwhile) owns the rows now.
            if (generation != _reloadGeneration) return;
            foreach (var r in snap.Top) Rows.Add(r);
            if (snap.YourRank is not null) SetYourRank(snap.YourRank.Value, snap.YourValueDisplay);
        }
        catch
        {
            // The rule is that the tab cannot throw.
        }
        finally
        {
            if (generation == _reloadGeneration) IsLoading = false;
            OnPropertyChanged(nameof(HasRows));
            OnPropertyChanged(nameof(HasNoRows));
        }
    }

    /// <summary>Maps the board strip selection to the server's <c>metric</c> slug. The
    /// strip is flat: THIS RUN (the active game's measured row), then the scope-level
    /// ladder.</summary>
    private static string MetricForIndex(int i) => i switch
    {
        0 => "pb",
        1 => "score",
        2 => "wr",
        3 => "golds",
        4 => "categories",
        5 => "active",
        6 => "fastest",
        _ => "score",
    };

    /// <summary>The current scope UI (kind + value) as the server's <c>scopeKind</c> /
    /// <c>scopeValue</c> query pair. "All" = entire service; CONSOLES/PLATFORMS/GENRES pick
    /// one value.</summary>
    private (string scopeKind, string scopeValue) CurrentScope()
    {
        if (_selectedScopeKindIndex == SCOPE_ALL || _selectedScopeValue is null)
            return ("global", string.Empty);
        var kind = _selectedScopeKindIndex switch
        {
            SCOPE_CONSOLE => "console",
            SCOPE_PLATFORM => "platform",
            SCOPE_GENRE => "genre",
            _ => "global",
        };
        return (kind, _selectedScopeValue.Value);
    }

    // ── Scope value lists ────────────────────────────────────────────────────
    //
    // Console values come from the ROM library's platform ids (lower-cased). Platform labels
    // are store names — fixed, not localized. Genre labels are localized, each paired with the
    // canonical stored Value the server facets on.

    private static readonly SpeedrunScopeOption[] PlatformScopes =
    [
        new("Steam", "steam"),
        new("GOG", "gog"),
        new("Epic", "epic"),
        new("Xbox", "xbox"),
        new("PlayStation", "psn"),
        new("EvmeRen", "evmeren"),
    ];

    // Genre tags: LOCALIZED label (key) with its canonical stored Value paired alongside.
    // "Other" is the boards' fallback bucket.
    private static readonly (string LabelKey, string Value)[] GenreScopes =
    [
        ("Speedrun_Lb_Genre_Action", "action"),
        ("Speedrun_Lb_Genre_Adventure", "adventure"),
        ("Speedrun_Lb_Genre_Rpg", "rpg"),
        ("Speedrun_Lb_Genre_Platformer", "platformer"),
        ("Speedrun_Lb_Genre_Shooter", "shooter"),
        ("Speedrun_Lb_Genre_Racing", "racing"),
        ("Speedrun_Lb_Genre_Fighting", "fighting"),
        ("Speedrun_Lb_Genre_Puzzle", "puzzle"),
        ("Speedrun_Lb_Genre_Strategy", "strategy"),
        ("Speedrun_Lb_Genre_Sports", "sports"),
        ("Speedrun_Lb_Genre_Simulation", "simulation"),
        ("Speedrun_Lb_Genre_Other", "other"),
    ];

    private void RebuildScopeValues()
    {
        _suppressReload = true;
        ScopeValues.Clear();
        switch (_selectedScopeKindIndex)
        {
            case SCOPE_CONSOLE:
                if (_romLibrary is not null)
                {
                    foreach (var entry in _romLibrary.Platforms
                                .Where(p => !string.IsNullOrEmpty(p.Id))
                                .OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase))
                    {
                        ScopeValues.Add(new SpeedrunScopeOption(
                            string.IsNullOrEmpty(entry.Name) ? entry.Id : entry.Name, entry.Id.ToLowerInvariant()));
                    }
                }
                break;
            case SCOPE_PLATFORM:
                foreach (var p in PlatformScopes) ScopeValues.Add(p);
                break;
            case SCOPE_GENRE:
                foreach (var (labelKey, value) in GenreScopes)
                    ScopeValues.Add(new SpeedrunScopeOption(L(labelKey), value));
                break;
        }
        _selectedScopeValue = ScopeValues.FirstOrDefault();
        OnPropertyChanged(nameof(SelectedScopeValue));
        _suppressReload = false;
    }

    private void RefreshBoardOptions()
    {
        if (BoardOptions.Count < 7) return;
        BoardOptions[0] = L("Speedrun_Lb_Board_ThisRun");
        BoardOptions[1] = L("Speedrun_Lb_Board_Score");
        BoardOptions[2] = L("Speedrun_Lb_Board_Wr");
        BoardOptions[3] = L("Speedrun_Lb_Board_Golds");
        BoardOptions[4] = L("Speedrun_Lb_Board_Breadth");
        BoardOptions[5] = L("Speedrun_Lb_Board_Active");
        BoardOptions[6] = L("Speedrun_Lb_Board_FastestAggregate");
    }

    private void RefreshScopeKinds()
    {
        if (ScopeKinds.Count < 4) return;
        ScopeKinds[0] = L("Speedrun_Lb_Scope_All");
        ScopeKinds[1] = L("Speedrun_Lb_Scope_Console");
        ScopeKinds[2] = L("Speedrun_Lb_Scope_Platform");
        ScopeKinds[3] = L("Speedrun_Lb_Scope_Genre");
    }

    /// <summary>
    /// Re-localizes the GENRES tag labels in place, preserving the user's selected scope value
    /// by its stored Value. Only relevant while GENRES is the active scope kind (index 3).
    /// </summary>
    private void RefreshScopeValuesForLanguage()
    {
        if (_selectedScopeKindIndex != SCOPE_GENRE) return;

        var keepValue = _selectedScopeValue?.Value;
        for (var i = 0; i < ScopeValues.Count && i < GenreScopes.Length; i++)
            ScopeValues[i] = new SpeedrunScopeOption(L(GenreScopes[i].LabelKey), GenreScopes[i].Value);

        if (keepValue is not null)
        {
            var restored = ScopeValues.FirstOrDefault(v => v.Value == keepValue);
            if (restored is not null)
            {
                _selectedScopeValue = restored;
                OnPropertyChanged(nameof(SelectedScopeValue));
            }
        }
    }

    /// <summary>
    /// Report Champion for a #1 card account (§12). The target is the champion's own account —
    /// no run id, no game. Routes through the standard ReportFlow, which handles its own
    /// signed-in / not-banned gates. The signed-in player is never offered a report on their
    /// own card.
    /// </summary>
    private async Task ReportChampionAsync(SpeedrunChampion? champion)
    {
        if (champion is null || string.IsNullOrWhiteSpace(champion.PublicId))
            return;
        // Self-protection: signed OUT there is no "You" (empty id never matches); nothing to report yourself for.
        if (ChampionOwnRowToVisibilityConverter.IsSignedInUser(champion.PublicId))
            return;
        var owner = Application.Current?.MainWindow; if (owner is null) return;

        await ReportFlow.ReportAsync(owner, new ReportRequest
        {
            Kind = ReportTargetKind.LeaderboardRow,
            OffenderPublicId = champion.PublicId,
            OffenderDisplayName = champion.DisplayName,
            OffenderAvatarUrl = champion.AvatarPath,
            ContentText = champion.DisplayName,
            // The avatar path is passed through unchanged.
            ContentUrl = champion.AvatarPath,
            SurfaceLabel = L("Speedrun Console Champions leaderboard"),
        }).ConfigureAwait(true);
    }

    /// <summary>
    /// Report a runner ladder row (player-report-system.md §12): the target is that
    /// ladder-mate's account, distinguished from "Report Champion" only by which card surface
    /// the click came from. Same standard ReportFlow as Report Champion.
    /// The acting player is never offered a report on their own row (IsYou).
    /// </summary>
    private async Task ReportRunnerAsync(LeaderboardRow? row)
    {
        if (row is null || string.IsNullOrWhiteSpace(row.PublicId) || row.IsYou)
            return;
        var owner = Application.Current?.MainWindow; if (owner is null) return;

        // The surface label names the leaderboard the row sits on ("Score leaderboard" /
        // "Active leaderboard" / ...) — the row has no board context of its own.
        var boardName = _selectedBoardIndex >= 0 && _selectedBoardIndex < BoardOptions.Count
            ? BoardOptions[_selectedBoardIndex]
            : L("Speedrun_Lb_Board_Score");
        var surfaceLabel = string.Format(
            System.Globalization.CultureInfo.CurrentCulture, L("{0} leaderboard"), boardName);

        await ReportFlow.ReportAsync(owner, new ReportRequest
        {
            Kind = ReportTargetKind.LeaderboardRow,
            OffenderPublicId = row.PublicId,
            OffenderDisplayName = row.DisplayName,
            OffenderAvatarUrl = row.AvatarPath,
            ContentText = row.DisplayName,
            ContentUrl = row.AvatarPath,
            SurfaceLabel = surfaceLabel,
        }).ConfigureAwait(true);
    }

    private string ResolveConsoleName(string consoleId)
    {
        if (_romLibrary is not null)
        {
            var platform = _romLibrary.Platforms.FirstOrDefault(p =>
                string.Equals(p.Id, consoleId, StringComparison.OrdinalIgnoreCase));
            if (platform is not null && !string.IsNullOrEmpty(platform.Name))
                return platform.Name;
        }
        return consoleId.ToUpperInvariant();
    }

    private static string L(string key) => LocalizationManager.Instance[key];

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? n = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
}
