using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace EvmeRen.Helpers.Prestige;

/// <summary>
/// Turns a <see cref="PrestigeAuraSpec"/> into real XAML elements.
///
/// Both panels are clipped to a circle around the avatar.
///
///   <c>under</c> (drawn BEHIND the avatar art):
///     Halo   - filled disc grown past the panel
///     Orbit  - filled disc grown past the panel
///
///   <c>over</c> (drawn ON TOP of the avatar art):
///     Gloss       - filled disc slightly inset
///     Ring        - stroked ring
///     RainbowRing - stroked ring
///     Sparks      - four-point stars placed around the avatar
///
/// Brushes come from the shared <see cref="PrestigeAuraClocks"/>.
/// Layers are skipped when the size is below <see cref="PrestigeAuraLayerSpec.MinSize"/>.
/// </summary>
public static class PrestigeAuraBuilder
{
    // Single four-point star spanning a 100x100 box; scaled per square by SparkSize.
    private static readonly Geometry SparkGeometry = MakeSpark();

    /// <summary>
    /// Points run clockwise from the top tip, with the inner corners at 43.5 and 56.5 giving thin
    /// arms; the figure is frozen so every spark can share it.
    /// </summary>
    private static Geometry MakeSpark()
    {
        var fig = new PathFigure { StartPoint = new Point(50, 0), IsClosed = true, IsFilled = true };
        fig.Segments.Add(new LineSegment(new Point(56.5, 43.5), true));
        fig.Segments.Add(new LineSegment(new Point(100, 50), true));
        fig.Segments.Add(new LineSegment(new Point(56.5, 56.5), true));
        fig.Segments.Add(new LineSegment(new Point(50, 100), true));
        fig.Segments.Add(new LineSegment(new Point(43.5, 56.5), true));
        fig.Segments.Add(new LineSegment(new Point(0, 50), true));
        fig.Segments.Add(new LineSegment(new Point(43.5, 43.5), true));

        var geom = new PathGeometry();
        geom.Figures.Add(fig);
        geom.Freeze();
        return geom;
    }

    /// <summary>
    /// Fills the two panels for the given tier, sized to a square of side <paramref name="size"/>.
    /// Safe to call repeatedly; both panels are cleared first.
    /// </summary>
    public static void Populate(Panel? under, Panel? over, int tier, double size)
    {
        // Both panels are required; with either missing, nothing is cleared or built.
        if (under == null || over == null) return;

        under.Children.Clear();
        over.Children.Clear();
        under.Clip = null;
        over.Clip = null;

        // Clearing comes first, so a tier below 1 or a non-positive size leaves both panels empty
        // and unclipped.
        if (tier < 1 || size <= 0) return;

        // Keep every aura inside a circle around the avatar.
        var discClip = new EllipseGeometry(new Point(size / 2, size / 2), 0.548 * size, 0.548 * size);
        // Frozen so both panels can share the same clip instance.
        discClip.Freeze();
        under.Clip = discClip;
        over.Clip = discClip;

        var spec = PrestigeAuraSpec.For(tier);
        var clocks = PrestigeAuraClocks.Current;

        for (var i = 0; i < spec.Layers.Count; i++)
        {
            var layer = spec.Layers[i];

            // A layer joins only once the avatar is large enough to carry it.
            if (size < layer.MinSize) continue;

            switch (layer.Kind)
            {
                case PrestigeLayerKind.Halo:
                    under.Children.Add(Bleed(new Ellipse { Fill = clocks.Halo(spec.Tier, i, layer) }, size, layer.Spread));
                    break;

                case PrestigeLayerKind.Orbit:
                    under.Children.Add(Bleed(new Ellipse { Fill = clocks.Orbit(spec.Tier, i, layer) }, size, layer.Spread));
                    break;

                case PrestigeLayerKind.Gloss:
                    // The gloss covers 96% of the panel, so a size of 100 gives an inset of 2 on
                    // each side.
                    over.Children.Add(AtRadius(new Ellipse { Fill = clocks.Gloss(spec.Tier, i, layer) }, size, 0.96));
                    break;

                case PrestigeLayerKind.Ring:
                    over.Children.Add(Stroked(new Ellipse { Stroke = clocks.Ring(spec.Tier, i, layer) }, size, layer));
                    break;

                case PrestigeLayerKind.RainbowRing:
                    over.Children.Add(Stroked(new Ellipse { Stroke = clocks.Rainbow(spec.Tier, i, layer) }, size, layer));
                    break;

                case PrestigeLayerKind.Sparks:
                    AddSparks(over, clocks, spec.Tier, i, layer, size);
                    break;
            }
        }
    }

    /// <summary>
    /// The breathing scale for a tier, or null when it does not breathe.
    /// </summary>
    public static ScaleTransform? Breath(int tier)
    {
        if (tier < 1) return null;
        var spec = PrestigeAuraSpec.For(tier);
        // Tiers whose spec has no positive breath scale return null rather than a scale of 1.
        if (spec.BreathScale <= 0) return null;
        return PrestigeAuraClocks.Current.Breath(spec.Tier, spec);
    }

    // ------------------------------------------------------------------
    // Layer helpers
    // ------------------------------------------------------------------

    /// <summary>Grows the element past the panel by <paramref name="spread"/> of its size on each side.</summary>
    private static Ellipse Bleed(Ellipse e, double size, double spread)
    {
        e.IsHitTestVisible = false;
        // A negative margin lets the disc extend past the panel; a spread of 0.1 at size 100 adds
        // 10 on each side, and the disc clip then trims it.
        e.Margin = new Thickness(-size * spread);
        return e;
    }

    /// <summary>Insets the element so it spans <paramref name="radius"/> of the panel.</summary>
    private static Ellipse AtRadius(Ellipse e, double size, double radius)
    {
        e.IsHitTestVisible = false;
        var inset = size * (1 - radius) / 2;
        e.Margin = new Thickness(inset);
        return e;
    }

    /// <summary>A stroked ring, inset per <see cref="PrestigeAuraLayerSpec.Radius"/>.</summary>
    private static Ellipse Stroked(Ellipse e, double size, PrestigeAuraLayerSpec layer)
    {
        AtRadius(e, size, layer.Radius);
        // Thickness is a fraction of the size, but never under one unit, so a ring stays visible
        // on tiny avatars.
        e.StrokeThickness = Math.Max(1, size * layer.Thickness);
        return e;
    }

    private static void AddSparks(Panel over, PrestigeAuraClocks clocks, int tier, int layerIndex,
        PrestigeAuraLayerSpec layer, double size)
    {
        var angles = layer.Angles;
        // A sparks layer with no angles adds nothing.
        if (angles == null || angles.Length == 0) return;

        // Stars are never smaller than 3 units.
        var spark = Math.Max(3, size * layer.SparkSize);
        // Place the stars on a circle of the layer's radius around the center.
        var orbit = size * 0.5 * layer.Radius;

        for (var n = 0; n < angles.Length; n++)
        {
            // Angles are degrees clockwise from the top: sin gives x and -cos gives y, so 90 sits
            // to the right at distance orbit from the centre, where center alignment places the
            // star before the translate.
            var rad = angles[n] * Math.PI / 180.0;
            var p = new Path
            {
                Data = SparkGeometry,
                Stretch = Stretch.Fill,
                Width = spark,
                Height = spark,
                Fill = clocks.Spark(tier, layerIndex, layer, n, angles.Length),
                IsHitTestVisible = false,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                RenderTransform = new TranslateTransform(Math.Sin(rad) * orbit, -Math.Cos(rad) * orbit)
            };
            over.Children.Add(p);
        }
    }
}
