using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models;
using EvmeRen.Services.Completion;
using EvmeRen.Services.Data;
using EvmeRen.Services.Server;

namespace EvmeRen.ViewModels.Completed;

/// <summary>
/// Keeps one console filter and recomputes every displayed metric from the full completed list
/// whenever the data, the language or the filter changes.
/// </summary>
public class CompletedStatsViewModel : INotifyPropertyChanged
{
    // UI Bindings: Global sums and per-system stats from CompletedStatsService, filtered by the sidebar console list.
    private readonly CompletedGameService _gameService;
    private readonly CompletedStatsService _statsService;
    private readonly CompletionInsightsService _insightsService;
    private readonly OfficialLibraryService? _officialLibrary;   // manual denominators
    private readonly LeaderboardPercentileClient? _percentile;

    private List<CompletedGame> _all = new();
    private string _selectedConsole = "All Systems";
    private bool _hasData;
    private CompletionInsights _currentInsights = new();
    private GlobalCompletionStats _globalStats = new();

    // UI Bindings: Listing entry for drill-down Console filtering
    public ObservableCollection<string> Systems { get; } = new(["All Systems"]);

    public CompletedStatsViewModel(CompletedGameService gameService, CompletedStatsService statsService)
    {
        _gameService  = gameService  ?? throw new ArgumentNullException(nameof(gameService));
        _statsService = statsService ?? throw new ArgumentNullException(nameof(statsService));
        // Falls back to a fresh CompletionInsightsService when none is registered, while the
        // library and leaderboard services stay null and their sections simply stay hidden.
        _insightsService = App.Services.GetService<CompletionInsightsService>() ?? new CompletionInsightsService();
        _officialLibrary = App.Services.GetService<OfficialLibraryService>();
        _percentile      = App.Services.GetService<LeaderboardPercentileClient>();

        // Whenever a game is added/edited, rebuild stats.
        _gameService.DataChanged += (_, _) => RefreshAsync();

        // Rebuild on language switch — same pipeline as first refresh, so every
        // computed string (Standing, Burndown, System names…) regenerates under
        // the new language.  `OnPropertyChanged(string.Empty)` first so every
        // binding re-reads.
        LanguageChangeListener.Attach(this, () =>
        {
            // An empty property name tells WPF that every property changed, so bindings re-read
            // before the async refresh replaces the values.
            OnPropertyChanged(string.Empty);
            _ = RefreshAsync();
        });
    }

    // ---- State flags driving empty-state vs. content ----

    // UI Bindings: Global zero state flag (prevents grid rendering or columns math when empty)
    public bool HasData
    {
        get => _hasData;
        private set { _hasData = value; OnPropertyChanged(nameof(HasData)); OnPropertyChanged(nameof(IsEmpty)); }
    }

    // UI Bindings: Inverse of HasData for template binds
    public bool IsEmpty => !_hasData;

    // ===========================================================================
    // 1. LIFETIME COMPLETIONS
    // ---------------------------------------------------------------------------
    // Console filter + stats calc happens in Recompute (the public setter
    // triggers it; the internal RefreshAsync loads the list and forces a
    // first-time compute).
    // ===========================================================================

    // UI Bindings: Target filter for library metrics and Backlog Burndown
    public string SelectedConsole
    {
        get => _selectedConsole;
        set
        {
            // Returning on an equal value avoids a full recompute when the binding writes back the
            // same selection.
            if (_selectedConsole == value) return;
            _selectedConsole = value;
            OnPropertyChanged(nameof(SelectedConsole));
            OnPropertyChanged(nameof(IsAllSystems));
            // Recompute runs synchronously on the caller's thread, so this setter is expected to
            // be set from the UI thread.
            Recompute();      // re-slice every metric (overview + this console's detail)
        }
    }

    // UI Bindings: Boolean flag routing Sidebar aggregate grids vs console drill downs
    public bool IsAllSystems =>
        string.Equals(_selectedConsole, "All Systems", StringComparison.OrdinalIgnoreCase);

    // ===========================================================================
    // COMMUNITY STANDING
    // ---------------------------------------------------------------------------
    // Your rank + top-% from the leaderboard server; hidden when no rank is
    // available.
    // ===========================================================================

    private string _standingLabel = string.Empty;
    private bool _hasStanding;

