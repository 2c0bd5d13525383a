namespace EvmeRen.Models.Crosshair
{
    /// <summary>
    /// How the reticle line color is computed per render: a single solid color,
    /// a linear gradient across the reticle, or an animated hue cycle.
    /// </summary>
    public enum CrosshairColorMode
    {
        /// <summary>
        /// Solid uses one color, the other two compute a color every render.
        /// </summary>
        Solid,
        LinearGradient,
        AnimatedCycle
    }
}
