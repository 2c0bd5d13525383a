using System.Collections.Generic;
using System.Windows.Media;

namespace EvmeRen.Helpers.Prestige;

/// <summary>
/// One layer of a tier's atmosphere. Only some fields matter for a given Kind: Angles, Radius and
/// SparkSize place sparks, Radius and Thickness size rings, MinSize gates gloss and sparks.
/// </summary>
public sealed class PrestigeAuraLayerSpec
{
    public PrestigeLayerKind Kind { get; init; }
    public Color Color { get; init; }
    public Color Color2 { get; init; }
    /// <summary>
    /// Alpha is the peak opacity and DimAlpha the trough a pulsing layer falls back to, so DimAlpha
    /// should stay below Alpha.
    /// </summary>
    public double Alpha { get; init; } = 0.35;
    public double DimAlpha { get; init; } = 0.10;
    /// <summary>
    /// Length of one cycle of this layer, independent of the band clocks.
    /// </summary>
    public double Seconds { get; init; } = 3.0;
    public bool Clockwise { get; init; } = true;
    /// <summary>
    /// Radius, Thickness and Spread are fractions of the emblem size, not pixels, so the same spec
    /// scales with any badge.
    /// </summary>
    public double Radius { get; init; } = 1.04;
    public double Thickness { get; init; } = 0.055;
    public double Spread { get; init; } = 0.18;
    /// <summary>
    /// Degrees; every tier here puts 0 at the top, e.g. tier 5 uses 330 and 30 for "either side of
    /// the top". One spark per entry, so duplicates overlap.
    /// </summary>
    public double[]? Angles { get; init; }
    public double SparkSize { get; init; } = 0.20;
    /// <summary>
    /// Zero by default; spark and gloss layers here set 30 or so, which reads as a size floor for
    /// showing the layer.
    /// </summary>
    public double MinSize { get; init; }
    /// <summary>
    /// Only tier 4's halo sets this.
    /// </summary>
    public bool DoubleBeat { get; init; }
}

/// <summary>
/// A tier's departure from the uniform set: whether it breathes/spins and which atmosphere layers it keeps. Layers paint over
/// the emblem, bottom to top.
/// </summary>
public sealed class PrestigeAuraSpec
{
    /// <summary>
    /// Short factory so the palette rows below stay on one line each; alpha is always opaque.
    /// </summary>
    static Color C(byte r, byte g, byte b) => Color.FromRgb(r, g, b);

    static readonly Color Teal = C(63, 224, 176), Violet = C(167, 139, 250), Silver = C(227, 233, 240), Emerald = C(43, 197, 90);
    static readonly Color Crimson = C(232, 59, 78), IceBlue = C(220, 230, 242), Bronze = C(201, 138, 75), RangerGreen = C(34, 197, 94);
    static readonly Color Gold = C(230, 184, 74), GoldLight = C(255, 224, 154), Rose = C(244, 154, 176), RoyalGold = C(255, 215, 120), Magenta = C(232, 86, 127);
    static readonly Color SpectrumA = C(52, 211, 153), SpectrumB = C(244, 114, 182), AuroraGold = C(253, 230, 138);

    /// <summary>
    /// Built once at type initialisation; each spec is immutable after that (init-only), so lookups
    /// can share instances.
    /// </summary>
    static readonly Dictionary<int, PrestigeAuraSpec> All = Build();

    public int Tier { get; init; }
    /// <summary>
    /// Zero for every tier except 11 (0.035, i.e. 3.5%), so the default BreathSeconds has no
    /// visible effect elsewhere.
    /// </summary>
    public double BreathScale { get; init; }
    // Every tier has a breath by default; set 0 to keep a tier perfectly still.
    public double BreathSeconds { get; init; } = 3.2;
    /// <summary>
    /// SpinInner and SpinOuter are radii as fractions of the emblem size; 0.50 reaches the box
    /// edge. The band only draws when SpinOuter &gt; SpinInner and SpinSeconds &gt; 0.
    /// </summary>
    public double SpinSeconds { get; init; } = 4.2;
    public double SpinInner { get; init; } = 0.285;
    public double SpinOuter { get; init; } = 0.385;
    public bool SpinClockwise { get; init; } = true;