    // UI Bindings: Community leaderboard standing (e.g., "Rank #10  ·  top 10%")
    public string StandingLabel
    {
        get => _standingLabel;
        private set { _standingLabel = value; OnPropertyChanged(nameof(StandingLabel)); }
    }

    // UI Bindings: Controls visibility of network standing banner
    public bool HasStanding
    {
        get => _hasStanding;
        private set { _hasStanding = value; OnPropertyChanged(nameof(HasStanding)); }
    }

    // ===========================================================================
    // 1. LIFETIME COMPLETIONS
    // ---------------------------------------------------------------------------
    // GlobalStats holds lifetime completions across every console;
    // CurrentSystemStats holds the counts for whatever console view is
    // currently selected.
    // ===========================================================================

    // UI Bindings: Payload object containing completions by console, globally and library fractions
    public GlobalCompletionStats GlobalStats
    {
        get => _globalStats;
        private set { _globalStats = value; OnPropertyChanged(nameof(GlobalStats)); }
    }

    // UI Bindings: Completion insights across all consoles
    public CompletionInsights GlobalInsights
    {
        get => _globalInsights;
        private set { _globalInsights = value; OnPropertyChanged(nameof(GlobalInsights)); }
    }

    // ===========================================================================
    // LIBRARY COMPLETION — "Completed / number of games in library"
    // ---------------------------------------------------------------------------
    // Denominator per console: the official catalog.  Two modes (like console
    // selection):
    //   • a specific console selected → that console's completed / its catalog
    //   • "All Systems"               → summed across seeded consoles
    // ===========================================================================

    private string _libraryCompletionPercent = "—";
    private int _libraryDenominator;
    private bool _showLibraryCompletion;
    private bool _showTotalRetroLibrary;
    private string _totalRetroLibraryPercent = "—";
    private CompletionInsights _globalInsights = new();

    // UI Bindings: Library completion display text (e.g., "12.1%")
    public string LibraryCompletionPercent
    {
        get => _libraryCompletionPercent;
        private set { _libraryCompletionPercent = value; OnPropertyChanged(nameof(LibraryCompletionPercent)); }
    }

    // UI Bindings: The console-scoped total count target
    public int LibraryDenominator
    {
        get => _libraryDenominator;
        private set { _libraryDenominator = value; OnPropertyChanged(nameof(LibraryDenominator)); }
    }

    // UI Bindings: Focused console metric visibility status
    public bool ShowLibraryCompletion
    {
        get => _showLibraryCompletion;
        private set { _showLibraryCompletion = value; OnPropertyChanged(nameof(ShowLibraryCompletion)); }
    }

    // UI Bindings: "Total Retro Library" — summed across the consoles you actually
    // own (those with a seeded catalog), shown in All Systems mode.
    public string TotalRetroLibraryPercent
    {
        get => _totalRetroLibraryPercent;
        private set { _totalRetroLibraryPercent = value; OnPropertyChanged(nameof(TotalRetroLibraryPercent)); }
    }

    // UI Bindings: Total Retro Library metric visibility (All Systems mode with
    // at least one seeded catalog)
    public bool ShowTotalRetroLibrary
    {
        get => _showTotalRetroLibrary;
        private set { _showTotalRetroLibrary = value; OnPropertyChanged(nameof(ShowTotalRetroLibrary)); }
    }

    // ===========================================================================
    // TIME & EFFICIENCY INSIGHTS
    // ---------------------------------------------------------------------------
    // Pace analytics of completed titles.  CurrentInsights is GlobalInsights in
    // All Systems mode, otherwise the same record for the selected console,
    // plus the backlog burndown projection.
    // ===========================================================================

    // UI Bindings: Backlog management calculations
    public CompletionInsights CurrentInsights
    {
        get => _currentInsights;
        private set { _currentInsights = value; OnPropertyChanged(nameof(CurrentInsights)); }
    }

    public SystemCompletionStats? CurrentSystemStats
    {
        get => _currentSystemStats;
        private set { _currentSystemStats = value; OnPropertyChanged(nameof(CurrentSystemStats)); }
    }

