using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using EvmeRen.Models.Crosshair;

namespace EvmeRen.Services.Crosshair
{
    /// <summary>
    /// Pure geometry generation. No state, no window required. Each method takes a primitive's parameter bag plus the
    /// file-wide spec (length / thickness / gap / dot diameter) and builds the matching shape.
    ///
    /// All sizes are device-independent pixels; Moa and Mil values are scaled to DIPs.
    /// Arms run along their own axis from from to to so thickness stays on the cross-axis.
    /// </summary>
    public static class ReticleGeometryBuilder
    {
        // Length multiplier for primitives whose arms reach far out from the centre.
        private const double FullSpanPerLengthUnit = 20.0;

        // Scale factors from Moa / Mil parameter values to DIPs. Every angular measure passes through Moa()/Mil().
        private const double MoaToDip = 1.0;
        private const double MilToDip = 8.0;

        /// <summary>
        /// The hash ladder always draws this fixed number of marks per arm; no parameter changes
        /// it.
        /// </summary>
        private const int LadderMarksPerArm = 10;
        /// <summary>
        /// With +y pointing down and angles measured clockwise, 270° points to the top of the
        /// screen.
        /// </summary>
        private const double AngleUp = 270;

        private static Geometry BuildChevron(ReticleParams p, CrosshairSpec spec)
        {
            var g = NewGroup();
            // Chevron sizes are in Moa and are scaled by MoaToDip. Both default to 8 when they are
            // not set.
            AddChevronShape(g,
                width: Moa(p.ChevronWidth, fallback: 8),
                height: Moa(p.ChevronHeight, fallback: 8),
                filled: p.IsFilled ?? true,
                thickness: Th(spec));

            if (spec.DotEnabled) AddDot(g, 0, 0, DotSz(spec));
            return Finish(g);
        }

        // Same V body as Chevron, always filled; a vertical stadia bar hangs below the base of the V.
        private static Geometry BuildChevronStadia(ReticleParams p, CrosshairSpec spec)
        {
            var g = NewGroup();
            double span = Moa(p.ChevronWidth, fallback: 8);
            // This shape has no separate height setting; the V is as tall as it is wide.
            double height = span;
            AddChevronShape(g, span, height, true, Th(spec));

            double stadiaLength = p.StadiaLength ?? 14;
            double stadiaThick = p.StadiaThickness ?? 1.5;
            if (stadiaLength > 0 && stadiaThick > 0)
            {
                // Base of the V is at y = height/2, so the bar runs in +y from there.
                AddBar(g, 0, height / 2.0, 0, height / 2.0 + stadiaLength, stadiaThick);
            }

            if (spec.DotEnabled) AddDot(g, 0, 0, DotSz(spec));
            return Finish(g);
        }

        private static Geometry BuildTriangle(ReticleParams p, CrosshairSpec spec)
        {
            var g = NewGroup();
            double width = Moa(p.TriangleWidth, fallback: 8);
            double height = Moa(p.TriangleHeight, fallback: 8);
            bool filled = p.IsFilled ?? true;
            double thickness = Th(spec);

            // Mirroring reflects the triangle about its base, so the result is a diamond of the
            // same width and height.
            if (p.Mirrored == true)
            {
                // Diamond: height vertices at ±y, width vertices at ±x.
                Point[] pts =
                {
                    new(0, -height / 2.0),
                    new(width / 2.0, 0),
                    new(0, height / 2.0),
                    new(-width / 2.0, 0),
                };
                AddPolygon(g, pts, filled, thickness);
            }
            else
            {
                // Up-pointing triangle: apex at -y, wide base at +y.
                Point[] pts =
                {
                    new(0, -height / 2.0),
                    new(width / 2.0, height / 2.0),
                    new(-width / 2.0, height / 2.0),
                };
                AddPolygon(g, pts, filled, thickness);
            }

            if (spec.DotEnabled) AddDot(g, 0, 0, DotSz(spec));
            return Finish(g);
        }

        private static void AddChevronShape(GeometryGroup g, double width, double height, bool filled, double thickness)
        {
            // A zero or negative width or height draws no chevron. The builder then relies on the
            // dot or Finish to show something.
            if (width <= 0 || height <= 0) return;

            // Two arms from the apex to the base corners, joined at the apex point and running down +y.
            Point apex = new(0, -height / 2.0);
            Point left = new(-width / 2.0, height / 2.0);
            Point right = new(width / 2.0, height / 2.0);

            // Arms are drawn with a thicker stroke so they glue together at the apex.
            double stroke = Math.Max(thickness * 2.0, 2.0);
            // Clamp stroke to the shape so a tiny chevron doesn't drown itself.
            double maxStroke = Math.Min(width, height) * 0.4;
            if (maxStroke > 0.5 && stroke > maxStroke) stroke = maxStroke;

            if (filled)
            {
                AddBar(g, apex.X, apex.Y, left.X, left.Y, stroke);
                AddBar(g, apex.X, apex.Y, right.X, right.Y, stroke);
            }
            else
            {
                // Hollow chevron: the outline of the two arms, widened into a thin stroke.
                var arms = NewGroup();
                AddBar(arms, apex.X, apex.Y, left.X, left.Y, stroke);
                AddBar(arms, apex.X, apex.Y, right.X, right.Y, stroke);
                // The two arm rectangles overlap at the apex. Taking the outlined path geometry
                // merges them into one outline before widening, so the hollow shape has no inner
                // seam there.
                Geometry outline = arms.GetOutlinedPathGeometry();
                g.Children.Add(Widen(outline, Math.Max(thickness * 0.6, 0.5)));
            }
        }

        // ----- CROSS / DOT --------------------------------------------------

        // Shared cross body: four arms from `from` to `to` along each axis, with vert/horizon off flags honoured.
        // Used by simple cross, cross+dot, fine crosshair, target dot (just with different gap/length defaults).
        private static void AddCrossArms(GeometryGroup g, ReticleParams p, double from, double to, double thickness)
        {
            // An empty span, where to is at or before from, or a zero thickness, adds no arms.
            // Callers can pass a zero length without checking it first.
            if (to <= from || thickness <= 0) return;
            bool drawVertical = p.VerticalOff != true;
            bool drawHorizontal = p.HorizontalOff != true;
            if (drawVertical)
            {
                // The vertical arms use -y for up. Arms run from `from` to `to`, so the gap stays
                // empty at the centre.
                AddBar(g, 0, -from, 0, -to, thickness);
                AddBar(g, 0, from, 0, to, thickness);
            }
            if (drawHorizontal)
            {
                AddBar(g, -from, 0, -to, 0, thickness);
                AddBar(g, from, 0, to, 0, thickness);
            }
        }

