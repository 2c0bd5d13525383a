namespace EvmeRen.Models.Crosshair
{
    /// <summary>
    /// Describes one reticle: which primitive it draws with and the default
    /// values for each of that primitive's free parameters.
    /// </summary>
    public sealed class ReticleDefinition
    {
        /// <summary>
        /// This is the value CrosshairSpec.ReticleId refers to, so changing an Id breaks every
        /// saved spec that points at it.
        /// </summary>
        public string Id          { get; set; } = string.Empty;
        public string Name        { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string Category    { get; set; } = string.Empty;

        /// <summary>
        /// There is no initializer, so Primitive holds the enum's zero member until it is set.
        /// </summary>
        public ReticlePrimitive Primitive { get; set; }
        /// <summary>
        /// Params itself starts non-null. Every field inside it is nullable, so a reticle only has
        /// to set the parameters it uses.
        /// </summary>
        public ReticleParams    Params    { get; set; } = new();

        /// <summary>
        /// Scale applied to this reticle when a spec is built from it.
        /// </summary>
        public double DefaultScale    { get; set; } = 1.0;
        /// <summary>
        /// Clockwise rotation in degrees applied at spec build time. Most
        /// reticles are drawn at 0.
        /// </summary>
        public double DefaultRotation { get; set; } = 0.0;

        /// <summary>
        /// The thickness this reticle's geometry was drawn at. Null means
        /// "use the primitive's default".
        /// </summary>
        public double? DefaultOutlineThickness { get; set; }
    }

    /// <summary>
    /// One flat bag of parameters shared by every primitive. Each group comment names the reticles
    /// its block belongs to. All members are nullable, so an unset value stays distinguishable from
    /// zero.
    /// </summary>
    public sealed class ReticleParams
    {
        // cross
        public double? ArmLength        { get; set; }
        public double? CentreGap        { get; set; }
        public double? ArmThickness     { get; set; }

        // line
        public double? LineThickness    { get; set; }
        /// <summary>
        /// Thickness and LineThickness are separate properties. Setting one does not set the other.
        /// </summary>
        public double? Thickness        { get; set; }

        // dot
        public double? DotDiameter      { get; set; }

        // ring
        public double? OuterThickness   { get; set; }
        /// <summary>
        /// The ring group keeps outer, inner and transition values independent. None is derived
        /// from another here.
        /// </summary>
        public double? InnerThickness   { get; set; }
        public double? TransitionRadius { get; set; }
        // Distance from centre to the start of the inward taper, distinct
        // from TransitionRadius.
        public double? TaperStartRadius { get; set; }

        // cross-with-ring
        public double? PostThickness    { get; set; }
        public double? PostInnerRadius  { get; set; }
        /// <summary>
        /// The nullable bools have three states. Null means unset, which is not the same as false.
        /// </summary>
        public bool?   HasFineTop       { get; set; }
        public double? TopThickness     { get; set; }
        public double? PostTopY         { get; set; }

        // nested-ring / split-ring
        public double? RingDiameter     { get; set; }
        public double? RingThickness    { get; set; }
        /// <summary>
        /// Counts are int? so that "unset" and 0 stay distinct.
        /// </summary>
        public int?    SegmentCount     { get; set; }
        public double? SegmentGapDegrees { get; set; }

        // horseshoe-recticle-1/2, legacy-horseshoe
        public double? HorseshoeDiameter { get; set; }
        public double? OpeningDegrees    { get; set; }
        public bool?   HasCentreDot      { get; set; }

        // concentric-rings
        public int?    RingCount        { get; set; }
        public double? InnerDiameter    { get; set; }
        public double? RingSpacing      { get; set; }

        // triangle-cross
        public double? ChevronWidth  { get; set; }
        public double? ChevronHeight { get; set; }
        public bool?   IsFilled         { get; set; }
        public bool?   ChevronIsFilled  { get; set; }

        // open-t-cross / mil-stadia
        public double? StadiaLength     { get; set; }
        public double? StadiaThickness  { get; set; }

        // triangle-cross / merit-cross
        public double? TriangleWidth    { get; set; }
        public double? TriangleHeight   { get; set; }

        // mildot-grid
        public double? DotSpacingMil    { get; set; }
        public int?    DotsPerArm       { get; set; }
        /// <summary>
        /// DotShape and MarkShape are free strings. No set of allowed values is enforced here.
        /// </summary>
        public string? DotShape         { get; set; }

        // mil-grid
        public double? HashSpacingMil   { get; set; }
        public double? HashLengthMajor  { get; set; }
        public double? HashLengthMinor  { get; set; }
        public int?    MinorPerMajor    { get; set; }
        public double? RowSpacingMil    { get; set; }
        public int?    RowCount         { get; set; }
        public double? WidthGrowthPerRow { get; set; }

        // mil-marks-stadia
        public string? MarkShape        { get; set; }

        // mil-circles-cross
        public int?    CircleCount      { get; set; }
        public double? CircleSpacingMil { get; set; }
        public double? CircleDiameter   { get; set; }
        public double? ShrinkPerCircle  { get; set; }

        // mil-hash-dot
        public int?    HashCount        { get; set; }
        public double? HashWidth        { get; set; }
        public double? CurveHeight      { get; set; }
        public double? CurveWidth       { get; set; }
        public int?    TickCount        { get; set; }
        public double? OffsetX          { get; set; }

        // collimator-reticle-2
        public double? BarWidth         { get; set; }
        public double? StemLength       { get; set; }

        // dynamic-expanding
        public double? BracketSize      { get; set; }
        public double? BracketInset     { get; set; }
        public double? RestGap          { get; set; }
        public double? MaxGap           { get; set; }
        public double? ExpandRateMs     { get; set; }

        // circle-cross / simple-circle-cross / tick-marks
        public double? OuterLineLength  { get; set; }
        public double? OuterLineOffset  { get; set; }
        public int?    SpokeCount       { get; set; }
        public double? SpokeLength      { get; set; }
        public double? SpokeThickness   { get; set; }
        public double? InnerRadius      { get; set; }
        public double? StartAngleDegrees { get; set; }
        public int?    NotchCount       { get; set; }
        public double? NotchLength      { get; set; }
        public bool?   NotchesInward    { get; set; }

        // arc-reticle-1/2/3/4, astrotech-micro-reflex
        public double? ArcDiameter        { get; set; }
        public double? ArcSweepDegrees    { get; set; }
        public double? ArcThickness       { get; set; }
        public double? ArcRotationDegrees { get; set; }
        /// <summary>
        /// ArcRadius and ArcDiameter are both stored and are not kept consistent with each other by
        /// this class.
        /// </summary>
        public double? ArcRadius          { get; set; }
        public int?    ArcCount           { get; set; }

        // classic-vector, wingspan-and-cross, cogwheel
        public double? WingLength       { get; set; }
        // Wing arm angle from horizontal in degrees, measured at the centre gap.
        public double? WingAngleDegrees { get; set; }

        // cross-outline
        public bool?   HorizontalOff    { get; set; }
        public bool?   VerticalOff      { get; set; }
        public bool?   SidesOnly        { get; set; }
        /// <summary>
        /// These flags are independent nullable bools. Nothing here stops contradictory
        /// combinations from being set together.
        /// </summary>
        public bool?   Mirrored         { get; set; }
    }
}
