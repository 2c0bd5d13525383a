using System.Text.Json.Serialization;

namespace EvmeRen.Models.Crosshair
{
    /// <summary>
    /// A complete, renderable crosshair definition. The reticle is referenced by id
    /// rather than owned, so editing one reticle's shape never has to walk every
    /// saved crosshair in the catalog.
    /// </summary>
    public class CrosshairSpec
    {
        // ── Reticle (the shape this spec is built on) ─────────────────────────
        public string ReticleId { get; set; } = "classic_cross";

        // ── Overrides applied on top of the reticle's own parameters ──────────
        // Every one of these is a user-tunable value, so the editor can move them
        // without knowing anything about which reticle is selected.
        public double Thickness { get; set; } = 2.0;
        /// <summary>
        /// Length and Gap are user overrides, like Thickness, and sit on top of the reticle's own
        /// parameters.
        /// </summary>
        public double Length    { get; set; } = 10.0;
        public double Gap       { get; set; } = 4.0;

        // ── Outline ───────────────────────────────────────────────────────────
        public bool   OutlineEnabled   { get; set; } = true;
        /// <summary>
        /// OutlineThickness keeps its value while OutlineEnabled is false, so turning the outline
        /// back on restores the last width.
        /// </summary>
        public double OutlineThickness { get; set; } = 1.0;
        /// <summary>Outline tint, kept separate from the reticle's own colour.</summary>
        public string OutlineColorHex  { get; set; } = "#FF000000";
        /// <summary>Own alpha so the outline can be subdued without restyling it.</summary>
        public double OutlineOpacity   { get; set; } = 0.85;

        /// <summary>
        /// Overall opacity, separate from OutlineOpacity, which only covers the outline.
        /// </summary>
        public double Opacity { get; set; } = 1.0;

        // ── Centre dot ───────────────────────────────────────────────────────
        // Off by default: several reticles already carry a dot in their own
        // geometry, and defaulting this on would put a stray blip beside them.
        public bool   DotEnabled { get; set; } = false;
        /// <summary>
        /// DotSize keeps a usable value while the dot is off, so enabling the dot shows it at a
        /// sensible size straight away.
        /// </summary>
        public double DotSize    { get; set; } = 2.0;

        // ── Orientation ───────────────────────────────────────────────────────
        /// <summary>Clockwise rotation applied around the centre, in degrees.</summary>
        public double Rotation { get; set; } = 0.0;
        /// <summary>Uniform scale applied around the centre. 1.0 leaves the drawn size unchanged.</summary>
        public double Scale    { get; set; } = 1.0;

        // ── Colour ────────────────────────────────────────────────────────────
        public CrosshairColorMode ColorMode        { get; set; } = CrosshairColorMode.Solid;
        /// <summary>
        /// Colours are #AARRGGBB strings. The leading pair is alpha, so FF here means fully opaque.
        /// </summary>
        public string             PrimaryColorHex  { get; set; } = "#FF00FF00";
        /// <summary>
        /// Stored whatever ColorMode is selected, so switching modes does not lose the second
        /// colour.
        /// </summary>
        public string             SecondaryColorHex { get; set; } = "#FF00FFFF";
        public double             GradientAngle    { get; set; } = 0.0;
        /// <summary>
        /// Length of one full trip around the hue wheel when ColorMode is Cycle,
        /// in seconds.
        /// </summary>
        public double             CycleSeconds     { get; set; } = 6.0;

        /// <summary>
        /// A fresh spec has no identity until Id and Name are assigned.
        /// </summary>
        public string Id   { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
    }
}
