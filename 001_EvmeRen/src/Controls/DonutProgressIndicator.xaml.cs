using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace EvmeRen.Controls;

/// <summary>
/// Progress ring with a rotating spinner arc.
///
/// Determinate  — Progress between 0 and 1: a filled arc drawn clockwise from
///   12 o'clock over a thin muted track. At 0.9995 and above the full ring is
///   shown instead of the arc; at 0.0005 and below only the track remains.
/// Spinner — a short arc inside the ring that turns once per
///   <see cref="SpinnerTurnDuration"/> while the control is visible; the
///   rotation is stopped when the control is hidden or unloaded.
///
/// The geometry is computed at the control's ACTUAL size.
/// </summary>
public partial class DonutProgressIndicator : UserControl
{
    /// <summary>
    /// Changing Progress triggers Rebuild, which clamps the value; the stored property itself is
    /// not clamped.
    /// </summary>
    public static readonly DependencyProperty ProgressProperty =
        DependencyProperty.Register(nameof(Progress), typeof(double), typeof(DonutProgressIndicator),
            new PropertyMetadata(0.0, OnProgressChanged));

    public static readonly DependencyProperty RingBrushProperty =
        DependencyProperty.Register(nameof(RingBrush), typeof(Brush), typeof(DonutProgressIndicator),
            new PropertyMetadata(Brushes.White));

    public static readonly DependencyProperty TrackBrushProperty =
        DependencyProperty.Register(nameof(TrackBrush), typeof(Brush), typeof(DonutProgressIndicator),
            new PropertyMetadata(Brushes.Gray));

    /// <summary>
    /// Changing RingThickness rebuilds because the ring radius and the spinner radius and stroke
    /// all depend on it.
    /// </summary>
    public static readonly DependencyProperty RingThicknessProperty =
        DependencyProperty.Register(nameof(RingThickness), typeof(double), typeof(DonutProgressIndicator),
            new PropertyMetadata(3.0, OnRingThicknessChanged));

    // Duration of ONE spinner turn.
    private static readonly TimeSpan SpinnerTurnDuration = TimeSpan.FromSeconds(1.15);

    /// <summary>
    /// Kept below 180 so the spinner arc never needs the large-arc flag.
    /// </summary>
    private const double SpinnerSweepDegrees = 100.0;

    // Progress ≥ 0.9995 reads as "100%": draw the FULL ring path (no arc caps)
    // and hide the arc. Progress ≤ 0.0005 reads as "0%": hide the arc.
    private const double FullThreshold = 0.9995;
    private const double EmptyThreshold = 0.0005;

    // Minimum change between progress values that triggers a redraw.
    private const double RedrawEpsilon = 0.002;

    // Has the animation been started for the current visible state?
    private bool _spinning;

    // Last values applied to the visuals, for diff + hysteresis.
    private double _drawn = -1;
    /// <summary>
    /// Set to -1 so the first Rebuild always counts as a geometry change; reset to -1 whenever the
    /// ring is too small to draw.
    /// </summary>
    private double _builtWidth = -1, _builtHeight = -1, _builtThickness = -1;

    public DonutProgressIndicator()
    {
        InitializeComponent();
        SizeChanged += (_, _) => Rebuild();
        IsVisibleChanged += OnIsVisibleChanged;
        // Rebuild also runs here because SizeChanged can fire before the control is visible, and
        // Loaded is where the spinner starts.
        Loaded += (_, _) => { if (IsVisible) { StartSpin(); Rebuild(); } };
        Unloaded += (_, _) => StopSpin();
    }

    /// <summary>
    /// 0.0–1.0 determinate progress; NaN and out-of-range values are clamped.
    /// </summary>
    public double Progress
    {
        get => (double)GetValue(ProgressProperty);
        set => SetValue(ProgressProperty, value);
    }

    public Brush RingBrush
    {
        get => (Brush)GetValue(RingBrushProperty);
        set => SetValue(RingBrushProperty, value);
    }

    public Brush TrackBrush
    {
        get => (Brush)GetValue(TrackBrushProperty);
        set => SetValue(TrackBrushProperty, value);
    }

    public double RingThickness
    {
        get => (double)GetValue(RingThicknessProperty);
        set => SetValue(RingThicknessProperty, value);
    }

