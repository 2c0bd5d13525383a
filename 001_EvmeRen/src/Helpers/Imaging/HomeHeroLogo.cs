/*
 * Sizes store and console logos so their visible content, not their PNG canvas, ends up at a
 * similar on-screen size. The PNG's file name selects a hand-measured ContentBox. GetCropped
 * decodes the image through GatedBitmap at a capped width, crops it to that box, freezes the
 * result and caches it by URI under Gate. A logo's size comes from a target area that grows as its
 * coverage falls, its content aspect, and an optional nudge. Apply and ApplyStackedPair size an
 * existing Image inside the 440x215 hero box. CreateLogo and CreateStackedPairLogo build a new
 * Image scaled by one factor shared across the whole catalog.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace EvmeRen.Helpers.Imaging
{
    //   SIZES ONE HERO LOGO SO ALL OF THEM LAND THE SAME BIG.
    //   EVERY LOGO PNG CARRIES A LOT OF EMPTY SPACE AROUND ITS REAL CONTENT, AND
    //   THAT EMPTY SPACE IS NOT THE SAME SIZE FROM ONE LOGO TO THE NEXT. SO ONE
    //   STORE LOGO CAN APPEAR CHUNKY, A NEIGHBOUR TINY, EVEN SIDE BY SIDE.
    public static class HomeHeroLogo
    {
        /// <summary>
        /// Outer limits of a hero tile. Apply and ApplyStackedPair only ever shrink a logo to fit
        /// inside them, and any Viewbox passed in is given these bounds.
        /// </summary>
        public const double HeroBoxWidth = 440;
        public const double HeroBoxHeight = 215;
        /// <summary>
        /// Coverage at which the target area equals BaseArea exactly. It is also the fallback
        /// whenever a logo has no usable coverage.
        /// </summary>
        private const double ReferenceCoverage = 0.9108;
        /// <summary>
        /// Exponent that only partly compensates for coverage. For bnetwide (0.1704) the ratio
        /// 0.9108/0.1704 ≈ 5.35 becomes about 1.80, so its area grows to roughly 60,500 rather than
        /// five times BaseArea.
        /// </summary>
        private const double CoverageCompensation = 0.35;
        private const double BaseArea = 33638;
        /// <summary>
        /// Decodes are never wider than this. A smaller measured canvas is decoded at its own
        /// width.
        /// </summary>
        private const int DecodeWidthCap = 768;
        public const double XboxLockupBottomRatio = 0.639;
        /// <summary>
        /// The plus sign is laid out in units of the top logo's height, which is 1. PlusBarRatio is
        /// the bar thickness as a share of the plus size, and PlusFillRatio is the share of the
        /// plus square counted as content when pair coverage is worked out.
        /// </summary>
        private const double PlusSizeRatio = 0.45;
        private const double PlusGapRatio = 0.26;
        private const double PlusBarRatio = 0.22;
        private const double PlusFillRatio = 0.41;

        /// <summary>
        /// Cached composite for a pair. Aspect is canvas width over height, and Coverage is the
        /// combined content share of the whole canvas.
        /// </summary>
        private sealed class StackedPair
        {
            public ImageSource Source = null;
            public double Aspect;
            public double Coverage;
        }

        /// <summary>
        /// Filled lazily by CatalogFit. Zero means not yet computed, and after the first call both
        /// values are at least 1.0.
        /// </summary>
        private static double _catalogNaturalW;
        private static double _catalogNaturalH;

        /// <summary>
        /// Composite pair drawings, keyed by both URIs and the ratio and compared ignoring case.
        /// Reads and writes happen only while holding Gate.
        /// </summary>
        private static readonly Dictionary<string, StackedPair> PairCache =
            new Dictionary<string, StackedPair>(StringComparer.OrdinalIgnoreCase);

        // KNOWN COVERAGE FOR THE XBOX & XBOX360 PAIR LOGOS
        private static readonly Dictionary<string, double> PairCoverage =
            new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
            {
                { "console_xbox.png",    0.3190 },
                { "console_xbox360.png", 0.3535 },
            };

        /// <summary>
        /// Crops and sizes one logo into an existing Image. A null image or a blank URI returns at
        /// once, and any exception leaves the Image exactly as it was.
        /// </summary>
        public static void Apply(Viewbox viewbox, Image image, string packUri)
        {
            if (image == null || string.IsNullOrWhiteSpace(packUri))
                return;

            try
            {
                // The lookup uses only the file name, so the same name in different folders shares
                // one box. When the name is missing, box stays at its default, IsMeasured is
                // false, no crop happens and the aspect comes from the decoded pixels.
                string file = FileNameOf(packUri);

                ContentBox box;
                Content.TryGetValue(file, out box);

                BitmapSource source = GetCropped(packUri, box);
                if (source == null)
                    return;

                //  sizing
                double aspect = box.IsMeasured
                    ? box.Aspect
                    : (source.PixelHeight > 0 ? (double)source.PixelWidth / source.PixelHeight : 1.0);
                // Rejects zero, negative, NaN and infinite aspects so the square root below stays
                // finite.
                if (aspect <= 0 || double.IsNaN(aspect) || double.IsInfinity(aspect))
                    aspect = 1.0;

                // Unlike CoverageOf, this path never consults PairCoverage.
                double coverage = box.IsMeasured && box.Coverage > 0
                    ? box.Coverage
                    : ReferenceCoverage;
                // Worked example for steam-logoh.png at coverage 0.3905: 0.9108/0.3905 ≈ 2.33,
                // raised to 0.35 gives ≈ 1.345, so the target area is ≈ 45,240.
                double targetArea = BaseArea *
                    Math.Pow(ReferenceCoverage / coverage, CoverageCompensation);

                double nudge;
                // The !(nudge > 0) test also rejects NaN, which a plain nudge <= 0 would let
                // through.
                if (!SizeNudge.TryGetValue(file, out nudge) || !(nudge > 0))
                    nudge = 1.0;

                // Width times height equals targetArea times nudge squared. For steam the aspect
                // is 1367/427 ≈ 3.20, so h = sqrt(45,240/3.20) ≈ 118.9, then ×1.10 ≈ 130.8, and w
                // ≈ 418.6.
                double h = Math.Sqrt(targetArea / aspect) * nudge;
                double w = h * aspect;

                // Never enlarges, and shrinks both sides by one factor so the aspect holds. For
                // steam, 440/418.6 and 215/130.8 both exceed 1, so fit is 1.
                double fit = Math.Min(1.0,
                    Math.Min(HeroBoxWidth / w, HeroBoxHeight / h));
                w *= fit;
                h *= fit;

                image.Source = source;
                image.Width = w;
                image.Height = h;

                // The Viewbox is optional. When present it is pinned to the hero box so every tile
                // reserves the same space.
                if (viewbox != null)
                {
                    viewbox.Height = HeroBoxHeight;
                    viewbox.MaxWidth = HeroBoxWidth;
                }
            }
            catch
            {
                // LEAVE THE PLACEHOLDER
            }
        }

        //  BUILD A STANDALONE LOGO IMAGE THAT FILLS A CALLER-CHOSEN BOX AT THE SAME
        //  VISIBLE SIZE AS THE HOME TILES.

        public static Image CreateLogo(string packUri, double boxW, double boxH)
        {
            // Rejects a blank URI and non-positive box sizes before any decode is attempted.
            if (string.IsNullOrWhiteSpace(packUri) || boxW <= 0 || boxH <= 0)
                return null;

            try
            {
                string file = FileNameOf(packUri);

                ContentBox box;
                Content.TryGetValue(file, out box);

                BitmapSource source = GetCropped(packUri, box);
                if (source == null)
                    return null;

                // SAME CATAGORY OF SIZING AS APPLY
                double aspect = box.IsMeasured
                    ? box.Aspect
                    : (source.PixelHeight > 0 ? (double)source.PixelWidth / source.PixelHeight : 1.0);
                if (aspect <= 0 || double.IsNaN(aspect) || double.IsInfinity(aspect))
                    aspect = 1.0;

                double coverage = box.IsMeasured && box.Coverage > 0
                    ? box.Coverage
                    : ReferenceCoverage;
                double targetArea = BaseArea *
                    Math.Pow(ReferenceCoverage / coverage, CoverageCompensation);

                double nudge;
                if (!SizeNudge.TryGetValue(file, out nudge) || !(nudge > 0))
                    nudge = 1.0;

                double h = Math.Sqrt(targetArea / aspect) * nudge;
                double w = h * aspect;

                // Every logo is scaled by the same catalog-wide factor for a given box, so
                // relative sizes stay as on the home tiles. No separate clamp to the box follows
                // here.
                double scaleToCatalog = CatalogFit(boxW, boxH);
                w *= scaleToCatalog;
                h *= scaleToCatalog;

                Image img = new Image
                {
                    Source = source,
                    Width = w,
                    Height = h,
                    Stretch = Stretch.Uniform,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                // Keeps the logo's edges aligned to device pixels.
                img.SnapsToDevicePixels = true;
                return img;
            }
            catch
            {
                // Any failure in decoding or sizing gives the caller null rather than an
                // exception.
                return null;
            }
        }
        /// <summary>
        /// Composes two logos stacked vertically, with a grey plus between them, into one frozen
        /// DrawingImage. It also derives that image's aspect and coverage. Successful results are
        /// cached, and null is returned on bad input or failure.
        /// </summary>
        private static StackedPair GetStackedPair(string topUri, string bottomUri,
                                                  double bottomHeightRatio)
        {
            if (string.IsNullOrWhiteSpace(topUri) || string.IsNullOrWhiteSpace(bottomUri))
                return null;

            // An unusable ratio falls back to 1.0, which makes the bottom logo as tall as the top
            // one.
            if (bottomHeightRatio <= 0 || double.IsNaN(bottomHeightRatio) ||
                double.IsInfinity(bottomHeightRatio))
                bottomHeightRatio = 1.0;

            // The ratio is formatted with four decimals in the invariant culture, so the key is
            // the same in every locale and near-identical ratios share one entry.
            string key = topUri + "|" + bottomUri + "|"
                       + bottomHeightRatio.ToString("F4",
                             System.Globalization.CultureInfo.InvariantCulture);
            // The lock covers only the lookup. Two threads that miss at the same time may both
            // build a pair, and the later store replaces the earlier one.
            lock (Gate)
            {
                StackedPair hit;
                if (PairCache.TryGetValue(key, out hit))
                    return hit;
            }

            StackedPair pair = null;
            try
            {
                // DECODE AND CROP THE TWO LOGOS.
                string topFile = FileNameOf(topUri);
                string botFile = FileNameOf(bottomUri);
                ContentBox topBox, botBox;
                Content.TryGetValue(topFile, out topBox);
                Content.TryGetValue(botFile, out botBox);

                BitmapSource topSrc = GetCropped(topUri, topBox);
                BitmapSource botSrc = GetCropped(bottomUri, botBox);
                // Returning here skips the cache store, so the next call tries the decode again.
                if (topSrc == null || botSrc == null)
                    return null;

                double aspectTop = AspectOf(topBox, topSrc);
                double aspectBottom = AspectOf(botBox, botSrc);
                // For pairs, coverage may also come from PairCoverage when a file has no measured
                // box.
                double covTop = CoverageOf(topFile, topBox);
                double covBottom = CoverageOf(botFile, botBox);

                // NOW LAYOUT
                double unitTopH = 1.0;
                // Layout units: the top logo is 1 high and the bottom logo is bottomHeightRatio
                // high, and each width follows from its aspect.
                double unitTopW = aspectTop * unitTopH;
                double unitBottomH = bottomHeightRatio;
                double unitBottomW = aspectBottom * unitBottomH;

                // PLUS.
                double PlusW = PlusSizeRatio;
                double gap = PlusGapRatio;

                // The canvas is as wide as the wider logo and as tall as the stacked pieces. With
                // a ratio of 0.639, canvasH = 1 + 0.26 + 0.45 + 0.26 + 0.639 = 2.609.
                double canvasW = Math.Max(unitTopW, unitBottomW);
                double canvasH = unitTopH + gap + PlusW + gap + unitBottomH;
                if (canvasW <= 0 || canvasH <= 0)
                    return null;

                // Each piece is centred horizontally on the canvas by offsetting it by half of the
                // spare width.
                var group = new DrawingGroup();
                group.Children.Add(new ImageDrawing(topSrc,
                    new Rect((canvasW - unitTopW) / 2.0, 0, unitTopW, unitTopH)));

                double plusLeft = (canvasW - PlusW) / 2.0;
                double plusTop = unitTopH + gap;
                // Bar thickness is 0.45 × 0.22 = 0.099. The two bars cross at the centre of the
                // plus square, and the Nonzero fill rule keeps their overlap filled instead of
                // hollow.
                double bar = PlusW * PlusBarRatio;

                var plus = new GeometryGroup { FillRule = FillRule.Nonzero };
                plus.Children.Add(new RectangleGeometry(
                    new Rect(plusLeft, plusTop + (PlusW - bar) / 2.0, PlusW, bar)));   // horizontal bar
                plus.Children.Add(new RectangleGeometry(
                    new Rect(plusLeft + (PlusW - bar) / 2.0, plusTop, bar, PlusW)));   // vertical bar
                if (plus.CanFreeze) plus.Freeze();

                var plusBrush = new SolidColorBrush(Color.FromRgb(0xB8, 0xB8, 0xB8));
                plusBrush.Freeze();
                group.Children.Add(new GeometryDrawing(plusBrush, null, plus));

                group.Children.Add(new ImageDrawing(botSrc,
                    new Rect((canvasW - unitBottomW) / 2.0,
                             plusTop + PlusW + gap, unitBottomW, unitBottomH)));

                // Freezing the group and the DrawingImage lets the cached result be shared across
                // threads.
                if (group.CanFreeze) group.Freeze();

                var drawing = new DrawingImage(group);
                if (drawing.CanFreeze) drawing.Freeze();

                // coverage.
                double logoArea = covTop * unitTopW * unitTopH + covBottom * unitBottomW * unitBottomH + PlusFillRatio * PlusW * PlusW;
                // Combined content area divided by canvas area. Each logo's rectangle is weighted
                // by its own coverage, and the plus counts as PlusFillRatio of its square.
                double coverage = logoArea / (canvasW * canvasH);
                if (coverage <= 0 || double.IsNaN(coverage))
                    coverage = ReferenceCoverage;

                // The aspect stored here is the whole canvas's, which is what the pair sizing
                // methods use.
                pair = new StackedPair
                {
                    Source = drawing,
                    Aspect = canvasW / canvasH,
                    Coverage = coverage,
                };
            }
            catch
            {
                pair = null;
            }

            // Only successful pairs are cached, so a failed build is retried on the next call.
            if (pair != null)
            {
                lock (Gate)
                {
                    PairCache[key] = pair;
                }
            }
            return pair;
        }

        // REUSED IN THE PAIR METHODS
        private static double AspectOf(ContentBox box, BitmapSource src)
        {
            // Same aspect rule as the inline code in Apply: measured content aspect first, then
            // the pixel ratio, and 1.0 for anything unusable.
            double aspect = box.IsMeasured
                ? box.Aspect
                : (src.PixelHeight > 0 ? (double)src.PixelWidth / src.PixelHeight : 1.0);
            return (aspect > 0 && !double.IsNaN(aspect) && !double.IsInfinity(aspect))
                ? aspect
                : 1.0;
        }

        /// <summary>
        /// Order of precedence: a measured box with positive coverage, then PairCoverage, then
        /// ReferenceCoverage.
        /// </summary>
        private static double CoverageOf(string file, ContentBox box)
        {
            if (box.IsMeasured && box.Coverage > 0)
                return box.Coverage;
            double known;
            if (PairCoverage.TryGetValue(file, out known) && known > 0)
                return known;

            return ReferenceCoverage;
        }

        /// <summary>
        /// Same sizing as Apply, but with the pair's combined aspect and coverage and no SizeNudge.
        /// </summary>
        public static void ApplyStackedPair(Viewbox viewbox, Image image,
                                            string topUri, string bottomUri,
                                            double bottomHeightRatio)
        {
            if (image == null)
                return;

            try
            {
                StackedPair pair = GetStackedPair(topUri, bottomUri, bottomHeightRatio);
                if (pair == null)
                    return;
                double targetArea = BaseArea *
                    Math.Pow(ReferenceCoverage / pair.Coverage, CoverageCompensation);

                double h = Math.Sqrt(targetArea / pair.Aspect);
                double w = h * pair.Aspect;

                double fit = Math.Min(1.0, Math.Min(HeroBoxWidth / w, HeroBoxHeight / h));
                w *= fit;
                h *= fit;

                image.Source = pair.Source;
                image.Width = w;
                image.Height = h;

                if (viewbox != null)
                {
                    viewbox.Height = HeroBoxHeight;
                    viewbox.MaxWidth = HeroBoxWidth;
                }
            }
            catch
            {
                // leave the placeholder
            }
        }

        /// <summary>
        /// Like CreateLogo, but after the catalog scale the result is also clamped so it never
        /// exceeds boxW by boxH.
        /// </summary>
        public static Image CreateStackedPairLogo(string topUri, string bottomUri,
                                                  double bottomHeightRatio,
                                                  double boxW, double boxH)
        {
            if (boxW <= 0 || boxH <= 0)
                return null;

            try
            {
                StackedPair pair = GetStackedPair(topUri, bottomUri, bottomHeightRatio);
                if (pair == null)
                    return null;

                //  a caller-chosen box 
                double targetArea = BaseArea *
                    Math.Pow(ReferenceCoverage / pair.Coverage, CoverageCompensation);

                double h = Math.Sqrt(targetArea / pair.Aspect);
                double w = h * pair.Aspect;

                double scaleToCatalog = CatalogFit(boxW, boxH);
                w *= scaleToCatalog;
                h *= scaleToCatalog;

                // Only shrinks, never enlarges, keeping the aspect of the composite.
                double fit = Math.Min(1.0, Math.Min(boxW / w, boxH / h));
                w *= fit;
                h *= fit;

                Image img = new Image
                {
                    Source = pair.Source,
                    Width = w,
                    Height = h,
                    Stretch = Stretch.Uniform,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                img.SnapsToDevicePixels = true;
                return img;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Computes once the largest natural width and height over all measured Content entries,
        /// nudge included. It then returns the scale that fits that catalog extent into the
        /// caller's box. For example, a widest of 400 and a tallest of 200 give a 200x150 box
        /// min(0.5, 0.75) = 0.5.
        /// </summary>
        private static double CatalogFit(double boxW, double boxH)
        {
            if (_catalogNaturalW <= 0 || _catalogNaturalH <= 0)
            {
                double catalogW = 1.0, catalogH = 1.0;
                foreach (var kv in Content)
                {
                    ContentBox b = kv.Value;
                    // Unmeasured entries or entries with no coverage cannot yield a natural size,
                    // so they are left out of the extent.
                    if (!b.IsMeasured || b.Aspect <= 0 || b.Coverage <= 0)
                        continue;

                    double area = BaseArea * Math.Pow(ReferenceCoverage / b.Coverage,
                                                      CoverageCompensation);

                    double nudge;
                    if (!SizeNudge.TryGetValue(kv.Key, out nudge) || !(nudge > 0))
                        nudge = 1.0;

                    double h = Math.Sqrt(area / b.Aspect) * nudge;
                    double w = h * b.Aspect;
                    if (w > catalogW) catalogW = w;
                    if (h > catalogH) catalogH = h;
                }
                _catalogNaturalW = catalogW;
                _catalogNaturalH = catalogH;
            }
            return Math.Min(boxW / _catalogNaturalW, boxH / _catalogNaturalH);
        }
        /// <summary>
        /// Returns the text after the last '/'. For example, "/Assets/goglogo.png" gives
        /// "goglogo.png", while a string with no slash or ending in one comes back whole.
        /// </summary>
        private static string FileNameOf(string packUri)
        {
            try
            {
                int slash = packUri.LastIndexOf('/');
                return (slash >= 0 && slash < packUri.Length - 1)
                    ? packUri.Substring(slash + 1)
                    : packUri;
            }
            catch
            {
                return packUri;
            }
        }

        // ONE BITMAPSOURCE PER LOGO
        private static BitmapSource GetCropped(string packUri, ContentBox box)
        {
            // The cache is keyed by the full pack URI, ignoring case, so each logo is decoded and
            // cropped once.
            BitmapSource hit;
            lock (Gate)
            {
                if (Cache.TryGetValue(packUri, out hit))
                    return hit;
            }

            BitmapSource result = null;
            try
            {
                // A measured canvas narrower than the cap decodes at full width, which keeps the
                // crop mapping one-to-one.
                int decodeWidth = box.CanvasW > 0
                    ? Math.Min(DecodeWidthCap, box.CanvasW)
                    : DecodeWidthCap;

                // SAFE DECODE
                BitmapImage full = Imaging.GatedBitmap.FromUri(packUri, decodeWidth, 0);
                if (full == null)
                    return null;
                result = full;
                // Cropping is skipped for unmeasured logos and for boxes that already span the
                // whole canvas.
                if (box.IsMeasured && !box.CoversWholeCanvas
                    && full.PixelWidth > 0 && full.PixelHeight > 0)
                {
                    // map the CONTENT..PIXELS
                    double sx = (double)full.PixelWidth / box.CanvasW;
                    double sy = (double)full.PixelHeight / box.CanvasH;

                    // Maps canvas coordinates to decoded pixels, flooring the origin and ceiling
                    // the far edge so no content is trimmed. For eagameslarge decoded 768 wide, sx
                    // = 768/2199 ≈ 0.349: px = floor(3.14) = 3 and pw = ceil(2192 × 0.349 ≈ 765.6)
                    // − 3 = 763.
                    int px = (int)Math.Floor(box.X * sx);
                    int py = (int)Math.Floor(box.Y * sy);
                    int pw = (int)Math.Ceiling((box.X + box.W) * sx) - px;
                    int ph = (int)Math.Ceiling((box.Y + box.H) * sy) - py;

                    // CLAMP
                    if (px < 0) px = 0;
                    if (py < 0) py = 0;
                    // Clamping keeps the rectangle inside the decoded image, since CroppedBitmap
                    // needs a rectangle that fits within its source.
                    if (px > full.PixelWidth - 1) px = full.PixelWidth - 1;
                    if (py > full.PixelHeight - 1) py = full.PixelHeight - 1;
                    if (pw > full.PixelWidth - px) pw = full.PixelWidth - px;
                    if (ph > full.PixelHeight - py) ph = full.PixelHeight - py;

                    // After rounding, the rectangle may equal the whole image, and then the
                    // uncropped bitmap is used.
                    bool coversAll = px == 0 && py == 0
                        && pw == full.PixelWidth && ph == full.PixelHeight;

                    // CROP
                    if (pw > 0 && ph > 0 && !coversAll)
                    {
                        var cropped = new CroppedBitmap(full,
                            new Int32Rect(px, py, pw, ph));
                        if (cropped.CanFreeze) cropped.Freeze();
                        result = cropped;
                    }
                }

                // FREEZE THE RESULT SO THAT THIS MAKES IT EAZIER TO USE ON ALL THREADS
                var freezable = result as Freezable;
                // Frozen bitmaps can be shared from the cache across threads.
                if (freezable != null && freezable.CanFreeze)
                    freezable.Freeze();
            }
            catch
            {
                result = null;
            }

            // Failed decodes are not cached, so they are attempted again on the next call.
            if (result != null)
            {
                lock (Gate)
                {
                    Cache[packUri] = result;
                }
            }
            return result;
        }


        //  IF ONE SITE PNG DONT FIT RIGHT, EDIT THIS
        private readonly struct ContentBox
        {
            /// <summary>
            /// Canvas size and content rectangle are in the original PNG's pixels. GetCropped
            /// rescales them to the decoded size.
            /// </summary>
            public readonly int CanvasW;
            public readonly int CanvasH;

            public readonly int X;
            public readonly int Y;
            public readonly int W;
            public readonly int H;

            /// <summary>
            /// Feeds the area formula: lower coverage yields a larger target area.
            /// </summary>
            public readonly double Coverage;

            public ContentBox(int canvasW, int canvasH,
                              int x, int y, int w, int h, double coverage)
            {
                CanvasW = canvasW;
                CanvasH = canvasH;
                X = x;
                Y = y;
                W = w;
                H = h;
                Coverage = coverage;
            }

            /// <summary>
            /// A box counts as measured only when both the canvas and the content have positive
            /// size. A default box therefore is not measured.
            /// </summary>
            public bool IsMeasured
            {
                get { return CanvasW > 0 && CanvasH > 0 && W > 0 && H > 0; }
            }

            public double Aspect
            {
                // Aspect of the content rectangle, not of the canvas, so a padded logo is sized by
                // its visible shape.
                get { return H > 0 ? (double)W / H : 1.0; }
            }

            public bool CoversWholeCanvas
            {
                get { return X == 0 && Y == 0 && W == CanvasW && H == CanvasH; }
            }
        }

        //   ADD IT HERE
        //   PNG                       CANVAS     CONTENT             COVERAGE
        //   steam-logoh.png           1367x430   1367 x 427 @ (0,1)   0.3905
        //   goglogo.png               400x400    400 x 400 @ (0,0)    0.5012
        //   epicgameslogo2.png        616x716    616 x 716 @ (0,0)    0.9108  (reference)
        //   xboxlogo.png              500x500    486 x 487 @ (7,6)    0.7757
        //   eagameslarge.png          2199x1446  2183 x 1427 @ (9,10) 0.4055
        //   itchlarge.png             450x179    432 x 154 @ (10,16)  0.4042
        //   Valdemexlogo.png           2050x1520  1924 x 1433 @ (97,41) 0.4212
        //   bnetwide.png              408x244    362 x 201 @ (24,23)  0.1704
        //   psbuttoncolored.png       3840x2160  2681 x 2145 @ (579,8) 0.3991  (colour probe)
        private static readonly Dictionary<string, ContentBox> Content =
            new Dictionary<string, ContentBox>(StringComparer.OrdinalIgnoreCase)
            {
                { "steam-logoh.png",      new ContentBox(1367, 430,    0,  1, 1367,  427, 0.3905) },
                { "goglogo.png",          new ContentBox(400,  400,    0,  0,  400,  400, 0.5012) },
                { "epicgameslogo2.png",   new ContentBox(616,  716,    0,  0,  616,  716, 0.9108) },
                { "xboxlogo.png",         new ContentBox(500,  500,    7,  6,  486,  487, 0.7757) },
                { "eagameslarge.png",     new ContentBox(2199, 1446,   9, 10, 2183, 1427, 0.4055) },
                { "itchlarge.png",        new ContentBox(450,  179,   10, 16,  432,  154, 0.4042) },
                { "Valdemexlogo.png",      new ContentBox(2050, 1520,  97, 41, 1924, 1433, 0.4212) },
                { "bnetwide.png",         new ContentBox(408,  244,   24, 23,  362,  201, 0.1704) },
                { "riotwide.png",         new ContentBox(1024, 291,    0,  0, 1024,  291, 0.4570) },
                { "psbox.png",            new ContentBox(2048, 2048, 124, 297, 1800, 1454, 0.2739) },
                { "psbuttoncolored.png",  new ContentBox(3840, 2160, 579,  8, 2681, 2145, 0.3991) },
                //  OWN CUSTOM LOGO.
                { "custompclogo.png",     new ContentBox(429, 428, 0, 1, 429, 427, 0.7834) },
            };

        /// <summary>
        /// Multiplies both sides after the area is worked out. A nudge of 1.10 therefore raises the
        /// area by a factor of 1.21.
        /// </summary>
        private static readonly Dictionary<string, double> SizeNudge =
            new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
            {
                { "steam-logoh.png", 1.10 },
            };

        /// <summary>
        /// Decoded, cropped and frozen bitmaps, keyed by pack URI. Gate guards both this cache and
        /// PairCache.
        /// </summary>
        private static readonly Dictionary<string, BitmapSource> Cache =
            new Dictionary<string, BitmapSource>(StringComparer.OrdinalIgnoreCase);
        private static readonly object Gate = new object();
    }
}