    // How band 1 behaves through one spin (see PrestigeBandMotion).
    public PrestigeBandMotion BandMotion { get; init; } = PrestigeBandMotion.Turn;
    /// <summary>
    /// Smallest scale for Retract; BandSteps is the step count for Tick (tier 4 ticks 12 times per
    /// spin).
    /// </summary>
    public double BandMinScale { get; init; } = 0.62;
    public int BandSteps { get; init; } = 12;

    // The second ring. Tier 7's inner ring rides here, and tiers 9-11 carry one as well. It has its own motion and timing
    // (Band2Seconds), so the two layers cycle independently.
    public PrestigeBandMotion Band2Motion { get; init; } = PrestigeBandMotion.None;
    public double Band2Inner { get; init; }
    public double Band2Outer { get; init; }
    public double Band2Seconds { get; init; } = 3.0;
    public bool Band2Clockwise { get; init; } = true;
    public double Band2MinScale { get; init; } = 0.72;
    public int Band2Steps { get; init; } = 12;
    /// <summary>
    /// All three checks are needed: motion alone is not enough, since a zero-width ring or a
    /// zero-length clock cannot animate.
    /// </summary>
    public bool HasBand2 => Band2Motion != PrestigeBandMotion.None && Band2Outer > Band2Inner && Band2Seconds > 0;
    /// <summary>
    /// BandSharp is only set by tier 6; Band2Sharp by no tier here.
    /// </summary>
    public bool BandSharp { get; init; }
    public bool Band2Sharp { get; init; }
    public IReadOnlyList<PrestigeAuraLayerSpec> Layers { get; init; } = new List<PrestigeAuraLayerSpec>();

    /// <summary>
    /// Out-of-range tiers clamp rather than throw: 0 or negatives get tier 1, 12 and up get tier
    /// 11, so All must always hold keys 1 to 11.
    /// </summary>
    public static PrestigeAuraSpec For(int tier)
    {
        var t = tier < 1 ? 1 : tier > 11 ? 11 : tier;
        return All[t];
    }