    public async Task RefreshAsync()
    {
        // Load the completed list, then the leaderboard standing.
        var gamesTask = _gameService.GetAllAsync();
        // The leaderboard request below runs only after the list has arrived, so a slow server
        // delays both updates together.
        IReadOnlyList<CompletedGame> games = await gamesTask;

        _all = [.. games];

        string standingLabel = string.Empty;
        bool   hasStanding   = false;
        if (_percentile != null)
        {
            var s = await _percentile.FetchStandingAsync("completed");
            // A null or non-positive rank means no standing, and the banner stays hidden with an
            // empty label.
            if (s.Rank is > 0)
            {
                hasStanding = true;
                // TopPercent is formatted with at most one decimal, so 12.34 shows as "12.3" and
                // 10.0 shows as "10".
                standingLabel = s.TopPercent is { } p
                    ? string.Format(LocalizationManager.Tr("Rank #{0}  ·  top {1}%"),
                                    s.Rank.Value, p.ToString("0.#"))
                    : string.Format(LocalizationManager.Tr("Rank #{0}"), s.Rank.Value);
            }
        }

        // Blank system names are dropped and duplicates that differ only by case are merged, so
        // "snes" and "SNES" give a single sidebar entry.
        var systems = _all
            .Select(g => g.System)
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(s => s)
            .ToList();

        // Marshal to the UI thread for safe property updates
        Application.Current?.Dispatcher?.Invoke(() =>
        {
            StandingLabel = standingLabel;
            HasStanding   = hasStanding;
            // This runs synchronously through Invoke because Systems is an ObservableCollection
            // bound to the UI and must be changed on the dispatcher thread.
            HasData = _all.Count > 0;
            Systems.Clear();
            Systems.Add("All Systems");
            foreach (var s in systems) Systems.Add(s);

            // If the selected console no longer has completed games, the filter falls back to All
            // Systems. The field is written directly so the setter does not trigger a second
            // recompute before the one below.
            if (!Systems.Contains(_selectedConsole, StringComparer.OrdinalIgnoreCase))
            {
                _selectedConsole = "All Systems";
                OnPropertyChanged(nameof(SelectedConsole));
            }

            // ONE compute pass for everything
            Recompute();
        });
    }

    private void Recompute()
    {
        // Global stats and insights are always rebuilt over all consoles, even in drill-down mode,
        // because the overview shows them next to the console detail.
        GlobalStats = _statsService.ComputeGlobal(_all);
        GlobalInsights = _insightsService.Compute(_all);

        var backlogCount = GetBacklogCount();
        CompletionInsights insights;
        if (string.Equals(_selectedConsole, "All Systems", StringComparison.OrdinalIgnoreCase))
        {
            CurrentSystemStats = _statsService.ComputeForAll(_all);
            // In All Systems mode the global insights object itself gets the burndown text
            // assigned below, so GlobalInsights and CurrentInsights share that value.
            insights = GlobalInsights;
        }
        else
        {
            CurrentSystemStats = _statsService.ComputeForSystem(_selectedConsole, _all);
            insights = _insightsService.ComputeForSystem(_selectedConsole, _all);
        }
        // The burndown compares the library-wide backlog count with the completion pace of the
        // selected slice, so a slow console gives a longer projection for the same backlog.
        insights.BacklogBurndownProjection = ProjectBurndown(insights.GamesPerMonth, backlogCount);
        CurrentInsights = insights;

        ComputeLibraryCompletion();
    }

    /// <summary>
    /// Counts library games that have any backlog type set. It reads the main window's library and
    /// returns 0 when the window is absent or the read throws.
    /// </summary>
    private static int GetBacklogCount()
    {
        try
        {
            // The guard checks Games for null but the count reads LibraryGames, so an exception
            // from that read is swallowed by the catch.
            if (Application.Current?.MainWindow is MainWindow { ViewModel.Games: not null } main)
                return main.ViewModel.LibraryGames.Count(g => !string.IsNullOrWhiteSpace(g.BacklogType));
        }
        catch
        { // Fallback empty state
        }

        return 0;
    }

    /// <summary>
    /// An empty backlog wins over a zero pace, so a user who has cleared the backlog sees "backlog
    /// clear!" rather than "—".
    /// </summary>
    private static string ProjectBurndown(double gamesPerMonth, int backlogCount)
    {
        if (backlogCount <= 0) return LocalizationManager.Tr("backlog clear!");
        if (gamesPerMonth <= 0) return "—";

        // For example, 30 backlog games at 2.5 per month gives 12 months, which falls in the years
        // branch and shows "~1.0 years". At 4 per month it gives 7.5, shown as "~8 months".
        var months = backlogCount / gamesPerMonth;
        return months < 12
            ? string.Format(LocalizationManager.Tr("~{0} months"), months.ToString("0"))
            : string.Format(LocalizationManager.Tr("~{0} years"),  (months / 12).ToString("0.0"));
    }

