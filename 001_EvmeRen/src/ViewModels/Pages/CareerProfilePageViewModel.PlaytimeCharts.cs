/*
 * Turns the page's playtime, progression, rhythm, completion and activity data into LiveCharts
 * series and axis arrays that the view binds per chart. Each Build method reads the data
 * properties, fills every chart's series, X-axis and Y-axis properties together, and then raises
 * OnChanged for the computed flags that depend on that data. When a chart has no data, its arrays
 * are set to empty rather than left holding the previous chart. Colours, axes and series shapes
 * all come from CareerChartTheme, so this partial class only decides the values, labels and their
 * order.
 */
using System.ComponentModel;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Charts;
using EvmeRen.Models.Playtime;
using LiveChartsCore;
using LiveChartsCore.Measure;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.Defaults;
using LiveChartsCore.Kernel.Sketches;
using LiveChartsCore.SkiaSharpView.VisualElements;
using LiveChartsCore.SkiaSharpView.Painting;
using SkiaSharp;

namespace EvmeRen.ViewModels.Pages;

/// <summary>
/// Backs the Career &amp; Profile page. Builds the LiveCharts models for the
/// playtime breakdowns (platform donut, genre bars, top games), the growth
/// and achievement-velocity charts, the play-rhythm histograms, the
/// completion gauges and the activity heatmaps.
/// </summary>
public sealed partial class CareerProfilePageViewModel
    : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// Builds the playtime LiveCharts models. Platform is a donut built with
    /// <see cref="EarnedPalette"/>; genre and top games are horizontal rows
    /// whose category labels sit on the Y axis.
    /// </summary>
    private void BuildPlaytimeCharts()
    {
        // The platform data is passed as (label, hours) pairs with EarnedPalette. HasPlatformData
        // is computed elsewhere, so it is re-announced here for the view to re-read it.
        PlatformDonutSeries = BuildDonut(PlaytimeByPlatform.Select(p => (p.Label, p.Hours)), EarnedPalette);
        OnChanged(nameof(HasPlatformData));

        // The genre list is materialised once, so the count check and both Selects read the same
        // snapshot. Value i and label i therefore stay paired.
        var g = PlaytimeByGenre.ToList();
        // With no genres, the series and both axes are all emptied together, so the view never
        // shows an axis with no bars or a stale set of bars.
        if (g.Count == 0)
        {
            GenreBarSeries = System.Array.Empty<ISeries>();
            GenreXAxes = System.Array.Empty<Axis>();
            GenreYAxes = System.Array.Empty<Axis>();
        }
        else
        {
            GenreBarSeries =
            [
                CareerChartTheme.Row(g.Select(x => x.Hours).ToList(), CareerChartTheme.Flame, L("Hours"))
            ];
            // The X axis carries the hour values. Because the rows are horizontal, the genre names
            // go on the Y axis instead.
            GenreXAxes =
            [
                CareerChartTheme.CategoryAxis()
            ];
            var genreAxis = CareerChartTheme.CategoryAxis();
            // The labels come from the same list and in the same order as the row values.
            // Reordering one without the other would put each name against the wrong bar.
            genreAxis.Labels = g.Select(x => x.Label).ToList();
            GenreYAxes =
            [
                genreAxis
            ];
        }
        OnChanged(nameof(HasGenreData));

        var t = TopGames.ToList();
        if (t.Count == 0)
        {
            TopGamesSeries = System.Array.Empty<ISeries>();
            TopGamesXAxes = System.Array.Empty<Axis>();
            TopGamesYAxes = System.Array.Empty<Axis>();
        }
        else
        {
            // The games are sorted ascending by Value, and OrderBy keeps ties in input order. For
            // example, 5, 12 and 3 become 3, 5 and 12. Both the row values and the names below are
            // taken from this ordered list.
            var ordered = t.OrderBy(it => it.Value).ToList();
            TopGamesSeries =
            [
                CareerChartTheme.Row(ordered.Select(it => it.Value).ToList(), CareerChartTheme.Accent, L("Count"))
            ];
            TopGamesXAxes =
            [
                CareerChartTheme.CategoryAxis()
            ];
            var gamesAxis = CareerChartTheme.CategoryAxis();
            gamesAxis.Labels = ordered.Select(it => it.Name).ToList();
            TopGamesYAxes =
            [
                gamesAxis
            ];
        }
        OnChanged(nameof(HasTopGames));
    }

    // ---- Playtime Journal bindings --- Growth and achievement velocity ---
    // Every chart holds a full ISeries[] (not just one series) so the view
    // binds a single Series="{Binding ...Series}" / XAxes / YAxes trio per
    // chart, regardless of whether that chart has one line or two.
    public ISeries[] GrowthSeries
    {
        get => _growthSeries;
        // The setter stores the array and calls OnChanged on every assignment, even when the same
        // array is assigned again. All the chart properties below follow this pattern.
        private set { _growthSeries = value; OnChanged(); }
    }
    public Axis[] GrowthXAxes
    {
        get => _growthXAxes;
        private set { _growthXAxes = value; OnChanged(); }
    }
    public Axis[] GrowthYAxes
    {
        get => _growthYAxes;
        private set { _growthYAxes = value; OnChanged(); }
    }
    /// <summary>
    /// This flag is true when any of XP, Game Score or cumulative CR has at least one day.
    /// </summary>
    public bool HasGrowthData => XpByDay.Count > 0 || GsByDay.Count > 0 || CrCumulativeByDay.Count > 0;

    public ISeries[] AchVelocitySeries
    {
        get => _achVelocitySeries;
        private set { _achVelocitySeries = value; OnChanged(); }
    }
    public Axis[] AchVelocityXAxes
    {
        get => _achVelocityXAxes;
        private set { _achVelocityXAxes = value; OnChanged(); }
    }
    public Axis[] AchVelocityYAxes
    {
        get => _achVelocityYAxes;
        private set { _achVelocityYAxes = value; OnChanged(); }
    }
    /// <summary>
    /// This flag depends only on the count of AchievementVelocity. BuildProgressionCharts
    /// re-announces it after rebuilding the velocity chart.
    /// </summary>
    public bool HasAchVelocity => AchievementVelocity.Count > 0;

    // ---- Playtime Journal bindings --- Play Rhythm ---
    public ISeries[] SessionDistSeries
    {
        get => _sessionDistSeries;
        private set { _sessionDistSeries = value; OnChanged(); }
    }
    public Axis[] SessionDistXAxes
    {
        get => _sessionDistXAxes;
        private set { _sessionDistXAxes = value; OnChanged(); }
    }
    public Axis[] SessionDistYAxes
    {
        get => _sessionDistYAxes;
        private set { _sessionDistYAxes = value; OnChanged(); }
    }
    public ISeries[] HourRhythmSeries
    {
        get => _hourRhythmSeries;
        private set { _hourRhythmSeries = value; OnChanged(); }
    }
    public Axis[] HourRhythmXAxes
    {
        get => _hourRhythmXAxes;
        private set { _hourRhythmXAxes = value; OnChanged(); }
    }
    public Axis[] HourRhythmYAxes
    {
        get => _hourRhythmYAxes;
        private set { _hourRhythmYAxes = value; OnChanged(); }
    }
    public ISeries[] DowRhythmSeries
    {
        get => _dowRhythmSeries;
        private set { _dowRhythmSeries = value; OnChanged(); }
    }
    public Axis[] DowRhythmXAxes
    {
        get => _dowRhythmXAxes;
        private set { _dowRhythmXAxes = value; OnChanged(); }
    }
    public Axis[] DowRhythmYAxes
    {
        get => _dowRhythmYAxes;
        private set { _dowRhythmYAxes = value; OnChanged(); }
    }
    /// <summary>
    /// This flag reflects whether the play-patterns field is set. The rhythm builder below branches
    /// on the same field.
    /// </summary>
    public bool HasPlayPatterns => _playPatterns is not null;

    private void BuildPlayRhythmCharts()
    {
        // The pattern match both tests for null and binds the value to a local. The rest of the
        // method reads patterns from that local only.
        if (_playPatterns is not { } patterns)
        {
            SessionDistSeries = System.Array.Empty<ISeries>();
            HourRhythmSeries  = System.Array.Empty<ISeries>();
            DowRhythmSeries   = System.Array.Empty<ISeries>();
            return;
        }

        // Each bucket becomes a display label. Any bucket not matched by the chain falls through
        // to the "< 30 min" label. The array index matches the order of SessionDistribution, which
        // the labeler below relies on.
        var distLabels = patterns.SessionDistribution
            .Select(b => b.Bucket == PlayPatterns.SessionLengthBucket.SixPlus ? L("6+ hr") :
                         b.Bucket == PlayPatterns.SessionLengthBucket.FiveToSix ? L("5–6 hr") :
                         b.Bucket == PlayPatterns.SessionLengthBucket.FourToFive ? L("4–5 hr") :
                         b.Bucket == PlayPatterns.SessionLengthBucket.ThreeToFour ? L("3–4 hr") :
                         b.Bucket == PlayPatterns.SessionLengthBucket.TwoToThree ? L("2–3 hr") :
                         b.Bucket == PlayPatterns.SessionLengthBucket.OneToTwo ? L("1–2 hr") :
                         b.Bucket == PlayPatterns.SessionLengthBucket.ThirtyMinToOne ? L("30 min–1 hr") :
                         L("< 30 min"))
            .ToArray();
        SessionDistSeries =
        [
            CareerChartTheme.Column(patterns.SessionDistribution.Select(b => (double)b.Count).ToList(),
                CareerChartTheme.Accent, name: L("Sessions"))
        ];
        // The axis position is truncated to an int index. At v = 2 the axis shows distLabels[2],
        // and at v = -1 or v = distLabels.Length it shows an empty string rather than throwing.
        SessionDistXAxes = [CareerChartTheme.CategoryAxis(labeler: v => v >= 0 && v < distLabels.Length ? distLabels[(int)v] : "")];
        SessionDistYAxes = [CareerChartTheme.CategoryAxis()];

        var hourValues = patterns.HourHistogram.Select(v => (double)v).ToList();
        HourRhythmSeries =
        [
            CareerChartTheme.Column(hourValues, CareerChartTheme.Accent, name: L("Active min"))
        ];
        // Positions are formatted as two-digit numbers, so v = 7 shows "07". The label is simply
        // the column position.
        HourRhythmXAxes = [CareerChartTheme.CategoryAxis(labeler: v => $"{(int)v:00}")];
        HourRhythmYAxes = [CareerChartTheme.CategoryAxis()];

        // WeekdayLabels builds a new array on each access. It is read once here, so the labeler
        // and its bounds check use the same array, with Sun at index 0.
        var dowLabels = WeekdayLabels;
        var dowValues = patterns.DayOfWeekHistogram.Select(v => (double)v).ToList();
        DowRhythmSeries =
        [
            CareerChartTheme.Column(dowValues, CareerChartTheme.Gold, name: L("Active min"))
        ];
        DowRhythmXAxes = [CareerChartTheme.CategoryAxis(labeler: v => v >= 0 && v < dowLabels.Length ? dowLabels[(int)v] : "")];
        DowRhythmYAxes = [CareerChartTheme.CategoryAxis()];
    }

    // ---- Playtime Journal bindings --- Completion gauges ---
    public ISeries[] AchGaugeSeries
    {
        get => _achGaugeSeries;
        private set { _achGaugeSeries = value; OnChanged(); }
    }
    public ISeries[] BacklogGaugeSeries
    {
        get => _backlogGaugeSeries;
        private set { _backlogGaugeSeries = value; OnChanged(); }
    }
    /// <summary>
    /// The percentage uses Math.Round's default to-even rounding, so 7 of 9 gives 77.78 and rounds
    /// to 78, while 12.5 rounds to 12. It returns 0 when no games have been added. Unlike the
    /// gauge, the value is not clamped.
    /// </summary>
    public int BacklogPercent => TotalGamesAdded > 0
        ? (int)System.Math.Round(100.0 * BacklogCompleted / TotalGamesAdded) : 0;

    /// <summary>
    /// Shared by the "over time" charts — converts per-day values (Day/Value
    /// from the model) into the double-based ObservablePoint axis the
    /// renderer needs, relative to baseDate so the plot stays numerically
    /// small regardless of how far back history goes.
    /// </summary>
    private static System.Collections.Generic.List<ObservablePoint> Pts(
        IEnumerable<TimeSeriesPoint> series, System.DateTime baseDate)
        => series.Select(p => new ObservablePoint((p.Day.Date - baseDate).TotalDays, p.Value)).ToList();

    private void BuildProgressionCharts()
    {
        // XP/Game Score/CR cumulative share one x-axis (position = days since
        // the earliest date present across all series). Level uses the same
        // base date and shares this X axis too, but on a separate Y axis at
        // the end side, because its value range differs widely from
        // XP/Score — sharing a single Y axis would flatten the level line.
        var xp = XpByDay.ToList();
        var gs = GsByDay.ToList();
        var cr = CrCumulativeByDay.ToList();
        var lvl = LevelByDay.ToList();

        // The base date is taken across all four series, including Level. That lets every line,
        // and the step line, share one X axis with the same day positions.
        var allDays = xp.Concat(gs).Concat(cr).Concat(lvl).Select(p => p.Day.Date).ToList();
        if (allDays.Count == 0)
        {
            GrowthSeries = System.Array.Empty<ISeries>();
            GrowthXAxes = System.Array.Empty<Axis>();
            GrowthYAxes = System.Array.Empty<Axis>();
        }
        else
        {
            var baseDate = allDays.Min();
            var series = new System.Collections.Generic.List<ISeries>();
            // Only series that have points are added, always in the order XP, Game Score, CR,
            // Level. An empty source adds no legend entry.
            if (xp.Count > 0)  series.Add(CareerChartTheme.Line(Pts(xp, baseDate),  CareerChartTheme.XpBlue, L("XP"), false));
            if (gs.Count > 0)  series.Add(CareerChartTheme.Line(Pts(gs, baseDate),  CareerChartTheme.Gold,   L("Game Score"), false));
            if (cr.Count > 0)  series.Add(CareerChartTheme.Line(Pts(cr, baseDate),  CareerChartTheme.CrGreen, L("CR (cumulative)"), false));
            if (lvl.Count > 0)
            {
                var step = CareerChartTheme.Step(Pts(lvl, baseDate), CareerChartTheme.Muted, L("Level"));
                // ScalesYAt is an index into GrowthYAxes, so that array must stay in the order
                // [yXp, yLvl]. Swapping them would scale Level against the XP axis.
                step.ScalesYAt = 1;
                series.Add(step);
            }
            GrowthSeries =  [.. series];

            var xa = CareerChartTheme.CategoryAxis();
            // The labeler turns a day offset back into a date, so d = 3 shows the day and month
            // three days after baseDate.
            xa.Labeler = d => DateDisplayHelper.DayMonth(baseDate.AddDays(d));
            var yXp = CareerChartTheme.CategoryAxis(L("XP / GS / CR"));
            var yLvl = CareerChartTheme.CategoryAxis(L("Level"));
            yLvl.Position = LiveChartsCore.Measure.AxisPosition.End;
            GrowthXAxes = [xa];
            GrowthYAxes = [yXp, yLvl];
        }
        OnChanged(nameof(HasGrowthData));

        // Achievement velocity — a column chart, not a line (discrete
        // unlock bursts, not a continuous level):
        var vel = AchievementVelocity.ToList();
        if (vel.Count == 0)
        {
            AchVelocitySeries = System.Array.Empty<ISeries>();
            AchVelocityXAxes  = System.Array.Empty<Axis>();
            AchVelocityYAxes  = System.Array.Empty<Axis>();
        }
        else
        {
            // Velocity uses its own earliest date as its base. Its x positions are therefore not
            // comparable with those on the growth chart.
            var baseV = vel.Min(p => p.Day.Date);
            AchVelocitySeries = [CareerChartTheme.Column(Pts(vel, baseV), CareerChartTheme.Accent, L("Unlocks"))];
            var xa = CareerChartTheme.CategoryAxis();
            xa.Labeler = d => DateDisplayHelper.DayMonth(baseV.AddDays(d));
            AchVelocityXAxes = [xa];
            AchVelocityYAxes = [CareerChartTheme.CategoryAxis()];
        }
        OnChanged(nameof(HasAchVelocity));
    }

    private void BuildProgressionGauges()
    {
        // Achievement progress over remaining — accent colour.
        AchGaugeSeries = BuildGauge(UnlockedAchievements, TotalAchievements, CareerChartTheme.Accent);
        // Backlog completion — gold.
        BacklogGaugeSeries = BuildGauge(BacklogCompleted, TotalGamesAdded, CareerChartTheme.Gold);

        // Both percentages are computed properties, so they are re-announced after the gauges are
        // rebuilt.
        OnChanged(nameof(AchievementPercent));
        OnChanged(nameof(BacklogPercent));
    }

    private static ISeries[] BuildGauge(double value, double max, SkiaSharp.SKColor color)
    {
        // A zero or negative max returns no series, so the gauge is not drawn at all.
        if (max <= 0) return System.Array.Empty<ISeries>();
        // The value is kept between 0 and max. With value 50 and max 40, the slices become 40 and
        // 0; a negative value becomes 0.
        value = System.Math.Clamp(value, 0, max);
        const double thickness = 18;
        // The gauge is drawn as two slices that always add up to max: the filled value and the
        // remaining background. For example, value 30 and max 40 give slices of 30 and 10.
        return
        [
            CareerChartTheme.Gauge(value, color, thickness),
            CareerChartTheme.GaugeBackground(max - value, thickness)
        ];
    }

    // ---- Playtime Journal bindings --- Activity ---
    public ISeries[] ActivityCalendarSeries
    {
        get => _activityCalendarSeries;
        private set { _activityCalendarSeries = value; OnChanged(); }
    }
    public Axis[] ActivityCalendarXAxes
    {
        get => _activityCalendarXAxes;
        private set { _activityCalendarXAxes = value; OnChanged(); }
    }
    public Axis[] ActivityCalendarYAxes
    {
        get => _activityCalendarYAxes;
        private set { _activityCalendarYAxes = value; OnChanged(); }
    }
    /// <summary>
    /// This flag reports whether ActivityHeat has any entries.
    /// </summary>
    public bool HasActivityHeat => ActivityHeat.Count > 0;

    public ISeries[] DowHourSeries
    {
        get => _dowHourSeries;
        private set { _dowHourSeries = value; OnChanged(); }
    }
    public Axis[] DowHourXAxes
    {
        get => _dowHourXAxes;
        private set { _dowHourXAxes = value; OnChanged(); }
    }
    public Axis[] DowHourYAxes
    {
        get => _dowHourYAxes;
        private set { _dowHourYAxes = value; OnChanged(); }
    }
    /// <summary>
    /// This flag reports whether DowHour has any entries.
    /// </summary>
    public bool HasDowHour => DowHour.Count > 0;

    /// <summary>
    /// A new array is built on each access. Index 0 is Sun and index 6 is Sat.
    /// </summary>
    private static string[] WeekdayLabels => [L("Sun"), L("Mon"), L("Tue"), L("Wed"), L("Thu"), L("Fri"), L("Sat")];
    /// <summary>
    /// This returns three colour stops ordered from low to high intensity, and builds a new array
    /// on each call.
    /// </summary>
    private static LiveChartsCore.Drawing.LvcColor[] HeatRamp() =>
    [
        new(31, 31, 31),     // cool/low
        new(46, 110, 71),
        new(63, 191, 111)    // hot/high
    ];
}