    private static void OnProgressChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        (d as DonutProgressIndicator)?.Rebuild();
    }

    private static void OnRingThicknessChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        (d as DonutProgressIndicator)?.Rebuild();
    }

    private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (IsVisible)
        {
            StartSpin();
            Rebuild();
        }
        else
        {
            StopSpin();
        }
    }

    private void StartSpin()
    {
        // This guard stops a second Loaded or visibility change from restarting the turn from 0
        // degrees mid-spin.
        if (_spinning || SpinnerRotate == null) return;
        _spinning = true;

        var anim = new DoubleAnimation(0, 360, new Duration(SpinnerTurnDuration))
        {
            RepeatBehavior = RepeatBehavior.Forever
        };
        SpinnerRotate.BeginAnimation(RotateTransform.AngleProperty, anim);
    }

    private void StopSpin()
    {
        if (!_spinning) return;
        _spinning = false;

        // Passing null removes the animation, so the angle falls back to its base value.
        try { SpinnerRotate?.BeginAnimation(RotateTransform.AngleProperty, null); }
        catch { /* ignore */ }
    }

    private void Rebuild()
    {
        try
        {
            if (TrackRing == null || ProgressArc == null || FullRing == null) return;

            double w = ActualWidth;
            double h = ActualHeight;
            // Before the first layout pass ActualWidth and ActualHeight are 0, so nothing is drawn
            // until SizeChanged fires.
            if (w <= 0 || h <= 0 || double.IsNaN(w) || double.IsNaN(h)) return;

            // Stroke thickness is RingThickness with a 0.5 floor so a tiny
            // control still draws a visible ring rather than collapsing to nothing.
            double thickness = RingThickness;
            if (double.IsNaN(thickness) || thickness < 0.5) thickness = 0.5;

            double cx = w / 2.0;
            double cy = h / 2.0;
            // R is measured to the middle of the stroke, so the stroke fits inside the smaller
            // side. Example: 40×30 with thickness 3 gives R = (30 − 3) / 2 = 13.5.
            double R = (Math.Min(w, h) - thickness) / 2.0;

            if (R <= 0.5)
            {
                // Too small to draw anything meaningful.
                TrackRing.Visibility = Visibility.Collapsed;
                ProgressArc.Visibility = Visibility.Collapsed;
                FullRing.Visibility = Visibility.Collapsed;
                if (Spinner != null) Spinner.Visibility = Visibility.Collapsed;
                // This forces a full geometry rebuild once the control grows big enough again.
                _builtWidth = _builtHeight = _builtThickness = -1;
                return;
            }

            bool geometryChanged = w != _builtWidth || h != _builtHeight || thickness != _builtThickness;

            if (geometryChanged)
            {
                _builtWidth = w;
                _builtHeight = h;
                _builtThickness = thickness;

                // Track ring
                var trackGeom = new EllipseGeometry(new System.Windows.Point(cx, cy), R, R);
                trackGeom.Freeze();
                TrackRing.Data = trackGeom;
                // Because the frozen geometry is shared, the 100% state draws the same circle as
                // the track, only in RingBrush.
                FullRing.Data = trackGeom;   // reuse the same circle, stroked in RingBrush
                TrackRing.Visibility = Visibility.Visible;

                BuildSpinner(cx, cy, R, thickness);
            }

            double p = Clamp01(Progress);

            // Tiny hysteresis so wobbles between adjacent values don't thrash
            // the geometry; the 0 ↔ 0.0005 ↔ 0.9995 thresholds always cross.
            bool visualStateChanged = VisualState(p) != VisualState(_drawn);
            // Skips the redraw only when size, state and value are all nearly unchanged. Example:
            // 0.500 to 0.501 is skipped; 0.500 to 0.503 redraws.
            if (!geometryChanged
                && !visualStateChanged
                && _drawn >= 0
                && Math.Abs(p - _drawn) < RedrawEpsilon)
            {
                return;
            }

            // _drawn is only updated on a real redraw, so small steps add up until they pass
            // RedrawEpsilon.
            _drawn = p;

            // ── 100%: full ring, no cap artifacts ─────────────────────────
            if (p >= FullThreshold)
            {
                FullRing.Visibility = Visibility.Visible;
                ProgressArc.Visibility = Visibility.Collapsed;
                return;
            }

            FullRing.Visibility = Visibility.Collapsed;

            // ── ~0%: only the muted track ──
            if (p <= EmptyThreshold)
            {
                ProgressArc.Visibility = Visibility.Collapsed;
                return;
            }

            // ── Determinate arc from 12 o'clock ───────────────────────────
            double sweepDegrees = 360.0 * p;
            double sweepRad = sweepDegrees * Math.PI / 180.0;

            var startPoint = new System.Windows.Point(cx, cy - R);
            // Angles are measured clockwise from 12 o'clock: x uses sin and y uses −cos. Example:
            // p = 0.25 gives 90°, which is the 3 o'clock point (cx + R, cy).
            var endPoint = new System.Windows.Point(
                cx + R * Math.Sin(sweepRad),
                cy - R * Math.Cos(sweepRad));

            var figure = new PathFigure
            {
                StartPoint = startPoint,
                IsFilled = false,
                IsClosed = false
            };

            figure.Segments.Add(new ArcSegment(
                endPoint,
                new System.Windows.Size(R, R),
                0,
                sweepDegrees > 180.0,        // large-arc flag
                SweepDirection.Clockwise,
                isStroked: true));

            var geom = new PathGeometry();
            geom.Figures.Add(figure);
            geom.Freeze();
            ProgressArc.Data = geom;
            ProgressArc.Visibility = Visibility.Visible;
        }
        catch
        {
            // Drawing failures are ignored; the next Rebuild() redraws.
        }
    }

    private void BuildSpinner(double cx, double cy, double ringRadius, double ringThickness)
    {
        if (Spinner == null) return;

        // The spinner arc runs inside the ring's inner edge
        // (ringInnerEdge = ringR − ringThickness/2), separated from it by a gap,
        // with its stroke scaled from the ring thickness.
        double stroke = Math.Max(1.5, ringThickness * 0.6);
        // Example: thickness 3 gives a gap of 1.8 and a spinner stroke of 1.65; both are floored
        // at 1.5 for thin rings.
        double spinnerStroke = Math.Max(1.5, ringThickness * 0.55);

        // The spinner's outer stroke edge sits one gap inside the ring's inner edge. Example: R =
        // 13.5 and thickness 3 give 13.5 − 1.5 − 1.8 − 0.825 = 9.375.
        double spinnerRadius = ringRadius - ringThickness / 2.0 - stroke - spinnerStroke / 2.0;

        if (spinnerRadius < 1)
        {
            Spinner.Visibility = Visibility.Collapsed;
            return;
        }

        // A 100° clockwise arc starting at 12 o'clock, rotated by SpinnerRotate.
        const double sweepRad = SpinnerSweepDegrees * Math.PI / 180.0;

        var start = new System.Windows.Point(cx, cy - spinnerRadius);
        var end = new System.Windows.Point(
            cx + spinnerRadius * Math.Sin(sweepRad),
            cy - spinnerRadius * Math.Cos(sweepRad));

        var fig = new PathFigure { StartPoint = start, IsFilled = false, IsClosed = false };
        fig.Segments.Add(new ArcSegment(
            end,
            new System.Windows.Size(spinnerRadius, spinnerRadius),
            0,
            false,                 // largeArc — 100° is always small
            SweepDirection.Clockwise,
            isStroked: true));

        var geom = new PathGeometry();
        geom.Figures.Add(fig);
        geom.Freeze();

        Spinner.Data = geom;
        Spinner.StrokeThickness = spinnerStroke;
        Spinner.Visibility = Visibility.Visible;

        // The rotation centre is set in absolute coordinates, so it has to be updated whenever the
        // size changes.
        if (SpinnerRotate != null)
        {
            SpinnerRotate.CenterX = cx;
            SpinnerRotate.CenterY = cy;
        }
    }

    /// <summary>
    /// Comparing states rather than raw values makes crossing the empty or full threshold always
    /// redraw, whatever the step size.
    /// </summary>
    private static int VisualState(double p)
    {
        // -1 unknown (not drawn), 0 empty, 1 partial, 2 full
        if (p < 0) return -1;
        if (p >= FullThreshold) return 2;
        if (p <= EmptyThreshold) return 0;
        return 1;
    }

    private static double Clamp01(double v)
    {
        if (double.IsNaN(v)) return 0.0;
        if (v < 0.0) return 0.0;
        if (v > 1.0) return 1.0;
        return v;
    }
}