        private static Geometry BuildSimpleCross(ReticleParams p, CrosshairSpec spec)
        {
            var g = NewGroup();
            double gap = Gap(spec);
            AddCrossArms(g, p, gap, gap + Len(spec), Th(spec));
            if (spec.DotEnabled) AddDot(g, 0, 0, DotSz(spec));
            return Finish(g);
        }

        private static Geometry BuildCrossWithDot(ReticleParams p, CrosshairSpec spec)
        {
            var g = NewGroup();
            double gap = Gap(spec);
            AddCrossArms(g, p, gap, gap + Len(spec), Th(spec));
            if (spec.DotEnabled) AddDot(g, 0, 0, DotSz(spec));
            return Finish(g);
        }

        // Long arms starting at the centre (zero gap) so the eye is drawn straight in.
        private static Geometry BuildFineCrosshair(ReticleParams p, CrosshairSpec spec)
        {
            var g = NewGroup();
            double length = Len(spec) * FullSpanPerLengthUnit;
            AddCrossArms(g, p, from: 0, to: length, Th(spec));
            if (spec.DotEnabled) AddDot(g, 0, 0, DotSz(spec));
            return Finish(g);
        }

        private static Geometry BuildTargetDot(ReticleParams p, CrosshairSpec spec)
        {
            var g = NewGroup();
            double length = Len(spec) * FullSpanPerLengthUnit;
            AddCrossArms(g, p, from: 0, to: length, Th(spec));
            if (spec.DotEnabled) AddDot(g, 0, 0, DotSz(spec));
            return Finish(g);
        }

        // Static form of the dynamic cross: cross arms + dot.
        private static Geometry BuildDynamicCross(ReticleParams p, CrosshairSpec spec)
        {
            var g = NewGroup();
            double gap = Gap(spec);
            AddCrossArms(g, p, gap, gap + Len(spec), Th(spec));
            if (spec.DotEnabled) AddDot(g, 0, 0, DotSz(spec));
            return Finish(g);
        }

        // Inner cross plus a shorter outer cross offset further out.
        private static Geometry BuildCrossWithOuterLines(ReticleParams p, CrosshairSpec spec)
        {
            var g = NewGroup();
            double thickness = Th(spec);
            double innerGap = Gap(spec);
            double innerLength = Len(spec);

            if (innerLength > 0) AddCrossArms(g, p, innerGap, innerGap + innerLength, thickness);

            double outerOffset = p.OuterLineOffset ?? 14;
            double outerLength = p.OuterLineLength ?? 5;
            AddCrossArms(g, p, outerOffset, outerOffset + outerLength, thickness);

            if (spec.DotEnabled) AddDot(g, 0, 0, DotSz(spec));
            return Finish(g);
        }

        // Cross arms plus a pair of angled wings at each horizontal tip. The wings fold back toward the centre,
        // one above and one below the arm, at wingAngleDeg from the horizontal.
        private static Geometry BuildCrossWithWings(ReticleParams p, CrosshairSpec spec)
        {
            var g = NewGroup();
            double thickness = Th(spec);
            double innerGap = Gap(spec);
            double armLength = Len(spec);
            double tipOffset = innerGap + armLength;
            AddCrossArms(g, p, innerGap, tipOffset, thickness);

            double wingLength = p.WingLength ?? 7;
            double wingAngleDeg = p.WingAngleDegrees ?? 35;
            if (wingLength > 0)
            {
                AddWingPair(g, tipOffset, wingLength, wingAngleDeg, thickness, 1);
                AddWingPair(g, -tipOffset, wingLength, wingAngleDeg, thickness, -1);
            }

            if (spec.DotEnabled) AddDot(g, 0, 0, DotSz(spec));
            return Finish(g);
        }

        // The two wing arms on one cross tip (dir = +1 right tip, -1 left tip). One arm goes up and one down from
        // the tip at wingAngleDeg from horizontal, both pointing back toward the centre.
        private static void AddWingPair(GeometryGroup g, double tipX, double wingLength, double wingAngleDeg, double thickness, double dir)
        {
            double rad = wingAngleDeg * Math.PI / 180.0;
            // dir flips the x direction so that both wing pairs point back toward the centre. For
            // example, with a 35° angle and a length of 7, the right tip's wings end about 5.73
            // left of the tip and 4.02 above and below it.
            double dx = -dir * wingLength * Math.Cos(rad);
            double dy = wingLength * Math.Sin(rad);
            AddBar(g, tipX, 0, tipX + dx, -dy, thickness);
            AddBar(g, tipX, 0, tipX + dx, +dy, thickness);
        }

        // ----- Dispatch ----------------------------------------------------

