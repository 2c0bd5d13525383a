using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace EvmeRen.Helpers.Prestige;

/// <summary>
/// Dresses the band layers from a tier's <see cref="PrestigeAuraSpec"/>. Each band clips to a fixed ring inside the emblem's
/// box and shows the emblem's own image there, moved by <see cref="PrestigeAuraClocks"/>.
/// </summary>
public static class PrestigeBandPainter
{
    /// <summary>
    /// Paints both rings and the emblem's clip; called per frame and on load/resize. The emblem is cut away under each ring,
    /// and the band layer carries that part instead.
    /// </summary>
    public static void Apply(int tier, double size, BitmapImage bmp, Image art, Grid host1, Image band1, Grid host2, Image band2)
    {
        // A missing element skips the frame entirely, leaving whatever was painted last.
        if (art == null || host1 == null || band1 == null || host2 == null || band2 == null) return;

        // Tier 0 or below, or no image, means no spec, which drops to the clear path below.
        var spec = tier >= 1 && bmp != null ? PrestigeAuraSpec.For(tier) : null;
        // Same validity rules as HasBand2, applied to the first ring.
        bool first = spec != null && spec.BandMotion != PrestigeBandMotion.None && spec.SpinSeconds > 0 && spec.SpinOuter > spec.SpinInner;
        bool second = spec is { HasBand2: true };

        // Zero size would make empty rings and a zero clip; clearing also restores the full
        // emblem.
        if (size <= 0 || (!first && !second))
        {
            Clear(host1, band1);
            Clear(host2, band2);
            art.Clip = null;
            return;
        }

        var centre = new Point(size / 2, size / 2);
        // Ring radii are fractions of size, e.g. size 96 with 0.275 to 0.50 gives a ring from 26.4
        // to 48 pixels.
        var ring1 = first ? Ring(centre, spec!.SpinInner * size, spec.SpinOuter * size) : null;
        var ring2 = second ? Ring(centre, spec!.Band2Inner * size, spec.Band2Outer * size) : null;

        if (ring1 != null) Dress(host1, band1, ring1, bmp, size, PrestigeAuraClocks.Current.BandTransform(tier, spec!), spec.BandMotion == PrestigeBandMotion.Reveal ? PrestigeAuraClocks.Current.RevealMask(tier, 0, spec.SpinSeconds) : null);
        else Clear(host1, band1);
        if (ring2 != null) Dress(host2, band2, ring2, bmp, size, PrestigeAuraClocks.Current.Band2Transform(tier, spec!), spec.Band2Motion == PrestigeBandMotion.Reveal ? PrestigeAuraClocks.Current.RevealMask(tier, 1, spec.Band2Seconds) : null);
        else Clear(host2, band2);

        // The emblem keeps its box minus every ring; the bands show what is cut out.
        Geometry clip = new RectangleGeometry(new Rect(0, 0, size, size));
        // Excluding both rings means overlapping rings (tier 11's 0.17 to 0.27 and 0.285 to 0.40
        // do not overlap) would still leave no emblem under either.
        if (ring1 != null) clip = new CombinedGeometry(GeometryCombineMode.Exclude, clip, ring1);
        if (ring2 != null) clip = new CombinedGeometry(GeometryCombineMode.Exclude, clip, ring2);
        // Frozen so the per-frame geometry can be shared without change tracking.
        clip.Freeze();
        art.Clip = clip;
    }

    static Geometry Ring(Point centre, double inner, double outer)
    {
        // A ring is the outer disc minus the inner disc.
        var ring = new CombinedGeometry(GeometryCombineMode.Exclude, new EllipseGeometry(centre, outer, outer), new EllipseGeometry(centre, inner, inner));
        ring.Freeze();
        return ring;
    }

    static void Dress(Grid host, Image band, Geometry ring, BitmapImage bmp, double size, Transform move, Brush? mask)
    {
        // The band image covers the whole emblem box so the clip shows exactly the pixels cut from
        // the emblem.
        band.Width = size;
        band.Height = size;
        band.Source = bmp;
        host.Clip = ring;                         // the ring stays, fixed, in place; only the image inside it moves
        band.OpacityMask = mask;
        band.CacheMode = mask == null ? new BitmapCache { RenderAtScale = 2, SnapsToDevicePixels = false } : null;  // a cached mask would never repaint
        // A null transform from the clocks falls back to identity rather than keeping last
        // frame's.
        band.RenderTransform = move ?? Transform.Identity;
        band.Visibility = Visibility.Visible;
    }

    static void Clear(Grid host, Image band)
    {
        // All the way: the painter also sizes, clips and cache-modes this layer each frame, so clearing just the source would
        // leave the last band frame standing.
        band.Visibility = Visibility.Collapsed;
        band.Source = null;
        band.CacheMode = null;
        band.OpacityMask = null;
        band.RenderTransform = Transform.Identity;
        host.Clip = null;
    }
}
