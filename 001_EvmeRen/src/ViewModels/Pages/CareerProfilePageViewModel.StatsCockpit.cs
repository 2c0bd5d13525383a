using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using EvmeRen.Commands;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Charts;
using EvmeRen.Models.Career;
using EvmeRen.Services.Analytics;
using Application = System.Windows.Application;
using LiveChartsCore;
using LiveChartsCore.Defaults;
using LiveChartsCore.Kernel;
using LiveChartsCore.Kernel.Sketches;
using LiveChartsCore.Measure;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using LiveChartsCore.SkiaSharpView.VisualElements;
using SkiaSharp;

namespace EvmeRen.ViewModels.Pages
{
    public sealed partial class CareerProfilePageViewModel : INotifyPropertyChanged, IDisposable
    {
        private void BuildActivityHeatCharts()
        {
            // Calendar heatmap: one column per week (Sun-anchored; column = weeks since the first weekday's Sunday),
            // one row per weekday Sun→Sat.
            List<HeatCell> heat = ActivityHeat.ToList();
            // With no data, empty series and axes are published instead of leaving the previous
            // chart in place. HasActivityHeat is still raised below either way.
            if (heat.Count == 0)
            {
                ActivityCalendarSeries = Array.Empty<ISeries>();
                ActivityCalendarXAxes = Array.Empty<Axis>();
                ActivityCalendarYAxes = Array.Empty<Axis>();
            }
            else
            {
                DateTime firstSunday = heat.Min(c => c.Day.Date);
                // Moves back to the Sunday of the earliest week. For example, a first day on a
                // Wednesday (DayOfWeek 3) steps back 3 days, so every cell's column is a whole
                // number of weeks from this date.
                firstSunday = firstSunday.AddDays(-(int)firstSunday.DayOfWeek); // anchor the week grid to its Sunday

                // Column example: a day 10 days after firstSunday gives Floor(10/7) = 1, the
                // second week column. Row comes from DayOfWeek, so it always falls in 0..6.
                List<WeightedPoint> cells = heat.Select(c => new WeightedPoint(
                    Math.Floor((c.Day.Date - firstSunday).TotalDays / 7d), // column = weeks since firstSunday
                    (double)c.Day.DayOfWeek,                               // row = weekday, Sun=0 … Sat=6
                    c.Count)).ToList();

                ActivityCalendarSeries = new ISeries[]
                {
                    new HeatSeries<WeightedPoint>
                    {
                        Values = cells,
                        HeatMap = HeatRamp(),
                        Name = L("Activity")
                    }
                };
                Axis weekAxis = CareerChartTheme.CategoryAxis();
                // The axis value d is a week index, so the label shows the Sunday that opens that
                // column. For example, d = 2 labels the date 14 days after firstSunday.
                weekAxis.Labeler = d => DateDisplayHelper.DayMonth(firstSunday.AddDays(d * 7));
                ActivityCalendarXAxes = new[] { weekAxis };
                Axis dowAxis = CareerChartTheme.CategoryAxis();
                dowAxis.Labels = WeekdayLabels; // 7 labels, one per weekday row
                ActivityCalendarYAxes = new[] { dowAxis };
            }
            OnChanged(nameof(HasActivityHeat));

            // Classic weekday × hour heatmap (7 rows × 24 columns).
            List<DowHourCell> dh = DowHour.ToList();
            if (dh.Count == 0)
            {
                DowHourSeries = Array.Empty<ISeries>();
                DowHourXAxes = Array.Empty<Axis>();
                DowHourYAxes = Array.Empty<Axis>();
            }
            else
            {
                List<WeightedPoint> cells = dh.Select(c => new WeightedPoint(
                    c.Hour, // column = hour of day 0..23
                    (double)c.DayOfWeek, // row = weekday, Sun=0 … Sat=6
                    c.Count)).ToList();

                DowHourSeries = new ISeries[]
                {
                    new HeatSeries<WeightedPoint>
                    {
                        Values = cells,
                        HeatMap = HeatRamp(),
                        Name = L("Activity")
                    }
                };
                Axis hourAxis = CareerChartTheme.CategoryAxis();
                // Values are rounded before the cast, so fractional axis positions still get an
                // hour label, such as 12.6 becoming "13h".
                hourAxis.Labeler = h => $"{(int)Math.Round(h)}h";
                DowHourXAxes = new[] { hourAxis };
                Axis dayAxis = CareerChartTheme.CategoryAxis();
                dayAxis.Labels = WeekdayLabels; // 7 labels, one per weekday row
                DowHourYAxes = new[] { dayAxis };
            }
            OnChanged(nameof(HasDowHour));
        }