        public static Geometry Build(ReticlePrimitive primitive, ReticleParams p, CrosshairSpec spec)
        {
            // Null inputs are replaced with default objects, so every builder can read properties
            // without null checks.
            p ??= new ReticleParams();
            spec ??= new CrosshairSpec();

            // Every enum member needs a case here; any member without one throws instead of
            // drawing nothing.
            Geometry built = primitive switch
            {
                ReticlePrimitive.SimpleCross => BuildSimpleCross(p, spec),
                ReticlePrimitive.CrossWithDot => BuildCrossWithDot(p, spec),
                ReticlePrimitive.DotOnly => BuildDotOnly(p, spec),
                ReticlePrimitive.FineCrosshair => BuildFineCrosshair(p, spec),
                ReticlePrimitive.DuplexCross => BuildDuplexCross(p, spec),
                ReticlePrimitive.TaperedDuplex => BuildTaperedDuplex(p, spec),
                ReticlePrimitive.GermanPost => BuildGermanPost(p, spec),
                ReticlePrimitive.PostAndCrosshair => BuildPostAndCrosshair(p, spec),
                ReticlePrimitive.TargetDot => BuildTargetDot(p, spec),
                ReticlePrimitive.FloatingDot => BuildFloatingDot(p, spec),
                ReticlePrimitive.Ring => BuildRing(p, spec),
                ReticlePrimitive.RingDot => BuildRingDot(p, spec),
                ReticlePrimitive.SegmentedRingDot => BuildSegmentedRingDot(p, spec),
                ReticlePrimitive.RingCross => BuildRingCross(p, spec),
                ReticlePrimitive.Horseshoe => BuildHorseshoe(p, spec),
                ReticlePrimitive.Chevron => BuildChevron(p, spec),
                ReticlePrimitive.ChevronStadia => BuildChevronStadia(p, spec),
                ReticlePrimitive.Triangle => BuildTriangle(p, spec),
                ReticlePrimitive.MilDot => BuildMilDot(p, spec),
                ReticlePrimitive.HashLadder => BuildHashLadder(p, spec),
                ReticlePrimitive.ChristmasTree => BuildChristmasTree(p, spec),
                ReticlePrimitive.BdcCircles => BuildBdcCircles(p, spec),
                ReticlePrimitive.BdcHashes => BuildBdcHashes(p, spec),
                ReticlePrimitive.StadiaRangefinder => BuildStadiaRangefinder(p, spec),
                ReticlePrimitive.TShape => BuildTShape(p, spec),
                ReticlePrimitive.Brackets => BuildBrackets(p, spec),
                ReticlePrimitive.DynamicCross => BuildDynamicCross(p, spec),
                ReticlePrimitive.CrossWithOuterLines => BuildCrossWithOuterLines(p, spec),
                ReticlePrimitive.ConcentricRings => BuildConcentricRings(p, spec),
                ReticlePrimitive.RadialSpokes => BuildRadialSpokes(p, spec),
                ReticlePrimitive.NotchedRing => BuildNotchedRing(p, spec),
                ReticlePrimitive.ArcPair => BuildArcPair(p, spec),
                ReticlePrimitive.RingWithChevron => BuildRingWithChevron(p, spec),
                ReticlePrimitive.CrossWithWings => BuildCrossWithWings(p, spec),
                ReticlePrimitive.DotWithArcs => BuildDotWithArcs(p, spec),
                ReticlePrimitive.CrosshairInRing => BuildCrosshairInRing(p, spec),
                _ => throw new ArgumentOutOfRangeException(nameof(primitive), primitive, "Unmapped reticle primitive."),
            };

            // Freezing makes the geometry read-only and cheap to draw, and it lets the geometry be
            // used across threads. After this point a caller cannot change it.
            if (built.CanFreeze) built.Freeze();
            return built;
        }

        /// <summary>
        /// These are the only clamps applied to the user spec. Per-shape ReticleParams values pass
        /// through unclamped apart from their fallbacks.
        /// </summary>
        private static double Th(CrosshairSpec spec) => Clamp(spec.Thickness, 0.25, 10);
        private static double Len(CrosshairSpec spec) => Clamp(spec.Length, 0, 60);
        private static double Gap(CrosshairSpec spec) => Clamp(spec.Gap, 0, 40);
        private static double DotSz(CrosshairSpec spec) => Clamp(spec.DotSize, 0.25, 12);

        private static double Clamp(double v, double min, double max)
        {
            // NaN or infinite spec values fall back to the minimum instead of spreading through
            // the geometry maths. For example, a NaN thickness becomes 0.25.
            if (double.IsNaN(v) || double.IsInfinity(v)) return min;
            return v < min ? min : (v > max ? max : v);
        }

        private static double Moa(double? v, double fallback) => (v ?? fallback) * MoaToDip;
        private static double Mil(double? v, double fallback) => (v ?? fallback) * MilToDip;

        // ----- Geometry helpers --------------------------------------------

        // Bar from (x1, y1) to (x2, y2), `thickness` wide across its own axis: a rectangle laid along +x,
        // then rotated and moved into place.
        private static void AddBar(GeometryGroup g, double x1, double y1, double x2, double y2, double thickness)
        {
            double dx = x2 - x1;
            double dy = y2 - y1;
            double length = Math.Sqrt(dx * dx + dy * dy);
            // A near-zero length would give Atan2 an arbitrary angle and a sliver rectangle, so
            // such bars are dropped. A zero or negative thickness is dropped as well.
            if (length <= 0.0001 || thickness <= 0) return;
            double angle = Math.Atan2(dy, dx) * 180.0 / Math.PI;
            // The rectangle is centred on the local x axis so rotating about the origin keeps the
            // bar centred on the line from start to end. Rotation must come before translation,
            // because translating first would swing the start point around the origin.
            var rect = new RectangleGeometry(new Rect(0, -thickness / 2.0, length, thickness));
            var tg = new TransformGroup();
            tg.Children.Add(new RotateTransform(angle));
            tg.Children.Add(new TranslateTransform(x1, y1));
            rect.Transform = tg;
            g.Children.Add(rect);
        }

        private static void AddDot(GeometryGroup g, double cx, double cy, double diameter)
        {
            if (diameter <= 0) return;
            g.Children.Add(new EllipseGeometry(new Point(cx, cy), diameter / 2.0, diameter / 2.0));
        }

        private static void AddSquare(GeometryGroup g, double cx, double cy, double size)
        {
            if (size <= 0) return;
            g.Children.Add(new RectangleGeometry(new Rect(cx - size / 2.0, cy - size / 2.0, size, size)));
        }

        // Hollow circle outline at unstroked diameter `diameter`, stroked as a ring of width `thickness`.
        private static void AddRing(GeometryGroup g, double cx, double cy, double diameter, double thickness)
        {
            if (diameter <= 0 || thickness <= 0) return;
            var ellipse = new EllipseGeometry(new Point(cx, cy), diameter / 2.0, diameter / 2.0);
            g.Children.Add(Widen(ellipse, thickness));
        }

