using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Charts;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models;
using EvmeRen.Services;
using EvmeRen.Services.Completion;
using EvmeRen.Services.Data;

namespace EvmeRen.ViewModels.Completed
{
    /// <summary>
    /// Owns the chart data for the Completed-games Charts view. Pulls every
    /// completed game in the library, aggregates into the bar / donut
    /// series the chart UI consumes, and fires PropertyChanged so bound
    /// chart controls refresh.
    ///
    /// Live updates from the service (`DataChanged`) push fresh data while
    /// the page is open, so adding / removing a completion elsewhere is
    /// reflected without a navigation round trip.
    /// </summary>
    public class CompletedChartsViewModel : INotifyPropertyChanged
    {
        private readonly CompletedGameService _gameService;

        /// <summary>
        /// Whether the user has any completed games at all. The "no data"
        /// empty state shows when this is false.
        /// </summary>
        private bool _hasData;

        /// <summary>
        /// Import completion count computed from the scoped games and the
        /// home region. Refreshed on every <see cref="Recompute"/> pass.
        /// </summary>
        private int _importCompletions;

        private readonly CompletedValueHistoryService _valueHistory;

        private bool _hasValueHistory;

        /// <summary>
        /// Cached collection the aggregations read from.
        /// </summary>
        private List<CompletedGame> _all = new();

        /// <summary>
        /// Index 0 is always "All Systems"; RefreshAsync rebuilds the rest from the data.
        /// </summary>
        public ObservableCollection<string> Systems { get; } = new()
        {
            "All Systems"
        };

        /// <summary>
        /// Must match the anchor text exactly (ignoring case) for ScopedGames to skip filtering.
        /// </summary>
        private string _selectedConsole = "All Systems";

        public CompletedChartsViewModel(CompletedGameService gameService)
        {
            _gameService = gameService ?? throw new ArgumentNullException(nameof(gameService));
            // Resolved from the service locator instead of injected; a null result is allowed and
            // treated below as an empty snapshot list.
            _valueHistory = App.Services.GetService<CompletedValueHistoryService>();
            // Fire-and-forget: a refresh that throws is not observed here, and two refreshes can
            // overlap, so the last one to reach the dispatcher wins.
            _gameService.DataChanged += (_, _) => _ = RefreshAsync();
            // An empty property name tells WPF every property changed, so localized labels rebind
            // before the data is reloaded.
            LanguageChangeListener.Attach(this, () => { OnPropertyChanged(string.Empty); _ = RefreshAsync(); });
        }

        public bool HasData
        {
            get => _hasData;
            // Raises IsEmpty too, because it is derived from the same field and has no setter of
            // its own.
            private set
            {
                _hasData = value;
                OnPropertyChanged(nameof(HasData));
                OnPropertyChanged(nameof(IsEmpty));
            }
        }

        public bool IsEmpty => !_hasData;

        /// <summary>
        /// Currently-selected console filter. The chart refreshes when this
        /// changes so the user can drill into a single platform's data.
        /// </summary>
        public string SelectedConsole
        {
            get => _selectedConsole;
            set
            {
                // Plain ordinal comparison, so a change only in letter case still triggers a
                // recompute.
                if (_selectedConsole == value) return;
                _selectedConsole = value;
                OnPropertyChanged(nameof(SelectedConsole));
                Recompute();
            }
        }

        private List<ChartDayCount> _finishesByDay = new();
        private List<ChartBar> _completionsByMonth = new();
        private List<ChartBar> _completionsByYear = new();
        private List<ChartSlice> _genreBreakdown = new();
        private List<ChartSlice> _consoleBreakdown = new();
        private List<ChartBar> _decadeBreakdown = new();
        private List<ChartSlice> _regionBreakdown = new();
        private List<ChartBar> _ratingDistribution = new();
        private List<ChartBar> _completionsByYearAvgRating = new();
        private List<ChartBar> _valueOverTime = new();
        private string _valueSinceFirstTracked = "—";

        public List<ChartDayCount> FinishesByDay
        {
            get => _finishesByDay;
            private set { _finishesByDay = value; OnPropertyChanged(nameof(FinishesByDay)); }
        }

        public List<ChartBar> CompletionsByMonth
        {
            get => _completionsByMonth;
            private set { _completionsByMonth = value; OnPropertyChanged(nameof(CompletionsByMonth)); }
        }