        /// <summary>
        /// Donut (pie) slices from (label, value) pairs: zero slices are dropped. Empty input — or all-zero,
        /// which LiveCharts would render as a full ring — yields an empty collection (the empty state shows instead).
        /// </summary>
        private static ISeries[] BuildDonut(IEnumerable<(string Label, double Value)> slices, SKColor[] palette)
        {
            // Negative and zero values are both dropped. If every slice is dropped, the method
            // returns an empty array rather than a full ring.
            List<(string Label, double Value)> kept = slices.Where(s => s.Value > 0).ToList();
            if (kept.Count == 0) return Array.Empty<ISeries>();

            var series = new List<ISeries>(kept.Count);
            for (int i = 0; i < kept.Count; i++)
                series.Add(CareerChartTheme.Pie([kept[i].Value], palette[i % palette.Length], kept[i].Label, innerRadius: 55));
            return series.ToArray();
        }

        // ---- Headline aggregates (derived from the loaded series) ----

        /// <summary>Net credits (earned − spent).</summary>
        public long NetCr => this.LifetimeCrEarned - LifetimeCrSpent;

        /// <summary>Total playtime in hours, summed across platforms.</summary>
        public double TotalPlaytimeHours => this.PlaytimeByPlatform.Sum(p => p.Hours);

        /// <summary>Days with at least one session (from the activity heatmap).</summary>
        public int ActiveDays => this.ActivityHeat.Count;

        /// <summary>Overall unlock rate % (from achievement progress).</summary>
        public int UnlockRate => AchievementPercent;

        /// <summary>
        /// Raises every derived headline total, because none of them has its own backing field to
        /// notify from.
        /// </summary>
        private void NotifyHeadline()
        {
            OnChanged(nameof(NetCr));
            OnChanged(nameof(TotalPlaytimeHours));
            OnChanged(nameof(ActiveDays));
            OnChanged(nameof(UnlockRate));
        }

        // ---- Stats cockpit: section switcher + interactive donut ----

        /// <summary>Active Stats Cockpit tab ("Economy" | "Playtime" | "Progression" | "Activity"). Switched via
        /// <see cref="SetStatsSectionCommand"/>.</summary>
        public string StatsSection
        {
            get => _statsSection;
            private set
            {
                // No equality check here: setting the same section again still raises every
                // section notification.
                _statsSection = value;
                OnChanged();
                NotifyStatsSection();
            }
        }

        public bool IsSectionEconomy => _statsSection == "Economy";
        public bool IsSectionPlaytime => _statsSection == "Playtime";
        public bool IsSectionProgression => _statsSection == "Progression";
        public bool IsSectionActivity => _statsSection == "Activity";

        public ICommand SetStatsSectionCommand =>
            _setStatsSectionCommand ??= new RelayCommand(p =>
            {
                // Command parameter is the section key string, e.g. "Economy", "Playtime".
                if (p is string s && !string.IsNullOrEmpty(s)) StatsSection = s;
            });

        private void NotifyStatsSection()
        {
            OnChanged(nameof(IsSectionEconomy));
            OnChanged(nameof(IsSectionPlaytime));
            OnChanged(nameof(IsSectionProgression));
            OnChanged(nameof(IsSectionActivity));
        }