        // Build an arc (or full ring) from a single arc segment. Angles in degrees, measured with +x → 0°, +y → 90°
        // (i.e. clockwise in screen space).
        private static void AddArc(GeometryGroup g, double cx, double cy, double radius, double centreAngleDeg, double sweepDeg, double thickness)
        {
            if (radius <= 0 || thickness <= 0 || sweepDeg <= 0) return;
            // An ArcSegment cannot draw a full circle, because its start and end points would
            // coincide, so sweeps at or near 360° become a full ring instead.
            if (sweepDeg >= 359.9)
            {
                AddRing(g, cx, cy, radius * 2.0, thickness);
                return;
            }
            // The sweep is centred on centreAngleDeg. For example, a centre of 270 with a sweep of
            // 290 starts at 125° and ends at 415°, and the arc runs clockwise between them.
            double start = centreAngleDeg - sweepDeg / 2.0;
            double end = centreAngleDeg + sweepDeg / 2.0;
            Point startPt = PointOnCircle(cx, cy, radius, start);
            Point endPt = PointOnCircle(cx, cy, radius, end);
            var figure = new PathFigure
            {
                StartPoint = startPt,
                IsClosed = false,
                IsFilled = false,
            };
            // The large-arc flag has to match the sweep, or WPF picks the shorter of the two
            // possible arcs. For example, a 300° sweep needs the flag set, or it comes out as 60°.
            figure.Segments.Add(new ArcSegment(endPt, new Size(radius, radius), 0, sweepDeg > 180, SweepDirection.Clockwise, isStroked: true));
            var path = new PathGeometry();
            path.Figures.Add(figure);
            g.Children.Add(Widen(path, thickness));
        }

        private static Point PointOnCircle(double cx, double cy, double radius, double angleDeg)
        {
            double rad = angleDeg * Math.PI / 180.0;
            return new Point(cx + radius * Math.Cos(rad), cy + radius * Math.Sin(rad));
        }

        // Convert a centreline geometry into its filled outline by stroking it with the requested thickness.
        private static Geometry Widen(Geometry source, double thickness)
        {
            var pen = new Pen(Brushes.Black, Math.Max(thickness, 0.01));
            pen.Freeze();
            // The widened result is the filled outline of the stroke, so ring and arc outlines
            // fill correctly under the group's Nonzero rule. The pen is frozen first, and its
            // width floor of 0.01 keeps the stroke from being zero width.
            Geometry widened = source.GetWidenedPathGeometry(pen);
            return widened;
        }

        private static void AddPolygon(GeometryGroup g, Point[] pts, bool filled, double outlineThickness)
        {
            if (pts == null || pts.Length < 3) return;
            var figure = new PathFigure { StartPoint = pts[0], IsClosed = true, IsFilled = true };
            for (int i = 1; i < pts.Length; i++) figure.Segments.Add(new LineSegment(pts[i], isStroked: true));
            var path = new PathGeometry();
            path.Figures.Add(figure);
            // Filled polygons are added as they are. Hollow ones are widened into a closed outline
            // band.
            g.Children.Add(filled ? path : Widen(path, outlineThickness));
        }

        /// <summary>
        /// All shapes share one group with the Nonzero fill rule, so overlapping parts such as a
        /// dot over arms stay filled instead of cancelling out.
        /// </summary>
        private static GeometryGroup NewGroup() => new() { FillRule = FillRule.Nonzero };

        // Guarantees at least one drawn element so a spec that disables everything still renders something visible.
        private static Geometry Finish(GeometryGroup g)
        {
            // An empty group would render nothing, so a 1 DIP dot is added whenever no earlier
            // step produced a child.
            if (g.Children.Count == 0) AddDot(g, 0, 0, 1);
            return g;
        }

        // DotOnly: a single centred dot. Reuses DotSize / DotEnabled from the spec; thickness/length/gap aren't relevant.
        private static Geometry BuildDotOnly(ReticleParams p, CrosshairSpec spec)
        {
            var g = NewGroup();
            if (spec.DotEnabled) AddDot(g, 0, 0, DotSz(spec));
            return Finish(g);
        }

        // Dot floating inside a cross whose arms start well clear of the centre (PostInnerRadius).
        private static Geometry BuildFloatingDot(ReticleParams p, CrosshairSpec spec)
        {
            var g = NewGroup();
            double offset = p.PostInnerRadius ?? 8;
            AddCrossArms(g, p, offset, offset + Len(spec), Th(spec));
            if (spec.DotEnabled) AddDot(g, 0, 0, DotSz(spec));
            return Finish(g);
        }

        // Dot at the centre with arcs around it.
        // ArcCount arcs evenly distributed around 360°, ArcSweepDegrees wide each.
        private static Geometry BuildDotWithArcs(ReticleParams p, CrosshairSpec spec)
        {
            var g = NewGroup();
            double radius = p.ArcRadius ?? 10;
            // The count is floored at 1 so the 360 / arcCount step never divides by zero. With the
            // defaults of 4 arcs, they are centred at 0°, 90°, 180° and 270°.
            int arcCount = Math.Max(1, p.ArcCount ?? 4);
            double sweep = p.ArcSweepDegrees ?? 40;
            double thickness = Th(spec);
            double stepDeg = 360.0 / arcCount;
            for (int i = 0; i < arcCount; i++)
                AddArc(g, 0, 0, radius, centreAngleDeg: i * stepDeg, sweepDeg: sweep, thickness: thickness);
            if (spec.DotEnabled) AddDot(g, 0, 0, DotSz(spec));
            return Finish(g);
        }

        // T-shape: a horizontal bar through the centre with an optional vertical stem hanging below it.
        private static Geometry BuildTShape(ReticleParams p, CrosshairSpec spec)
        {
            var g = NewGroup();
            double thickness = Th(spec);
            double barWidth = p.BarWidth ?? 20;
            // The stem starts at the gap below the bar, not at the bar itself.
            double stemLength = p.StemLength ?? 12;
            double gap = Gap(spec);
            AddBar(g, -barWidth / 2.0, 0, barWidth / 2.0, 0, thickness);
            if (stemLength > 0)
                AddBar(g, 0, gap, 0, gap + stemLength, thickness);
            if (spec.DotEnabled) AddDot(g, 0, 0, DotSz(spec));
            return Finish(g);
        }