        public List<ChartBar> CompletionsByYear
        {
            get => _completionsByYear;
            private set
            {
                _completionsByYear = value;
                OnPropertyChanged(nameof(CompletionsByYear));
                // YearChartSeries may return this list, so the chart bound to it must be told as
                // well.
                OnPropertyChanged(nameof(YearChartSeries));
            }
        }

        public List<ChartSlice> GenreBreakdown
        {
            get => _genreBreakdown;
            private set { _genreBreakdown = value; OnPropertyChanged(nameof(GenreBreakdown)); }
        }

        public List<ChartSlice> ConsoleBreakdown
        {
            get => _consoleBreakdown;
            private set { _consoleBreakdown = value; OnPropertyChanged(nameof(ConsoleBreakdown)); }
        }

        public List<ChartBar> DecadeBreakdown
        {
            get => _decadeBreakdown;
            private set { _decadeBreakdown = value; OnPropertyChanged(nameof(DecadeBreakdown)); }
        }

        public List<ChartSlice> RegionBreakdown
        {
            get => _regionBreakdown;
            private set { _regionBreakdown = value; OnPropertyChanged(nameof(RegionBreakdown)); }
        }

        public int ImportCompletions
        {
            get => _importCompletions;
            private set { _importCompletions = value; OnPropertyChanged(nameof(ImportCompletions)); }
        }

        public List<ChartBar> RatingDistribution
        {
            get => _ratingDistribution;
            private set { _ratingDistribution = value; OnPropertyChanged(nameof(RatingDistribution)); }
        }

        public List<ChartBar> CompletionsByYearAvgRating
        {
            get => _completionsByYearAvgRating;
            private set
            {
                _completionsByYearAvgRating = value;
                OnPropertyChanged(nameof(CompletionsByYearAvgRating));
                OnPropertyChanged(nameof(YearChartSeries));
            }
        }

        public List<ChartBar> ValueOverTime
        {
            get => _valueOverTime;
            private set { _valueOverTime = value; OnPropertyChanged(nameof(ValueOverTime)); }
        }

        public bool HasValueHistory
        {
            get => _hasValueHistory;
            // Raises NoValueHistory alongside, since it is derived from the same field.
            private set
            {
                _hasValueHistory = value;
                OnPropertyChanged(nameof(HasValueHistory));
                OnPropertyChanged(nameof(NoValueHistory));
            }
        }

        public bool NoValueHistory => !_hasValueHistory;

        public string ValueSinceFirstTracked
        {
            get => _valueSinceFirstTracked;
            private set { _valueSinceFirstTracked = value; OnPropertyChanged(nameof(ValueSinceFirstTracked)); }
        }

        private string _yearChartMode = "count";
        public string YearChartMode
        {
            get => _yearChartMode;
            private set
            {
                _yearChartMode = value;
                OnPropertyChanged(nameof(YearChartMode));
                OnPropertyChanged(nameof(YearChartSeries));
            }
        }

        /// <summary>
        /// Any mode other than "avgRating", ignoring case, falls back to counts, so unknown modes
        /// show the count series.
        /// </summary>
        public List<ChartBar> YearChartSeries =>
            string.Equals(_yearChartMode, "avgRating", StringComparison.OrdinalIgnoreCase)
                ? _completionsByYearAvgRating
                : _completionsByYear;

        public void SetYearChartMode(string mode)
        {
            // Blank modes are ignored; any other text is stored as given.
            if (string.IsNullOrWhiteSpace(mode)) return;
            YearChartMode = mode;
        }


