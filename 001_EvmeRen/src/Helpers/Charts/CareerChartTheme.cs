/*
 * Builds LiveCharts series, axes and paints that share one dark-theme palette and one animation
 * setting. Each series factory copies the incoming values into a list, picks fill and stroke
 * paints through the paint helpers, and applies the shared AnimationsSpeed and Easing. Gauge and
 * GaugeBackground each produce a single-value pie series, and the second is marked as a fill
 * series. Nothing here holds mutable state, so every call returns new paint and series objects.
 */
using System.Collections.Generic;
using System.Linq;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using SkiaSharp;

namespace EvmeRen.Helpers.Charts
{
    /// <summary>
    /// Brand-aligned theme for Career Analytics charts.
    /// </summary>
    public static class CareerChartTheme
    {
        // ── Brand palette ───────────────────────────────────────────────────
        public static readonly SKColor Accent   = new(0x3F, 0xBF, 0x6F);
        public static readonly SKColor Gold     = new(0xFF, 0xD7, 0x00);
        public static readonly SKColor Flame    = new(0xFF, 0x8C, 0x42);
        public static readonly SKColor Danger   = new(0xE4, 0x5B, 0x5B);
        public static readonly SKColor Muted    = new(0x7C, 0x7C, 0x7C);
        public static readonly SKColor CrGreen  = new(0x00, 0xC8, 0x53); // CR climb
        public static readonly SKColor XpBlue   = new(0x22, 0xD3, 0xEE); // XP climb

        /// <summary>
        /// Colors for chart chrome rather than data: axis text, grid lines, tooltip and legend.
        /// </summary>
        public static readonly SKColor AxisLabel       = new(0x7C, 0x7C, 0x7C);
        public static readonly SKColor Separator       = new(0x1F, 0x1F, 0x1F);
        public static readonly SKColor TooltipBg       = new(0x11, 0x11, 0x11);
        public static readonly SKColor TooltipText     = new(0xE8, 0xE8, 0xE8);
        public static readonly SKColor LegendText      = new(0xB5, 0xB5, 0xB5);

        /// <summary>
        /// Holds the five brand data colors in a fixed order; CrGreen and XpBlue are not in it.
        /// </summary>
        public static IReadOnlyList<SKColor> SeriesPalette { get; } = new[]
        {
            Accent, Gold, Flame, Danger, Muted
        };

        /// <summary>
        /// Every series factory except GaugeBackground gives its series this 600 ms duration and
        /// the ExponentialOut curve, so charts animate in step.
        /// </summary>
        public static readonly System.TimeSpan AnimationsSpeed = System.TimeSpan.FromMilliseconds(600);
        public static readonly System.Func<float, float> Easing = EasingFunctions.ExponentialOut;

        /// <summary>
        /// Font size used for axis labels by CategoryAxis.
        /// </summary>
        private const float DefaultLabelSize = 11f;

        // ── Paint helpers ──────────────────────────────────────────────────
        public static SolidColorPaint Paint(SKColor color) => new(color);

        /// <summary>
        /// Sets the line width on a solid paint; Line and Step use it with 3f for both lines and
        /// point outlines.
        /// </summary>
        public static SolidColorPaint StrokePaint(SKColor color, float thickness) =>
            new(color) { StrokeThickness = thickness };

        /// <summary>
        /// Keeps the color's red, green and blue and replaces its alpha; the default 0x33 is 51 of
        /// 255, about 20% opacity, so area fills sit faintly under their line.
        /// </summary>
        public static SolidColorPaint GlowFill(SKColor color, byte alpha = 0x33) =>
            new(new SKColor(color.Red, color.Green, color.Blue, alpha));

        public static SolidColorPaint LabelPaint() => new(AxisLabel);
        /// <summary>
        /// Uses its own 0x1A gray at half-pixel width rather than the Separator field (0x1F), which
        /// GaugeBackground uses.
        /// </summary>
        public static SolidColorPaint SeparatorPaint() => new(new SKColor((byte)0x1A, (byte)0x1A, (byte)0x1A))
        {
            StrokeThickness = 0.5f
        };

        public static SolidColorPaint TooltipBgPaint() => new(TooltipBg);
        public static SolidColorPaint TooltipTextPaint() => new(TooltipText);
        public static SolidColorPaint LegendTextPaint() => new(LegendText);

        // ── Common axis factory ────────────────────────────────────────────
        public static Axis CategoryAxis(string? name = null, System.Func<double, string>? labeler = null)
        {
            // The axis name gets a paint only when a name is given, so an unnamed axis draws no
            // title.
            var axis = new Axis
            {
                LabelsPaint = LabelPaint(),
                SeparatorsPaint = SeparatorPaint(),
                TextSize = DefaultLabelSize,
                NamePaint = name != null ? LabelPaint() : null,
                Name = name,
            };
            // Only replaces the axis's own labeler when a custom one is passed.
            if (labeler != null) axis.Labeler = labeler;
            return axis;
        }