        // Brackets: corner L-shaped brackets way out at ±BracketInset; SidesOnly draws only the left/right edges.
        private static Geometry BuildBrackets(ReticleParams p, CrosshairSpec spec)
        {
            var g = NewGroup();
            double thickness = Th(spec);
            double size = p.BracketSize ?? 6;
            double inset = p.BracketInset ?? 10;
            if (p.SidesOnly == true)
            {
                AddBar(g, -inset, -size / 2.0, -inset, size / 2.0, thickness);
                AddBar(g, inset, -size / 2.0, inset, size / 2.0, thickness);
            }
            else
            {
                AddCornerBracket(g, -inset, -inset, size, size, thickness);
                // dx and dy point each bracket's legs inward from its corner, toward the centre.
                AddCornerBracket(g, inset, -inset, -size, size, thickness);
                AddCornerBracket(g, -inset, inset, size, -size, thickness);
                AddCornerBracket(g, inset, inset, -size, -size, thickness);
            }
            if (spec.DotEnabled) AddDot(g, 0, 0, DotSz(spec));
            return Finish(g);
        }

        private static void AddCornerBracket(GeometryGroup g, double x, double y, double dx, double dy, double thickness)
        {
            AddBar(g, x, y, x + dx, y, thickness);
            AddBar(g, x, y, x, y + dy, thickness);
        }

        // Radial spokes evenly spaced around the centre, starting at StartAngleDegrees.
        private static Geometry BuildRadialSpokes(ReticleParams p, CrosshairSpec spec)
        {
            var g = NewGroup();
            int count = Math.Max(1, p.SpokeCount ?? 4);
            double length = p.SpokeLength ?? 10;
            double thickness = Th(spec);
            double radius = p.InnerRadius ?? 5;
            double start = p.StartAngleDegrees ?? 0;
            double step = 360.0 / count;
            for (int i = 0; i < count; i++)
            {
                double angle = start + i * step;
                Point inner = PointOnCircle(0, 0, radius, angle);
                Point outer = PointOnCircle(0, 0, radius + length, angle);
                AddBar(g, inner.X, inner.Y, outer.X, outer.Y, thickness);
            }
            if (spec.DotEnabled) AddDot(g, 0, 0, DotSz(spec));
            return Finish(g);
        }

        // Mil-dot reticle: 4 axes of discrete same-sized dots spaced DotSpacingMil apart over a thin cross.
        // DotsPerArm controls how many dots per axis to render. Honours VerticalOff / HorizontalOff for partial-axis designs.
        private static Geometry BuildMilDot(ReticleParams p, CrosshairSpec spec)
        {
            var g = NewGroup();
            double spacing = Mil(p.DotSpacingMil, fallback: 1);
            int dotsPerArm = Math.Max(1, p.DotsPerArm ?? 5);
            double dotSize = DotSz(spec);
            // Any DotShape other than "square", compared ignoring case, including null, draws
            // round dots.
            bool squareDots = string.Equals(p.DotShape, "square", StringComparison.OrdinalIgnoreCase);

            // Thin crosshair under the dots, reaching the last dot on each arm.
            double armMax = spacing * dotsPerArm;
            AddCrossArms(g, p, from: 0, to: armMax, thickness: Th(spec));

            for (int n = 1; n <= dotsPerArm; n++)
            {
                double d = n * spacing;
                foreach (Point pt in AxisPoints(p, d))
                {
                    if (squareDots) AddSquare(g, pt.X, pt.Y, dotSize);
                    else AddDot(g, pt.X, pt.Y, dotSize);
                }
            }
            if (spec.DotEnabled) AddDot(g, 0, 0, DotSz(spec));
            return Finish(g);
        }

        // Hash ladder: a cross body with hash tick lines stamped along the axes every HashSpacingMil.
        // Every MinorPerMajor-th mark uses HashLengthMajor, the rest HashLengthMinor.
        private static Geometry BuildHashLadder(ReticleParams p, CrosshairSpec spec)
        {
            var g = NewGroup();
            double spacing = Mil(p.HashSpacingMil, fallback: 1);
            double majorLength = p.HashLengthMajor ?? 6;
            double minorLength = p.HashLengthMinor ?? 3;
            int minorPerMajor = Math.Max(1, p.MinorPerMajor ?? 5);
            double thickness = Th(spec);
            double armMax = spacing * LadderMarksPerArm;
            AddCrossArms(g, p, from: 0, to: armMax, thickness);
            bool drawVertical = p.VerticalOff != true;
            bool drawHorizontal = p.HorizontalOff != true;
            for (int n = 1; n <= LadderMarksPerArm; n++)
            {
                double d = n * spacing;
                // The mark index is counted from 1, so with 5 minor marks per major, marks 5 and
                // 10 are long. A minorPerMajor of 1 makes every mark major.
                double len = (n % minorPerMajor == 0) ? majorLength : minorLength;
                // Each hash is a perpendicular bar stamped across the respective cross arm.
                double halfLen = len / 2.0;
                // A zero or negative hash length skips only that mark; the other marks and the
                // arms are still drawn.
                if (halfLen <= 0) continue;
                if (drawVertical)
                {
                    // Hashes on the vertical arm lie horizontally across it at y = ±d. Hashes on
                    // the horizontal arm lie vertically at x = ±d.
                    AddBar(g, -halfLen, -d, halfLen, -d, thickness);
                    AddBar(g, -halfLen, d, halfLen, d, thickness);
                }
                if (drawHorizontal)
                {
                    AddBar(g, -d, -halfLen, -d, halfLen, thickness);
                    AddBar(g, d, -halfLen, d, halfLen, thickness);
                }
            }
            if (spec.DotEnabled) AddDot(g, 0, 0, DotSz(spec));
            return Finish(g);
        }

