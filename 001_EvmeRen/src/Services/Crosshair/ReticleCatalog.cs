/*
 * Holds a fixed, in-memory library of reticle definitions and answers lookups on it by identifier
 * and by category. The list is built once, when the class is first used, by BuildAll calling one
 * Add method per category in the same order as Categories; each Add method appends entries made
 * through Def. Every entry pairs a drawing primitive with a ReticleParams set, so many variants
 * share one primitive and differ only in numbers, flags and a default rotation, scale or outline.
 * ById, ByCategory and Fallback all read that single shared list without modifying it, and they
 * return entries in list order.
 */
using System.Collections.Generic;
using System.Linq;
using EvmeRen.Models.Crosshair;

namespace EvmeRen.Services.Crosshair
{
    /// <summary>
    /// The complete built in reticle library. Every definition is expressed by
    /// the generic <see cref="ReticlePrimitive"/> layer, so the library is rich
    /// without requiring one renderer per design.
    /// </summary>
    public static class ReticleCatalog
    {
        /// <summary>The full ordered reticle library.</summary>
        public static IReadOnlyList<ReticleDefinition> All { get; } = BuildAll();

        /// <summary>Category names in display order.</summary>
        public static IReadOnlyList<string> Categories { get; } = new[]
        {
            CatCrosses, CatDots, CatRings, CatChevrons, CatPosts,
            CatBrackets, CatComposite, CatStylized
        };

        /// <summary>The factory default reticle.</summary>
        public static ReticleDefinition Fallback => ById("classic_cross") ?? All[0];

        /// <summary>Looks a reticle up by its stable identifier.</summary>
        public static ReticleDefinition? ById(string id)
        {
            // A null, empty or whitespace-only id returns null at once, without scanning, so the
            // caller sees the same result as for an id that matches nothing.
            if (string.IsNullOrWhiteSpace(id)) return null;
            // Linear scan over all entries in list order. The first match wins, so if two ids ever
            // matched ignoring case, the one added by an earlier Add method would hide the later
            // one. For example, ById("Classic_Cross") finds "classic_cross" because the comparison
            // is ordinal and ignores case.
            for (int i = 0; i < All.Count; i++)
                if (string.Equals(All[i].Id, id, System.StringComparison.OrdinalIgnoreCase))
                    return All[i];
            // Reached only when no entry matches. Fallback depends on this null to switch to
            // All[0], and every other caller must handle it too.
            return null;
        }

        /// <summary>All reticles in a given category.</summary>
        public static IReadOnlyList<ReticleDefinition> ByCategory(string category)
        {
            // A blank category yields a fresh empty list rather than null, so callers can iterate
            // the result without a null check.
            if (string.IsNullOrWhiteSpace(category))
                return new List<ReticleDefinition>();
            // Builds a new list on every call, filtered in All order. Adding to or removing from
            // that result never changes All. The match ignores case, so "dots" returns the same
            // twelve entries as "Dots". An unknown name returns an empty list, not null.
            return All.Where(d => string.Equals(d.Category, category, System.StringComparison.OrdinalIgnoreCase)).ToList();
        }

        // ------------------------------------------------------------------
        // Category names.
        // ------------------------------------------------------------------
        internal const string CatCrosses = "Crosses";
        /// <summary>
        /// Each constant serves two purposes: it is display text in Categories, and it is the exact
        /// key stored on every definition and matched by ByCategory. Renaming one changes both at
        /// once, but a caller holding the old literal string will then get an empty result from
        /// ByCategory.
        /// </summary>
        internal const string CatDots = "Dots";
        /// <summary>
        /// Category text may contain spaces and commas. Callers must pass the whole string to
        /// ByCategory, because matching compares the entire value and only case is ignored.
        /// </summary>
        internal const string CatRings = "Rings and circles";
        internal const string CatChevrons = "Chevrons, triangles and arrows";
        internal const string CatPosts = "Posts and duplex forms";
        internal const string CatBrackets = "Brackets and frames";
        internal const string CatComposite = "Composite and specialist";
        internal const string CatStylized = "Stylized";

        /// <summary>
        /// Runs exactly once, from the static initializer of All. It reads only const category
        /// strings, which are compile-time constants, so it does not depend on Categories having
        /// been initialized first.
        /// </summary>
        private static IReadOnlyList<ReticleDefinition> BuildAll()
        {
            // The capacity of 134 equals the number of entries the eight Add methods append (24 +
            // 12 + 18 + 14 + 12 + 10 + 14 + 30), so the list never reallocates during the build.
            // Adding more entries just makes it grow.
            var list = new List<ReticleDefinition>(134);
            // Crosses come first, so All[0] is "classic_cross", the first entry AddCrosses adds.
            // The All[0] branch of Fallback therefore returns the same definition as the id lookup
            // for as long as this call and that entry keep their place.
            AddCrosses(list);
            AddDots(list);
            // The call order here, not the order in which the methods are declared, decides All
            // order. It runs Rings before Chevrons and Posts, matching the order of Categories, so
            // ByCategory results and full listings follow the same sequence.
            AddRings(list);
            AddChevrons(list);
            AddPosts(list);
            AddBrackets(list);
            AddComposite(list);
            AddStylized(list);
            // The list is handed out as IReadOnlyList. The only reference to it as a mutable List
            // is this local, so after the build nothing in this class adds to it.
            return list;
        }

        /// <summary>
        /// Optional arguments give each entry a scale of 1.0, no rotation and a null outline
        /// thickness unless the call site overrides them. Only "outlined_cross" and "outlined_dot"
        /// pass an outline, both 2.5.
        /// </summary>
        private static ReticleDefinition Def(string id, string name, string description, string category,
            ReticlePrimitive primitive, ReticleParams parameters, double defaultScale = 1.0,
            double defaultRotation = 0, double? defaultOutlineThickness = null)
        {
            // A new definition is created on every call, and the ReticleParams instance built at
            // the call site is stored as given. Entries do not share parameter objects with one
            // another.
            return new ReticleDefinition
            {
                Id = id,
                Name = name,
                Description = description,
                Category = category,
                Primitive = primitive,
                Params = parameters,
                DefaultScale = defaultScale,
                DefaultRotation = defaultRotation,
                DefaultOutlineThickness = defaultOutlineThickness
            };
        }

