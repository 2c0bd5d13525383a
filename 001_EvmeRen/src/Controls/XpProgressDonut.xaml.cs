using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using EvmeRen.Resources.Converters;

namespace EvmeRen.Controls;

/// <summary>
/// Circular progress gauge for the MyStats header: a faint full-circle
/// track with a top-anchored arc filled to Percent, and a centred "%" readout in
/// the player's Level accent. Pure visual — the owner supplies percent + level.
///
/// The arc is drawn with a dashed-stroke Ellipse rotated -90deg so the dash starts
/// at 12 o'clock. Percent arc sweeps CLOCKWISE (with -90deg rotation, dash-offset 0
/// sits at 12 o'clock and consumes dashes toward the right). To inset the visible
/// arc from the canvas, each ellipse Margin = Thickness/2 so the OUTER EDGE of the
/// stroke is flush with the declared Size.
/// </summary>
public partial class XpProgressDonut : UserControl
{
    public static readonly DependencyProperty PercentProperty =
        DependencyProperty.Register(nameof(Percent), typeof(double), typeof(XpProgressDonut),
            new PropertyMetadata(0.0, OnPercentChanged));

    public static readonly DependencyProperty SizeProperty =
        DependencyProperty.Register(nameof(Size), typeof(double), typeof(XpProgressDonut),
            new PropertyMetadata(104.0, OnVisualChanged));

    public static readonly DependencyProperty ThicknessProperty =
        DependencyProperty.Register(nameof(Thickness), typeof(double), typeof(XpProgressDonut),
            new PropertyMetadata(11.0, OnVisualChanged));

    public static readonly DependencyProperty LevelProperty =
        DependencyProperty.Register(nameof(Level), typeof(int), typeof(XpProgressDonut),
            new PropertyMetadata(0, OnVisualChanged));

    // Optional in-centre "NN%" readout. Default true shows the percentage inside
    // the ring; owners that show the percentage elsewhere set this false.
    public static readonly DependencyProperty ShowPercentTextProperty =
        DependencyProperty.Register(nameof(ShowPercentText), typeof(bool), typeof(XpProgressDonut),
            new PropertyMetadata(true, OnVisualChanged));

    // Cached once per geometry pass — the full-circle circumference expressed in
    // stroke-thickness units (the unit StrokeDashArray is measured in).
    private double _totalUnits;
    private bool _geometryReady;

    public XpProgressDonut()
    {
        InitializeComponent();
        // Loaded re-draws once the ellipses are placed in their final layout, so a
        // Percent set before Loaded still gets the right dash pattern.
        Loaded += (_, _) => Redraw();
    }

    public double Percent
    {
        get => (double)GetValue(PercentProperty);
        set => SetValue(PercentProperty, value);
    }
    public double Size
    {
        get => (double)GetValue(SizeProperty);
        set => SetValue(SizeProperty, value);
    }
    public double Thickness
    {
        get => (double)GetValue(ThicknessProperty);
        set => SetValue(ThicknessProperty, value);
    }
    public int Level
    {
        get => (int)GetValue(LevelProperty);
        set => SetValue(LevelProperty, value);
    }
    public bool ShowPercentText
    {
        get => (bool)GetValue(ShowPercentTextProperty);
        set => SetValue(ShowPercentTextProperty, value);
    }

    private static void OnVisualChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        => (d as XpProgressDonut)?.Redraw();
    private static void OnPercentChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        => (d as XpProgressDonut)?.ApplyFill();