        // Christmas tree: downward trunk with horizontal rows of marks in a widening pyramid. The mark shape lets
        // callers stamp small dots or short vertical hashes per row.
        private static Geometry BuildChristmasTree(ReticleParams p, CrosshairSpec spec)
        {
            var g = NewGroup();
            double rowSpacing = Mil(p.RowSpacingMil, fallback: 1);
            int rowCount = Math.Max(1, p.RowCount ?? 6);
            double widthGrowth = Mil(p.WidthGrowthPerRow, fallback: 1);
            bool useHashMarks = string.Equals(p.MarkShape, "hash", StringComparison.OrdinalIgnoreCase);
            double thickness = Th(spec);
            double dotSize = DotSz(spec);

            // Trunk going down from the centre dot.
            AddBar(g, 0, 0, 0, rowCount * rowSpacing, thickness);

            // Short horizontal bar through the centre, one row-width to each side.
            AddBar(g, -widthGrowth, 0, widthGrowth, 0, thickness);

            for (int r = 1; r <= rowCount; r++)
            {
                double y = r * rowSpacing;
                // Row r spans half-width r × growth and gets r marks per side at even steps. For
                // example, row 3 with a 1 mil growth (8 DIP) has marks at x = ±8, ±16 and ±24.
                double half = r * widthGrowth;
                // Row r has r marks per side, so the step width equals the growth per row.
                int marksPerSide = r; // tree gets one mark per row per side at right + left
                double stepWidth = half / marksPerSide;
                for (int m = 1; m <= marksPerSide; m++)
                {
                    double x = m * stepWidth;
                    if (useHashMarks)
                    {
                        // A hash mark is a vertical bar as tall as the dot size. Its x offset of
                        // zero keeps it upright.
                        AddBar(g, x - 0, y - dotSize / 2.0, x + 0, y + dotSize / 2.0, thickness);
                        AddBar(g, -x - 0, y - dotSize / 2.0, -x + 0, y + dotSize / 2.0, thickness);
                    }
                    else
                    {
                        AddDot(g, x, y, dotSize);
                        AddDot(g, -x, y, dotSize);
                    }
                }
            }

            if (spec.DotEnabled) AddDot(g, 0, 0, DotSz(spec));
            return Finish(g);
        }

        // BDC circles: stacked circle outlines below the centre, each one ShrinkPerCircle times the size of the
        // previous one. The classic "ranging reticle" look.
        private static Geometry BuildBdcCircles(ReticleParams p, CrosshairSpec spec)
        {
            var g = NewGroup();
            int circleCount = Math.Max(1, p.CircleCount ?? 3);
            double spacing = Mil(p.CircleSpacingMil, fallback: 3);
            double firstDiameter = Moa(p.CircleDiameter, fallback: 4);
            double shrink = p.ShrinkPerCircle ?? 0.8;
            double thickness = Th(spec);

            AddCrossArms(g, p, Gap(spec), Gap(spec) + Len(spec), thickness);

            double diameter = firstDiameter;
            for (int i = 1; i <= circleCount; i++)
            {
                double y = i * spacing;
                if (diameter > 0) AddRing(g, 0, y, diameter, thickness);
                // Each ring is shrink times the one above it. For example, 4, 3.2 and 2.56 DIP
                // with the default 0.8. A shrink of 0 or less gives zero or negative diameters
                // that are skipped.
                diameter *= shrink;
            }
            if (spec.DotEnabled) AddDot(g, 0, 0, DotSz(spec));
            return Finish(g);
        }

        // BDC hashes: stacked horizontal hash bars below the centre. Same idea as circles but with hashes instead.
        private static Geometry BuildBdcHashes(ReticleParams p, CrosshairSpec spec)
        {
            var g = NewGroup();
            int hashCount = Math.Max(1, p.HashCount ?? 3);
            double spacing = Mil(p.HashSpacingMil, fallback: 3);
            double width = p.HashWidth ?? 6;
            double thickness = Th(spec);
            for (int i = 1; i <= hashCount; i++)
            {
                double y = i * spacing;
                AddBar(g, -width / 2.0, y, width / 2.0, y, thickness);
            }
            if (spec.DotEnabled) AddDot(g, 0, 0, DotSz(spec));
            return Finish(g);
        }

        // Stadia rangefinder: a stepped scale off to the side of the cross, closed by a vertical line. Lets the user
        // eyeball distance against a known target size.
        private static Geometry BuildStadiaRangefinder(ReticleParams p, CrosshairSpec spec)
        {
            var g = NewGroup();
            double height = p.CurveHeight ?? 12;
            double width = p.CurveWidth ?? 18;
            // At least 2 ticks, so the width and height are split into real steps. For example, 18
            // × 12 with 6 ticks gives 3 × 2 steps.
            int tickCount = Math.Max(2, p.TickCount?? 6);
            double offsetX = p.OffsetX ?? 14;
            double thickness = Th(spec);

            AddCrossArms(g, p, Gap(spec), Gap(spec) + Len(spec), thickness);

            // Stadia steps: a chain of L-brackets descending. Each bracket is one tick (Width horizontal, Height vertical).
            double tickWidth = width / tickCount;
            double tickHeight = height / tickCount;
            double topY = -height / 2.0;
            for (int i = 0; i < tickCount; i++)
            {
                double x1 = offsetX + i * tickWidth;
                double x2 = x1 + tickWidth;
                double y = topY + i * tickHeight;
                AddBar(g, x1, y, x2, y, thickness);
                AddBar(g, x2, y, x2, y + tickHeight, thickness);
            }
            // The closing vertical line sits at offsetX and spans the full scale height. It runs
            // from topY down to +height/2.
            AddBar(g, offsetX, topY, offsetX, topY + height, thickness);
            if (spec.DotEnabled) AddDot(g, 0, 0, DotSz(spec));
            return Finish(g);
        }

        // ----- Helpers for the new primitives ------------------------------

        // Points at distance d along each enabled axis (up/down, then left/right).
        private static Point[] AxisPoints(ReticleParams p, double d)
        {
            bool vert = p.VerticalOff != true;
            bool horiz = p.HorizontalOff != true;
            // The list holds at most four points, two per enabled axis. If both axes are off it is
            // empty, and no axis dots are drawn.
            var pts = new List<Point>(4);
            if (vert) { pts.Add(new(0, -d)); pts.Add(new(0, d)); }
            if (horiz) { pts.Add(new(-d, 0)); pts.Add(new(d, 0)); }
            return pts.ToArray();
        }

        // Thin inner arms out to TransitionRadius, then thick outer arms out to the full span.
        private static Geometry BuildDuplexCross(ReticleParams p, CrosshairSpec spec)
        {
            var g = NewGroup();
            double innerThickness = Th(spec);
            double outerThickness = p.OuterThickness ?? 4;
            double transitionRadius = p.TransitionRadius ?? 12;
            double innerFrom = Gap(spec);
            double outerTo = Len(spec) * FullSpanPerLengthUnit;

            // Each segment is only drawn when its span is positive. A gap beyond the transition
            // radius drops the thin part, and a short length drops the thick part.
            if (transitionRadius > innerFrom)
                AddCrossArms(g, p, innerFrom, transitionRadius, innerThickness);

            if (outerTo > transitionRadius)
                AddCrossArms(g, p, transitionRadius, outerTo, outerThickness);

            if (spec.DotEnabled) AddDot(g, 0, 0, DotSz(spec));
            return Finish(g);
        }