        // ------------------------------------------------------------------
        // Crosses
        // ------------------------------------------------------------------
        private static void AddCrosses(List<ReticleDefinition> list)
        {
            // "classic_cross" is the id Fallback asks for. Renaming or removing it makes Fallback
            // return whatever entry is first in All.
            list.Add(Def("classic_cross", "Classic Cross", "The default four arm cross with a clean center gap",
                CatCrosses, ReticlePrimitive.SimpleCross,
                new ReticleParams { ArmLength = 10, CentreGap = 4, ArmThickness = 2 }));
            // The plain SimpleCross variants differ only in ArmLength, CentreGap and ArmThickness.
            // Here the arms are 4, the gap 2 and the thickness 1.5, against 10, 4 and 2 for the
            // classic form.
            list.Add(Def("micro_cross", "Micro Cross", "Very small tight cross for precise aiming",
                CatCrosses, ReticlePrimitive.SimpleCross,
                new ReticleParams { ArmLength = 4, CentreGap = 2, ArmThickness = 1.5 }));
            list.Add(Def("heavy_cross", "Heavy Cross", "Thick bold arms for high visibility",
                CatCrosses, ReticlePrimitive.SimpleCross,
                new ReticleParams { ArmLength = 10, CentreGap = 4, ArmThickness = 4 }));
            // At 0.75, this is the thinnest ArmThickness among the SimpleCross entries.
            list.Add(Def("hairline_cross", "Hairline Cross", "Ultra thin arms for minimal screen cover",
                CatCrosses, ReticlePrimitive.SimpleCross,
                new ReticleParams { ArmLength = 12, CentreGap = 3, ArmThickness = 0.75 }));
            list.Add(Def("long_cross", "Long Cross", "Extended arms reaching well out from center",
                CatCrosses, ReticlePrimitive.SimpleCross,
                new ReticleParams { ArmLength = 24, CentreGap = 4, ArmThickness = 2 }));
            // The gap of 14 is larger than the arm length of 10, so the open centre dominates the
            // shape.
            list.Add(Def("wide_gap_cross", "Wide Gap Cross", "Large open center for an unobstructed target",
                CatCrosses, ReticlePrimitive.SimpleCross,
                new ReticleParams { ArmLength = 10, CentreGap = 14, ArmThickness = 2 }));
            // A CentreGap of 0 is the only change that makes a closed cross, with no separate
            // primitive.
            list.Add(Def("closed_cross", "Closed Cross", "Arms meeting at center with no gap",
                CatCrosses, ReticlePrimitive.SimpleCross,
                new ReticleParams { ArmLength = 12, CentreGap = 0, ArmThickness = 2 }));
            // Matches "classic_cross" in every parameter. The 2.5 outline default is its only
            // difference.
            list.Add(Def("outlined_cross", "Outlined Cross", "Classic cross with a bold dark halo",
                CatCrosses, ReticlePrimitive.SimpleCross,
                new ReticleParams { ArmLength = 10, CentreGap = 4, ArmThickness = 2 },
                defaultOutlineThickness: 2.5));
            // The X form is the ordinary SimpleCross turned by a default rotation of 45 degrees.
            // ArmThickness is not set here or in "diagonal_micro", so both take the ReticleParams
            // default instead of the classic value of 2.
            list.Add(Def("diagonal_cross", "Diagonal Cross", "A rotated X form",
                CatCrosses, ReticlePrimitive.SimpleCross,
                new ReticleParams { ArmLength = 10, CentreGap = 4 }, defaultRotation: 45));
            list.Add(Def("diagonal_micro", "Diagonal Micro", "Small tight X",
                CatCrosses, ReticlePrimitive.SimpleCross,
                new ReticleParams { ArmLength = 5, CentreGap = 2 }, defaultRotation: 45));
            // The three cross-and-dot entries all set CentreGap larger than DotDiameter: 5 with 2,
            // 5 with 1 and 6 with 4.
            list.Add(Def("cross_and_dot", "Cross And Dot", "Four arms with a center dot",
                CatCrosses, ReticlePrimitive.CrossWithDot,
                new ReticleParams { ArmLength = 10, CentreGap = 5, DotDiameter = 2 }));
            list.Add(Def("cross_and_fine_dot", "Cross And Fine Dot", "Four arms with a precise pin dot",
                CatCrosses, ReticlePrimitive.CrossWithDot,
                new ReticleParams { ArmLength = 10, CentreGap = 5, DotDiameter = 1 }));
            list.Add(Def("cross_and_bold_dot", "Cross And Bold Dot", "Four arms with a large center dot",
                CatCrosses, ReticlePrimitive.CrossWithDot,
                new ReticleParams { ArmLength = 10, CentreGap = 6, DotDiameter = 4 }));
            // DynamicCross sets RestGap and MaxGap instead of CentreGap. Here the gap spans 5 to
            // 14, a range of 9, with ExpandRateMs at 90. The tight variant spans 3 to 7 at 60, and
            // the wide variant 9 to 24 at 120.
            list.Add(Def("dynamic_cross", "Dynamic Cross", "Gap expands while moving or firing",
                CatCrosses, ReticlePrimitive.DynamicCross,
                new ReticleParams { ArmLength = 9, ArmThickness = 2, RestGap = 5, MaxGap = 14, ExpandRateMs = 90 }));
            list.Add(Def("dynamic_tight", "Dynamic Tight", "Subtle expansion for controlled feedback",
                CatCrosses, ReticlePrimitive.DynamicCross,
                new ReticleParams { ArmLength = 7, ArmThickness = 1.5, RestGap = 3, MaxGap = 7, ExpandRateMs = 60 }));
            list.Add(Def("dynamic_wide", "Dynamic Wide", "Dramatic expansion for strong feedback",
                CatCrosses, ReticlePrimitive.DynamicCross,
                new ReticleParams { ArmLength = 11, ArmThickness = 2.5, RestGap = 9, MaxGap = 24, ExpandRateMs = 120 }));
            // CrossWithOuterLines adds detached ticks, placed by OuterLineOffset, beyond the inner
            // arms. The wide variant raises the offset from 14 to 26 and shortens the arms from 6
            // to 5.
            list.Add(Def("split_cross", "Split Cross", "Center cross plus detached outer ticks",
                CatCrosses, ReticlePrimitive.CrossWithOuterLines,
                new ReticleParams { ArmLength = 6, CentreGap = 3, OuterLineLength = 5, OuterLineOffset = 14 }));
            list.Add(Def("split_cross_wide", "Split Cross Wide", "Widely separated outer ticks",
                CatCrosses, ReticlePrimitive.CrossWithOuterLines,
                new ReticleParams { ArmLength = 5, CentreGap = 3, OuterLineLength = 6, OuterLineOffset = 26 }));
            // Setting both ArmLength and CentreGap to 0 leaves only the outer-line values set, so
            // this entry reuses the split-cross primitive for a ticks-only design.
            list.Add(Def("outer_ticks_only", "Outer Ticks Only", "Detached outer marks with an empty center",
                CatCrosses, ReticlePrimitive.CrossWithOuterLines,
                new ReticleParams { ArmLength = 0, CentreGap = 0, OuterLineLength = 7, OuterLineOffset = 18 }));
            // Single-axis forms stay on SimpleCross and switch one axis off by a flag. This entry
            // sets HorizontalOff to keep the vertical line, and the next entry sets VerticalOff to
            // keep the horizontal one.
            list.Add(Def("vertical_only", "Vertical Only", "A single vertical line through center",
                CatCrosses, ReticlePrimitive.SimpleCross,
                new ReticleParams { ArmLength = 12, CentreGap = 4, HorizontalOff = true }));
            list.Add(Def("horizontal_only", "Horizontal Only", "A single horizontal line through center",
                CatCrosses, ReticlePrimitive.SimpleCross,
                new ReticleParams { ArmLength = 12, CentreGap = 4, VerticalOff = true }));
            // FineCrosshair entries carry only LineThickness: 1 here, 0.5 for "sniper_fine" and 3
            // for "bold_full_cross". No arm length or gap is set.
            list.Add(Def("fine_crosshair", "Fine Crosshair", "Full width and height thin crosshair",
                CatCrosses, ReticlePrimitive.FineCrosshair,
                new ReticleParams { LineThickness = 1 }));
            list.Add(Def("sniper_fine", "Sniper Fine", "Full span hairline for magnified aiming",
                CatCrosses, ReticlePrimitive.FineCrosshair,
                new ReticleParams { LineThickness = 0.5 }));
            list.Add(Def("bold_full_cross", "Bold Full Cross", "Full span cross with heavy lines",
                CatCrosses, ReticlePrimitive.FineCrosshair,
                new ReticleParams { LineThickness = 3 }));
        }