        // ---- Analytics date-range selector (7 / 30 / 90 / All) ----

        public ICommand SetRangeCommand =>
            _setRangeCommand ??= new RelayCommand(p => SetRangeFromParamAsync(p));

        private async Task SetRangeFromParamAsync(object? param)
        {
            // Command parameter is the day count as a string (0 = all-time).
            if (param is string s && int.TryParse(s, out int days)) await SetAnalyticsRangeAsync(days);
        }

        public bool IsRange7 => AnalyticsRangeDays == 7;
        public bool IsRange30 => AnalyticsRangeDays == 30;
        public bool IsRange90 => AnalyticsRangeDays == 90;
        public bool IsRangeAll => AnalyticsRangeDays == 0;

        private void NotifyRangeChips()
        {
            OnChanged(nameof(IsRange7));
            OnChanged(nameof(IsRange30));
            OnChanged(nameof(IsRange90));
            OnChanged(nameof(IsRangeAll));
        }

        // ---- Interactivity (donut → filter the source-earned chart) ----

        public string? ActiveReasonFilter
        {
            get => _activeReasonFilter;
            private set
            {
                _activeReasonFilter = value;
                OnChanged();
                OnChanged(nameof(HasActiveFilter));
                OnChanged(nameof(ActiveFilterText));
                OnChanged(nameof(EconomyCardTitle));
            }
        }

        /// <summary>
        /// A null or empty filter both count as no filter, which matches the clear path in
        /// ApplyReasonFilterAsync.
        /// </summary>
        public bool HasActiveFilter => !string.IsNullOrEmpty(_activeReasonFilter);

        public string ActiveFilterText =>
            HasActiveFilter ? string.Format(L("Filter: {0}"), _activeReasonFilter) : string.Empty;

        public string EconomyCardTitle =>
            HasActiveFilter ? string.Format(L("ECONOMY FLOW — {0}"), _activeReasonFilter) : L("ECONOMY FLOW");

        public ICommand DonutClickCommand =>
            _donutClickCommand ??= new RelayCommand(p => OnDonutClickAsync(p));

        public ICommand ClearAnalyticsFilterCommand =>
            _clearFilterCommand ??= new RelayCommand(_ => ApplyReasonFilterAsync(null));

        /// <summary>
        /// Handles a donut click (<c>RelayCommand</c> with the clicked <see cref="ChartPoint"/>
        /// list): toggles the Economy-flow payout chart between all payouts and the clicked source only — re-aggregated
        /// over the current range. Clearing restores the loaded series.
        /// </summary>
        private async Task OnDonutClickAsync(object param)
        {
            if (param is not IEnumerable<ChartPoint> points) return;
            ChartPoint? pt = points.FirstOrDefault();
            var reason = pt?.Context?.Series?.Name;
            // The "Other" slice is not a single source, so clicking it never applies a filter.
            if (string.IsNullOrEmpty(reason) || reason == "Other") return;
            // Clicking the slice that is already active clears the filter. Clicking any other
            // slice switches the filter to that source.
            await ApplyReasonFilterAsync(
                string.Equals(reason, _activeReasonFilter, StringComparison.Ordinal) ? null : reason);
        }

        private async Task ApplyReasonFilterAsync(string? reason)
        {
            // The filter label is updated before the async fetch. The chart is rebuilt only after
            // the override data has arrived.
            ActiveReasonFilter = reason;
            if (string.IsNullOrEmpty(reason))
                _economyOverride = null;
            else
            {
                var svc = App.Services?.GetService<CareerAnalyticsService>();
                if (svc != null)
                {
                    // Re-aggregates using the current range, so the filtered chart covers the same
                    // period as the chip that is selected.
                    var filtered = await svc.BuildEconomyByReasonAsync(_analyticsRangeDays, reason);
                    _economyOverride = filtered.ToList();
                }
            }
            // Rebuilding the chart and notifying must happen on the dispatcher because the await
            // above may resume off the UI thread.
            _ui.Invoke(() =>
            {
                BuildEconomyChart();
                OnChanged(nameof(HasEconomyData));
            });
        }