    // Lay out the static track + the arc stroke margins, then call
    // ApplyFill to wire the dash pattern. Split for the Percent-only path so the
    // full geometry (and the cached _totalUnits) stays correct across donuts of
    // different sizes sharing one XAML.
    private void Redraw()
    {
        // Named parts are null until InitializeComponent has run, and a property default can fire
        // a callback before then, so skip silently; Loaded redraws later.
        if (Track == null || Fill == null || PercentLabel == null) return;
        // Cleared before the size checks so an invalid Size or Thickness leaves ApplyFill routing
        // back here instead of reusing a stale _totalUnits.
        _geometryReady = false;
        PercentLabel.Visibility = ShowPercentText ? Visibility.Visible : Visibility.Collapsed;

        // Level 56 and above switches the arc to the GsDonutFillBrush resource; below that
        // XpDonutFillBrush is used. If neither resource resolves, the stroke keeps its XAML value.
        bool legendary = Level >= 56;
        PercentLabel.Foreground = LevelMetalBrushConverter.BrushForLevel(Level, false);
        if (Application.Current?.TryFindResource(legendary
                ? "GsDonutFillBrush" : "XpDonutFillBrush") is Brush fillStroke)
            Fill.Stroke = fillStroke;

        double dSize = Size, dThick = Thickness;
        if (double.IsNaN(dSize) || dSize <= 0 || double.IsNaN(dThick) || dThick <= 0) return;

        // Inset each ellipse by half the stroke width so the visible stroke outer
        // edge is flush with the declared Size (rather than overflowing half the
        // stroke beyond the layout box).
        Thickness inset = new(dThick / 2);
        Track.Margin = inset;
        Fill.Margin  = inset;
        // The readout scales with the ring but never drops below 9; for example, Size 104 gives
        // 21.84 and Size 30 gives 9.
        PercentLabel.FontSize = System.Math.Max(9, dSize * 0.21);

        // This is the radius of the stroke centreline. The Ellipse already insets its stroke by
        // half the Thickness inside the Margin, so the centreline sits a full Thickness in from
        // the edge. For example, Size 104 and Thickness 11 give a radius of 41, a circumference
        // of about 257.6, and about 23.4 dash units.
        double radius = (dSize - 2 * dThick) / 2;
        // Thickness at or above half of Size leaves no ring, so geometry stays not-ready.
        if (radius <= 0) return;
        // StrokeDashArray values are multiples of StrokeThickness, so the circumference is divided
        // by Thickness to get dash units.
        _totalUnits = (2 * System.Math.PI * radius) / dThick;
        _geometryReady = true;

        ApplyFill();
    }

    private void ApplyFill()
    {
        if (Fill == null || PercentLabel == null) return;
        // A Percent change can arrive before any valid geometry pass, so it does the full layout
        // first; Redraw calls back here only once _geometryReady is true, so there is no loop.
        if (!_geometryReady) { Redraw(); return; }

        double p = Percent;
        if (double.IsNaN(p)) p = 0;
        // NaN and out-of-range values render as 0 and 100, and the label shows the clamped value.
        p = System.Math.Clamp(p, 0, 100);

        if (ShowPercentText)
        {
            string label = System.Math.Round(p).ToString("0") + "%";
            // Assigning only on change avoids re-measuring the text when Percent moves within the
            // same rounded integer.
            if (!string.Equals(PercentLabel.Text, label, System.StringComparison.Ordinal))
                PercentLabel.Text = label;
        }

        if (p <= 0)
        {
            // The arc is hidden at zero because even the 0.01 minimum dash would draw a visible
            // sliver, given the stroke caps.
            Fill.Visibility = Visibility.Collapsed;
        }
        else
        {
            Fill.Visibility = Visibility.Visible;
            if (p >= 100)
            {
                // Solid unbroken ring -- remove dash so the stroke renders continuous.
                Fill.StrokeDashArray = null;
            }
            else
            {
                // For example, with 23.4 units at 50%, the arc is 11.7 units, the dash 10.7 and
                // the gap 12.7, so dash plus gap equals one full turn.
                double arcUnits = _totalUnits * (p / 100.0);
                // Slightly shorter dash than the arc length so the dash never
                // overlaps its own start at the 12 o'clock anchor.
                double dashLen = System.Math.Max(0.01, arcUnits - 1.0);
                var dashes = new DoubleCollection
                {
                    dashLen,
                    System.Math.Max(0, _totalUnits - dashLen)
                };
                // Freezing shares the collection immutably, avoiding change tracking on every
                // update.
                dashes.Freeze();
                Fill.StrokeDashArray = dashes;
            }
        }
    }
}