        // ------------------------------------------------------------------
        // Dots
        // ------------------------------------------------------------------
        private static void AddDots(List<ReticleDefinition> list)
        {
            // The plain DotOnly entries differ only in DotDiameter, which is 1, 2, 3 and 6 across
            // pin, precision, standard and bold.
            list.Add(Def("precision_dot", "Precision Dot", "A single small center dot", CatDots,
                ReticlePrimitive.DotOnly, new ReticleParams { DotDiameter = 2 }));
            list.Add(Def("pin_dot", "Pin Dot", "The smallest usable aiming dot", CatDots,
                ReticlePrimitive.DotOnly, new ReticleParams { DotDiameter = 1 }));
            list.Add(Def("standard_dot", "Standard Dot", "A balanced everyday dot", CatDots,
                ReticlePrimitive.DotOnly, new ReticleParams { DotDiameter = 3 }));
            list.Add(Def("bold_dot", "Bold Dot", "A large high visibility dot", CatDots,
                ReticlePrimitive.DotOnly, new ReticleParams { DotDiameter = 6 }));
            // Same diameter as "standard_dot". The 2.5 outline default is the only difference.
            list.Add(Def("outlined_dot", "Outlined Dot", "Center dot with a dark halo for light scenes", CatDots,
                ReticlePrimitive.DotOnly, new ReticleParams { DotDiameter = 3 }, defaultOutlineThickness: 2.5));
            // Filed under Dots but drawn with the Ring primitive. The category is a display
            // grouping chosen per entry, independent of the primitive.
            list.Add(Def("hollow_dot", "Hollow Dot", "An unfilled ring the size of a dot", CatDots,
                ReticlePrimitive.Ring, new ReticleParams { RingDiameter = 3, RingThickness = 1 }));
            // FloatingDot places posts at PostInnerRadius around the dot. The wide variant doubles
            // that radius from 8 to 16 and keeps the dot and post thickness unchanged.
            list.Add(Def("floating_dot", "Floating Dot", "Dot suspended between detached posts", CatDots,
                ReticlePrimitive.FloatingDot,
                new ReticleParams { DotDiameter = 2, PostInnerRadius = 8, PostThickness = 2 }));
            list.Add(Def("floating_dot_wide", "Floating Dot Wide", "Suspended dot with far set posts", CatDots,
                ReticlePrimitive.FloatingDot,
                new ReticleParams { DotDiameter = 2, PostInnerRadius = 16, PostThickness = 2 }));
            // TargetDot combines a full-span line with a centre dot. The bold variant raises
            // LineThickness from 0.75 to 2 and DotDiameter from 1.5 to 3.
            list.Add(Def("target_dot", "Target Dot", "Fine full crosshair with a precise center dot", CatDots,
                ReticlePrimitive.TargetDot,
                new ReticleParams { LineThickness = 0.75, DotDiameter = 1.5 }));
            list.Add(Def("target_dot_bold", "Target Dot Bold", "Full crosshair with a prominent dot", CatDots,
                ReticlePrimitive.TargetDot,
                new ReticleParams { LineThickness = 2, DotDiameter = 3 }));
            // These stacked-dot entries reuse BdcHashes with HashCount 2 and 3 and HashWidth 2.
            // "holdover_bars" in the composite group uses the same primitive with a count of 4 and
            // a width of 6.
            list.Add(Def("twin_dot", "Twin Dot", "Stacked pair of dots for holdover", CatDots,
                ReticlePrimitive.BdcHashes,
                new ReticleParams { HashCount = 2, HashSpacingMil = 3, HashWidth = 2, HasCentreDot = true }));
            list.Add(Def("triple_dot", "Triple Dot", "Three stacked dots descending from center", CatDots,
                ReticlePrimitive.BdcHashes,
                new ReticleParams { HashCount = 3, HashSpacingMil = 3, HashWidth = 2, HasCentreDot = true }));
        }

