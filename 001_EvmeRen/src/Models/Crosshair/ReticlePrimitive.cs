/*
 * Thirty-six reticle shapes, numbered by declaration order from SimpleCross 0 to CrosshairInRing
 * 35.
 */
namespace EvmeRen.Models.Crosshair
{
    /// <summary>
    /// The reticle primitive shapes.
    /// </summary>
    public enum ReticlePrimitive
    {
        /// <summary>
        /// No member has an explicit number, so inserting or reordering members shifts every later
        /// value, and anything kept as an integer would then name a different shape.
        /// </summary>
        SimpleCross,
        CrossWithDot,
        DotOnly,
        FineCrosshair,
        DuplexCross,
        TaperedDuplex,
        GermanPost,
        PostAndCrosshair,
        TargetDot,
        FloatingDot,
        Ring,
        RingDot,
        SegmentedRingDot,
        RingCross,
        Horseshoe,
        Chevron,
        ChevronStadia,
        Triangle,
        MilDot,
        HashLadder,
        ChristmasTree,
        BdcCircles,
        BdcHashes,
        StadiaRangefinder,
        TShape,
        Brackets,
        DynamicCross,
        CrossWithOuterLines,
        ConcentricRings,
        RadialSpokes,
        NotchedRing,
        ArcPair,
        RingWithChevron,
        CrossWithWings,
        DotWithArcs,
        CrosshairInRing,
    }
}