    /// <summary>
    /// Blank input is ignored so the current filter never becomes an empty console name.
    /// </summary>
    public void DrillIntoConsole(string console)
    {
        // Called when a user picks a console from the list
        if (string.IsNullOrWhiteSpace(console)) return;
        SelectedConsole = console;   // the setter recomputes every metric for that console
    }

    // ---- Official-library region resolution ---------------------------------
    // The catalog denominator depends on the console's most common region.

    private SystemCompletionStats? _currentSystemStats;

    /// <summary>
    /// Per-console percentages need a seeded catalog for that console. A denominator of zero or
    /// less hides the metric instead of dividing by it.
    /// </summary>
    private void ComputeLibraryCompletion()
    {
        // Denominator per console = official catalog (seeded locally, manually
        // overridable).  Numerator = completed games on that console.
        if (!IsAllSystems && _officialLibrary != null
            && EvmeRen.Helpers.OfficialLibraryDenominators.HasSeed(_selectedConsole))
        {
            var den = _officialLibrary.GetDenominator(_selectedConsole, CurrentConsoleRegion());
            int num = CurrentSystemStats?.GamesCompleted ?? 0;
            LibraryDenominator = den;
            // The value is capped at 100% because completions can exceed the catalog count. For
            // example, 12 of 99 gives "12.1%".
            LibraryCompletionPercent = den > 0 ? $"{Math.Min(100.0, (double)num / den * 100):0.0}%" : "—";
            ShowLibraryCompletion = den > 0;
        }
        else
        {
            ShowLibraryCompletion = false;
        }

        // "Total Retro Library" — All Systems mode only: sums across the consoles
        // you actually own (those with a catalog seed).
        if (IsAllSystems && _officialLibrary != null)
        {
            // Only consoles that have completed games and a catalog seed count toward the total,
            // so unowned consoles do not dilute the percentage.
            var seeded = _all
                .Select(g => g.System)
                .Where(s => !string.IsNullOrWhiteSpace(s)
                            && EvmeRen.Helpers.OfficialLibraryDenominators.HasSeed(s))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            int totalNum = 0, totalDen = 0;
            foreach (var sys in seeded)
            {
                // Each console is resolved from its stored region, starting from "NTSC-U", rather
                // than from its most common completed region as in drill-down mode.
                var den = _officialLibrary.GetDenominator(sys, _officialLibrary.GetRegion(sys, "NTSC-U"));
                if (den <= 0) continue;
                totalDen += den;
                // Each console's numerator is capped at its own catalog size before summing, so
                // one overfull console cannot inflate the total. For example, 120 of 100 plus 10
                // of 200 gives 110/300, shown as "36.7%".
                totalNum += Math.Min(den, _all.Count(g =>
                    string.Equals(g.System, sys, StringComparison.OrdinalIgnoreCase)));
            }
            TotalRetroLibraryPercent = totalDen > 0
                ? $"{Math.Min(100.0, (double)totalNum / totalDen * 100):0.0}%"
                : "—";
            ShowTotalRetroLibrary = totalDen > 0;
        }
        else
        {
            ShowTotalRetroLibrary = false;
        }
    }

    /// <summary>Manual override of the focused console's denominator for its
    /// current region.</summary>
    public void SetDenominator(int count)
    {
        // Overrides apply only to one focused console with a positive count, and anything else is
        // ignored.
        if (_officialLibrary == null || IsAllSystems || count <= 0) return;
        _officialLibrary.SetDenominator(_selectedConsole, CurrentConsoleRegion(), count);
        ComputeLibraryCompletion();   // re-read the (now manual) denominator
    }

    /// <summary>
    /// The region comes from the console's most common completed region, with "NTSC-U" used when
    /// there is none or it shows as "—". The library service may then map it to the stored region.
    /// </summary>
    private string CurrentConsoleRegion()
    {
        var most = CurrentSystemStats?.MostCommonRegion ?? "NTSC-U";
        if (string.IsNullOrWhiteSpace(most) || most == "—") most = "NTSC-U";
        return _officialLibrary?.GetRegion(_selectedConsole, most) ?? most;
    }

    // ---- Property changed --------------------------------------------------

    public event PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