        // ------------------------------------------------------------------
        // Posts and duplex
        // ------------------------------------------------------------------
        private static void AddPosts(List<ReticleDefinition> list)
        {
            // DuplexCross steps from OuterThickness to InnerThickness at TransitionRadius. The
            // three stepped variants use the pairs 4/1 at 12, 3/0.5 at 14 and 6/1.5 at 10.
            list.Add(Def("duplex", "Duplex", "Thick outer posts stepping to a thin center", CatPosts,
                ReticlePrimitive.DuplexCross,
                new ReticleParams { OuterThickness = 4, InnerThickness = 1, TransitionRadius = 12 }));
            list.Add(Def("duplex_fine", "Duplex Fine", "Delicate duplex with a hairline center", CatPosts,
                ReticlePrimitive.DuplexCross,
                new ReticleParams { OuterThickness = 3, InnerThickness = 0.5, TransitionRadius = 14 }));
            list.Add(Def("duplex_heavy", "Duplex Heavy", "Bold duplex with thick outer posts", CatPosts,
                ReticlePrimitive.DuplexCross,
                new ReticleParams { OuterThickness = 6, InnerThickness = 1.5, TransitionRadius = 10 }));
            // TaperedDuplex uses TaperStartRadius instead of TransitionRadius. The fine variant
            // starts its taper farther out, at 18 rather than 14, and ends thinner, at 0.4.
            list.Add(Def("duplex_tapered", "Duplex Tapered", "Posts tapering smoothly rather than stepping", CatPosts,
                ReticlePrimitive.TaperedDuplex,
                new ReticleParams { OuterThickness = 4, InnerThickness = 0.75, TaperStartRadius = 14 }));
            list.Add(Def("duplex_tapered_fine", "Duplex Tapered Fine", "Gentle taper to a very fine center", CatPosts,
                ReticlePrimitive.TaperedDuplex,
                new ReticleParams { OuterThickness = 3, InnerThickness = 0.4, TaperStartRadius = 18 }));
            // GermanPost entries toggle HasFineTop. Only "three_post_fine_top" sets it true, and
            // only that entry supplies TopThickness, at 0.75.
            list.Add(Def("three_post", "Three Post", "Heavy posts left right and bottom, open top", CatPosts,
                ReticlePrimitive.GermanPost,
                new ReticleParams { PostThickness = 4, PostInnerRadius = 10, HasFineTop = false }));
            list.Add(Def("three_post_fine_top", "Three Post Fine Top", "Three heavy posts with a fine top line", CatPosts,
                ReticlePrimitive.GermanPost,
                new ReticleParams { PostThickness = 4, PostInnerRadius = 10, HasFineTop = true, TopThickness = 0.75 }));
            list.Add(Def("three_post_bold", "Three Post Bold", "Very heavy three post form", CatPosts,
                ReticlePrimitive.GermanPost,
                new ReticleParams { PostThickness = 6, PostInnerRadius = 8, HasFineTop = false }));
            // PostAndCrosshair entries set PostTopY to 0 and vary PostThickness and LineThickness.
            // "post_only" sets LineThickness to 0 to leave the horizontal line out.
            list.Add(Def("single_post", "Single Post", "One heavy post rising to a fine line", CatPosts,
                ReticlePrimitive.PostAndCrosshair,
                new ReticleParams { PostThickness = 3, PostTopY = 0, LineThickness = 0.75 }));
            list.Add(Def("single_post_bold", "Single Post Bold", "A thick lone post with a bold line", CatPosts,
                ReticlePrimitive.PostAndCrosshair,
                new ReticleParams { PostThickness = 5, PostTopY = 0, LineThickness = 2 }));
            list.Add(Def("post_only", "Post Only", "A lone post with no horizontal line", CatPosts,
                ReticlePrimitive.PostAndCrosshair,
                new ReticleParams { PostThickness = 3, PostTopY = 0, LineThickness = 0 }));
            // Reuses PostAndCrosshair turned 180 degrees. PostTopY is not set here, so it takes
            // the ReticleParams default rather than the explicit 0 used by the upright entries.
            list.Add(Def("hanging_post", "Hanging Post", "A post descending from above center", CatPosts,
                ReticlePrimitive.PostAndCrosshair,
                new ReticleParams { PostThickness = 3, LineThickness = 0 }, defaultRotation: 180));
        }

        // ------------------------------------------------------------------
        // Rings
        // ------------------------------------------------------------------
        private static void AddRings(List<ReticleDefinition> list)
        {
            // The plain Ring entries vary RingDiameter (10, 20 or 40) and RingThickness (0.75, 1.5
            // or 3) and nothing else.
            list.Add(Def("halo_ring", "Halo Ring", "A plain open circle", CatRings,
                ReticlePrimitive.Ring, new ReticleParams { RingDiameter = 20, RingThickness = 1.5 }));
            list.Add(Def("halo_thin", "Halo Thin", "A delicate thin ring", CatRings,
                ReticlePrimitive.Ring, new ReticleParams { RingDiameter = 20, RingThickness = 0.75 }));
            list.Add(Def("halo_bold", "Halo Bold", "A heavy prominent ring", CatRings,
                ReticlePrimitive.Ring, new ReticleParams { RingDiameter = 20, RingThickness = 3 }));
            list.Add(Def("halo_small", "Halo Small", "A tight ring close to center", CatRings,
                ReticlePrimitive.Ring, new ReticleParams { RingDiameter = 10, RingThickness = 1.5 }));
            // The only Rings entry with a default scale other than 1, paired with the largest
            // diameter in the group, 40.
            list.Add(Def("halo_wide", "Halo Wide", "A large encircling ring", CatRings,
                ReticlePrimitive.Ring, new ReticleParams { RingDiameter = 40, RingThickness = 1.5 }, defaultScale: 0.75));
            // RingDot adds DotDiameter to the ring values. "tight_ring_dot" shrinks the ring to 9
            // around a 1.5 dot.
            list.Add(Def("ring_and_dot", "Ring And Dot", "Circle with a center dot", CatRings,
                ReticlePrimitive.RingDot,
                new ReticleParams { RingDiameter = 20, RingThickness = 1.5, DotDiameter = 2 }));
            list.Add(Def("ring_and_pin", "Ring And Pin", "Circle with a tiny precise dot", CatRings,
                ReticlePrimitive.RingDot,
                new ReticleParams { RingDiameter = 20, RingThickness = 1.5, DotDiameter = 1 }));
            list.Add(Def("ring_and_bold_dot", "Ring And Bold Dot", "Circle with a large center dot", CatRings,
                ReticlePrimitive.RingDot,
                new ReticleParams { RingDiameter = 22, RingThickness = 2, DotDiameter = 5 }));
            list.Add(Def("tight_ring_dot", "Tight Ring Dot", "Compact circle hugging the dot", CatRings,
                ReticlePrimitive.RingDot,
                new ReticleParams { RingDiameter = 9, RingThickness = 1.25, DotDiameter = 1.5 }));
            // SegmentedRingDot serves both with and without a dot. This entry passes DotDiameter
            // 0, and the next entry passes 2 with the same four segments and 20-degree gaps.
            list.Add(Def("segmented_ring", "Segmented Ring", "A circle broken into four arcs", CatRings,
                ReticlePrimitive.SegmentedRingDot,
                new ReticleParams { RingDiameter = 20, SegmentCount = 4, SegmentGapDegrees = 20, DotDiameter = 0 }));
            list.Add(Def("segmented_ring_dot", "Segmented Ring Dot", "Broken ring with a center dot", CatRings,
                ReticlePrimitive.SegmentedRingDot,
                new ReticleParams { RingDiameter = 20, SegmentCount = 4, SegmentGapDegrees = 20, DotDiameter = 2 }));
            list.Add(Def("segmented_eight", "Segmented Eight", "Ring broken into eight fine arcs", CatRings,
                ReticlePrimitive.SegmentedRingDot,
                new ReticleParams { RingDiameter = 22, SegmentCount = 8, SegmentGapDegrees = 12, DotDiameter = 1.5 }));
            // RingCross entries combine ring and arm values. "crosshair_ring" sets ArmLength to
            // 20, more than its RingDiameter of 18, with no centre gap.
            list.Add(Def("ring_cross", "Ring Cross", "A cross set inside a circle", CatRings,
                ReticlePrimitive.RingCross,
                new ReticleParams { RingDiameter = 20, ArmLength = 8, CentreGap = 4 }));
            list.Add(Def("ring_cross_open", "Ring Cross Open", "Circle with a wide gapped cross", CatRings,
                ReticlePrimitive.RingCross,
                new ReticleParams { RingDiameter = 24, ArmLength = 6, CentreGap = 12 }));
            list.Add(Def("crosshair_ring", "Crosshair Ring", "Full crosshair passing through a ring", CatRings,
                ReticlePrimitive.RingCross,
                new ReticleParams { RingDiameter = 18, ArmLength = 20, CentreGap = 0 }));
            // Horseshoe entries use their own HorseshoeDiameter and OpeningDegrees. The dotted
            // variants set HasCentreDot and a DotDiameter, and the narrow one cuts the opening
            // from 70 to 40 degrees.
            list.Add(Def("horseshoe", "Horseshoe", "An open bottomed U ring", CatRings,
                ReticlePrimitive.Horseshoe,
                new ReticleParams { HorseshoeDiameter = 22, OpeningDegrees = 70, HasCentreDot = false }));
            list.Add(Def("horseshoe_dot", "Horseshoe Dot", "Open U ring with a center dot", CatRings,
                ReticlePrimitive.Horseshoe,
                new ReticleParams { HorseshoeDiameter = 22, OpeningDegrees = 70, HasCentreDot = true, DotDiameter = 2 }));
            list.Add(Def("horseshoe_narrow", "Horseshoe Narrow", "U ring with a tight opening", CatRings,
                ReticlePrimitive.Horseshoe,
                new ReticleParams { HorseshoeDiameter = 20, OpeningDegrees = 40, HasCentreDot = true, DotDiameter = 1.5 }));
        }