        /// <summary>
        /// Reload the cached collection from the service AND rebuild every
        /// aggregation. Called on load and whenever the service's
        /// DataChanged fires.
        /// </summary>
        public async Task RefreshAsync()
        {
            var games = await _gameService.GetAllAsync();
            // Materialized so later filters and counts do not re-enumerate the service result.
            _all = games.ToList();

            // Refresh the systems dropdown so any new completion brings a
            // fresh option. The "All Systems" entry is always pinned at
            // index 0, so we just append distinct values from the data set.
            var systems = _all
                .Select(g => g.System)
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(s => s)
                .ToList();

            // With no history service the list is empty, so the value chart is empty and the delta
            // stays "—".
            var snaps = _valueHistory != null
                ? await _valueHistory.GetAsync()
                : (IReadOnlyList<ValueSnapshot>)Array.Empty<ValueSnapshot>();
            var valueSeries = snaps
                .OrderBy(s => s.DateUtc)
                .Select(s => new ChartBar
                {
                    Label = DateDisplayHelper.DayMonth(s.DateUtc),
                    Value = (double)s.TotalValue
                })
                .ToList();
            var deltaLabel = "—";
            // A delta needs a first and a last point; with 0 or 1 snapshot the label stays "—" and
            // HasValueHistory is false.
            if (snaps.Count >= 2)
            {
                var ordered = snaps.OrderBy(s => s.DateUtc).ToList();
                // Newest minus oldest by date, e.g. 120.00 then 95.50 gives -24.50, shown as "-"
                // plus the formatted 24.50.
                var delta = ordered[^1].TotalValue - ordered[0].TotalValue;
                var sign = delta >= 0 ? "+" : "-";
                // The sign is added by hand and the magnitude formatted separately, so zero reads
                // as "+".
                deltaLabel = sign + MoneyText.Format(Math.Abs(delta));
            }

            // Aggregation runs on the calling thread, but every bound property and the Systems
            // collection are written inside the dispatcher so WPF sees changes on the UI thread.
            // When there is no running Application, none of this runs and the properties keep
            // their old values.
            System.Windows.Application.Current?.Dispatcher?.Invoke(() =>
            {
                ValueOverTime = valueSeries;
                HasValueHistory = snaps.Count >= 2;
                ValueSinceFirstTracked = deltaLabel;
                HasData = _all.Count > 0;

                // Preserve the "All Systems" anchor; clear and re-add.
                Systems.Clear();
                Systems.Add("All Systems");
                foreach (var c in systems) Systems.Add(c);

                // If the previously-selected system disappeared revert to the
                // anchor so the chart doesn't get stuck pointing at an
                // empty filter.
                if (!Systems.Contains(_selectedConsole, StringComparer.OrdinalIgnoreCase))
                {
                    // Writes the field directly so the setter's Recompute does not run twice;
                    // Recompute follows below anyway.
                    _selectedConsole = "All Systems";
                    OnPropertyChanged(nameof(SelectedConsole));
                }

                Recompute();
            });
        }

        private List<CompletedGame> ScopedGames()
        {
            // The anchor returns the cached list itself rather than a copy; builders receive the
            // same instance as _all.
            if (string.Equals(_selectedConsole, "All Systems", StringComparison.OrdinalIgnoreCase))
                return _all;
            return _all
                .Where(g => string.Equals(g.System, _selectedConsole, StringComparison.OrdinalIgnoreCase))
                .ToList();
        }

        private void Recompute()
        {
            var scoped = ScopedGames();
            FinishesByDay         = CompletedChartDataBuilder.FinishesByDay(scoped);
            CompletionsByMonth    = CompletedChartDataBuilder.CompletionsByMonth(scoped);
            CompletionsByYear     = CompletedChartDataBuilder.CompletionsByYear(scoped);
            // 8 caps how many slices the builder returns for genre, console and region.
            GenreBreakdown        = CompletedChartDataBuilder.GenreBreakdown(scoped, 8);
            ConsoleBreakdown      = CompletedChartDataBuilder.ConsoleBreakdown(scoped, 8);
            DecadeBreakdown       = CompletedChartDataBuilder.DecadeBreakdown(scoped);

            // The home region is derived from the whole library, not just
            // the selected console.
            RegionBreakdown       = CompletedChartDataBuilder.RegionBreakdown(scoped, 8);
            // Computed from _all on purpose, so filtering to one console does not change which
            // region counts as home.
            var home              = CompletedChartDataBuilder.HomeRegion(_all);
            // Counts only scoped games against the library-wide home region.
            ImportCompletions     = CompletedChartDataBuilder.ImportCompletions(scoped, home);

            RatingDistribution    = CompletedChartDataBuilder.RatingDistribution(scoped);
            // Set after CompletionsByYear; both setters raise YearChartSeries, so the year chart
            // refreshes whichever mode is active.
            CompletionsByYearAvgRating = CompletedChartDataBuilder.CompletionsByYearAvgRating(scoped);
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
