/*
 * Holds the LiveCharts series and axis arrays behind every chart on the stats page. Each cartesian
 * chart has a series array plus an X-axis and a Y-axis array, while the gauges and donuts keep
 * only a series array. Every field starts as System.Array.Empty, so a bound chart always gets a
 * non-null source and draws nothing until real data is assigned. Array.Empty hands back one
 * shared, cached zero-length instance for each element type, so these defaults cost no allocation
 * per field. A chart is refreshed by swapping in a new array.
 */
using System.Runtime.CompilerServices;
using LiveChartsCore;
using LiveChartsCore.Painting;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting.Effects;
using LiveChartsCore.Themes;
using SkiaSharp;

namespace EvmeRen.ViewModels.Pages
{
    public partial class CareerProfilePageViewModel
    {
        /// <summary>
        /// Gauge for the owned-versus-played ratio; a gauge has no axes, so no axis fields go with
        /// it.
        /// </summary>
        private ISeries[] _ownedPlayedGaugeSeries = System.Array.Empty<ISeries>();

        /// <summary>
        /// The economy chart is the first of the cartesian charts; each one keeps its series array
        /// next to its X and Y axis arrays.
        /// </summary>
        private ISeries[] _economySeries = System.Array.Empty<ISeries>();
        private Axis[] _economyXAxes = System.Array.Empty<Axis>();
        private Axis[] _economyYAxes = System.Array.Empty<Axis>();
        /// <summary>
        /// The earned, spent and platform donut charts are pie-style, so they have series arrays
        /// only.
        /// </summary>
        private ISeries[] _earnedDonutSeries = System.Array.Empty<ISeries>();
        private ISeries[] _spentDonutSeries = System.Array.Empty<ISeries>();
        private ISeries[] _platformDonutSeries = System.Array.Empty<ISeries>();
        private ISeries[] _genreBarSeries = System.Array.Empty<ISeries>();
        private Axis[] _genreXAxes = System.Array.Empty<Axis>();
        private Axis[] _genreYAxes = System.Array.Empty<Axis>();
        private ISeries[] _topGamesSeries = System.Array.Empty<ISeries>();
        private Axis[] _topGamesXAxes = System.Array.Empty<Axis>();
        private Axis[] _topGamesYAxes = System.Array.Empty<Axis>();
        private ISeries[] _growthSeries = System.Array.Empty<ISeries>();
        private Axis[] _growthXAxes = System.Array.Empty<Axis>();
        private Axis[] _growthYAxes = System.Array.Empty<Axis>();
        /// <summary>
        /// The achievement velocity chart draws the per-day AchievementVelocity points.
        /// </summary>
        private ISeries[] _achVelocitySeries = System.Array.Empty<ISeries>();
        private Axis[] _achVelocityXAxes = System.Array.Empty<Axis>();
        private Axis[] _achVelocityYAxes = System.Array.Empty<Axis>();
        private ISeries[] _sessionDistSeries = System.Array.Empty<ISeries>();
        private Axis[] _sessionDistXAxes = System.Array.Empty<Axis>();
        private Axis[] _sessionDistYAxes = System.Array.Empty<Axis>();
        private ISeries[] _hourRhythmSeries = System.Array.Empty<ISeries>();
        private Axis[] _hourRhythmXAxes = System.Array.Empty<Axis>();
        private Axis[] _hourRhythmYAxes = System.Array.Empty<Axis>();
        private ISeries[] _dowRhythmSeries = System.Array.Empty<ISeries>();
        private Axis[] _dowRhythmXAxes = System.Array.Empty<Axis>();
        private Axis[] _dowRhythmYAxes = System.Array.Empty<Axis>();
        /// <summary>
        /// Two more gauges, again with no axis arrays.
        /// </summary>
        private ISeries[] _achGaugeSeries = System.Array.Empty<ISeries>();
        private ISeries[] _backlogGaugeSeries = System.Array.Empty<ISeries>();
        /// <summary>
        /// Calendar heat map built from the ActivityHeat cells.
        /// </summary>
        private ISeries[] _activityCalendarSeries = System.Array.Empty<ISeries>();
        private Axis[] _activityCalendarXAxes = System.Array.Empty<Axis>();
        private Axis[] _activityCalendarYAxes = System.Array.Empty<Axis>();
        /// <summary>
        /// Day-of-week by hour grid built from the DowHour cells.
        /// </summary>
        private ISeries[] _dowHourSeries = System.Array.Empty<ISeries>();
        private Axis[] _dowHourXAxes = System.Array.Empty<Axis>();
        private Axis[] _dowHourYAxes = System.Array.Empty<Axis>();
    }
}