        // ------------------------------------------------------------------
        // Chevrons and triangles
        // ------------------------------------------------------------------
        private static void AddChevrons(List<ReticleDefinition> list)
        {
            // Chevron entries vary ChevronWidth, ChevronHeight and IsFilled. "chevron_wide" is 16
            // by 6, against 8 by 8 for the tip.
            list.Add(Def("chevron_tip", "Chevron Tip", "A solid inverted V aiming point", CatChevrons,
                ReticlePrimitive.Chevron,
                new ReticleParams { ChevronWidth = 8, ChevronHeight = 8, IsFilled = true }));
            list.Add(Def("chevron_outline", "Chevron Outline", "An unfilled inverted V", CatChevrons,
                ReticlePrimitive.Chevron,
                new ReticleParams { ChevronWidth = 8, ChevronHeight = 8, IsFilled = false }));
            list.Add(Def("chevron_fine", "Chevron Fine", "A small sharp chevron", CatChevrons,
                ReticlePrimitive.Chevron,
                new ReticleParams { ChevronWidth = 4, ChevronHeight = 4, IsFilled = true }));
            list.Add(Def("chevron_wide", "Chevron Wide", "A broad shallow chevron", CatChevrons,
                ReticlePrimitive.Chevron,
                new ReticleParams { ChevronWidth = 16, ChevronHeight = 6, IsFilled = false }));
            // The downward form is the same Chevron turned 180 degrees. IsFilled is not set, so it
            // takes the ReticleParams default rather than the true used by "chevron_tip".
            list.Add(Def("chevron_inverted", "Chevron Inverted", "A V pointing downward", CatChevrons,
                ReticlePrimitive.Chevron,
                new ReticleParams { ChevronWidth = 8, ChevronHeight = 8 }, defaultRotation: 180));
            // ChevronStadia sets ChevronWidth with StadiaLength and StadiaThickness and leaves
            // ChevronHeight unset. The fine variant lengthens the stem from 14 to 18 and thins it
            // from 1.5 to 0.75.
            list.Add(Def("chevron_and_post", "Chevron And Post", "Chevron with a descending stem", CatChevrons,
                ReticlePrimitive.ChevronStadia,
                new ReticleParams { ChevronWidth = 8, StadiaLength = 14, StadiaThickness = 1.5 }));
            list.Add(Def("chevron_and_stem_fine", "Chevron And Stem Fine", "Small chevron on a hairline stem", CatChevrons,
                ReticlePrimitive.ChevronStadia,
                new ReticleParams { ChevronWidth = 5, StadiaLength = 18, StadiaThickness = 0.75 }));
            list.Add(Def("triangle_tip", "Triangle Tip", "A solid triangle aiming point", CatChevrons,
                ReticlePrimitive.Triangle,
                new ReticleParams { TriangleWidth = 8, TriangleHeight = 8, IsFilled = true }));
            list.Add(Def("triangle_outline", "Triangle Outline", "An unfilled triangle", CatChevrons,
                ReticlePrimitive.Triangle,
                new ReticleParams { TriangleWidth = 8, TriangleHeight = 8, IsFilled = false }));
            list.Add(Def("triangle_fine", "Triangle Fine", "A small precise triangle", CatChevrons,
                ReticlePrimitive.Triangle,
                new ReticleParams { TriangleWidth = 4, TriangleHeight = 5, IsFilled = true }));
            // Rotated 180 degrees, like the other inverted forms, but three times the size of
            // "triangle_tip" (24 by 24), unfilled, and with a 1-unit centre dot.
            list.Add(Def("triangle_inverted", "Triangle Inverted", "A downward triangle with a center dot", CatChevrons,
                ReticlePrimitive.Triangle,
                new ReticleParams { TriangleWidth = 24, TriangleHeight = 24, IsFilled = false, HasCentreDot = true, DotDiameter = 1 },
                defaultRotation: 180));
            list.Add(Def("arrowhead", "Arrowhead", "A narrow tall triangle like an arrow tip", CatChevrons,
                ReticlePrimitive.Triangle,
                new ReticleParams { TriangleWidth = 5, TriangleHeight = 12, IsFilled = true }));
            // The diamonds reuse Triangle with Mirrored set. This entry leaves IsFilled at its
            // default, while "diamond_outline" sets it false explicitly.
            list.Add(Def("diamond", "Diamond", "Two triangles forming a diamond", CatChevrons,
                ReticlePrimitive.Triangle,
                new ReticleParams { TriangleWidth = 8, TriangleHeight = 8, Mirrored = true }));
            list.Add(Def("diamond_outline", "Diamond Outline", "An unfilled diamond", CatChevrons,
                ReticlePrimitive.Triangle,
                new ReticleParams { TriangleWidth = 8, TriangleHeight = 8, Mirrored = true, IsFilled = false }));
        }

