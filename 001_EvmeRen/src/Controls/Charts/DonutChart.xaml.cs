/*
 * Draws a donut chart on DonutCanvas, with a legend, from the ChartSlice items bound to
 * ItemsSource. Rebuild keeps only slices with a positive Value and sums them. It lays out one
 * wedge per slice clockwise from 12 o'clock, each with a sweep proportional to Value/total, then
 * covers the centre with a hole holding the rounded total and a translated label. Legend rows show
 * each slice's own Percent and its truncated Value. Rebuild runs when ItemsSource is replaced, on
 * Loaded, on font-scale changes and on language changes; the font-scale subscription lives only
 * between Loaded and Unloaded.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using EvmeRen.Helpers.Charts;
using EvmeRen.Helpers.Localization;
using EvmeRen.Services.Core;

namespace EvmeRen.Controls.Charts;

/// <summary>
/// Donut chart drawn straight onto a Canvas — no chart library. Inputs are already
/// grouped/percentaged by the caller (see <see cref="ChartSlice"/>), so the control is a
/// dumb renderer: percent→degrees arcs + inner hole + total/legend.
/// </summary>
public partial class DonutChart : UserControl
{
    // Geometry: arcs are drawn with Path+ArcSegment so a <360° slice gets crisp circular
    // edges. Outer radius 80, hole radius 50.
    private const double R = 80, InnerR = 50;

    /// <summary>
    /// The Hole brush is also the fallback fill for slices whose Color is null, so such a slice
    /// takes the hole's colour.
    /// </summary>
    private static readonly Brush Hole = Frozen("#141414");
    private static readonly Brush TotalText = Frozen("#FFFFFF");
    private static readonly Brush SubText = Frozen("#7C7C7C");
    private static readonly Brush LegendText = Frozen("#B5B5B5");

    public static readonly DependencyProperty ItemsSourceProperty =
        DependencyProperty.Register(nameof(ItemsSource), typeof(IEnumerable), typeof(DonutChart),
            new PropertyMetadata(null, (d, _) => ((DonutChart)d).Rebuild()));

    public IEnumerable? ItemsSource
    {
        get => (IEnumerable?)GetValue(ItemsSourceProperty);
        set => SetValue(ItemsSourceProperty, value);
    }

    public DonutChart()
    {
        InitializeComponent();
        // Subscribing on Loaded and unsubscribing on Unloaded stops the singleton service's event
        // from holding this control after it leaves the tree. Each load and unload pair leaves at
        // most one handler attached.
        Loaded += (_, _) => { Rebuild(); FontScaleService.Instance.ScaleChanged += OnScaleChanged; };
        Unloaded += (_, _) => FontScaleService.Instance.ScaleChanged -= OnScaleChanged;
        // A language change rebuilds the chart so that the TOTAL caption is translated again.
        LocalizationRefresh.OnLanguageChanged(this, Rebuild);
    }

    private void OnScaleChanged() => Rebuild();

    private static Brush Frozen(string hex)
    {
        var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        b.Freeze();
        return b;
    }

    private List<ChartSlice> Items()
    {
        var list = new List<ChartSlice>();
        if (ItemsSource != null)
            foreach (var o in ItemsSource)
                if (o is ChartSlice s && s.Value > 0) list.Add(s);
        return list;
    }

    private void Rebuild()
    {
        if (DonutCanvas == null) return;
        DonutCanvas.Children.Clear();
        Legend.Children.Clear();
        var items = Items();
        bool empty = items.Count == 0;
        EmptyText.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
        ContentGrid.Visibility = empty ? Visibility.Collapsed : Visibility.Visible;
        if (empty) return;

        double total = 0;
        foreach (var s in items) total += s.Value;
        // This guard stops a division by zero if the positive values still sum to zero or less.
        if (total <= 0) return;

        // The centre sits at R + 5 on both axes, so the outer disc spans 5 to 165.
        double cx = 85, cy = 85; // canvas center; R=80 leaves a 5px margin
        double a0 = -90;         // 12 o'clock
        foreach (var s in items)
        {
            // Values of 30 and 10 give a total of 40. The first sweep is 270°, from -90 to 180,
            // and the second is 90°, from 180 to 270.
            double sweep = 360 * (s.Value / total);
            // When one slice holds all the value, the arc's start and end points coincide and
            // ArcSegment would draw nothing. The slightly lowered threshold also catches
            // floating-point rounding just under 360.
            if (sweep >= 359.999)
            {
                // A full-sweep arc is degenerate — draw the slice as a full disc.
                var ring = new Ellipse { Width = R * 2, Height = R * 2, Fill = s.Color ?? Hole };
                Canvas.SetLeft(ring, cx - R); Canvas.SetTop(ring, cy - R);
                DonutCanvas.Children.Add(ring);
            }
            else
            {
                DonutCanvas.Children.Add(Wedge(cx, cy, a0, a0 + sweep, s.Color ?? Hole));
            }
            // Angles accumulate, so each wedge starts where the previous one ended.
            a0 += sweep;
        }

        // Inner hole (matches the page panel color so it reads as a donut, not a filled circle).
        var hole = new Ellipse { Width = InnerR * 2, Height = InnerR * 2, Fill = Hole };
        Canvas.SetLeft(hole, cx - InnerR); Canvas.SetTop(hole, cy - InnerR);
        DonutCanvas.Children.Add(hole);

        var big = new TextBlock
        {
            Text = ((int)System.Math.Round(total)).ToString(CultureInfo.InvariantCulture),
            FontSize = FontScaleService.Scaled(22), FontWeight = FontWeights.Bold,
            Foreground = TotalText, FontFamily = new FontFamily("Segoe UI")
        };
        // Measuring with unlimited space yields DesiredSize, which centres each text horizontally;
        // the vertical offsets of -18 and +8 are fixed rather than measured.
        big.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        Canvas.SetLeft(big, cx - big.DesiredSize.Width / 2);
        Canvas.SetTop(big, cy - 18);
        DonutCanvas.Children.Add(big);
        var small = new TextBlock
        {
            Text = LocalizationManager.Tr("TOTAL"), FontSize = FontScaleService.Scaled(9), FontWeight = FontWeights.Bold,
            Foreground = SubText, FontFamily = new FontFamily("Segoe UI")
        };
        small.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        Canvas.SetLeft(small, cx - small.DesiredSize.Width / 2);
        Canvas.SetTop(small, cy + 8);
        DonutCanvas.Children.Add(small);

        foreach (var s in items)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
            row.Children.Add(new Border
            {
                Width = 10, Height = 10, CornerRadius = new CornerRadius(2),
                Background = s.Color ?? Hole, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            });
            row.Children.Add(new TextBlock
            {
                Text = s.Label, FontSize = FontScaleService.Scaled(12), Foreground = LegendText,
                FontFamily = new FontFamily("Segoe UI"), VerticalAlignment = VerticalAlignment.Center,
                MaxWidth = 200, TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = s.Label
            });
            row.Children.Add(new TextBlock
            {
                Text = $"   {s.Percent:0.0}% · {(int)s.Value}", FontSize = FontScaleService.Scaled(11), Foreground = SubText,
                FontFamily = new FontFamily("Segoe UI"), VerticalAlignment = VerticalAlignment.Center
            });
            Legend.Children.Add(row);
        }
    }

    /// <summary>
    /// Builds a closed pie slice: from the centre, a line to the start angle on the outer circle,
    /// then a clockwise arc to the end angle. Angles are in degrees measured from +x, and because
    /// screen y grows downward, -90 is straight up and increasing angles turn clockwise.
    /// </summary>
    private Path Wedge(double cx, double cy, double a0Deg, double a1Deg, Brush fill)
    {
        double a0 = a0Deg * System.Math.PI / 180.0, a1 = a1Deg * System.Math.PI / 180.0;
        var start = new Point(cx + R * System.Math.Cos(a0), cy + R * System.Math.Sin(a0));
        var end = new Point(cx + R * System.Math.Cos(a1), cy + R * System.Math.Sin(a1));
        // The large-arc flag makes WPF take the longer of the two possible arcs when the sweep
        // exceeds 180°, as for a 270° slice.
        bool large = (a1Deg - a0Deg) > 180;
        var figure = new PathFigure { StartPoint = new Point(cx, cy), IsClosed = true };
        figure.Segments.Add(new LineSegment(start, true));
        figure.Segments.Add(new ArcSegment(end, new Size(R, R), 0, large,
            SweepDirection.Clockwise, true));
        var geo = new PathGeometry();
        geo.Figures.Add(figure);
        return new Path { Data = geo, Fill = fill };
    }
}