        /// <summary>Opens the closest-completion game: the main shell navigates to Games and selects that game.</summary>
        public ICommand OpenClosestGameCommand =>
            _openClosestGameCommand ??= new RelayCommand(p => OnOpenClosestGame(p as CloseToCompletionGame));

        private void OnOpenClosestGame(CloseToCompletionGame? row)
        {
            // Rows without a Source cannot be navigated to, so they are ignored.
            if (row?.Source == null) return;
            try
            {
                // Navigation only happens when the main window is a MainWindow. Any exception from
                // it is swallowed, so the command never fails.
                if (Application.Current?.MainWindow is MainWindow mw) mw.NavigateToPcGameAndSelect(row.Source);
            }
            catch { }
        }

        // ---- Library completion counts (shown in the hero stats) ----

        /// <summary>Library-wide count of completed games — shown in the hero stats (<c>N games</c>).</summary>
        public int CompletedGamesCount { get => _completedGamesCount; private set { if (_completedGamesCount != value) { _completedGamesCount = value; OnChanged(); } } }

        /// <summary>Count of 100%-completed games (subset of <see cref="CompletedGamesCount"/>) — shown in the hero stats (<c>{N} perfect</c>).</summary>
        public int PerfectGames { get => _perfectGames; private set { if (_perfectGames != value) { _perfectGames = value; OnChanged(); } } }

        private void InitCompletedCount()
        {
            try
            {
                _completedSvcForHero = App.Services?.GetService<EvmeRen.Services.Completion.CompletedGameService>();
                if (_completedSvcForHero == null) return;
                // The handler is stored in a field so that DisposeCompletedCount can unsubscribe
                // the same delegate instance. A fresh lambda at unsubscribe time would not match
                // and would leave the handler attached.
                _completedDataChangedHandler = (_, _) => RefreshCompletedGamesCount();
                _completedSvcForHero.DataChanged += _completedDataChangedHandler;
                // An initial refresh fills the counts at once instead of waiting for the first
                // DataChanged.
                RefreshCompletedGamesCount();
            }
            catch { /* best-effort: hero stat falls back to its default on failure */ }
        }

        /// <summary>
        /// Declared async void so it can run straight from the DataChanged event handler. The
        /// try/catch inside is what stops a failure from escaping, because nothing awaits this
        /// method.
        /// </summary>
        private async void RefreshCompletedGamesCount()
        {
            try
            {
                var svc = _completedSvcForHero;
                if (svc == null) return;
                var all = await svc.GetAllAsync();
                // A null result from GetAllAsync falls back to the service's cached completed
                // count. In that case the perfect count stays at 0, since there are no rows to
                // inspect.
                int count = all?.Count ?? svc.CachedCompletedCount;
                int perfect = 0;
                if (all != null) foreach (var g in all) if (g != null && g.HundredPercent) perfect++;
                // Both counts are set together on the UI thread, so each property raises its
                // change notification there. The setters only notify when the value actually
                // differs.
                _ui.Invoke(() => { CompletedGamesCount = count; PerfectGames = perfect; });
            }
            catch { /* best-effort: hero stat falls back to its default on failure */ }
        }

        private void DisposeCompletedCount()
        {
            // Unsubscribes only when both the service and the handler were captured. If
            // InitCompletedCount returned early, there is nothing to detach.
            try { if (_completedSvcForHero != null && _completedDataChangedHandler != null) _completedSvcForHero.DataChanged -= _completedDataChangedHandler; }
            catch { }
        }

        // ---- INotifyPropertyChanged ----
        public event PropertyChangedEventHandler? PropertyChanged;
        private void OnChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