        // ------------------------------------------------------------------
        // Brackets and T shapes
        // ------------------------------------------------------------------
        private static void AddBrackets(List<ReticleDefinition> list)
        {
            // Brackets entries vary BracketSize, BracketInset and Thickness. The inset runs from 5
            // for tight to 22 for wide, and "bracket_dot" adds the shared centre-dot flag and
            // diameter.
            list.Add(Def("corner_brackets", "Corner Brackets", "Four corner marks framing the center", CatBrackets,
                ReticlePrimitive.Brackets,
                new ReticleParams { BracketSize = 6, BracketInset = 10, Thickness = 2 }));
            list.Add(Def("corner_brackets_fine", "Corner Brackets Fine", "Delicate corner marks", CatBrackets,
                ReticlePrimitive.Brackets,
                new ReticleParams { BracketSize = 5, BracketInset = 10, Thickness = 1 }));
            list.Add(Def("corner_brackets_wide", "Corner Brackets Wide", "Corners set far from center", CatBrackets,
                ReticlePrimitive.Brackets,
                new ReticleParams { BracketSize = 7, BracketInset = 22, Thickness = 2 }));
            list.Add(Def("corner_brackets_tight", "Corner Brackets Tight", "Corners hugging the center", CatBrackets,
                ReticlePrimitive.Brackets,
                new ReticleParams { BracketSize = 4, BracketInset = 5, Thickness = 1.5 }));
            list.Add(Def("bracket_dot", "Bracket Dot", "Corner marks around a center dot", CatBrackets,
                ReticlePrimitive.Brackets,
                new ReticleParams { BracketSize = 6, BracketInset = 10, Thickness = 2, HasCentreDot = true, DotDiameter = 2 }));
            // TShape entries set BarWidth, StemLength, Thickness and CentreGap. The wide variant
            // has a bar of 32 with a stem of 8.
            list.Add(Def("t_shape", "T Shape", "Horizontal bar with a descending stem", CatBrackets,
                ReticlePrimitive.TShape,
                new ReticleParams { BarWidth = 20, StemLength = 12, Thickness = 2, CentreGap = 4 }));
            list.Add(Def("t_shape_fine", "T Shape Fine", "Slim T form", CatBrackets,
                ReticlePrimitive.TShape,
                new ReticleParams { BarWidth = 16, StemLength = 10, Thickness = 1, CentreGap = 3 }));
            list.Add(Def("t_shape_wide", "T Shape Wide", "Broad bar with a short stem", CatBrackets,
                ReticlePrimitive.TShape,
                new ReticleParams { BarWidth = 32, StemLength = 8, Thickness = 2, CentreGap = 5 }));
            // Turned 180 degrees to put the bar below. Thickness and CentreGap are not set, so
            // they take ReticleParams defaults instead of the 2 and 4 used by "t_shape".
            list.Add(Def("t_inverted", "T Inverted", "Bar below with a rising stem", CatBrackets,
                ReticlePrimitive.TShape,
                new ReticleParams { BarWidth = 20, StemLength = 12 }, defaultRotation: 180));
            // Reuses the Brackets primitive with SidesOnly set, which makes it the only Brackets
            // entry carrying that flag.
            list.Add(Def("side_brackets", "Side Brackets", "Two vertical marks either side of center", CatBrackets,
                ReticlePrimitive.Brackets,
                new ReticleParams { BracketSize = 8, BracketInset = 12, Thickness = 2, SidesOnly = true }));
        }

        // ------------------------------------------------------------------
        // Composite and specialist
        // ------------------------------------------------------------------
        private static void AddComposite(List<ReticleDefinition> list)
        {
            // Every composite entry sets a default scale between 0.45 and 0.6. The HashLadder
            // entries pair a major length with a minor length, with MinorPerMajor at 5.
            list.Add(Def("ladder", "Ladder", "Crosshair with graduated hash marks", CatComposite,
                ReticlePrimitive.HashLadder,
                new ReticleParams { HashSpacingMil = 1, HashLengthMajor = 6, HashLengthMinor = 3, MinorPerMajor = 5 },
                defaultScale: 0.6));
            list.Add(Def("ladder_fine", "Ladder Fine", "Delicate hash graduations", CatComposite,
                ReticlePrimitive.HashLadder,
                new ReticleParams { HashSpacingMil = 1, HashLengthMajor = 4, HashLengthMinor = 2, MinorPerMajor = 5 },
                defaultScale: 0.6));
            // Sets only HashSpacingMil and HashLengthMajor, plus HorizontalOff, so HashLengthMinor
            // and MinorPerMajor take ReticleParams defaults.
            list.Add(Def("ladder_vertical", "Ladder Vertical", "Hash marks on the vertical only", CatComposite,
                ReticlePrimitive.HashLadder,
                new ReticleParams { HashSpacingMil = 1, HashLengthMajor = 6, HorizontalOff = true },
                defaultScale: 0.6));
            // MilDot takes its mark style as the text value in DotShape ("round" or "square"),
            // stored as given. The three entries otherwise differ only in DotDiameter, 1.5 or 1.
            list.Add(Def("marked_cross", "Marked Cross", "Crosshair with evenly spaced marks", CatComposite,
                ReticlePrimitive.MilDot,
                new ReticleParams { DotSpacingMil = 1, DotDiameter = 1.5, DotsPerArm = 5, DotShape = "round" },
                defaultScale: 0.6));
            list.Add(Def("marked_cross_fine", "Marked Cross Fine", "Crosshair with small precise marks", CatComposite,
                ReticlePrimitive.MilDot,
                new ReticleParams { DotSpacingMil = 1, DotDiameter = 1, DotsPerArm = 5, DotShape = "round" },
                defaultScale: 0.6));
            list.Add(Def("marked_cross_square", "Marked Cross Square", "Crosshair with square marks", CatComposite,
                ReticlePrimitive.MilDot,
                new ReticleParams { DotSpacingMil = 1, DotDiameter = 1.5, DotsPerArm = 5, DotShape = "square" },
                defaultScale: 0.6));
            // BdcCircles entries set a count, spacing, starting diameter and ShrinkPerCircle. The
            // deep variant uses 5 circles at 2.5 spacing, with a shrink of 0.85 and a smaller
            // scale of 0.5.
            list.Add(Def("holdover_circles", "Holdover Circles", "Stacked circles descending from center", CatComposite,
                ReticlePrimitive.BdcCircles,
                new ReticleParams { CircleCount = 3, CircleSpacingMil = 3, CircleDiameter = 4, ShrinkPerCircle = 0.8 },
                defaultScale: 0.6));
            list.Add(Def("holdover_circles_deep", "Holdover Circles Deep", "A long stack of shrinking circles", CatComposite,
                ReticlePrimitive.BdcCircles,
                new ReticleParams { CircleCount = 5, CircleSpacingMil = 2.5, CircleDiameter = 4, ShrinkPerCircle = 0.85 },
                defaultScale: 0.5));
            list.Add(Def("holdover_bars", "Holdover Bars", "Stacked bars descending from center", CatComposite,
                ReticlePrimitive.BdcHashes,
                new ReticleParams { HashCount = 4, HashSpacingMil = 3, HashWidth = 6, HasCentreDot = true },
                defaultScale: 0.6));
            // ChristmasTree entries vary RowCount (6, 3 or 5) and the MarkShape text ("dot" or
            // "hash"). The compact variant gets a larger default scale, 0.55 against 0.45.
            list.Add(Def("tree", "Tree", "A tapering grid widening below center", CatComposite,
                ReticlePrimitive.ChristmasTree,
                new ReticleParams { RowSpacingMil = 1, RowCount = 6, WidthGrowthPerRow = 1, MarkShape = "dot" },
                defaultScale: 0.45));
            list.Add(Def("tree_compact", "Tree Compact", "A shallow tapering grid", CatComposite,
                ReticlePrimitive.ChristmasTree,
                new ReticleParams { RowSpacingMil = 1, RowCount = 3, WidthGrowthPerRow = 1, MarkShape = "dot" },
                defaultScale: 0.55));
            list.Add(Def("tree_hashes", "Tree Hashes", "Tapering grid drawn with hash marks", CatComposite,
                ReticlePrimitive.ChristmasTree,
                new ReticleParams { RowSpacingMil = 1, RowCount = 5, WidthGrowthPerRow = 1, MarkShape = "hash" },
                defaultScale: 0.45));
            // StadiaRangefinder entries set the curve size, TickCount and a horizontal OffsetX.
            // The fine variant scales each down (8, 12, 4 and 10).
            list.Add(Def("ranging_curve", "Ranging Curve", "A stepped ranging scale offset from center", CatComposite,
                ReticlePrimitive.StadiaRangefinder,
                new ReticleParams { CurveHeight = 12, CurveWidth = 18, TickCount = 6, OffsetX = 14 },
                defaultScale: 0.6));
            list.Add(Def("ranging_curve_fine", "Ranging Curve Fine", "A compact ranging scale", CatComposite,
                ReticlePrimitive.StadiaRangefinder,
                new ReticleParams { CurveHeight = 8, CurveWidth = 12, TickCount = 4, OffsetX = 10 },
                defaultScale: 0.6));
        }