        // Like duplex but the outer arms taper along their length: starting at innerThickness at the transition,
        // ending at outerThickness at the outer tip.
        private static Geometry BuildTaperedDuplex(ReticleParams p, CrosshairSpec spec)
        {
            var g = NewGroup();
            double innerThickness = Th(spec);
            double outerThickness = p.OuterThickness ?? 4;
            double transitionRadius = p.TaperStartRadius ?? 14;
            double innerFrom = Gap(spec);
            double outerTo = Len(spec) * FullSpanPerLengthUnit;

            if (transitionRadius > innerFrom)
                AddCrossArms(g, p, innerFrom, transitionRadius, innerThickness);

            if (outerTo > transitionRadius)
            {
                // The tapered arms ignore VerticalOff and HorizontalOff; all four are always
                // drawn.
                AddTaperedArm(g, transitionRadius, outerTo, innerThickness, outerThickness, 0);
                AddTaperedArm(g, transitionRadius, outerTo, innerThickness, outerThickness, 90);
                AddTaperedArm(g, transitionRadius, outerTo, innerThickness, outerThickness, 180);
                AddTaperedArm(g, transitionRadius, outerTo, innerThickness, outerThickness, 270);
            }

            if (spec.DotEnabled) AddDot(g, 0, 0, DotSz(spec));
            return Finish(g);
        }

        private static void AddTaperedArm(GeometryGroup g, double from, double to, double innerThickness, double outerThickness, double angleDeg)
        {
            // Build the arm pointing along +x in local space (start at `from` along +x, extend to `to`), then
            // rotate the whole thing by angleDeg so we can reuse it for up/down/left/right. The trapezoid is
            // innerThickness wide at `from` and outerThickness wide at `to`.
            Point[] pts =
            {
                new(from, -innerThickness / 2.0),
                new(to, -outerThickness / 2.0),
                new(to, outerThickness / 2.0),
                new(from, innerThickness / 2.0),
            };
            var figure = new PathFigure { StartPoint = pts[0], IsClosed = true, IsFilled = true };
            for (int i = 1; i < pts.Length; i++) figure.Segments.Add(new LineSegment(pts[i], isStroked: true));
            var geom = new PathGeometry();
            geom.Figures.Add(figure);
            // The trapezoid is built along +x and rotated about the origin. The angles 0, 90, 180
            // and 270 give right, down, left and up.
            geom.Transform = new RotateTransform(angleDeg);
            g.Children.Add(geom);
        }

        private static Geometry BuildGermanPost(ReticleParams p, CrosshairSpec spec)
        {
            var g = NewGroup();
            double postWidth = p.PostInnerRadius ?? 10;
            double postLength = Len(spec) * FullSpanPerLengthUnit;
            double thickness = Th(spec);

            if (postLength > postWidth)
            {
                // The post width is used as an inner radius. The three heavy posts start that far
                // from the centre and leave the top open. They are drawn only when they would have
                // positive length.
                AddBar(g, -postWidth, 0, -postLength, 0, thickness);
                AddBar(g, postWidth, 0, postLength, 0, thickness);
                AddBar(g, 0, postWidth, 0, postLength, thickness);
            }

            if (p.HasFineTop == true)
            {
                double topThickness = p.TopThickness ?? 0.75;
                double topGap = Gap(spec);
                // The fine top line is drawn even when the heavy posts are skipped. It starts at
                // the spec gap rather than at the post radius.
                AddBar(g, 0, -topGap, 0, -postLength, topThickness);
            }

            if (spec.DotEnabled) AddDot(g, 0, 0, DotSz(spec));
            return Finish(g);
        }

        private static Geometry BuildPostAndCrosshair(ReticleParams p, CrosshairSpec spec)
        {
            var g = NewGroup();
            double thickness = Th(spec);
            // A positive PostTopY moves the post top below the centre, because +y points down.
            double postTopY = p.PostTopY ?? 0;
            double armReach = Len(spec) * FullSpanPerLengthUnit;

            // Post running down from the post-top to the arm reach.
            AddBar(g, 0, postTopY, 0, armReach, thickness);

            // Horizontal line across the top of the post, spanning the full arm reach on both sides.
            double lineThickness = p.LineThickness ?? 0.75;
            if (lineThickness > 0)
                AddBar(g, -armReach, postTopY, armReach, postTopY, lineThickness);

            if (spec.DotEnabled) AddDot(g, 0, 0, DotSz(spec));
            return Finish(g);
        }

        private static Geometry BuildRing(ReticleParams p, CrosshairSpec spec)
        {
            var g = NewGroup();
            AddRing(g, 0, 0, Moa(p.RingDiameter, fallback: 20), Th(spec));

            if (spec.DotEnabled) AddDot(g, 0, 0, DotSz(spec));
            return Finish(g);
        }

        private static Geometry BuildRingDot(ReticleParams p, CrosshairSpec spec)
        {
            var g = NewGroup();
            AddRing(g, 0, 0, Moa(p.RingDiameter, fallback: 20), Th(spec));

            if (spec.DotEnabled) AddDot(g, 0, 0, DotSz(spec));
            return Finish(g);
        }

        private static Geometry BuildSegmentedRingDot(ReticleParams p, CrosshairSpec spec)
        {
            var g = NewGroup();
            double diameter = Moa(p.RingDiameter, fallback: 20);
            int segmentCount = Math.Max(1, p.SegmentCount ?? 4);
            double segmentGapDeg = p.SegmentGapDegrees ?? 20;
            double stepDeg = 360.0 / segmentCount;
            // Each segment fills its slot minus the gap, with a floor of 1°. For example, 4
            // segments with a 20° gap give four 70° arcs, and a gap wider than the slot still
            // leaves 1° arcs.
            double sweep = Math.Max(1, stepDeg - segmentGapDeg);

            for (int i = 0; i < segmentCount; i++)
                AddArc(g, 0, 0, diameter / 2.0, centreAngleDeg: i * stepDeg, sweepDeg: sweep, thickness: Th(spec));

            if (spec.DotEnabled) AddDot(g, 0, 0, DotSz(spec));
            return Finish(g);
        }