        // ── Line series ────────────────────────────────────────────────────
        public static LineSeries<T> Line<T>(IEnumerable<T> values, SKColor color, string? name = null, bool area = true)
        {
            // ToList snapshots the values, so a lazy sequence is enumerated once and later changes
            // to the source do not reach the chart. Points are 6-unit dots filled and outlined in
            // the line color; with area true, the region under the line gets the 20% glow fill.
            return new LineSeries<T>
            {
                Values = values.ToList(),
                Name = name,
                Stroke = StrokePaint(color, 3f),
                Fill = area ? GlowFill(color, 0x33) : null,
                GeometryStroke = StrokePaint(color, 3f),
                GeometryFill = Paint(color),
                GeometrySize = 6,
                LineSmoothness = 0.55,
                AnimationsSpeed = AnimationsSpeed,
                EasingFunction = Easing,
            };
        }

        /// <summary>
        /// Step lines draw no fill and no point markers: geometry size is 0 and both geometry
        /// paints are null.
        /// </summary>
        public static StepLineSeries<T> Step<T>(IEnumerable<T> values, SKColor color, string? name = null)
        {
            return new StepLineSeries<T>
            {
                Values = values.ToList(),
                Name = name,
                Stroke = StrokePaint(color, 3f),
                Fill = null,
                GeometrySize = 0,
                GeometryStroke = null,
                GeometryFill = null,
                AnimationsSpeed = AnimationsSpeed,
                EasingFunction = Easing,
            };
        }

        // ── Bar series ─────────────────────────────────────────────────────
        public static StackedColumnSeries<T> StackedColumn<T>(IEnumerable<T> values, SKColor color, string? name = null, string stackGroup = "0")
        {
            // StackGroup takes the string's hash code, so series created with equal stackGroup
            // strings get the same number and stack together; the default "0" puts all such series
            // in one stack. String hash codes can differ between runs, so only equality matters.
            return new StackedColumnSeries<T>
            {
                Values = values.ToList(),
                Name = name,
                Fill = Paint(color),
                Stroke = null,
                StackGroup = stackGroup.GetHashCode(),
                AnimationsSpeed = AnimationsSpeed,
                EasingFunction = Easing,
            };
        }

        /// <summary>
        /// Plain solid columns without outlines, in the series color.
        /// </summary>
        public static ColumnSeries<T> Column<T>(IEnumerable<T> values, SKColor color, string? name = null)
        {
            return new ColumnSeries<T>
            {
                Values = values.ToList(),
                Name = name,
                Fill = Paint(color),
                Stroke = null,
                AnimationsSpeed = AnimationsSpeed,
                EasingFunction = Easing,
            };
        }

        public static RowSeries<T> Row<T>(IEnumerable<T> values, SKColor color, string? name = null)
        {
            return new RowSeries<T>
            {
                Values = values.ToList(),
                Name = name,
                Fill = Paint(color),
                Stroke = null,
                AnimationsSpeed = AnimationsSpeed,
                EasingFunction = Easing,
            };
        }

        // ── Pie / Gauge ────────────────────────────────────────────────────
        public static PieSeries<T> Pie<T>(IEnumerable<T> values, SKColor color, string? name = null, double innerRadius = 55)
        {
            // InnerRadius defaults to 55, which leaves a hole in the middle and draws a donut
            // instead of a full pie.
            return new PieSeries<T>
            {
                Values = values.ToList(),
                Name = name,
                Fill = Paint(color),
                Stroke = null,
                InnerRadius = innerRadius,
                AnimationsSpeed = AnimationsSpeed,
                EasingFunction = Easing,
            };
        }

        /// <summary>
        /// Wraps the one value in a single-element array; MaxRadialColumnWidth caps the ring's
        /// thickness at 18 by default.
        /// </summary>
        public static PieSeries<double> Gauge(double value, SKColor color, double maxRadialColumnWidth = 18)
        {
            return new PieSeries<double>
            {
                Values = new[] { value },
                Fill = Paint(color),
                Stroke = null,
                MaxRadialColumnWidth = maxRadialColumnWidth,
                AnimationsSpeed = AnimationsSpeed,
                EasingFunction = Easing,
            };
        }

        /// <summary>
        /// Draws the remaining amount in the Separator color as a fill series. It sets no animation
        /// speed or easing, so it does not use the shared 600 ms timing.
        /// </summary>
        public static PieSeries<double> GaugeBackground(double remaining, double maxRadialColumnWidth = 18)
        {
            return new PieSeries<double>
            {
                Values = new[] { remaining },
                Fill = Paint(Separator),
                Stroke = null,
                MaxRadialColumnWidth = maxRadialColumnWidth,
                IsFillSeries = true,
            };
        }
    }
}
