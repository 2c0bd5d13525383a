using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using EvmeRen.Models.Crosshair;
using EvmeRen.Services.Crosshair;

namespace EvmeRen.Controls.Crosshair;

/// <summary>
/// Renders a reticle whose Shape + Color changes live: the shape's path geometry is
/// swapped onto a <see cref="System.Windows.Shapes.Path"/> and its brush is replaced whenever
/// <see cref="Spec"/> changes.
/// </summary>
public partial class CrosshairRenderer : UserControl
{
    /// <summary>Padding around the glyph inside the canvas.</summary>
    private const double CanvasMarginDip = 2;

    public static readonly DependencyProperty SpecProperty =
        DependencyProperty.Register(nameof(Spec), typeof(CrosshairSpec), typeof(CrosshairRenderer),
            new PropertyMetadata(null, OnSpecChanged));

    public CrosshairSpec? Spec
    {
        get => (CrosshairSpec?)GetValue(SpecProperty);
        set => SetValue(SpecProperty, value);
    }

    private Brush? _animatedBrush;

    private static void OnSpecChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is CrosshairRenderer r) r.Rebuild();
    }

    public CrosshairRenderer()
    {
        InitializeComponent();
        Loaded += (_, _) => Rebuild();
        Unloaded += (_, _) => StopAnimation();
    }

    /// <summary>Re-renders the reticle.</summary>
    public void Refresh() => Rebuild();

    /// <summary>Stops any running animated brush before the next render / on unload.</summary>
    public void StopAnimation()
    {
        CrosshairBrushFactory.StopAnimations(_animatedBrush);
        _animatedBrush = null;
    }

    /// <summary>Rebuilds the data-bound geometry + brush + transforms from <see cref="Spec"/>.</summary>
    private void Rebuild()
    {
        // Named parts can be null before InitializeComponent has run, because a Spec change can
        // fire first; the Loaded handler rebuilds once the canvas exists.
        if (ReticleCanvas == null) return;
        // The animated brush of the previous render must be stopped before its Path is cleared, or
        // its animation keeps running with nothing showing it.
        StopAnimation();
        ReticleCanvas.Children.Clear();

        // A null Spec renders a default spec instead of leaving the canvas blank.
        var s = Spec ?? new CrosshairSpec();
        Geometry geometry;
        try
        {
            var def = ReticleCatalog.ById(s.ReticleId) ?? ReticleCatalog.Fallback;
            geometry = ReticleGeometryBuilder.Build(def.Primitive, def.Params, s);
        }
        catch
        {
            // Last-resort fallback so rendering never dies on a bad reticle entry.
            try
            {
                var def = ReticleCatalog.Fallback;
                geometry = ReticleGeometryBuilder.Build(def.Primitive, def.Params, s);
            }
            catch { return; }
        }
        // The thickness is kept between 0 and 5; a disabled outline counts as 0, so neither the
        // outline path nor its extra canvas room is added.
        var outlinePx = s.OutlineEnabled ? Clamp(s.OutlineThickness, 0, 5) : 0;

        // Size the Canvas to (max extent)*2 + 2·margin so the glyph, centered on the origin, fits.
        var bounds = geometry.Bounds;
        // Half is the largest distance from the origin on any side, so the square canvas holds the
        // glyph even when it is off-centre, e.g. bounds -3..7 gives half 7.
        double half = Math.Max(Math.Max(Math.Abs(bounds.Left), Math.Abs(bounds.Right)),
                               Math.Max(Math.Abs(bounds.Top), Math.Abs(bounds.Bottom)));
        // An empty geometry has infinite bounds, so this falls back to a 10 DIP half-size.
        if (double.IsNaN(half) || double.IsInfinity(half)) half = 10;
        half += outlinePx + CanvasMarginDip;
        double side = Math.Max(2, half * 2);
        ReticleCanvas.Width = side;
        ReticleCanvas.Height = side;

        // Shifting by (half,half) centers the glyph on the canvas.
        var shift = new TranslateTransform(half, half);
        shift.Freeze();

        if (outlinePx > 0)
        {
            // The outline is drawn first so the fill sits over it; only the half of the stroke
            // outside the fill remains visible, which is why the thickness is doubled.
            var brush = CrosshairBrushFactory.CreateOutline(s);
            var outline = new System.Windows.Shapes.Path
            {
                Data = geometry,
                Fill = brush,
                Stroke = brush,
                StrokeThickness = outlinePx * 2,
                StrokeLineJoin = PenLineJoin.Round,
                RenderTransform = shift,
                IsHitTestVisible = false
            };
            ReticleCanvas.Children.Add(outline);
        }
        var fillBrush = CrosshairBrushFactory.Create(s);
        // Only a cycling brush is kept so that StopAnimation can halt it later; other brushes need
        // no cleanup.
        if (s.ColorMode == CrosshairColorMode.AnimatedCycle) _animatedBrush = fillBrush;
        var path = new System.Windows.Shapes.Path
        {
            Data = geometry,
            Fill = fillBrush,
            RenderTransform = shift,
            IsHitTestVisible = false
        };
        ReticleCanvas.Children.Add(path);

        // Rotate & scale the reticle.
        if (ReticleRotate != null) ReticleRotate.Angle = s.Rotation;
        if (ReticleScale != null)
        {
            double k = Clamp(s.Scale, 0.25, 4);
            ReticleScale.ScaleX = k;
            ReticleScale.ScaleY = k;
        }
        // The lower bound 0.05 keeps the reticle from vanishing entirely; bad values become the
        // minimum via Clamp.
        Opacity = Clamp(s.Opacity, 0.05, 1.0);
    }

    private static double Clamp(double v, double min, double max)
    {
        // NaN or infinity maps to the minimum, because NaN comparisons are always false and would
        // otherwise pass straight through.
        if (double.IsNaN(v) || double.IsInfinity(v)) return min;
        return v < min ? min : v > max ? max : v;
    }
}