    /// <summary>
    /// Keys 1 to 11 must all be present, since For indexes without checking. Layer order in each
    /// list is paint order, bottom to top.
    /// </summary>
    static Dictionary<int, PrestigeAuraSpec> Build()
    {
        var d = new Dictionary<int, PrestigeAuraSpec>(11);

        // 1: a teal halo over a turning band.
        d[1] = new PrestigeAuraSpec { Tier = 1, BandMotion = PrestigeBandMotion.Turn, SpinInner = 0.275, SpinOuter = 0.50, SpinSeconds = 4.0,
            Layers = new List<PrestigeAuraLayerSpec>
            {
                new() { Kind = PrestigeLayerKind.Halo, Color = Teal, Alpha = 0.34, DimAlpha = 0.11, Seconds = 3.6, Spread = 0.20 },
            } };

        // 2: a retracting band under a violet halo and a silver orbit, with six violet sparks round the middle.
        d[2] = new PrestigeAuraSpec { Tier = 2, BandMotion = PrestigeBandMotion.Retract, BandMinScale = 0.60, SpinInner = 0.345, SpinOuter = 0.50, SpinSeconds = 2.6,
            Layers = new List<PrestigeAuraLayerSpec>
            {
                new() { Kind = PrestigeLayerKind.Halo, Color = Violet, Alpha = 0.36, DimAlpha = 0.12, Seconds = 3.2, Spread = 0.19 },
                new() { Kind = PrestigeLayerKind.Orbit, Color = Silver, Alpha = 0.30, Seconds = 9.0, Clockwise = true, Spread = 0.16 },
                new() { Kind = PrestigeLayerKind.Sparks, Color = Violet, Alpha = 0.95, Seconds = 2.6, MinSize = 30, Radius = 0.60, SparkSize = 0.17, Angles = new[] { 0.0, 60, 120, 180, 240, 300 } },
            } };

        // 3: a narrower band turning the other way, an emerald halo and one emerald spark.
        d[3] = new PrestigeAuraSpec { Tier = 3, BandMotion = PrestigeBandMotion.Turn, SpinInner = 0.185, SpinOuter = 0.285, SpinSeconds = 5.5, SpinClockwise = false,
            Layers = new List<PrestigeAuraLayerSpec>
            {
                new() { Kind = PrestigeLayerKind.Halo, Color = Emerald, Alpha = 0.34, DimAlpha = 0.10, Seconds = 3.0, Spread = 0.19 },
                new() { Kind = PrestigeLayerKind.Sparks, Color = Emerald, Alpha = 1.0, Seconds = 2.2, MinSize = 30, Radius = 0.86, SparkSize = 0.22, Angles = new[] { 0.0 } },
            } };

        // 4: a band ticking in twelve steps under a double-beat crimson halo, a silver gloss and one crimson spark.
        d[4] = new PrestigeAuraSpec { Tier = 4, BandMotion = PrestigeBandMotion.Tick, BandSteps = 12, SpinInner = 0.195, SpinOuter = 0.30, SpinSeconds = 6.0,
            Layers = new List<PrestigeAuraLayerSpec>
            {
                new() { Kind = PrestigeLayerKind.Halo, Color = Crimson, Alpha = 0.38, DimAlpha = 0.09, Seconds = 2.8, Spread = 0.20, DoubleBeat = true },
                new() { Kind = PrestigeLayerKind.Gloss, Color = Silver, Alpha = 0.30, Seconds = 5.2, MinSize = 26 },
                new() { Kind = PrestigeLayerKind.Sparks, Color = Crimson, Alpha = 1.0, Seconds = 2.8, MinSize = 30, Radius = 0.86, SparkSize = 0.22, Angles = new[] { 0.0 } },
            } };

        // 5: a turning band, a bronze halo, an ice-blue gloss and two ice-blue sparks either side of the top.
        d[5] = new PrestigeAuraSpec { Tier = 5, BandMotion = PrestigeBandMotion.Turn, SpinInner = 0.255, SpinOuter = 0.34, SpinSeconds = 4.5,
            Layers = new List<PrestigeAuraLayerSpec>
            {
                new() { Kind = PrestigeLayerKind.Halo, Color = Bronze, Alpha = 0.36, DimAlpha = 0.12, Seconds = 3.0, Spread = 0.20 },
                new() { Kind = PrestigeLayerKind.Gloss, Color = IceBlue, Alpha = 0.62, Seconds = 3.0, MinSize = 18 },
                new() { Kind = PrestigeLayerKind.Sparks, Color = IceBlue, Alpha = 1.0, Seconds = 2.3, MinSize = 30, Radius = 0.90, SparkSize = 0.18, Angles = new[] { 330.0, 30 } },
            } };

        // 6: a sharp band retracting quickly, a green halo, a silver orbit and three silver sparks close together.
        d[6] = new PrestigeAuraSpec { Tier = 6, BandMotion = PrestigeBandMotion.Retract, BandMinScale = 0.55, BandSharp = true, SpinInner = 0.315, SpinOuter = 0.50, SpinSeconds = 1.9,
            Layers = new List<PrestigeAuraLayerSpec>
            {
                new() { Kind = PrestigeLayerKind.Halo, Color = RangerGreen, Alpha = 0.36, DimAlpha = 0.11, Seconds = 2.8, Spread = 0.19 },
                new() { Kind = PrestigeLayerKind.Orbit, Color = Silver, Alpha = 0.34, Seconds = 6.0, Clockwise = true, Spread = 0.17 },
                new() { Kind = PrestigeLayerKind.Sparks, Color = Silver, Alpha = 1.0, Seconds = 1.9, MinSize = 34, Radius = 0.84, SparkSize = 0.15, Angles = new[] { 172.0, 180, 188 } },
            } };

        // 7: a revealed outer band with a second ring turning inside it on a 7 second lap, a gold halo and gloss, and one rose
        // spark.
        d[7] = new PrestigeAuraSpec { Tier = 7, BandMotion = PrestigeBandMotion.Reveal, SpinInner = 0.310, SpinOuter = 0.50, SpinSeconds = 2.8,
            Band2Motion = PrestigeBandMotion.Turn, Band2Inner = 0.170, Band2Outer = 0.27, Band2Seconds = 7.0,
            Layers = new List<PrestigeAuraLayerSpec>
            {
                new() { Kind = PrestigeLayerKind.Halo, Color = Gold, Alpha = 0.40, DimAlpha = 0.13, Seconds = 2.6, Spread = 0.20 },
                new() { Kind = PrestigeLayerKind.Gloss, Color = GoldLight, Alpha = 0.48, Seconds = 3.2, MinSize = 22 },
                new() { Kind = PrestigeLayerKind.Sparks, Color = Rose, Alpha = 1.0, Seconds = 2.0, MinSize = 30, Radius = 0.88, SparkSize = 0.22, Angles = new[] { 0.0 } },
            } };

        // 8: a retracting band, a pale gold halo, a gold orbit and gloss, and six pale sparks.
        d[8] = new PrestigeAuraSpec { Tier = 8, BandMotion = PrestigeBandMotion.Retract, BandMinScale = 0.72, SpinInner = 0.345, SpinOuter = 0.50, SpinSeconds = 3.4,
            Layers = new List<PrestigeAuraLayerSpec>
            {
                new() { Kind = PrestigeLayerKind.Halo, Color = GoldLight, Alpha = 0.46, DimAlpha = 0.14, Seconds = 2.4, Spread = 0.22 },
                new() { Kind = PrestigeLayerKind.Orbit, Color = Gold, Alpha = 0.42, Seconds = 5.0, Clockwise = true, Spread = 0.20 },
                new() { Kind = PrestigeLayerKind.Gloss, Color = GoldLight, Alpha = 0.42, Seconds = 3.0, MinSize = 22 },
                new() { Kind = PrestigeLayerKind.Sparks, Color = GoldLight, Alpha = 1.0, Seconds = 1.9, MinSize = 30, Radius = 0.58, SparkSize = 0.16, Angles = new[] { 0.0, 60, 120, 180, 240, 300 } },
            } };

        // 9: an inner band turning counter-clockwise with a retracting outer ring, a royal gold halo and orbit, a gloss, a
        // magenta spark at the top and two gold ones below.
        d[9] = new PrestigeAuraSpec { Tier = 9, BandMotion = PrestigeBandMotion.Turn, SpinInner = 0.17, SpinOuter = 0.27, SpinSeconds = 5.0, SpinClockwise = false,
            Band2Motion = PrestigeBandMotion.Retract, Band2Inner = 0.455, Band2Outer = 0.50, Band2MinScale = 0.74, Band2Seconds = 3.2,
            Layers = new List<PrestigeAuraLayerSpec>
            {
                new() { Kind = PrestigeLayerKind.Halo, Color = RoyalGold, Alpha = 0.50, DimAlpha = 0.15, Seconds = 2.2, Spread = 0.23 },
                new() { Kind = PrestigeLayerKind.Orbit, Color = RoyalGold, Alpha = 0.44, Seconds = 4.5, Clockwise = true, Spread = 0.21 },
                new() { Kind = PrestigeLayerKind.Gloss, Color = GoldLight, Alpha = 0.46, Seconds = 2.8, MinSize = 22 },
                new() { Kind = PrestigeLayerKind.Sparks, Color = Magenta, Alpha = 1.0, Seconds = 1.8, MinSize = 30, Radius = 0.88, SparkSize = 0.24, Angles = new[] { 0.0 } },
                new() { Kind = PrestigeLayerKind.Sparks, Color = GoldLight, Alpha = 0.92, Seconds = 2.0, MinSize = 34, Radius = 0.62, SparkSize = 0.14, Angles = new[] { 145.0, 215 } },
            } };

        // 10: an inner turning band with a retracting outer ring on a 2.8 second lap, a two-tone halo and ring, a royal gold
        // orbit, a gloss, a magenta spark at the top and five gold ones.
        d[10] = new PrestigeAuraSpec { Tier = 10, BandMotion = PrestigeBandMotion.Turn, SpinInner = 0.17, SpinOuter = 0.27, SpinSeconds = 4.0,
            Band2Motion = PrestigeBandMotion.Retract, Band2Inner = 0.450, Band2Outer = 0.50, Band2MinScale = 0.70, Band2Seconds = 2.8,
            Layers = new List<PrestigeAuraLayerSpec>
            {
                new() { Kind = PrestigeLayerKind.Halo, Color = SpectrumA, Color2 = SpectrumB, Alpha = 0.52, DimAlpha = 0.16, Seconds = 2.0, Spread = 0.24 },
                new() { Kind = PrestigeLayerKind.Orbit, Color = RoyalGold, Alpha = 0.46, Seconds = 4.0, Clockwise = true, Spread = 0.22 },
                new() { Kind = PrestigeLayerKind.Gloss, Color = GoldLight, Alpha = 0.48, Seconds = 2.6, MinSize = 22 },
                new() { Kind = PrestigeLayerKind.Ring, Color = SpectrumA, Color2 = SpectrumB, Alpha = 0.95, Seconds = 3.4, Clockwise = true, Radius = 0.96, Thickness = 0.055 },
                new() { Kind = PrestigeLayerKind.Sparks, Color = Magenta, Alpha = 1.0, Seconds = 1.7, MinSize = 30, Radius = 0.88, SparkSize = 0.22, Angles = new[] { 0.0 } },
                new() { Kind = PrestigeLayerKind.Sparks, Color = GoldLight, Alpha = 1.0, Seconds = 1.5, MinSize = 40, Radius = 0.74, SparkSize = 0.13, Angles = new[] { 171.0, 180, 189 } },
                new() { Kind = PrestigeLayerKind.Sparks, Color = GoldLight, Alpha = 0.95, Seconds = 2.1, MinSize = 34, Radius = 0.60, SparkSize = 0.14, Angles = new[] { 90.0, 270 } },
            } };

        // 11: a second ring turning counter-clockwise, an aurora halo and orbit, a white gloss, a rainbow ring, four white sparks,
        // seven gold ones, and the emblem itself breathing 3.5%.
        d[11] = new PrestigeAuraSpec { Tier = 11, BandMotion = PrestigeBandMotion.Turn, SpinInner = 0.17, SpinOuter = 0.27, SpinSeconds = 3.0,
            Band2Motion = PrestigeBandMotion.Turn, Band2Inner = 0.285, Band2Outer = 0.400, Band2Seconds = 5.0, Band2Clockwise = false,
            BreathScale = 0.035, BreathSeconds = 3.2,
            Layers = new List<PrestigeAuraLayerSpec>
            {
                new() { Kind = PrestigeLayerKind.Halo, Color = AuroraGold, Alpha = 0.58, DimAlpha = 0.20, Seconds = 2.0, Spread = 0.26 },
                new() { Kind = PrestigeLayerKind.Orbit, Color = AuroraGold, Alpha = 0.50, Seconds = 3.5, Clockwise = true, Spread = 0.24 },
                new() { Kind = PrestigeLayerKind.Gloss, Color = Color.FromRgb(255, 255, 255), Alpha = 0.52, Seconds = 2.4, MinSize = 22 },
                new() { Kind = PrestigeLayerKind.RainbowRing, Alpha = 1.0, Seconds = 2.8, Clockwise = true, Radius = 0.96, Thickness = 0.062 },
                new() { Kind = PrestigeLayerKind.Sparks, Color = Color.FromRgb(255, 255, 255), Alpha = 1.0, Seconds = 1.4, MinSize = 28, Radius = 0.80, SparkSize = 0.20, Angles = new[] { 45.0, 135, 225, 315 } },
                new() { Kind = PrestigeLayerKind.Sparks, Color = AuroraGold, Alpha = 1.0, Seconds = 1.6, MinSize = 34, Radius = 0.90, SparkSize = 0.24, Angles = new[] { 0.0 } },
                new() { Kind = PrestigeLayerKind.Sparks, Color = AuroraGold, Alpha = 0.90, Seconds = 1.8, MinSize = 40, Radius = 0.66, SparkSize = 0.12, Angles = new[] { 30.0, 90, 150, 210, 270, 330 } },
            } };

        // Only this map is consulted; a tier added here also needs the clamp in For raised.
        return d;
    }
}