        // ------------------------------------------------------------------
        // Stylized
        // ------------------------------------------------------------------
        private static void AddStylized(List<ReticleDefinition> list)
        {
            // ConcentricRings entries set RingCount, InnerDiameter and RingSpacing. "bullseye"
            // packs three rings from 4 at a spacing of 4 around a 3-unit dot.
            list.Add(Def("twin_ring", "Twin Ring", "Two nested rings around a clear center", CatStylized,
                ReticlePrimitive.ConcentricRings,
                new ReticleParams { RingCount = 2, InnerDiameter = 8, RingSpacing = 6, RingThickness = 1.25, HasCentreDot = false }));
            list.Add(Def("twin_ring_dot", "Twin Ring Dot", "Two nested rings with a center dot", CatStylized,
                ReticlePrimitive.ConcentricRings,
                new ReticleParams { RingCount = 2, InnerDiameter = 8, RingSpacing = 6, RingThickness = 1.25, HasCentreDot = true, DotDiameter = 2 }));
            list.Add(Def("triple_ring", "Triple Ring", "Three nested rings for a layered look", CatStylized,
                ReticlePrimitive.ConcentricRings,
                new ReticleParams { RingCount = 3, InnerDiameter = 6, RingSpacing = 5, RingThickness = 1, HasCentreDot = true, DotDiameter = 1.5 },
                defaultScale: 0.9));
            list.Add(Def("bullseye", "Bullseye", "Tight concentric rings around a bold dot", CatStylized,
                ReticlePrimitive.ConcentricRings,
                new ReticleParams { RingCount = 3, InnerDiameter = 4, RingSpacing = 4, RingThickness = 1.5, HasCentreDot = true, DotDiameter = 3 }));

            // RadialSpokes entries differ in SpokeCount and StartAngleDegrees. The angled
            // four-spoke form is the same shape started at 45 instead of 0, and "three_spoke"
            // starts at 90.
            list.Add(Def("four_spoke", "Four Spoke", "Four spokes radiating from an open center", CatStylized,
                ReticlePrimitive.RadialSpokes,
                new ReticleParams { SpokeCount = 4, SpokeLength = 10, SpokeThickness = 2, InnerRadius = 5, StartAngleDegrees = 0 }));
            list.Add(Def("four_spoke_angled", "Four Spoke Angled", "Four spokes set on the diagonals", CatStylized,
                ReticlePrimitive.RadialSpokes,
                new ReticleParams { SpokeCount = 4, SpokeLength = 10, SpokeThickness = 2, InnerRadius = 5, StartAngleDegrees = 45 }));
            list.Add(Def("six_spoke", "Six Spoke", "Six spokes for a radial burst", CatStylized,
                ReticlePrimitive.RadialSpokes,
                new ReticleParams { SpokeCount = 6, SpokeLength = 9, SpokeThickness = 1.5, InnerRadius = 5, StartAngleDegrees = 0 }));
            list.Add(Def("eight_spoke", "Eight Spoke", "Eight fine spokes forming a starburst", CatStylized,
                ReticlePrimitive.RadialSpokes,
                new ReticleParams { SpokeCount = 8, SpokeLength = 8, SpokeThickness = 1, InnerRadius = 4, StartAngleDegrees = 0 }));
            list.Add(Def("three_spoke", "Three Spoke", "Three spokes in a tri form", CatStylized,
                ReticlePrimitive.RadialSpokes,
                new ReticleParams { SpokeCount = 3, SpokeLength = 11, SpokeThickness = 2, InnerRadius = 5, StartAngleDegrees = 90 }));

            // NotchedRing entries set NotchCount, NotchLength and the NotchesInward flag. "crown"
            // raises the count to 8 with shorter notches of 3, and only "notched_ring_outward"
            // sets the flag false.
            list.Add(Def("notched_ring", "Notched Ring", "A ring with inward tick notches", CatStylized,
                ReticlePrimitive.NotchedRing,
                new ReticleParams { RingDiameter = 20, RingThickness = 1.25, NotchCount = 4, NotchLength = 4, NotchesInward = true, HasCentreDot = false }));
            list.Add(Def("notched_ring_dot", "Notched Ring Dot", "Notched ring around a center dot", CatStylized,
                ReticlePrimitive.NotchedRing,
                new ReticleParams { RingDiameter = 20, RingThickness = 1.25, NotchCount = 4, NotchLength = 4, NotchesInward = true, HasCentreDot = true, DotDiameter = 2 }));
            list.Add(Def("notched_ring_outward", "Notched Ring Outward", "A ring with outward facing ticks", CatStylized,
                ReticlePrimitive.NotchedRing,
                new ReticleParams { RingDiameter = 18, RingThickness = 1.25, NotchCount = 4, NotchLength = 5, NotchesInward = false, HasCentreDot = true, DotDiameter = 1.5 }));
            list.Add(Def("crown", "Crown", "A ring with eight fine inward teeth", CatStylized,
                ReticlePrimitive.NotchedRing,
                new ReticleParams { RingDiameter = 22, RingThickness = 1, NotchCount = 8, NotchLength = 3, NotchesInward = true, HasCentreDot = true, DotDiameter = 1.5 }));

            // ArcPair entries are otherwise alike. "twin_arc_vertical" differs from "twin_arc_dot"
            // only by ArcRotationDegrees 90, and "wide_arc" also carries its own default scale of
            // 0.9.
            list.Add(Def("twin_arc", "Twin Arc", "Two opposing arcs framing the center", CatStylized,
                ReticlePrimitive.ArcPair,
                new ReticleParams { ArcDiameter = 20, ArcSweepDegrees = 70, ArcThickness = 2, ArcRotationDegrees = 0, HasCentreDot = false }));
            list.Add(Def("twin_arc_dot", "Twin Arc Dot", "Opposing arcs around a center dot", CatStylized,
                ReticlePrimitive.ArcPair,
                new ReticleParams { ArcDiameter = 20, ArcSweepDegrees = 70, ArcThickness = 2, ArcRotationDegrees = 0, HasCentreDot = true, DotDiameter = 2 }));
            list.Add(Def("twin_arc_vertical", "Twin Arc Vertical", "Arcs framing above and below", CatStylized,
                ReticlePrimitive.ArcPair,
                new ReticleParams { ArcDiameter = 20, ArcSweepDegrees = 70, ArcThickness = 2, ArcRotationDegrees = 90, HasCentreDot = true, DotDiameter = 2 }));
            list.Add(Def("wide_arc", "Wide Arc", "Broad sweeping arcs either side", CatStylized,
                ReticlePrimitive.ArcPair,
                new ReticleParams { ArcDiameter = 28, ArcSweepDegrees = 100, ArcThickness = 1.5, ArcRotationDegrees = 0, HasCentreDot = true, DotDiameter = 1.5 },
                defaultScale: 0.9));
            list.Add(Def("pinch_arc", "Pinch Arc", "Tight short arcs hugging the center", CatStylized,
                ReticlePrimitive.ArcPair,
                new ReticleParams { ArcDiameter = 12, ArcSweepDegrees = 50, ArcThickness = 2, ArcRotationDegrees = 0, HasCentreDot = true, DotDiameter = 1.5 }));

            // RingWithChevron uses ChevronIsFilled, not the IsFilled flag read by the Chevron and
            // Triangle entries, so fill is set on a different property here.
            list.Add(Def("ringed_chevron", "Ringed Chevron", "A chevron nested inside a ring", CatStylized,
                ReticlePrimitive.RingWithChevron,
                new ReticleParams { RingDiameter = 20, RingThickness = 1.25, ChevronWidth = 8, ChevronHeight = 7, ChevronIsFilled = true }));
            list.Add(Def("ringed_chevron_open", "Ringed Chevron Open", "An outlined chevron inside a ring", CatStylized,
                ReticlePrimitive.RingWithChevron,
                new ReticleParams { RingDiameter = 20, RingThickness = 1.25, ChevronWidth = 8, ChevronHeight = 7, ChevronIsFilled = false }));
            list.Add(Def("ringed_chevron_fine", "Ringed Chevron Fine", "A small chevron in a tight ring", CatStylized,
                ReticlePrimitive.RingWithChevron,
                new ReticleParams { RingDiameter = 14, RingThickness = 1, ChevronWidth = 5, ChevronHeight = 4, ChevronIsFilled = true }));

            // CrossWithWings entries vary WingLength and WingAngleDegrees. The sharp variant uses
            // 9 at 55 degrees and the fine one 6 at 25, against 7 at 35 here.
            list.Add(Def("winged_cross", "Winged Cross", "A cross whose arms sweep back like wings", CatStylized,
                ReticlePrimitive.CrossWithWings,
                new ReticleParams { ArmLength = 8, CentreGap = 4, WingLength = 7, WingAngleDegrees = 35, Thickness = 2 }));
            list.Add(Def("winged_cross_sharp", "Winged Cross Sharp", "Sharply swept wings for an aggressive look", CatStylized,
                ReticlePrimitive.CrossWithWings,
                new ReticleParams { ArmLength = 7, CentreGap = 3, WingLength = 9, WingAngleDegrees = 55, Thickness = 1.5 }));
            list.Add(Def("winged_cross_fine", "Winged Cross Fine", "Delicate swept wing form", CatStylized,
                ReticlePrimitive.CrossWithWings,
                new ReticleParams { ArmLength = 9, CentreGap = 4, WingLength = 6, WingAngleDegrees = 25, Thickness = 1 }));

            // DotWithArcs entries place ArcCount arcs at ArcRadius around a 2-unit dot. The wide
            // variant moves the arcs out to 18 and is the only one with a default scale, 0.9.
            list.Add(Def("orbit_dot", "Orbit Dot", "A dot ringed by short detached arcs", CatStylized,
                ReticlePrimitive.DotWithArcs,
                new ReticleParams { DotDiameter = 2, ArcRadius = 10, ArcCount = 4, ArcSweepDegrees = 40, ArcThickness = 1.5 }));
            list.Add(Def("orbit_dot_six", "Orbit Dot Six", "A dot circled by six arc segments", CatStylized,
                ReticlePrimitive.DotWithArcs,
                new ReticleParams { DotDiameter = 2, ArcRadius = 11, ArcCount = 6, ArcSweepDegrees = 30, ArcThickness = 1.25 }));
            list.Add(Def("orbit_dot_wide", "Orbit Dot Wide", "Arcs orbiting far from the dot", CatStylized,
                ReticlePrimitive.DotWithArcs,
                new ReticleParams { DotDiameter = 2, ArcRadius = 18, ArcCount = 4, ArcSweepDegrees = 35, ArcThickness = 1.5 },
                defaultScale: 0.9));

            // CrosshairInRing entries set ArmLength larger than RingDiameter: 22 against 14 here,
            // and 20 against 16 in the next two. CentreGap 0 leaves the centre closed, while 8 and
            // 6 open it.
            list.Add(Def("scope_ring", "Scope Ring", "Full crosshair crossing a center ring", CatStylized,
                ReticlePrimitive.CrosshairInRing,
                new ReticleParams { RingDiameter = 14, RingThickness = 1.25, ArmLength = 22, CentreGap = 0, ArmThickness = 1 }));
            list.Add(Def("scope_ring_gapped", "Scope Ring Gapped", "Crosshair through a ring with a clear center", CatStylized,
                ReticlePrimitive.CrosshairInRing,
                new ReticleParams { RingDiameter = 16, RingThickness = 1.25, ArmLength = 20, CentreGap = 8, ArmThickness = 1.25 }));
            list.Add(Def("scope_ring_bold", "Scope Ring Bold", "Heavy crosshair through a bold ring", CatStylized,
                ReticlePrimitive.CrosshairInRing,
                new ReticleParams { RingDiameter = 16, RingThickness = 2.5, ArmLength = 20, CentreGap = 6, ArmThickness = 2.5 }));
        }
    }
}