        private static Geometry BuildRingCross(ReticleParams p, CrosshairSpec spec)
        {
            var g = NewGroup();
            double thickness = Th(spec);
            AddRing(g, 0, 0, Moa(p.RingDiameter, fallback: 20), thickness);

            // Short cross inside the ring; Gap controls how far clear of centre the arms start so the dot stays unobstructed.
            double gap = Gap(spec);
            AddCrossArms(g, p, gap, gap + Len(spec), thickness);

            if (spec.DotEnabled) AddDot(g, 0, 0, DotSz(spec));
            return Finish(g);
        }

        // Horseshoe: ring centred on the top with an opening of OpeningDegrees at the bottom.
        private static Geometry BuildHorseshoe(ReticleParams p, CrosshairSpec spec)
        {
            var g = NewGroup();
            double diameter = Moa(p.HorseshoeDiameter, fallback: 22);
            // The opening is limited to 0–340°, so the arc always sweeps at least 20°. An opening
            // of 0 sweeps the full 360° and AddArc turns that into a closed ring.
            double opening = Math.Min(340.0, Math.Max(0.0, p.OpeningDegrees ?? 70));
            double sweep = 360.0 - opening;

            // Angles grow clockwise with +y down, so 270° is straight up. The arc is centred at
            // the top and leaves the gap at the bottom.
            AddArc(g, 0, 0, diameter / 2.0, centreAngleDeg: AngleUp, sweepDeg: sweep, thickness: Th(spec));

            if (spec.DotEnabled) AddDot(g, 0, 0, DotSz(spec));
            return Finish(g);
        }

        private static Geometry BuildConcentricRings(ReticleParams p, CrosshairSpec spec)
        {
            var g = NewGroup();
            int ringCount = Math.Max(1, p.RingCount ?? 2);
            double innerDiameter = p.InnerDiameter ?? 8;
            double ringSpacing = p.RingSpacing ?? 6;
            double thickness = Th(spec);

            for (int i = 0; i < ringCount; i++)
                AddRing(g, 0, 0, innerDiameter + i * ringSpacing * 2.0, thickness);

            if (spec.DotEnabled) AddDot(g, 0, 0, DotSz(spec));
            return Finish(g);
        }

        // Ring with N notches distributed around the circumference. NotchesInward = ticks pointing toward the centre;
        // outward = ticks sticking out of the ring.
        private static Geometry BuildNotchedRing(ReticleParams p, CrosshairSpec spec)
        {
            var g = NewGroup();
            double diameter = p.RingDiameter ?? 20;
            double radius = diameter / 2.0;
            double thickness = Th(spec);
            // A count of zero is allowed here and just means a plain ring. It is floored at 0, not
            // 1, so the loop below must stay guarded against dividing by zero.
            int notchCount = Math.Max(0, p.NotchCount ?? 4);
            double notchLength = p.NotchLength ?? 4;
            bool inward = p.NotchesInward ?? true;

            AddRing(g, 0, 0, diameter, thickness);

            if (notchCount > 0 && notchLength > 0)
            {
                double stepDeg = 360.0 / notchCount;
                for (int i = 0; i < notchCount; i++)
                {
                    double angle = i * stepDeg;
                    // Inward notches stop at the centre instead of crossing it. For example, a
                    // radius of 10 with a notch length of 14 ends at 0 rather than at -4.
                    double r1 = inward ? Math.Max(0, radius - notchLength) : radius + notchLength;
                    Point a = PointOnCircle(0, 0, radius, angle);
                    Point b = PointOnCircle(0, 0, r1, angle);
                    AddBar(g, a.X, a.Y, b.X, b.Y, thickness);
                }
            }

            if (spec.DotEnabled) AddDot(g, 0, 0, DotSz(spec));
            return Finish(g);
        }

        // Two opposite arcs around the circumference; ArcRotationDegrees rotates both arcs together.
        private static Geometry BuildArcPair(ReticleParams p, CrosshairSpec spec)
        {
            var g = NewGroup();
            double diameter = p.ArcDiameter ?? 20;
            double sweep = p.ArcSweepDegrees ?? 70;
            double rotation = p.ArcRotationDegrees ?? 0;
            double thickness = Th(spec);

            AddArc(g, 0, 0, diameter / 2.0, centreAngleDeg: rotation, sweepDeg: sweep, thickness: thickness);
            AddArc(g, 0, 0, diameter / 2.0, centreAngleDeg: rotation + 180, sweepDeg: sweep, thickness: thickness);

            if (spec.DotEnabled) AddDot(g, 0, 0, DotSz(spec));
            return Finish(g);
        }

        // Ring with a V-up chevron inside.
        private static Geometry BuildRingWithChevron(ReticleParams p, CrosshairSpec spec)
        {
            var g = NewGroup();
            double thickness = Th(spec);
            // In this shape, unlike Ring, RingDiameter and the chevron sizes are taken as raw DIPs
            // without Moa scaling.
            AddRing(g, 0, 0, p.RingDiameter ?? 20, thickness);

            double chevronWidth = p.ChevronWidth ?? 8;
            double chevronHeight = p.ChevronHeight ?? 7;
            bool filled = p.ChevronIsFilled ?? true;
            AddChevronShape(g, chevronWidth, chevronHeight, filled, thickness);

            if (spec.DotEnabled) AddDot(g, 0, 0, DotSz(spec));
            return Finish(g);
        }

        // Same cross body as Simple, inside a hollow ring; RingDiameter / RingThickness are preset params.
        private static Geometry BuildCrosshairInRing(ReticleParams p, CrosshairSpec spec)
        {
            var g = NewGroup();
            // The ring thickness comes from the shape's params, not from the spec, so it is
            // independent of the cross thickness.
            AddRing(g, 0, 0, p.RingDiameter ?? 14, p.RingThickness ?? 1.25);
            double gap = Gap(spec);
            AddCrossArms(g, p, gap, gap + Len(spec), Th(spec));
            if (spec.DotEnabled) AddDot(g, 0, 0, DotSz(spec));
            return Finish(g);
        }
    }
}
