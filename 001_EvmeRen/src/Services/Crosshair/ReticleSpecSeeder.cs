using EvmeRen.Models.Crosshair;

namespace EvmeRen.Services.Crosshair;

/// <summary>
/// Maps a reticle definition's default params onto a crosshair spec; every field falls back to a
/// freshly constructed CrosshairSpec's value when the definition leaves it unset.
/// </summary>
public static class ReticleSpecSeeder
{
    public static void Seed(CrosshairSpec spec, ReticleDefinition def)
    {
        // Null spec or definition leaves the spec untouched rather than throwing.
        if (spec == null || def == null) return;
        // A throwaway default spec, used only as the source of fallback values.
        var d = new CrosshairSpec();
        var rp = def.Params ?? new ReticleParams();

        spec.ReticleId = def.Id;
        // A zero or negative default scale would collapse or flip the reticle, so it falls back to
        // 1.0.
        spec.Scale = def.DefaultScale > 0 ? def.DefaultScale : 1.0;
        spec.Rotation = def.DefaultRotation;

        // Length: arm length, else the default.
        spec.Length = rp.ArmLength ?? d.Length;

        // Gap: centre gap, else rest gap, else the default.
        spec.Gap = rp.CentreGap ?? rp.RestGap ?? d.Gap;

        // Thickness: first stroke hint that's actually set. An unset hint (0) is skipped,
        // falling through to the next candidate, so no part is seeded at 0 width.
        spec.Thickness = NonZero(rp.ArmThickness)
            ?? NonZero(rp.Thickness)
            ?? NonZero(rp.PostThickness)
            ?? NonZero(rp.InnerThickness)
            ?? NonZero(rp.SpokeThickness)
            ?? NonZero(rp.ArcThickness)
            ?? NonZero(rp.RingThickness)
            ?? NonZero(rp.LineThickness)
            ?? d.Thickness;

        // Centre dot: a positive diameter in params sets the dot size; the dot is enabled for
        // primitives whose geometry is a dot, or when params ask for a centre dot.
        bool hasDot = rp.DotDiameter is > 0;
        // The null-forgiving access is sound here because hasDot is only true when DotDiameter has
        // a positive value.
        spec.DotSize = hasDot ? rp.DotDiameter!.Value : d.DotSize;
        // The dot is on whenever params ask for a centre dot, even without a diameter; a diameter
        // alone never enables it for a primitive that has no intrinsic dot.
        spec.DotEnabled = (hasDot && (DotIsIntrinsic(def.Primitive) || (rp.HasCentreDot ?? false)))
                          || (rp.HasCentreDot ?? false);

        // Outline: enabled whenever the definition declares an outline thickness, otherwise
        // the default; the thickness follows the definition when given.
        spec.OutlineEnabled = def.DefaultOutlineThickness is not null || d.OutlineEnabled;
        // An explicit outline thickness of 0 still counts as declared, so the outline is enabled
        // with zero thickness.
        spec.OutlineThickness = def.DefaultOutlineThickness ?? d.OutlineThickness;
        spec.OutlineOpacity = d.OutlineOpacity;
        spec.Opacity = d.Opacity;
    }

    /// <summary>null for missing/zero/unset, so the caller's ?? chain keeps falling through to
    /// the next candidate</summary>
    private static double? NonZero(double? v) => v is > 0 ? v : null;

    /// <summary>True for primitives whose geometry includes a centre dot, so a params-provided
    /// diameter resizes that dot.</summary>
    private static bool DotIsIntrinsic(ReticlePrimitive primitive) => primitive switch
    {
        ReticlePrimitive.CrossWithDot   => true,
        ReticlePrimitive.DotOnly        => true,
        ReticlePrimitive.TargetDot      => true,
        ReticlePrimitive.FloatingDot    => true,
        ReticlePrimitive.RingDot        => true,
        ReticlePrimitive.SegmentedRingDot => true,
        ReticlePrimitive.DotWithArcs    => true,
        ReticlePrimitive.BdcHashes      => true,
        _ => false,
    };
}
