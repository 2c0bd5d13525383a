/*
 * A WPF overlay that shows an end-of-session report and resolves a task once the player dismisses
 * it. PresentAsync marshals onto the dispatcher, reuses or creates the single instance held in
 * Current, and asks PopupTrafficController for a turn. When the turn arrives, Open mounts the
 * control, applies the skin and layout, fills the text, resets every animated pose, sizes the card
 * and starts a timed sequence. In that sequence the payout columns land one by one, the XP meter
 * fills and may chain through level-ups, and the achievement tile rolls its count. Every deferred
 * callback carries the generation it was started under and does nothing once a newer Open has
 * begun. Dismiss snaps all values to their final state, fades the card out, and Finish tears the
 * overlay down, releases the turn and resolves the pending task.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Imaging;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models.Playtime;
using EvmeRen.Resources.Converters;
using EvmeRen.Services.Career;
using EvmeRen.Services.Core;

namespace EvmeRen.Controls
{
    public partial class AfterActionReportOverlay : UserControl
    {
        /// <summary>
        /// The instance most recently constructed, loaded or used by PresentAsync. PresentAsync
        /// reuses it instead of building a new overlay, and the blocker predicate and the turn
        /// predicate both read its Visibility.
        /// </summary>
        public static AfterActionReportOverlay? Current { get; private set; }

        /// <summary>
        /// Whether the current report has achievements. ApplyLayout passes it to ReflowTiles, so a
        /// restyle keeps the achievement column as Populate last sized it.
        /// </summary>
        private bool _hasAchievements;

        // ---------------- layout ----------------
        private const double TitleColumnWeight = 1;
        /// <summary>
        /// Star weights for the banner's text and art columns. The text column therefore gets 1 /
        /// (1 + 1.1) of the banner width.
        /// </summary>
        private const double ArtColumnWeight = 1.1;
        /// <summary>
        /// The share of the card given to the title column, equal to TitleColumnWeight /
        /// (TitleColumnWeight + ArtColumnWeight) = 1 / 2.1. ApplyNameBox multiplies the card width
        /// by this value.
        /// </summary>
        private const double TitleColumnShare = 0.47619047619047616;

        /// <summary>
        /// Each positioned block of the card body. A new array is built on every read, and
        /// ResetPlacement walks all of them before ApplyLayout places each one again.
        /// </summary>
        private FrameworkElement[] Blocks => new FrameworkElement[]
        {
            ArtBanner, HeroHost, LedgerHost, PayoutHost, MeterHost, ColumnRule, RowRule1, RowRule2, StatsHost, FooterBar,
        };

        /// <summary>
        /// Builds the body grid in a fixed order. Every block is first reset to row 0, column 0, no
        /// margin and stretch, and only then placed, so no attached value from an earlier pass
        /// survives. The layout is banner and hero in row 0 across all three columns, ledger, rule
        /// and payout in row 1, the meter in row 2, a rule in row 3, stats in row 4, a rule in row
        /// 5 and the footer in row 6.
        /// </summary>
        private void ApplyLayout()
        {
            try
            {
                // This must come first because it also sets ArtBanner.Height back to NaN. The
                // fixed 250 below is applied after it.
                ResetPlacement();
                // The left body column is a fixed 380, the middle column is a 1-pixel rule, and
                // the right column takes the rest.
                Columns(380, 1);
                ArtBanner.Height = 250;
                ArtBanner.Visibility = Visibility.Visible;
                // Sets the banner's inner text and art column weights, which TitleColumnShare
                // mirrors for the name box.
                ApplyBannerGeometry();
                Place(ArtBanner, 0, 0, 1, 3);
                // The hero block shares the banner cell. It sits on top of the art, is inset 32
                // from the left and is centred vertically.
                Place(HeroHost, 0, 0, 1, 3, T(32, 0, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Center);
                // Stores the name box settings and applies them right away against whatever card
                // width is current at this point.
                NameBlock(TitleColumnShare, 58, 150);
                ApplyLedgerRows();
                Place(LedgerHost, 1, 0, 1, 1, T(26, 24, 22, 24), HorizontalAlignment.Stretch, VerticalAlignment.Top);
                Place(ColumnRule, 1, 1, 1, 1, T(0, 26, 0, 24));
                Place(PayoutHost, 1, 2, 1, 1, T(22, 24, 26, 24), HorizontalAlignment.Stretch, VerticalAlignment.Top);
                Place(MeterHost, 2, 0, 1, 3, T(30, 18, 30, 34));
                Place(RowRule1, 3, 0, 1, 3);
                Place(StatsHost, 4, 0, 1, 3, T(26, 22, 26, 22));
                Place(RowRule2, 5, 0, 1, 3);
                Place(FooterBar, 6, 0, 1, 3);
                // Reapplies the achievement column width, because ResetPlacement and the placement
                // calls above do not touch it.
                ReflowTiles(_hasAchievements);
            }
            catch (Exception ex)
            {
                CrashLogger.Breadcrumb($"AfterActionReport layout (suppressed): {ex.Message}");
            }
        }

        /// <summary>
        /// Both columns use star units, so only their 1 : 1.1 ratio matters, not the absolute width
        /// of the banner.
        /// </summary>
        private void ApplyBannerGeometry()
        {
            BannerTextCol.Width = new GridLength(TitleColumnWeight, GridUnitType.Star);
            BannerArtCol.Width = new GridLength(ArtColumnWeight, GridUnitType.Star);
        }

        /// <summary>
        /// Records the name box fraction, inset and height cap in fields, then applies them. The
        /// stored values let a later ApplyNameBox call reproduce the same sizing.
        /// </summary>
        private void NameBlock(double fractionOfCard, double inset, double maxHeight)
        {
            _nameBoxFraction = fractionOfCard;
            _nameBoxInset = inset;
            _nameBoxMaxHeight = maxHeight;
            ApplyNameBox();
        }

        /// <summary>
        /// Caps the width of the game name and of its Viewbox at a share of the card width minus an
        /// inset, with a floor of 150, and caps the Viewbox height.
        /// </summary>
        private void ApplyNameBox()
        {
            try
            {
                // Card.Width is NaN until SizeCard first sets it, and NaN fails the > 0 test. A
                // first open therefore sizes the name box against DesignWidth 1160, and later
                // opens use the width left by the previous SizeCard.
                var w = Card.Width > 0 ? Card.Width : DesignWidth;
                // Example: with a 1160 card, 1160 × 0.476 − 58 ≈ 494. With a 680 card, 680 × 0.476
                // − 58 ≈ 266. The 150 floor only takes over below a card width of about 437.
                var box = Math.Max(150, w * _nameBoxFraction - _nameBoxInset);
                GameNameText.MaxWidth = box;
                NameViewbox.MaxWidth = box;
                NameViewbox.MaxHeight = _nameBoxMaxHeight;
            }
            catch (Exception ex)
            {
                CrashLogger.Breadcrumb($"AfterActionReport name box (suppressed): {ex.Message}");
            }
        }

        /// <summary>
        /// Puts the ledger into a single column and lays out its five rows. Only the launches row,
        /// passed as last, loses its bottom spacing.
        /// </summary>
        private void ApplyLedgerRows()
        {
            LedgerHost.Columns = 1;
            ApplyLedgerRow(LedgerItem1, LogStartedText, false);
            ApplyLedgerRow(LedgerItem2, LogEndedText, false);
            ApplyLedgerRow(LedgerItem3, LogActiveText, false);
            ApplyLedgerRow(LedgerItem4, LogIdleText, false);
            ApplyLedgerRow(LedgerItem5, LogLaunchesText, true);
        }

        /// <summary>
        /// Moves a ledger value to row 0 of its item grid and right-aligns it with no margin, so
        /// the value shares a line with its label. Every row except the last gets a 9-unit bottom
        /// gap.
        /// </summary>
        private static void ApplyLedgerRow(Grid item, TextBlock value, bool last)
        {
            Grid.SetRow(value, 0);
            value.HorizontalAlignment = HorizontalAlignment.Right;
            value.Margin = T(0);
            item.Margin = T(0, 0, 0, last ? 0 : 9);
        }

        /// <summary>
        /// Without achievements, the achievement column gets zero width and the fourth tile loses
        /// its right margin, so the remaining tiles fill the row. With achievements, that column
        /// takes 2.2 star units.
        /// </summary>
        private void ReflowTiles(bool hasAchievements)
        {
            try
            {
                AchColumn.Width = hasAchievements ? new GridLength(2.2, GridUnitType.Star) : new GridLength(0);
                Tile4.Margin = hasAchievements ? T(5, 0, 5, 0) : T(5, 0, 0, 0);
            }
            catch (Exception ex)
            {
                CrashLogger.Breadcrumb($"AfterActionReport tile reflow (suppressed): {ex.Message}");
            }
        }

        /// <summary>
        /// Clears grid placement, margin, alignment and visibility on every block. This lets Place
        /// set only what it needs on a clean slate.
        /// </summary>
        private void ResetPlacement()
        {
            foreach (var block in Blocks)
            {
                Grid.SetRow(block, 0);
                Grid.SetColumn(block, 0);
                Grid.SetRowSpan(block, 1);
                Grid.SetColumnSpan(block, 1);
                block.Margin = T(0);
                block.HorizontalAlignment = HorizontalAlignment.Stretch;
                block.VerticalAlignment = VerticalAlignment.Stretch;
                block.Visibility = Visibility.Visible;
            }
            // NaN lets the banner size to its content until ApplyLayout sets the fixed height
            // again.
            ArtBanner.Height = double.NaN;
        }

        /// <summary>
        /// Sets all four grid attached values together, so no span from an earlier placement
        /// lingers. A null margin leaves the margin ResetPlacement cleared, and alignment defaults
        /// to stretch.
        /// </summary>
        private static void Place(FrameworkElement el, int row, int col, int rowSpan = 1, int colSpan = 1, Thickness? margin = null,
            HorizontalAlignment ha = HorizontalAlignment.Stretch, VerticalAlignment va = VerticalAlignment.Stretch)
        {
            Grid.SetRow(el, row);
            Grid.SetColumn(el, col);
            Grid.SetRowSpan(el, rowSpan);
            Grid.SetColumnSpan(el, colSpan);
            if (margin.HasValue) el.Margin = margin.Value;
            el.HorizontalAlignment = ha;
            el.VerticalAlignment = va;
            el.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Only the two outer widths are parameters. The right column is always one star, so it
        /// absorbs any width the card gains or loses.
        /// </summary>
        private void Columns(double left, double ruleWidth)
        {
            BodyColLeft.Width = new GridLength(left);
            BodyColRule.Width = new GridLength(ruleWidth);
            BodyColRight.Width = new GridLength(1, GridUnitType.Star);
        }

        /// <summary>
        /// Shorthand for building a Thickness, with uniform and per-side forms, used throughout the
        /// layout code.
        /// </summary>
        private static Thickness T(double all) => new Thickness(all);
        private static Thickness T(double l, double t, double r, double b) => new Thickness(l, t, r, b);

        // ---------------- card style ----------------
        private void ApplyCardStyle()
        {
            // Copies every value of the default skin into this control's own Resources under the
            // Aar* keys. Lookups for those keys from within the control then resolve to the skin,
            // after which the layout, banner washes, meter segments and type scales are applied in
            // turn. Any exception is logged and the rest of the styling is skipped.
            try
            {
                var skin = AfterActionReportSkinCatalog.Default;
                var res = Resources;
                // In the gold prestige theme, the Xp soft and line brushes and the meter fill and
                // cap switch to their gold variants. The other brushes do not change.
                var gold = PrestigeMetalTheme.IsGold;
                res["AarScrimBrush"] = B(skin.Scrim);
                res["AarSurfaceBrush"] = B(skin.Surface);
                res["AarPanelBrush"] = B(skin.Panel);
                res["AarPanelBorderBrush"] = B(skin.PanelBorder);
                res["AarRuleBrush"] = B(skin.Rule);
                res["AarFooterBrush"] = B(skin.Footer);
                // The card border is a diagonal gradient over the skin's stops, running from the
                // top-left corner to the bottom-right corner.
                res["AarCardBorderBrush"] = Diagonal(skin.CardBorder);
                res["AarHeaderRuleBrush"] = B(skin.HeaderRule);
                // When the skin has no header rule, both the rule and its row are removed. The row
                // height goes to 0 rather than 2, so no empty band is left behind.
                HeaderRule.Visibility = skin.ShowHeaderRule ? Visibility.Visible : Visibility.Collapsed;
                HeaderRuleRow.Height = new GridLength(skin.ShowHeaderRule ? 2 : 0);
                // When the skin asks for metal text, the application brush under the given key is
                // used. If that brush is missing, the skin's own colours are used.
                res["AarTitleBrush"] = MetalOr(skin.UseMetalName, "MetalSilverTextBrush", skin.Title);
                res["AarLabelBrush"] = B(skin.Label);
                res["AarValueBrush"] = B(skin.Value);
                res["AarMutedBrush"] = B(skin.Muted);
                res["AarNameBrush"] = MetalOr(skin.UseMetalName, "MetalSilverTextBrush", skin.Name);
                res["AarTickBrush"] = B(skin.Tick);
                res["AarCrBrush"] = MetalOr(skin.UseMetalNumerals, "CrMetalGreenTextBrush", skin.CrFill);
                res["AarGsBrush"] = MetalOr(skin.UseMetalNumerals, "GsMetalGoldTextBrush", skin.GsFill);
                res["AarXpBrush"] = MetalOr(skin.UseMetalNumerals, "XpMetalBlueTextBrush", skin.XpFill);
                res["AarCrSoftBrush"] = B(skin.CrSoft);
                res["AarGsSoftBrush"] = B(skin.GsSoft);
                res["AarXpSoftBrush"] = B(gold ? skin.XpSoftGold : skin.XpSoft);
                res["AarCrLineBrush"] = B(skin.CrLine);
                res["AarGsLineBrush"] = B(skin.GsLine);
                res["AarXpLineBrush"] = B(gold ? skin.XpLineGold : skin.XpLine);
                res["AarArtWellBrush"] = B(skin.ArtWell);
                res["AarChipBrush"] = B(skin.Chip);
                res["AarChipBorderBrush"] = B(skin.ChipBorder);
                res["AarAccentChipBrush"] = B(skin.AccentChip);
                res["AarAccentChipBorderBrush"] = B(skin.AccentChipBorder);
                res["AarMeterTrackBrush"] = B(skin.MeterTrack);
                res["AarMeterTrackBorderBrush"] = B(skin.MeterTrackBorder);
                res["AarMeterFillBrush"] = Vertical(gold ? skin.MeterFillGold : skin.MeterFill);
                res["AarMeterCapBrush"] = B(gold ? skin.MeterCapGold : skin.MeterCap);
                res["AarMeterHeight"] = skin.MeterHeight;
                res["AarAchTrackBrush"] = B(skin.AchTrack);
                res["AarAchTrackBorderBrush"] = B(skin.AchTrackBorder);
                res["AarAchFillBrush"] = Vertical(skin.AchFill);
                res["AarButtonBrush"] = B(skin.Button);
                res["AarButtonBorderBrush"] = B(skin.ButtonBorder);
                // The button colours prefer application-wide brushes and fall back to the skin
                // only when those keys are absent. The hover foreground is a fixed white.
                res["AarButtonForegroundBrush"] = AppBrush("MetalSilverTextBrush") ?? B(skin.ButtonForeground);
                res["AarButtonHoverBrush"] = AppBrush("RankingsSteelFill") ?? Vertical(skin.ButtonHover);
                res["AarButtonHoverBorderBrush"] = AppBrush("RankingsSteelEdge") ?? B(skin.ButtonHoverBorder);
                res["AarButtonHoverForegroundBrush"] = B("#FFFFFF");
                res["AarCardRadius"] = new CornerRadius(skin.CardRadius);
                res["AarPanelRadius"] = new CornerRadius(skin.PanelRadius);
                res["AarChipRadius"] = new CornerRadius(skin.ChipRadius);
                res["AarButtonRadius"] = new CornerRadius(skin.ButtonRadius);
                res["AarMeterRadius"] = new CornerRadius(skin.MeterRadius);
                res["AarMeterFillRadius"] = new CornerRadius(skin.MeterFillRadius);
                res["AarPanelBorderThickness"] = new Thickness(skin.PanelBorderThickness);
                res["AarFont"] = new FontFamily(skin.Font);
                res["AarNumeralFont"] = new FontFamily(skin.NumeralFont);
                res["AarTitleWeight"] = skin.TitleWeight;
                res["AarNumeralWeight"] = skin.NumeralWeight;
                res["AarLabelWeight"] = skin.LabelWeight;
                res["AarValueWeight"] = skin.ValueWeight;
                res["AarNameWeight"] = skin.NameWeight;
                res["AarLevelWeight"] = skin.LevelWeight;
                res["AarTitleSize"] = skin.TitleSize;
                res["AarMicroSize"] = skin.MicroSize;
                res["AarLabelSize"] = skin.LabelSize;
                res["AarValueSize"] = skin.ValueSize;
                res["AarTileValueSize"] = skin.TileValueSize;
                res["AarLevelSize"] = skin.LevelSize;
                res["AarReadoutSize"] = skin.ReadoutSize;
                res["AarEarnedSize"] = skin.EarnedSize;
                res["AarEarnedRestSize"] = skin.EarnedRestSize;
                res["AarAchPercentSize"] = skin.AchPercentSize;
                // The layout runs after the resources are in place, then the banner and meter
                // visuals, which read the skin directly rather than through resources.
                ApplyLayout();
                ApplyBannerWashes(skin);
                ApplyMeterSegments(skin);
                MeterLeadCap.Visibility = skin.MeterLeadCap ? Visibility.Visible : Visibility.Collapsed;
                // Scales relative to the default base sizes of 43 and 31. Example: a skin
                // NumeralSize of 38.7 gives 0.9, so every balance renders at 90% of its adaptive
                // size.
                _numeralScale = skin.NumeralSize / 43d;
                _nameScale = skin.NameSize / 31d;
                // Reapplies the font sizes now that the style scales have changed.
                RefitTypeToWidth();
            }
            catch (Exception ex)
            {
                CrashLogger.Breadcrumb($"AfterActionReport style (suppressed): {ex.Message}");
            }
        }

        /// <summary>
        /// Builds two washes from the surface colour so the banner art blends into the card. The
        /// side wash runs left to right from opaque, to alpha 176 at 28%, to clear at 62%. The
        /// bottom wash stays clear down to 62% and reaches opaque at the bottom edge.
        /// </summary>
        private void ApplyBannerWashes(AfterActionReportSkin skin)
        {
            var surface = Hex(skin.Surface);
            var side = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 0) };
            side.GradientStops.Add(new GradientStop(surface, 0));
            // Only the alpha changes between stops. The RGB stays the surface colour, so the fade
            // never shifts in hue.
            side.GradientStops.Add(new GradientStop(Color.FromArgb(176, surface.R, surface.G, surface.B), 0.28));
            side.GradientStops.Add(new GradientStop(Color.FromArgb(0, surface.R, surface.G, surface.B), 0.62));
            side.Freeze();
            HeroBannerScrim.Background = side;
            var bottom = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(0, 1) };
            // The two transparent stops hold the top 62% fully clear before the fade begins.
            bottom.GradientStops.Add(new GradientStop(Color.FromArgb(0, surface.R, surface.G, surface.B), 0));
            bottom.GradientStops.Add(new GradientStop(Color.FromArgb(0, surface.R, surface.G, surface.B), 0.62));
            bottom.GradientStops.Add(new GradientStop(surface, 1));
            bottom.Freeze();
            HeroBannerBottomFade.Background = bottom;
        }

        /// <summary>
        /// Splits the meter into the skin's number of segments by drawing dividers in the surface
        /// colour. Existing dividers are cleared first, so a restyle never stacks them.
        /// </summary>
        private void ApplyMeterSegments(AfterActionReportSkin skin)
        {
            MeterSegmentHost.Children.Clear();
            // A count of zero, one or any negative number means an unbroken bar, so the host is
            // hidden.
            if (skin.MeterSegments <= 1)
            {
                MeterSegmentHost.Columns = 1;
                MeterSegmentHost.Visibility = Visibility.Collapsed;
                return;
            }
            // N columns get N − 1 dividers, each 2 wide and right-aligned in its cell. Example: 5
            // segments give 4 dividers in the first 4 cells, and the last cell stays empty.
            MeterSegmentHost.Columns = skin.MeterSegments;
            MeterSegmentHost.Visibility = Visibility.Visible;
            var divider = B(skin.Surface);
            for (var i = 0; i < skin.MeterSegments - 1; i++)
            {
                MeterSegmentHost.Children.Add(new Border
                {
                    Width = 2,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Background = divider,
                });
            }
        }

        /// <summary>
        /// Parses a colour string such as "#RRGGBB" with the WPF ColorConverter. Any string it
        /// cannot parse becomes mid grey (128, 128, 128), so a bad skin value never aborts styling.
        /// </summary>
        private static Color Hex(string hex)
        {
            try { return (Color)ColorConverter.ConvertFromString(hex); }
            catch { return Color.FromRgb(128, 128, 128); }
        }

        /// <summary>
        /// Returns a frozen solid brush. Freezing makes it read-only, so it can be shared by every
        /// element that uses the resource.
        /// </summary>
        private static SolidColorBrush B(string hex)
        {
            var brush = new SolidColorBrush(Hex(hex));
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Builds a frozen linear gradient from colour strings along the given axis.
        /// </summary>
        private static Brush Gradient(string[] stops, Point start, Point end)
        {
            // No stops gives flat grey, and one stop gives a solid brush, so callers can pass
            // skins with any number of colours.
            if (stops == null || stops.Length == 0) return B("#808080");
            if (stops.Length == 1) return B(stops[0]);
            var brush = new LinearGradientBrush { StartPoint = start, EndPoint = end };
            // Exactly four stops are a special case: two separate halves with a sharp change at
            // 0.5 instead of a smooth blend.
            if (stops.Length == 4)
            {
                // Four stops form a hard edge in the middle.
                var offsets = new[] { 0d, 0.5, 0.5, 1d };
                for (var i = 0; i < 4; i++) brush.GradientStops.Add(new GradientStop(Hex(stops[i]), offsets[i]));
            }
            else
            {
                // Any other count is spaced evenly from 0 to 1. Example: 3 stops land at 0, 0.5
                // and 1, and 2 stops land at 0 and 1.
                for (var i = 0; i < stops.Length; i++)
                    brush.GradientStops.Add(new GradientStop(Hex(stops[i]), (double)i / (stops.Length - 1)));
            }
            brush.Freeze();
            return brush;
        }

        private static Brush Vertical(string[] stops) => Gradient(stops, new Point(0, 0), new Point(0, 1));
        private static Brush Diagonal(string[] stops) => Gradient(stops, new Point(0, 0), new Point(1, 1));

        /// <summary>
        /// Looks up an application-level brush by key and returns null when there is no
        /// application, no such key, a non-brush value or an exception. Callers can then fall back
        /// with ??.
        /// </summary>
        private static Brush? AppBrush(string key)
        {
            try
            {
                if (Application.Current?.TryFindResource(key) is Brush brush) return brush;
            }
            catch { }
            return null;
        }

        private static Brush MetalOr(bool useMetal, string appBrushKey, string fallbackHex) => MetalOr(useMetal, appBrushKey, new[] { fallbackHex });

        /// <summary>
        /// Metal is used only when requested and the application brush resolves. Otherwise the
        /// fallback colours become a vertical gradient, or a solid brush for a single colour.
        /// </summary>
        private static Brush MetalOr(bool useMetal, string appBrushKey, string[] fallback)
        {
            if (useMetal)
            {
                var metal = AppBrush(appBrushKey);
                if (metal != null) return metal;
            }
            return Vertical(fallback);
        }

        // ---------------- dependency animatables (take the sequenced values) ------------
        public static readonly DependencyProperty CrShownProperty = DependencyProperty.Register(
            "CrShown", typeof(double), typeof(AfterActionReportOverlay), new PropertyMetadata(0.0, (d, e) => (d as AfterActionReportOverlay)?.ApplyCr()));
        public static readonly DependencyProperty GsShownProperty = DependencyProperty.Register(
            "GsShown", typeof(double), typeof(AfterActionReportOverlay), new PropertyMetadata(0.0, (d, e) => (d as AfterActionReportOverlay)?.ApplyGs()));
        public static readonly DependencyProperty XpShownProperty = DependencyProperty.Register(
            "XpShown", typeof(double), typeof(AfterActionReportOverlay), new PropertyMetadata(0.0, (d, e) => (d as AfterActionReportOverlay)?.ApplyXp()));
        public static readonly DependencyProperty MeterShownProperty = DependencyProperty.Register(
            "MeterShown", typeof(double), typeof(AfterActionReportOverlay), new PropertyMetadata(0.0, (d, e) => (d as AfterActionReportOverlay)?.ApplyMeter()));
        public static readonly DependencyProperty AchShownProperty = DependencyProperty.Register(
            "AchShown", typeof(double), typeof(AfterActionReportOverlay), new PropertyMetadata(0.0, (d, e) => (d as AfterActionReportOverlay)?.ApplyAch()));

        /// <summary>
        /// CLR wrappers for the animatable values. Each registered property has a change callback
        /// that calls the matching Apply method, so animating the property updates the text or
        /// meter on every frame. A set that does not change the value runs no callback.
        /// </summary>
        public double CrShown { get => (double)GetValue(CrShownProperty); set => SetValue(CrShownProperty, value); }
        public double GsShown { get => (double)GetValue(GsShownProperty); set => SetValue(GsShownProperty, value); }
        public double XpShown { get => (double)GetValue(XpShownProperty); set => SetValue(XpShownProperty, value); }
        public double MeterShown { get => (double)GetValue(MeterShownProperty); set => SetValue(MeterShownProperty, value); }
        public double AchShown { get => (double)GetValue(AchShownProperty); set => SetValue(AchShownProperty, value); }

        /// <summary>
        /// Renders the achievement count as a rounded "{0} OF {1}" string. Rounding the animated
        /// double and skipping an unchanged integer keeps the formatting from running on every
        /// frame of the roll.
        /// </summary>
        private void ApplyAch()
        {
            try
            {
                var r = _report;
                if (r == null) return;
                // Example: AchShown of 10.6 during the roll rounds to 11, so the text reads "11 OF
                // 40" until the value passes 11.5.
                var whole = (long)Math.Round(AchShown);
                if (whole == _lastAch) return;
                _lastAch = whole;
                AchievementCountText.Text = string.Format(
                    CultureInfo.CurrentCulture,
                    LocalizationManager.Tr("{0} OF {1}"),
                    Num(whole), Num(r.AchievementsTotal));
            }
            catch { }
        }

        /// <summary>
        /// The constructor loads the XAML tree and makes this instance the shared Current.
        /// </summary>
        public AfterActionReportOverlay()
        {
            InitializeComponent();
            Current = this;
            // Reclaims Current whenever this instance is loaded again, even if another overlay was
            // constructed in the meantime.
            Loaded += (_, __) => Current = this;
            // Re-renders the text through ApplyLocalizedText when the language changes. That
            // method does nothing until a report has been opened.
            LocalizationRefresh.OnLanguageChanged(this, ApplyLocalizedText);
        }

        // ---------------- static entry point ----------------
        public static void Present(AfterActionReport report) => PresentAsync(report);

        /// <summary>The same celebration, but resolves only once the player has dismissed it. Fire and forget callers use <see cref="Present(AfterActionReport)"/>, which is just this discarded.</summary>
        public static Task PresentAsync(AfterActionReport report)
        {
            // A missing application or a null report resolves at once, so callers awaiting the
            // task are never left waiting.
            var app = Application.Current;
            if (app == null || report == null) return Task.CompletedTask;
            // Continuations of the returned task run asynchronously, so resolving it from an
            // animation callback or from Finish does not run the awaiting code inline on that
            // stack.
            var bridge = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Shows directly when already on the UI thread. Otherwise it posts to the dispatcher
            // and returns the task right away.
            if (app.Dispatcher.CheckAccess()) ShowOnMain();
            else app.Dispatcher.BeginInvoke(new Action(ShowOnMain));
            // This task resolves when Open's task completes or when any step of showing fails.
            return bridge.Task;

            // Runs on the UI thread. It picks the overlay, registers the blocker once, and asks
            // for a turn, passing an open action, a predicate that reports whether the overlay is
            // visible, and false.
            void ShowOnMain()
            {
                try
                {
                    // There is only ever one overlay. A second report reuses it, and Open bumps
                    // the generation so callbacks from the first report stop acting.
                    var overlay = Current ?? new AfterActionReportOverlay();
                    Current = overlay;
                    // The blocker must be registered before the turn is requested.
                    EnsureBlockerRegistered();
                    // The open action runs once the controller grants the AfterActionReport turn.
                    // The predicate passed after it reports whether the overlay is currently
                    // showing.
                    PopupTrafficController.RequestTurn(
                        TurnId,
                        () =>
                        {
                            try
                            {
                                // Open resolves once the overlay has been dismissed and torn down.
                                _ = overlay.Open(report).ContinueWith(
                                    _ => bridge.TrySetResult(true),
                                    TaskScheduler.Default);
                            }
                            catch (Exception openEx)
                            {
                                // When opening throws, the turn is handed back, so the overlay
                                // does not keep the controller waiting for a Finish that will
                                // never run.
                                CrashLogger.Breadcrumb($"AfterActionReportOverlay.Open (suppressed): {openEx.Message}");
                                PopupTrafficController.ReleaseTurn(TurnId);
                                bridge.TrySetResult(true);
                            }
                        },
                        () => Current != null && Current.Visibility == Visibility.Visible,
                        false);
                }
                catch (Exception ex)
                {
                    // A failure before the turn request still resolves the bridge, so a caller of
                    // PresentAsync is not left hanging.
                    CrashLogger.Breadcrumb($"AfterActionReportOverlay.PresentAsync (suppressed): {ex.Message}");
                    bridge.TrySetResult(true);
                }
            }
        }

        /// <summary>
        /// A static flag, so the blocker is registered once for the whole process, not once per
        /// overlay instance.
        /// </summary>
        private static bool _blockerRegistered;
        /// <summary>
        /// Only ShowOnMain calls this, on the dispatcher thread.
        /// </summary>
        private static void EnsureBlockerRegistered()
        {
            if (_blockerRegistered) return;
            // The flag is set before the call, so a failing registration is not retried on the
            // next report.
            _blockerRegistered = true;
            PopupTrafficController.RegisterBlocker(TurnId, () => Current != null && Current.Visibility == Visibility.Visible);
        }

        // ---------------- state ----------------
        private const string TurnId = "AfterActionReport";
        /// <summary>
        /// Incremented by every Open. Animation Completed handlers capture the value current when
        /// they were scheduled and return early once it differs, so a new report cancels the
        /// leftover chains of the previous one.
        /// </summary>
        private int _generation;
        /// <summary>
        /// True between the start of the dismiss animation and Finish. A second Dismiss during that
        /// window skips the animation and finishes at once.
        /// </summary>
        private bool _dismissing;
        // Resolves only once Dismiss has finished and the overlay is torn down.
        private TaskCompletionSource<bool>? _closed;

        /// <summary>
        /// The report being shown. The Apply, Snap and localization methods read it and return
        /// early while it is null.
        /// </summary>
        private AfterActionReport? _report;
        // Fixed design width inside the host, scaled down only if the host is narrower.
        private const double DesignWidth = 1160;
        private bool _syncingShowToggle;     // guards the Changed handler from a programmatic set
        /// <summary>
        /// Set by Populate. ResetPose starts the count from _achFrom, and UnlockAchievements rolls
        /// the count and fill from _achFrom to _achTo.
        /// </summary>
        private int _achFrom;                // achievements count before the session (animate-from)
        private int _achTo;                  // final achievements count

        private const int SlamDurationMs = 190;
        private const int RollDurationMs = 620;
        private const int SlamToRestMs = 810;

        /// <summary>
        /// Name box settings last passed to NameBlock. They start at the layout defaults, so
        /// ApplyNameBox works even before NameBlock runs.
        /// </summary>
        private double _nameBoxFraction = TitleColumnShare;
        private double _nameBoxInset = 58;
        private double _nameBoxMaxHeight = 150;

        // User scale from the active card style.
        private double _numeralScale = 1.0;
        /// <summary>
        /// Multiplier from the skin's NameSize relative to 31, applied by RefitTypeToWidth.
        /// </summary>
        private double _nameScale = 1.0;

        // Base type sizes before the width and style scales; set per report by ApplyAdaptiveSizing.
        private double _baseNumeralSize = 43;
        /// <summary>
        /// Adaptive base sizes from ApplyAdaptiveSizing. RefitTypeToWidth multiplies them by the
        /// width factor and the skin scale.
        /// </summary>
        private double _baseNameSize = 31;
        /// <summary>
        /// XP per level band, floored at 1 so the meter readout never divides by zero. Populate,
        /// IgniteLevelUp and SnapTotalsToFinal swap it as the meter moves from one level's band to
        /// the next.
        /// </summary>
        private long _activeBandTotal = 1;          // denominator for the meter readout
        /// <summary>
        /// long.MinValue never matches a real count, so resetting to it forces the next Apply call
        /// to redraw.
        /// </summary>
        private long _lastAch = long.MinValue;
        private long _lastCr = long.MinValue;       // last value rendered, so unchanged values skip formatting
        private long _lastGs = long.MinValue;
        private long _lastXp = long.MinValue;
        private long _lastMeterXp = long.MinValue;  // readout refresh gate

        /// <summary>
        /// Shows one report and returns a task that resolves only through Finish, or right away
        /// when there is no host. The steps run in order: style and layout, text, toggle state,
        /// starting poses, visibility, measuring, sizing, then the animation sequence.
        /// </summary>
        private Task Open(AfterActionReport report)
        {
            _dismissing = false;
            // Capturing the new generation here invalidates every pending callback from an earlier
            // sequence.
            var gen = ++_generation;
            // A report that is still showing is replaced, so its awaiter is released now rather
            // than left pending forever.
            _closed?.TrySetResult(true);
            _closed = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

            _report = report;
            // Mount returns false when there is nothing to attach to. The report is then dropped,
            // the turn is released and the task resolves, so the caller moves on.
            if (!OverlayHost.Mount(this, 99027))
            {
                CrashLogger.Breadcrumb("AfterActionReportOverlay: no host to mount into — report not shown.");
                PopupTrafficController.ReleaseTurn(TurnId);
                // _closed is cleared before it is resolved, so a later Finish cannot resolve it a
                // second time.
                var abandoned = _closed;
                _closed = null;
                abandoned?.TrySetResult(true);
                return Task.CompletedTask;
            }
            // The style runs before Populate, so the type scales and resources are ready when
            // Populate sets the adaptive sizes.
            ApplyCardStyle();

            // Populate sets _achFrom, _achTo and _activeBandTotal, which ResetPose and RunSequence
            // read, so it must come before them.
            Populate(report);
            // Reflects the saved setting in the toggle without firing a save.
            SyncShowOnEndToggle();
            // Puts every animated element in its starting pose, such as hidden, offset or scaled,
            // before the overlay becomes visible, so nothing flashes in its final position.
            ResetPose(report);
            Visibility = Visibility.Visible;

            // Measure then size, so the first sequence frame already starts at final scale with no flash.
            UpdateLayout();
            // SizeCard reads ActualWidth, which only holds a real value after the layout pass just
            // forced.
            SizeCard();
            // The sequence schedules its animations relative to this moment. Every callback is
            // tied to gen.
            RunSequence(gen);
            // Resolved by Finish, or early when a later Open replaces this one.
            return _closed.Task;
        }

        /// <summary>
        /// Fits the card to the host width and then rescales the type for that width.
        /// </summary>
        private void SizeCard()
        {
            try
            {
                // With no measured width yet, 1280 is assumed, which yields the full design width.
                var w = ActualWidth > 0 ? ActualWidth : 1280;
                // The width is the host width minus 72, kept between 680 and 1160. Example: a
                // 1000-wide host gives 928, a 1400-wide host gives 1160, and a 700-wide host gives
                // 680.
                var target = Math.Min(DesignWidth, Math.Max(680, w - 72));
                Card.Width = target;
                RefitTypeToWidth();
            }
            catch { /* best effort */ }
        }

        // ---------------- populate ----------------
        private void Populate(AfterActionReport r)
        {
            try
            {
                GameNameText.Text = r.GameName ?? string.Empty;
                // The cover is reset to its initial-letter fallback first, then replaced if art
                // resolves.
                LoadCover(r);
                // Picks base font sizes from the longest final balance and the name length. It
                // runs after the name text is set.
                ApplyAdaptiveSizing(r);

                // The platform chip is shown only when the converter returns a non-blank name.
                var platform = PlatformDisplayNameConverter.ToDisplayName(r.PlatformDisplay);
                if (!string.IsNullOrWhiteSpace(platform)) { PlatformText.Text = platform; PlatformChip.Visibility = Visibility.Visible; }
                else PlatformChip.Visibility = Visibility.Collapsed;

                SessionLengthChipText.Text = FormatClock(r.SessionTotalSeconds);
                // A report without an end time shows the current time instead. The same
                // substitution applies to the start and end times in the ledger.
                EndedAtText.Text = (r.EndedLocal == default ? DateTime.Now : r.EndedLocal).ToString("MM/dd/yyyy  HH:mm", CultureInfo.CurrentCulture);

                LogStartedText.Text = (r.StartedLocal == default ? DateTime.Now : r.StartedLocal).ToString("HH:mm", CultureInfo.CurrentCulture);
                LogEndedText.Text = (r.EndedLocal == default ? DateTime.Now : r.EndedLocal).ToString("HH:mm", CultureInfo.CurrentCulture);
                LogActiveText.Text = FormatShort(r.SessionActiveSeconds);
                LogIdleText.Text = FormatShort(r.IdleSeconds);
                LogLaunchesText.Text = Num(r.LaunchCount);

                // An earned text appears only for positive amounts. Zero leaves it empty, which
                // matches LandColumn skipping the slam when nothing was earned.
                CrEarnedText.Text = r.CrEarned > 0 ? "+" + Num(r.CrEarned) : string.Empty;
                GsEarnedText.Text = r.GsEarned > 0 ? "+" + Num(r.GsEarned) : string.Empty;
                XpEarnedText.Text = r.XpEarned > 0 ? "+" + Num(r.XpEarned) : string.Empty;
                // When some Cr was held back, the rest line shows the held amount with an
                // explanatory tooltip instead of the earned amount.
                CrEarnedRestText.Text = r.CrHeld > 0
                    ? "+" + Num(r.CrHeld) + " " + LocalizationManager.Tr("HELD IN BANK")
                    : "+" + Num(r.CrEarned) + " " + LocalizationManager.Tr("EARNED");
                CrEarnedRestText.ToolTip = r.CrHeld > 0
                    ? LocalizationManager.Tr("You reached your daily credit limit, so these credits went to your rollover bank. They are paid out to you on a later day, and nothing is lost.")
                    : null;
                GsEarnedRestText.Text   = "+" + Num(r.GsEarned) + " " + LocalizationManager.Tr("EARNED");
                XpEarnedRestText.Text   = "+" + Num(r.XpEarned) + " " + LocalizationManager.Tr("EARNED");

                LevelNowText.Text = string.Format(CultureInfo.CurrentCulture, LocalizationManager.Tr("LEVEL {0}"), Num(r.LevelStart));
                LevelNextText.Text = string.Format(CultureInfo.CurrentCulture, LocalizationManager.Tr("LEVEL {0}"), Num(r.LevelStart + 1));
                SetLevelBadges(r.LevelStart);
                // Clears any badge slam left from the previous report, so the plain scale of 1
                // assigned below takes effect.
                LevelNowBadgeScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
                LevelNowBadgeScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
                LevelNowBadgeScale.ScaleX = LevelNowBadgeScale.ScaleY = 1.0;
                MeterGainText.Text = r.XpEarned > 0 ? "+" + Num(r.XpEarned) + " " + LocalizationManager.Tr("XP") : string.Empty;
                LevelUpWordText.Text = LocalizationManager.Tr("LEVEL UP!");
                // "Level up!" keeps its space when a level up will follow, but stays hidden until the relight shows it.
                LevelUpWordText.Visibility = r.LevelledUp ? Visibility.Hidden : Visibility.Collapsed;
                // The meter starts against the band of the starting level, floored at 1.
                _activeBandTotal = Math.Max(1, r.XpBandTotal);

                SessionTimeText.Text = FormatClock(r.SessionTotalSeconds);
                SessionActiveText.Text = string.Format(CultureInfo.CurrentCulture, LocalizationManager.Tr("{0} actively played"), FormatShort(r.SessionActiveSeconds));
                AllTimeText.Text = FormatShort(r.AllTimeSeconds);
                // "1 session played" is a separate string so translations can word the singular
                // themselves.
                LaunchCountText.Text = r.LaunchCount == 1 ? LocalizationManager.Tr("1 session played") : string.Format(CultureInfo.CurrentCulture, LocalizationManager.Tr("{0} sessions played"), Num(r.LaunchCount));
                BestSessionText.Text = FormatShort(r.BestSessionSeconds);
                // A new personal best gets a fixed green foreground and bold weight. Otherwise the
                // note takes the dynamic CareerProfileMutedDim resource, which replaces the local
                // green value.
                if (r.BeatBest)
                {
                    BestSessionNoteText.Text = LocalizationManager.Tr("NEW PERSONAL BEST");
                    BestSessionNoteText.Foreground = new SolidColorBrush(Color.FromRgb(0x7d, 0xf7, 0xa8));
                    BestSessionNoteText.FontWeight = FontWeights.Bold;
                }
                else
                {
                    BestSessionNoteText.Text = LocalizationManager.Tr("your longest run");
                    BestSessionNoteText.SetResourceReference(Control.ForegroundProperty, "CareerProfileMutedDim");
                    BestSessionNoteText.FontWeight = FontWeights.Normal;
                }
                // Integer average over all launches. Example: 36000 seconds over 8 launches gives
                // 4500, which FormatShort shows as "1h 15m". With no launches, the session's
                // active time is shown instead.
                var aggregate = r.LaunchCount > 0 ? r.AllTimeSeconds / r.LaunchCount : r.SessionActiveSeconds;
                AverageSessionText.Text = FormatShort(aggregate);
                AverageSessionNoteText.Text = LocalizationManager.Tr("across every session");

                _hasAchievements = r.HasAchievements;
                // Applied here for the current report, since ApplyCardStyle's earlier reflow used
                // the previous report's flag.
                ReflowTiles(_hasAchievements);
                if (r.HasAchievements)
                {
                    AchievementTile.Visibility = Visibility.Visible;
                    AchievementPercentText.Text = r.AchievementPercent.ToString(CultureInfo.CurrentCulture) + "%";
                    // The roll starts at the count before this session, floored at 0. Example: 12
                    // unlocked with 3 earned this session gives a roll from 9 to 12. Without
                    // session gains, the from and to values are equal.
                    _achFrom = r.HasSessionAchievements ? Math.Max(0, r.AchievementsUnlocked - r.AchievementsEarnedThisSession) : r.AchievementsUnlocked;
                    _achTo = r.AchievementsUnlocked;
                    AchEarnedText.Text = r.HasSessionAchievements ? "+" + Num(r.AchievementsEarnedThisSession) : string.Empty;
                    if (r.HasSessionAchievements)
                    { AchSessionCountText.Text = r.AchievementsEarnedThisSession == 1 ? LocalizationManager.Tr("1 UNLOCKED THIS SESSION") : string.Format(CultureInfo.CurrentCulture, LocalizationManager.Tr("{0} UNLOCKED THIS SESSION"), Num(r.AchievementsEarnedThisSession)); AchSessionCountText.Visibility = Visibility.Visible; }
                    else AchSessionCountText.Visibility = Visibility.Collapsed;
                    // The badge is loaded only when the tile is shown.
                    LoadAchievementBadge(r);
                }
                else
                {
                    AchievementTile.Visibility = Visibility.Collapsed;
                    AchSessionCountText.Visibility = Visibility.Collapsed;
                    _achFrom = 0;
                    _achTo = 0;
                }

                // The button label is upper-cased with the current culture after translation.
                ContinueButton.Content = LocalizationManager.Tr("Let's Go!").ToUpper(CultureInfo.CurrentCulture);
            }
            catch (Exception ex)
            {
                CrashLogger.Breadcrumb($"AfterActionReport populate (suppressed): {ex.Message}");
            }
        }

        /// <summary>
        /// Re-renders every language-dependent text for the report already showing, without
        /// restarting any animation. It runs on a language change through the constructor's
        /// registration.
        /// </summary>
        private void ApplyLocalizedText()
        {
            var r = _report;
            // Before the first Open there is no report, so there is nothing to translate.
            if (r == null) return;
            try
            {
                var platform = PlatformDisplayNameConverter.ToDisplayName(r.PlatformDisplay);
                // Unlike Populate, a blank platform leaves the chip's text and visibility as they
                // were.
                if (!string.IsNullOrWhiteSpace(platform)) PlatformText.Text = platform;

                SessionLengthChipText.Text = FormatClock(r.SessionTotalSeconds);
                EndedAtText.Text = (r.EndedLocal == default ? DateTime.Now : r.EndedLocal)
                    .ToString("MM/dd/yyyy  HH:mm", CultureInfo.CurrentCulture);
                LogStartedText.Text = (r.StartedLocal == default ? DateTime.Now : r.StartedLocal)
                    .ToString("HH:mm", CultureInfo.CurrentCulture);
                LogEndedText.Text = (r.EndedLocal == default ? DateTime.Now : r.EndedLocal)
                    .ToString("HH:mm", CultureInfo.CurrentCulture);
                LogActiveText.Text = FormatShort(r.SessionActiveSeconds);
                LogIdleText.Text = FormatShort(r.IdleSeconds);
                LogLaunchesText.Text = Num(r.LaunchCount);

                CrEarnedRestText.Text = r.CrHeld > 0 ? "+" + Num(r.CrHeld) + " " + LocalizationManager.Tr("HELD IN BANK") : "+" + Num(r.CrEarned) + " " + LocalizationManager.Tr("EARNED");
                CrEarnedRestText.ToolTip = r.CrHeld > 0 ? LocalizationManager.Tr("You reached your daily credit limit, so these credits went to your rollover bank. They are paid out to you on a later day, and nothing is lost.") : null;
                GsEarnedRestText.Text = "+" + Num(r.GsEarned) + " " + LocalizationManager.Tr("EARNED");
                XpEarnedRestText.Text = "+" + Num(r.XpEarned) + " " + LocalizationManager.Tr("EARNED");

                // Shows LevelNow whenever the report levelled up, wherever the level-up animation
                // currently stands.
                var displayedLevel = r.LevelledUp ? r.LevelNow : r.LevelStart;
                LevelNowText.Text = string.Format(CultureInfo.CurrentCulture, LocalizationManager.Tr("LEVEL {0}"), Num(displayedLevel));
                LevelNextText.Text = string.Format(CultureInfo.CurrentCulture, LocalizationManager.Tr("LEVEL {0}"), Num(displayedLevel + 1));
                MeterGainText.Text = r.XpEarned > 0 ? "+" + Num(r.XpEarned) + " " + LocalizationManager.Tr("XP") : string.Empty;
                LevelUpWordText.Text = LocalizationManager.Tr("LEVEL UP!");

                SessionTimeText.Text = FormatClock(r.SessionTotalSeconds);
                SessionActiveText.Text = string.Format(CultureInfo.CurrentCulture, LocalizationManager.Tr("{0} actively played"), FormatShort(r.SessionActiveSeconds));
                AllTimeText.Text = FormatShort(r.AllTimeSeconds);
                LaunchCountText.Text = r.LaunchCount == 1 ? LocalizationManager.Tr("1 session played") : string.Format(CultureInfo.CurrentCulture, LocalizationManager.Tr("{0} sessions played"), Num(r.LaunchCount));
                BestSessionText.Text = FormatShort(r.BestSessionSeconds);
                // Only the text changes. The foreground and weight chosen by Populate stay.
                BestSessionNoteText.Text = r.BeatBest ? LocalizationManager.Tr("NEW PERSONAL BEST") : LocalizationManager.Tr("your longest run");
                var aggregate = r.LaunchCount > 0 ? r.AllTimeSeconds / r.LaunchCount : r.SessionActiveSeconds;
                AverageSessionText.Text = FormatShort(aggregate);
                AverageSessionNoteText.Text = LocalizationManager.Tr("across every session");

                if (r.HasAchievements)
                {
                    AchievementPercentText.Text = r.AchievementPercent.ToString(CultureInfo.CurrentCulture) + "%";
                    if (r.HasSessionAchievements)
                        AchSessionCountText.Text = r.AchievementsEarnedThisSession == 1
                            ? LocalizationManager.Tr("1 UNLOCKED THIS SESSION")
                            : string.Format(CultureInfo.CurrentCulture, LocalizationManager.Tr("{0} UNLOCKED THIS SESSION"), Num(r.AchievementsEarnedThisSession));
                    // Uses the live animated count, so the text matches the roll in progress
                    // instead of jumping to the total.
                    AchievementCountText.Text = string.Format(CultureInfo.CurrentCulture, LocalizationManager.Tr("{0} OF {1}"), Num((long)Math.Round(AchShown)), Num(r.AchievementsTotal));
                }
                // The name text is refreshed here, but its visibility stays as
                // LoadAchievementBadge left it.
                if (!string.IsNullOrWhiteSpace(r.LastAchievementName))
                {
                    AchLastNameText.Text = r.LastAchievementName;
                    AchLastNameText.ToolTip = r.LastAchievementName;
                }

                ContinueButton.Content = LocalizationManager.Tr("Let's Go!").ToUpper(CultureInfo.CurrentCulture);
                // Balances are reformatted from their current animated values, so new digit
                // grouping applies mid-roll.
                CrBalanceText.Text = Num((long)Math.Round(CrShown));
                GsBalanceText.Text = Num((long)Math.Round(GsShown));
                XpBalanceText.Text = Num((long)Math.Round(XpShown));
            }
            catch (Exception ex)
            {
                CrashLogger.Breadcrumb($"AfterActionReport localized text refresh (suppressed): {ex.Message}");
            }
        }

        // ---------------- adaptive type sizing ----------------
        // Longer balances and longer game names step down to smaller base sizes.
        private void ApplyAdaptiveSizing(AfterActionReport r)
        {
            // Steps both base sizes down by thresholds instead of scaling smoothly, then applies
            // them through RefitTypeToWidth.
            try
            {
                // Measures the formatted final balances, including group separators, because that
                // is the text actually drawn. Example: a total of 12,345,678 formats to 10
                // characters in a comma-grouping culture.
                var maxDigits = Math.Max(Num(r.CrStart + r.CrEarned).Length, Math.Max(Num(r.GsStart + r.GsEarned).Length, Num(r.XpStart + r.XpEarned).Length));

                // Seven characters or fewer keep 43, and 8, 9 and 10–11 characters step to 38, 34
                // and 28. Anything longer gets 24. Example: 10 characters gives 28.
                double numeralSize = maxDigits <= 7 ? 43
                    : maxDigits <= 8 ? 38
                    : maxDigits <= 9 ? 34
                    : maxDigits <= 11 ? 28
                    : 24;

                var n = r.GameName ?? string.Empty;

                // Name length steps: up to 24 characters keeps 31, and up to 38 drops to 26.
                // Example: a 45-character name gets 22, and anything over 150 characters gets 9.
                double nameSize = n.Length <= 24 ? 31
                    : n.Length <= 38 ? 26
                    : n.Length <= 56 ? 22
                    : n.Length <= 80 ? 18
                    : n.Length <= 110 ? 15
                    : n.Length <= 150 ? 12
                    : 9;

                _baseNumeralSize = numeralSize;
                _baseNameSize = nameSize;

                // Applies the new bases immediately using the current card width and style scales.
                RefitTypeToWidth();
            }
            catch { /* resize is best effort, the design values stand */ }
        }

        /// <summary>
        /// Computes the final font sizes as base × width factor × style scale. The width factor is
        /// the card width over the design width, kept between 0.62 and 1.
        /// </summary>
        private void RefitTypeToWidth()
        {
            try
            {
                var w = Card.Width > 0 ? Card.Width : DesignWidth;
                // Example: a 928-wide card gives 0.8, so a base numeral size of 43 with scale 1
                // becomes 34.4. Cards narrower than about 719 stop shrinking at 0.62.
                var factor = Math.Max(0.62, Math.Min(1.0, w / DesignWidth));
                var balance = _baseNumeralSize * factor * _numeralScale;
                CrBalanceText.FontSize = balance;
                GsBalanceText.FontSize = balance;
                XpBalanceText.FontSize = balance;
                // The name never goes below 9. Its line height stays 4 above the font size, so
                // wrapped lines keep even spacing.
                var name = Math.Max(9, _baseNameSize * factor * _nameScale);
                GameNameText.FontSize = name;
                GameNameText.LineHeight = name + 4;
                // The level-up word starts from a base of 46 and follows the numeral scale, not
                // the name scale.
                LevelUpWordText.FontSize = 46 * factor * _numeralScale;
            }
            catch { }
        }

        // ---------------- cover / identity ----------------
        private void LoadCover(AfterActionReport r)
        {
            // Tries wide art by game id, then wide art by name, then the report's thumbnail. The
            // initial-letter fallback stays visible until a bitmap actually loads.
            try
            {
                // Clears the previous report's art first, so an early return leaves the fallback
                // rather than stale art.
                HeroBannerImage.Source = null;
                HeroBannerImage.Visibility = Visibility.Collapsed;
                HeroBannerFallback.Visibility = Visibility.Visible;
                HeroBannerInitial.Text = FirstLetter(r.GameName);

                // Wide art only, by game id and then by name; when none is found the initial fallback stays in place.
                var src = SessionDisplayResolver.ResolveWideArt(r.GameId);
                if (string.IsNullOrWhiteSpace(src)) src = SessionDisplayResolver.ResolveWideArtForName(r.GameName);
                // Last resort is whatever thumbnail the report carries.
                if (string.IsNullOrWhiteSpace(src)) src = r.ThumbnailPath ?? string.Empty;
                // With no source from any of the three lookups, the initial letter is what shows.
                if (string.IsNullOrWhiteSpace(src)) return;

                var isUri = src.StartsWith("pack://", StringComparison.OrdinalIgnoreCase)
                            || src.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                            || src.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
                // Pack and http(s) URIs are passed through as they are. A relative file path is
                // resolved against the application's base directory.
                if (!isUri && !Path.IsPathRooted(src))
                    src = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, src);
                // A file path that does not exist leaves the fallback in place rather than
                // attempting a load.
                if (!isUri && !File.Exists(src)) return;

                var bmp = isUri
                    ? GatedBitmap.FromUri(src, 1024, 0)
                    : GatedBitmap.FromFile(src, 1024, 0);
                // A null bitmap from the loader also leaves the fallback.
                if (bmp == null) return;
                HeroBannerImage.Source = bmp;
                HeroBannerImage.Visibility = Visibility.Visible;
                HeroBannerFallback.Visibility = Visibility.Collapsed;
            }
            catch (Exception ex)
            {
                CrashLogger.Breadcrumb($"AfterActionReport cover (suppressed): {ex.Message}");
            }
        }

        /// <summary>
        /// Shows the last earned achievement's icon edge to edge, or a generic image inset by 11 at
        /// 0.92 opacity when the report carries no icon path. The previous icon is cleared first.
        /// </summary>
        private void LoadAchievementBadge(AfterActionReport r)
        {
            try
            {
                // Clears both the attached source used for real icons and the direct Source used
                // for the generic image, since either may be left from the last report.
                GatedImage.SetSource(AchIconImage, null);
                AchIconImage.Source = null;
                AchLastNameText.Visibility = Visibility.Collapsed;   // default hidden; shown only when a last name resolves below
                var path = r.LastAchievementIconPath ?? string.Empty;
                if (string.IsNullOrWhiteSpace(path))
                {
                    // Generic medal, centred and shrunk inside the box.
                    AchIconImage.Stretch = Stretch.Uniform;
                    AchIconImage.Margin = new Thickness(11);
                    AchIconImage.Opacity = 0.92;
                    // The generic image path returns before the name block below, so the name
                    // stays hidden whenever there is no icon.
                    AchIconImage.Source = GatedBitmap.FromUri("pack://application:,,,/img/ssbuttonlogo_blended.png", 128, 0);
                    AchIconHost.Visibility = Visibility.Visible;
                    return;
                }
                // Achievement icon fills the box edge-to-edge.
                AchIconImage.Stretch = Stretch.UniformToFill;
                AchIconImage.Margin = new Thickness(0);
                AchIconImage.Opacity = 1.0;
                // The real icon is loaded through GatedImage's attached properties, with the
                // decode width set before the source.
                GatedImage.SetDecodeWidth(AchIconImage, 128);
                GatedImage.SetSource(AchIconImage, path);
                AchIconHost.Visibility = Visibility.Visible;

                // Show the most recently earned achievement's name under its icon.
                if (!string.IsNullOrWhiteSpace(r.LastAchievementName))
                {
                    AchLastNameText.Text = r.LastAchievementName;
                    AchLastNameText.ToolTip = r.LastAchievementName;
                    AchLastNameText.Visibility = Visibility.Visible;
                }
            }
            catch (Exception ex)
            {
                CrashLogger.Breadcrumb($"AfterActionReport badge (suppressed): {ex.Message}");
            }
        }

        /// <summary>
        /// Copies the saved show-on-end setting into the toggle and hides the note.
        /// </summary>
        private void SyncShowOnEndToggle()
        {
            try
            {
                // Setting IsChecked raises the Changed handler. The flag makes that handler
                // return, so syncing does not write the setting back.
                _syncingShowToggle = true;
                var show = AfterActionReportService.ShowOnSessionEnd;
                // A flag in a finally block so that an exception during the sync cannot leave the
                // handler blocked for later user clicks.
                ShowOnEndToggle.IsChecked = show;
                ShowOnEndNoteText.Visibility = Visibility.Collapsed;
            }
            catch (Exception ex)
            {
                CrashLogger.Breadcrumb($"AfterActionReport toggle sync (suppressed): {ex.Message}");
            }
            finally
            {
                _syncingShowToggle = false;
            }
        }

        /// <summary>
        /// Saves the user's choice. Turning the report off fades in a note that says where to turn
        /// it back on.
        /// </summary>
        private void ShowOnEndToggle_Changed(object sender, RoutedEventArgs e)
        {
            // Returns for changes made by SyncShowOnEndToggle rather than by the user.
            if (_syncingShowToggle) return;
            try
            {
                var on = ShowOnEndToggle.IsChecked == true;
                AfterActionReportService.SetShowOnSessionEnd(on);
                if (!on)
                {
                    ShowOnEndNoteText.Text = LocalizationManager.Tr("Turn it back on in Settings > Basics.");
                    ShowOnEndNoteText.Visibility = Visibility.Visible;
                    // Removes any running fade, so Opacity = 0 takes effect and each switch-off
                    // replays the fade from zero.
                    ShowOnEndNoteText.BeginAnimation(OpacityProperty, null);
                    ShowOnEndNoteText.Opacity = 0;
                    ShowOnEndNoteText.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(220))
                    {
                        EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
                    });
                }
                else
                {
                    ShowOnEndNoteText.Visibility = Visibility.Collapsed;
                }
            }
            catch (Exception ex)
            {
                CrashLogger.Breadcrumb($"AfterActionReport toggle (suppressed): {ex.Message}");
            }
        }

        /// <summary>
        /// Returns the first letter or digit of the name, upper-cased, for the fallback tile.
        /// Example: "(untitled)" gives "U". A blank name or one with no letters or digits gives an
        /// empty string.
        /// </summary>
        private static string FirstLetter(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return string.Empty;
            foreach (var c in name)
            {
                if (char.IsLetterOrDigit(c)) return char.ToUpper(c, CultureInfo.CurrentCulture).ToString();
            }
            return string.Empty;
        }

        // ---------------- presentation helpers ----------------
        private static string Num(long v) => v.ToString("N0", CultureInfo.CurrentCulture);

        /// <summary>
        /// Sets the current and next level badges and the matching metal text brushes. Levels below
        /// 1 are shown as 1, so the next badge is never below 2.
        /// </summary>
        private void SetLevelBadges(int level)
        {
            var left = level < 1 ? 1 : level;
            LevelNowBadge.Level = left;
            LevelNextBadge.Level = left + 1;
            LevelNowText.Foreground = LevelMetalBrushConverter.BrushForLevel(left, false);
            LevelNextText.Foreground = LevelMetalBrushConverter.BrushForLevel(left + 1, false);
        }

        /// <summary>
        /// Drops the current badge from 2.6× to normal over 220 ms, but only when the badge art
        /// differs between the two levels.
        /// </summary>
        private void SlamLevelBadge(int oldLevel, int newLevel)
        {
            if (!RankArtChanged(oldLevel, newLevel)) return;
            var slam = new PowerEase { EasingMode = EasingMode.EaseIn, Power = 4 };
            var app = TimeSpan.FromMilliseconds(220);
            LevelNowBadgeScale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(2.6, 1.0, app) { EasingFunction = slam });
            LevelNowBadgeScale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(2.6, 1.0, app) { EasingFunction = slam });
        }

        // Up to level 55 every level change counts as new art; above it, only a change of prestige does.
        private static bool RankArtChanged(int oldLevel, int newLevel)
        {
            // Levels up to 55 are outside prestige. Above 55, the prestige is compared instead of
            // the level.
            const int zeroBasedTopLevel = 55;
            bool oldPrestige = oldLevel > zeroBasedTopLevel, newPrestige = newLevel > zeroBasedTopLevel;
            if (oldPrestige != newPrestige) return true;
            // Outside prestige every change counts. Example: 54 → 55 returns true, and so does
            // crossing from 55 to 56.
            if (!oldPrestige) return oldLevel != newLevel;
            // Two prestige levels get new art only when CareerXpHelper maps them to different
            // prestiges.
            return CareerXpHelper.PrestigeForLevel(oldLevel) != CareerXpHelper.PrestigeForLevel(newLevel);
        }

        /// <summary>
        /// Formats seconds as a clock, clamping negatives to 0. The hour part appears only when it
        /// is non-zero. Example: 3725 gives "1:02:05" and 125 gives "2:05".
        /// </summary>
        private static string FormatClock(long seconds)
        {
            if (seconds < 0) seconds = 0;
            var h = seconds / 3600;
            var m = (seconds % 3600) / 60;
            var s = seconds % 60;
            return h > 0
                ? string.Format(CultureInfo.InvariantCulture, "{0}:{1:D2}:{2:D2}", h, m, s)
                : string.Format(CultureInfo.InvariantCulture, "{0}:{1:D2}", m, s);
        }

        /// <summary>
        /// Formats a duration as hours and minutes, dropping seconds. Example: 3725 gives "1h 2m"
        /// and 59 gives "0m". Negatives are clamped to 0.
        /// </summary>
        private static string FormatShort(long seconds)
        {
            if (seconds < 0) seconds = 0;
            var h = seconds / 3600;
            var m = (seconds % 3600) / 60;
            return h > 0 ? string.Format(CultureInfo.CurrentCulture, "{0}h {1}m", Num(h), m) : string.Format(CultureInfo.CurrentCulture, "{0}m", m);
        }

        // ---------------- sequenced values ----------------
        private void ApplyCr()
        {
            // Rounds the animated balance and redraws only when the whole number changes. The Gs
            // and Xp versions below follow the same pattern.
            try { var l = (long)Math.Round(CrShown); if (l == _lastCr) return; _lastCr = l; CrBalanceText.Text = Num(l); }
            catch { }
        }

        private void ApplyGs()
        {
            try { var l = (long)Math.Round(GsShown); if (l == _lastGs) return; _lastGs = l; GsBalanceText.Text = Num(l); }
            catch { }
        }

        private void ApplyXp()
        {
            try { var l = (long)Math.Round(XpShown); if (l == _lastXp) return; _lastXp = l; XpBalanceText.Text = Num(l); }
            catch { }
        }

        /// <summary>
        /// Drives the meter fill directly from the clamped value and updates the "n / total XP"
        /// readout.
        /// </summary>
        private void ApplyMeter()
        {
            try
            {
                // The value is clamped to 0–1, so an out-of-range progress in the report cannot
                // overfill or invert the bar.
                var v = Math.Max(0, Math.Min(1, MeterShown));
                MeterFillScale.ScaleX = v;
                var den = Math.Max(1, _activeBandTotal);
                // Gate the readout so it steps in hundredths of the band. The bar fill keeps the true
                // fractional motion (MeterFillScale is set directly above, never gated).
                var step = Math.Max(1, den / 100);
                // Example: with a band of 2500 the step is 25, so v = 0.4137 gives 41.37 steps,
                // which rounds to 41, and the readout shows 1,025. Bands under 200 get a step of 1
                // and show exact values.
                var num = (long)Math.Round(v * den / step) * step;
                // Skips the string format while the gated readout has not moved to a new step.
                if (num == _lastMeterXp) return;
                _lastMeterXp = num;
                MeterReadoutText.Text = string.Format(CultureInfo.CurrentCulture, "{0:N0} / {1:N0} XP", num, den);
            }
            catch { }
        }

        // Settled values: readout shows the true band value, never a gated step.
        private void SetMeterTextExact(double value)
        {
            // Computes the readout without step gating. It is used whenever a fill finishes, so
            // the final numbers match the true band value.
            try
            {
                var den = Math.Max(1, _activeBandTotal);
                var v = Math.Max(0, Math.Min(1, value));
                var num = (long)Math.Round(v * den);
                // Updating the gate value here keeps the next ApplyMeter call from redrawing a
                // stale stepped number over the exact one.
                _lastMeterXp = num;
                MeterReadoutText.Text = string.Format(CultureInfo.CurrentCulture, "{0:N0} / {1:N0} XP", num, den);
            }
            catch { }
        }

        /// <summary>
        /// Ends the roll of one payout column and pins it to start plus earned. The index is 0 for
        /// Cr, 1 for Gs and 2 for Xp, and any other index does nothing.
        /// </summary>
        private void SnapOne(int index)
        {
            try
            {
                var r = _report;
                if (r == null) return;
                // Only snap the segment that just landed; segments that haven't rolled yet keep their current numbers.
                switch (index)
                {
                    // Each case first removes the animation, because while a roll's held value is
                    // active it overrides the plain assignment.
                    case 0:
                        BeginAnimation(CrShownProperty, null);
                        var cr = r.CrStart + r.CrEarned;
                        CrShown = cr; _lastCr = cr; CrBalanceText.Text = Num(cr);
                        break;
                    case 1:
                        BeginAnimation(GsShownProperty, null);
                        var gs = r.GsStart + r.GsEarned;
                        GsShown = gs; _lastGs = gs; GsBalanceText.Text = Num(gs);
                        break;
                    case 2:
                        BeginAnimation(XpShownProperty, null);
                        var xp = r.XpStart + r.XpEarned;
                        XpShown = xp; _lastXp = xp; XpBalanceText.Text = Num(xp);
                        break;
                }
            }
            catch { }
        }

        /// <summary>
        /// Jumps every value to its end state for Dismiss: balances, the meter in its final band,
        /// level badges and text after any level-up, and the achievement count. It clears
        /// animations first so the plain values stick.
        /// </summary>
        private void SnapTotalsToFinal()
        {
            try
            {
                var r = _report;
                if (r == null) return;
                // Stops the meter chain as well, so no pending refill Completed handler can change
                // the band after this.
                BeginAnimation(CrShownProperty, null);
                BeginAnimation(GsShownProperty, null);
                BeginAnimation(XpShownProperty, null);
                BeginAnimation(MeterShownProperty, null);
                var cr = r.CrStart + r.CrEarned;
                var gs = r.GsStart + r.GsEarned;
                var xp = r.XpStart + r.XpEarned;
                CrShown = cr; GsShown = gs; XpShown = xp;
                _lastCr = cr; _lastGs = gs; _lastXp = xp;
                CrBalanceText.Text = Num(cr);
                GsBalanceText.Text = Num(gs);
                XpBalanceText.Text = Num(xp);
                // Replicate the level cascade synchronously so a dismiss lands on the final level.
                var leveledSnap = r.LevelledUp;
                // After a level-up, the meter ends in the next level's band at XpProgressNext,
                // which is where the last IgniteLevelUp step would have stopped.
                _activeBandTotal = Math.Max(1, leveledSnap ? r.XpNextBandTotal : r.XpBandTotal);
                var meterFinal = leveledSnap ? r.XpProgressNext : r.XpProgressNow;
                MeterShown = meterFinal;
                MeterFillScale.ScaleX = meterFinal;
                SetMeterTextExact(meterFinal);
                if (leveledSnap)
                {
                    LevelUpWordText.Visibility = Visibility.Visible;
                    LevelUpWordText.Opacity = 1;
                    LevelUpWordScale.ScaleX = LevelUpWordScale.ScaleY = 1.0;
                    LevelNowText.Text = string.Format(CultureInfo.CurrentCulture, LocalizationManager.Tr("LEVEL {0}"), Num(r.LevelNow));
                    LevelNextText.Text = string.Format(CultureInfo.CurrentCulture, LocalizationManager.Tr("LEVEL {0}"), Num(r.LevelNow + 1));
                    SetLevelBadges(r.LevelNow);
                }
                // The achievement count is pinned to its final value even if the roll never
                // started.
                BeginAnimation(AchShownProperty, null);
                AchShown = _achTo;
                _lastAch = _achTo;
                ApplyAch();
            }
            catch { }
        }

        // ---------------- sequencing ----------------
        private void ResetPose(AfterActionReport r)
        {
            // Clear any animation so properties are settable again for the new session.
            // Stop() alone leaves the animation active and the held value wins over SetValue.
            Scrim.BeginAnimation(OpacityProperty, null);
            Card.BeginAnimation(OpacityProperty, null);
            CardScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            CardScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            CardSlide.BeginAnimation(TranslateTransform.YProperty, null);
            CardShake.BeginAnimation(TranslateTransform.XProperty, null);
            CardShake.BeginAnimation(TranslateTransform.YProperty, null);
            HeaderHost.BeginAnimation(OpacityProperty, null);
            HeaderMove.BeginAnimation(TranslateTransform.YProperty, null);
            HeaderRule.BeginAnimation(OpacityProperty, null);
            HeaderRuleScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            HeroHost.BeginAnimation(OpacityProperty, null);
            HeroMove.BeginAnimation(TranslateTransform.XProperty, null);
            LedgerHost.BeginAnimation(OpacityProperty, null);
            LedgerMove.BeginAnimation(TranslateTransform.YProperty, null);
            ArtBanner.BeginAnimation(OpacityProperty, null);
            BannerScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            BannerScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            GameNameScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            GameNameScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            GameNameMove.BeginAnimation(TranslateTransform.XProperty, null);
            ResetColumn(CrHost, CrMove, CrEarnedText, CrEarnedScale, CrEarnedMove, CrBalanceScale, CrUnderlineScale, CrEarnedRestText);
            ResetColumn(GsHost, GsMove, GsEarnedText, GsEarnedScale, GsEarnedMove, GsBalanceScale, GsUnderlineScale, GsEarnedRestText);
            ResetColumn(XpHost, XpMove, XpEarnedText, XpEarnedScale, XpEarnedMove, XpBalanceScale, XpUnderlineScale, XpEarnedRestText);
            MeterHost.BeginAnimation(OpacityProperty, null);
            MeterMove.BeginAnimation(TranslateTransform.YProperty, null);
            MeterState.BeginAnimation(OpacityProperty, null);
            MeterFillScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            MeterGainText.BeginAnimation(OpacityProperty, null);
            MeterGainScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            MeterGainScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            MeterGainMove.BeginAnimation(TranslateTransform.YProperty, null);
            LevelUpWordText.BeginAnimation(OpacityProperty, null);
            LevelUpWordScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            LevelUpWordScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            LevelUpRing.BeginAnimation(OpacityProperty, null);
            LevelUpRingScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            LevelUpRingScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            BeginAnimation(MeterShownProperty, null);
            StatsHost.BeginAnimation(OpacityProperty, null);
            StatsMove.BeginAnimation(TranslateTransform.YProperty, null);
            AchievementFillScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            FooterHost.BeginAnimation(OpacityProperty, null);
            FooterMove.BeginAnimation(TranslateTransform.YProperty, null);
            BeginAnimation(CrShownProperty, null);
            BeginAnimation(GsShownProperty, null);
            BeginAnimation(XpShownProperty, null);

            // Starting poses must match the From values used by RunSequence and the offsets RiseIn
            // reads. Example: LedgerMove.Y of 12 is what the ledger rises from.
            Scrim.Opacity = 0;
            Card.Opacity = 0;
            CardScale.ScaleX = CardScale.ScaleY = 0.965;
            CardSlide.Y = 26;
            CardShake.X = CardShake.Y = 0;
            HeaderHost.Opacity = 0; HeaderMove.Y = -10;
            HeaderRule.Opacity = 0; HeaderRuleScale.ScaleX = 0;
            HeroHost.Opacity = 0; HeroMove.X = -22;
            LedgerHost.Opacity = 0; LedgerMove.Y = 12;
            ArtBanner.Opacity = 0; BannerScale.ScaleX = BannerScale.ScaleY = 1.05;
            GameNameScale.ScaleX = GameNameScale.ScaleY = 1.0;
            GameNameMove.X = 0;
            MeterHost.Opacity = 0; MeterMove.Y = 14;
            MeterState.Opacity = 1; MeterState.Visibility = Visibility.Visible; // Visibility cannot be animated; Opacity carries the fade.
            MeterGainText.Opacity = 0; MeterGainScale.ScaleX = MeterGainScale.ScaleY = 1.0; MeterGainMove.Y = 0;
            LevelUpWordText.Opacity = 0; LevelUpWordScale.ScaleX = LevelUpWordScale.ScaleY = 2.2;
            LevelUpRing.Opacity = 0; LevelUpRingScale.ScaleX = LevelUpRingScale.ScaleY = 0.25;
            StatsHost.Opacity = 0; StatsMove.Y = 14;
            AchievementFillScale.ScaleX = 0;
            FooterHost.Opacity = 0; FooterMove.Y = 10;
            AchIconHost.BeginAnimation(OpacityProperty, null); AchIconScale.BeginAnimation(ScaleTransform.ScaleXProperty, null); AchIconScale.BeginAnimation(ScaleTransform.ScaleYProperty, null); AchEarnedText.BeginAnimation(OpacityProperty, null); AchEarnedScale.BeginAnimation(ScaleTransform.ScaleXProperty, null); AchEarnedScale.BeginAnimation(ScaleTransform.ScaleYProperty, null); AchEarnedMove.BeginAnimation(TranslateTransform.XProperty, null); AchEarnedMove.BeginAnimation(TranslateTransform.YProperty, null); AchievementCountScale.BeginAnimation(ScaleTransform.ScaleXProperty, null); AchievementCountScale.BeginAnimation(ScaleTransform.ScaleYProperty, null); BeginAnimation(AchShownProperty, null);
            AchIconHost.Opacity = 0; AchIconScale.ScaleX = AchIconScale.ScaleY = 1.0; AchEarnedText.Opacity = 0; AchEarnedScale.ScaleX = AchEarnedScale.ScaleY = 2.1; AchEarnedMove.X = 26; AchEarnedMove.Y = -24; AchievementCountScale.ScaleX = AchievementCountScale.ScaleY = 1.0;
            // The count is shown at its pre-session value. ApplyAch is called explicitly because
            // assigning a value equal to the current one runs no change callback.
            _lastAch = long.MinValue; AchShown = _achFrom; ApplyAch();

            // The same forced redraw applies to the balances: the gates are reset and each Apply
            // is called directly, since the start values may equal those left from the last
            // report.
            _lastCr = _lastGs = _lastXp = long.MinValue;
            CrShown = r.CrStart; GsShown = r.GsStart; XpShown = r.XpStart;
            ApplyCr(); ApplyGs(); ApplyXp();
            _lastMeterXp = long.MinValue;
            // The meter starts at the report's starting progress. The gate reset and the direct
            // ApplyMeter make the fill and readout draw even when that value does not change.
            MeterShown = r.XpProgressStart;
            ApplyMeter();
        }

        /// <summary>
        /// Clears and resets one payout column. The column starts hidden and 16 below its slot, its
        /// earned text is invisible at 1.9× and 30 above, its underline is collapsed to zero width,
        /// and its rest line is invisible.
        /// </summary>
        private static void ResetColumn(UIElement host, TranslateTransform move, UIElement earned, ScaleTransform earnedScale, TranslateTransform earnedMove, ScaleTransform balanceScale, ScaleTransform underline, UIElement earnedRest)
        {
            host.BeginAnimation(OpacityProperty, null); move.BeginAnimation(TranslateTransform.YProperty, null); earned.BeginAnimation(OpacityProperty, null); earnedScale.BeginAnimation(ScaleTransform.ScaleXProperty, null); earnedScale.BeginAnimation(ScaleTransform.ScaleYProperty, null); earnedMove.BeginAnimation(TranslateTransform.YProperty, null); balanceScale.BeginAnimation(ScaleTransform.ScaleXProperty, null); balanceScale.BeginAnimation(ScaleTransform.ScaleYProperty, null); underline.BeginAnimation(ScaleTransform.ScaleXProperty, null); earnedRest.BeginAnimation(OpacityProperty, null);
            host.Opacity = 0; move.Y = 16; earned.Opacity = 0; earnedScale.ScaleX = earnedScale.ScaleY = 1.9; earnedMove.Y = -30; balanceScale.ScaleX = balanceScale.ScaleY = 1.0; underline.ScaleX = 0; earnedRest.Opacity = 0;
        }

        /// <summary>
        /// Schedules the whole entrance on one timeline, measured from the moment RunSequence runs.
        /// Most steps are fixed BeginTime offsets. The parts that depend on an earlier animation
        /// finishing run from Completed handlers that check gen.
        /// </summary>
        private void RunSequence(int gen)
        {
            var r = _report;
            if (r == null) return;
            var outEase = new CubicEase { EasingMode = EasingMode.EaseOut };

            // The first 400 ms is the card entrance. The header follows at 70 ms, the banner art
            // at 120 ms, the header rule at 150 ms and the hero block at 210 ms.
            Scrim.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(220)));
            Card.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(260)) { EasingFunction = outEase });
            // One smooth entrance: the card grows slightly and rises 26px into place.
            CardScale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(0.965, 1.0, TimeSpan.FromMilliseconds(400)) { EasingFunction = outEase });
            CardScale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(0.965, 1.0, TimeSpan.FromMilliseconds(400)) { EasingFunction = outEase });
            CardSlide.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(26, 0, TimeSpan.FromMilliseconds(400)) { EasingFunction = outEase });

            RiseIn(HeaderHost, HeaderMove, 70, 220, 260);
            HeaderRule.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(120)) { BeginTime = TimeSpan.FromMilliseconds(150) });
            HeaderRuleScale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(420)) { BeginTime = TimeSpan.FromMilliseconds(150), EasingFunction = outEase });
            HeroHost.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(260)) { BeginTime = TimeSpan.FromMilliseconds(210), EasingFunction = outEase });
            HeroMove.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(-22, 0, TimeSpan.FromMilliseconds(340)) { BeginTime = TimeSpan.FromMilliseconds(210), EasingFunction = outEase });
            ArtBanner.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(420)) { BeginTime = TimeSpan.FromMilliseconds(120), EasingFunction = outEase });
            BannerScale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(1.05, 1.0, TimeSpan.FromMilliseconds(760)) { BeginTime = TimeSpan.FromMilliseconds(120), EasingFunction = outEase });
            BannerScale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(1.05, 1.0, TimeSpan.FromMilliseconds(760)) { BeginTime = TimeSpan.FromMilliseconds(120), EasingFunction = outEase });

            // Ledger materializes before the payout columns so the player reads the session log first.
            RiseIn(LedgerHost, LedgerMove, 300, 240, 280);

            // Payout columns: each earned amount slams down in turn, then its balance rolls to the total.
            LandColumn(gen, 0, CrHost, CrMove, CrEarnedText, CrEarnedScale, CrEarnedMove, CrBalanceScale, CrUnderlineScale, CrEarnedRestText, r.CrEarned, 360, 1150, CrShownProperty, r.CrStart, r.CrStart + r.CrEarned);
            // The columns rise at 360, 450 and 540 ms. Their earned amounts slam in at 1150, 2500
            // and 3850 ms, far enough apart that each roll ends before the next slam.
            LandColumn(gen, 1, GsHost, GsMove, GsEarnedText, GsEarnedScale, GsEarnedMove, GsBalanceScale, GsUnderlineScale, GsEarnedRestText, r.GsEarned, 450, 2500, GsShownProperty, r.GsStart, r.GsStart + r.GsEarned);
            LandColumn(gen, 2, XpHost, XpMove, XpEarnedText, XpEarnedScale, XpEarnedMove, XpBalanceScale, XpUnderlineScale, XpEarnedRestText, r.XpEarned, 540, 3850, XpShownProperty, r.XpStart, r.XpStart + r.XpEarned);

            // The meter fills only after the XP column has landed.
            var meterBegin = 4660;
            RiseIn(MeterHost, MeterMove, 560, 280, 320);
            RiseIn(StatsHost, StatsMove, 660, 280, 320);
            RiseIn(FooterHost, FooterMove, 740, 280, 320);
            // The achievement tile runs its own timeline alongside the meter.
            if (r.HasAchievements) UnlockAchievements(gen, r);
            // 4660 is when the Xp column settles: 3850 slam start + 190 slam + 620 roll. The meter
            // therefore begins filling 220 ms after that, at 4880 ms.
            FillMeter(gen, r, meterBegin + 220);
        }

        /// <summary>
        /// Animates the achievement fill and count. Without gains this session it fills to the
        /// total share and fades the icon in. With gains it fills to the old share, pops the icon,
        /// slams the "+n" overlay, then rolls the count and extends the fill.
        /// </summary>
        private void UnlockAchievements(int gen, AfterActionReport r)
        {
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            // The ratio uses at least 1 as denominator and is clamped to 0–1. Example: 9 to 12 of
            // 40 fills from 0.225 to 0.3.
            var den = (double)Math.Max(1, r.AchievementsTotal);
            var fillFrom = Math.Max(0, Math.Min(1, _achFrom / den));
            var fillTo = Math.Max(0, Math.Min(1, _achTo / den));

            // Nothing was unlocked this session, so there is no overlay or roll, only a fill from
            // empty to the current share.
            if (!r.HasSessionAchievements)
            {
                AchievementFillScale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(0, fillTo, TimeSpan.FromMilliseconds(760)) { BeginTime = TimeSpan.FromMilliseconds(820), EasingFunction = ease });
                AchIconHost.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(340)) { BeginTime = TimeSpan.FromMilliseconds(820), EasingFunction = ease });
                return;
            }

            // Holds at the pre-session share first, so the later growth shows exactly what this
            // session added.
            AchievementFillScale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(0, fillFrom, TimeSpan.FromMilliseconds(600)) { BeginTime = TimeSpan.FromMilliseconds(820), EasingFunction = ease });
            // The icon appears at 1500 ms and pops to 1.3, dips to 0.97 and settles at 1.0 over
            // 350 ms.
            var unlockBegin = TimeSpan.FromMilliseconds(1500);
            AchIconHost.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200)) { BeginTime = unlockBegin, EasingFunction = ease });
            var iconPop = new DoubleAnimationUsingKeyFrames { BeginTime = unlockBegin };
            iconPop.KeyFrames.Add(new EasingDoubleKeyFrame(1.3, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(150))));
            iconPop.KeyFrames.Add(new EasingDoubleKeyFrame(0.97, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(260))));
            iconPop.KeyFrames.Add(new EasingDoubleKeyFrame(1.0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(350))));
            AchIconScale.BeginAnimation(ScaleTransform.ScaleXProperty, iconPop);
            AchIconScale.BeginAnimation(ScaleTransform.ScaleYProperty, iconPop.Clone());
            // The "+n" overlay slams in at 1820 ms from 2.1× and from 26 right and 24 above,
            // finishing 210 ms later.
            var overlayBegin = TimeSpan.FromMilliseconds(1820);
            var slam = new PowerEase { EasingMode = EasingMode.EaseIn, Power = 4 };
            var overlayDuration = TimeSpan.FromMilliseconds(210);
            AchEarnedText.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(90)) { BeginTime = overlayBegin });
            AchEarnedScale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(2.1, 1.0, overlayDuration) { BeginTime = overlayBegin, EasingFunction = slam });
            AchEarnedScale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(2.1, 1.0, overlayDuration) { BeginTime = overlayBegin, EasingFunction = slam });
            AchEarnedMove.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(26, 0, overlayDuration) { BeginTime = overlayBegin, EasingFunction = slam });

            var overlayDrop = new DoubleAnimation(-24, 0, overlayDuration) { BeginTime = overlayBegin, EasingFunction = slam };
            // The roll and fill growth start only when the overlay has landed, so the count climbs
            // on impact.
            overlayDrop.Completed += (_, _) =>
            {
                // A newer report may have opened during the slam. Its generation no longer
                // matches, so nothing here runs.
                if (gen != _generation) return;
                SettleBounce(AchievementCountScale, 1.14, 0);
                ShakeCard(3, 90);
                var roll = new DoubleAnimation(_achFrom, _achTo, TimeSpan.FromMilliseconds(520)) { EasingFunction = ease };
                // When the roll ends, the animation is removed and the count is pinned to the
                // exact final value, so a rounding gap cannot remain.
                roll.Completed += (_, _) => { if (gen != _generation) return; BeginAnimation(AchShownProperty, null); AchShown = _achTo; _lastAch = _achTo; ApplyAch(); };
                BeginAnimation(AchShownProperty, roll);
                // This new fill animation starts from fillFrom and replaces the earlier one on the
                // same property.
                AchievementFillScale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(fillFrom, fillTo, TimeSpan.FromMilliseconds(620)) { EasingFunction = ease });
                var fadeOverlay = new DoubleAnimationUsingKeyFrames();
                // The overlay stays fully visible until 360 ms, fades out by 760 ms, and drifts up
                // 22 over the same span.
                fadeOverlay.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(360))));
                fadeOverlay.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(760))));
                AchEarnedText.BeginAnimation(OpacityProperty, fadeOverlay);
                AchEarnedMove.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(0, -22, TimeSpan.FromMilliseconds(760)) { EasingFunction = ease });
            };
            AchEarnedMove.BeginAnimation(TranslateTransform.YProperty, overlayDrop);
        }

        /// <summary>
        /// Fills the meter from the starting progress to the current progress over 1000 ms at
        /// beginMs. A "+n XP" label pops first when XP was earned, and a level-up chain starts from
        /// the completion handler.
        /// </summary>
        private void FillMeter(int gen, AfterActionReport r, int beginMs)
        {
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            var begin = TimeSpan.FromMilliseconds(beginMs);
            // The gain label pops to 1.22 and back while drifting up 10. It only animates for
            // positive XP, since Populate leaves it empty otherwise.
            if (r.XpEarned > 0)
            {
                MeterGainText.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180)) { BeginTime = begin, EasingFunction = ease });
                var gainPop = new DoubleAnimationUsingKeyFrames { BeginTime = begin };
                gainPop.KeyFrames.Add(new EasingDoubleKeyFrame(1.22, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(140))));
                gainPop.KeyFrames.Add(new EasingDoubleKeyFrame(1.0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(260))));
                MeterGainScale.BeginAnimation(ScaleTransform.ScaleXProperty, gainPop);
                MeterGainScale.BeginAnimation(ScaleTransform.ScaleYProperty, gainPop.Clone());
                MeterGainMove.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(0, -10, TimeSpan.FromMilliseconds(1100)) { BeginTime = begin, EasingFunction = ease });
            }

            // Captured before the animation, so the completion handler writes the exact readout
            // for the same target value.
            var to = r.XpProgressNow;
            var fill = new DoubleAnimation(r.XpProgressStart, to, TimeSpan.FromMilliseconds(1000)) { BeginTime = begin, EasingFunction = ease };
            fill.Completed += (_, _) =>
            {
                if (gen != _generation) return;
                SetMeterTextExact(to);
                // The chain starts at the first level above the starting one. IgniteLevelUp then
                // repeats itself until it reaches LevelNow.
                if (r.LevelledUp) IgniteLevelUp(gen, r, r.LevelStart + 1);
            };
            BeginAnimation(MeterShownProperty, fill);
        }

        /// <summary>
        /// Computes the size of one level band from CareerXpHelper for the report's prestige, as
        /// the difference between the XP for the next level and for this one.
        /// </summary>
        private static long BandTotalFor(AfterActionReport r, int level)
        {
            // The XP needed from this level to the next on the prestige's ladder.
            try
            {
                var to55 = CareerXpHelper.XpTo55(r.Prestige);
                var cur = CareerXpHelper.XpForLevelInBand(level, to55);
                var nxt = CareerXpHelper.XpForLevelInBand(level + 1, to55);
                // Floored at 1, and any exception also yields 1, so the band can always serve as
                // the meter denominator.
                return Math.Max(1, nxt - cur);
            }
            catch { return 1; }
        }

        /// <summary>
        /// Plays one level-up. The word slams in, then on impact the card shakes, a ring expands,
        /// the badges advance to levelReached, the meter empties and refills. Intermediate levels
        /// refill to full and call this method for the next level. The final level refills to
        /// XpProgressNext in the next band.
        /// </summary>
        private void IgniteLevelUp(int gen, AfterActionReport r, int levelReached)
        {
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            // Final means this step reaches LevelNow. Example: from level 10 to 12, level 11 is
            // intermediate and 12 is final. A single level-up is final on its first call.
            var isFinal = levelReached >= r.LevelNow;
            var igniteDelay = isFinal ? 140 : 90;
            var wordInDuration = isFinal ? 220 : 170;
            // Intermediate steps use shorter delays and a 400 ms refill, so a multi-level jump
            // does not drag. The final step takes 820 ms.
            var refillDuration = isFinal ? 820 : 400;
            var refillDelay = isFinal ? 160 : 90;
            LevelUpWordText.Visibility = Visibility.Visible;
            var ignite = TimeSpan.FromMilliseconds(igniteDelay);
            LevelUpWordText.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(110)) { BeginTime = ignite });
            var slam = new PowerEase { EasingMode = EasingMode.EaseIn, Power = 4 };
            var wordX = new DoubleAnimation(2.2, 1.0, TimeSpan.FromMilliseconds(wordInDuration)) { BeginTime = ignite, EasingFunction = slam };
            var wordY = new DoubleAnimation(2.2, 1.0, TimeSpan.FromMilliseconds(wordInDuration)) { BeginTime = ignite, EasingFunction = slam };
            // Everything after the impact waits for the word's X scale to finish. Y runs the same
            // duration, so the two land together.
            wordX.Completed += (_, _) =>
            {
                if (gen != _generation) return;
                SettleBounce(LevelUpWordScale, 1.07, 0);
                ShakeCard(isFinal ? 5 : 3, isFinal ? 110 : 80);
                var ring = TimeSpan.FromMilliseconds(isFinal ? 520 : 340);
                LevelUpRing.BeginAnimation(OpacityProperty, new DoubleAnimation(0.85, 0.0, ring) { EasingFunction = ease });
                LevelUpRingScale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(0.25, 2.0, ring) { EasingFunction = ease });
                LevelUpRingScale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(0.25, 2.0, ring) { EasingFunction = ease });
                LevelNowText.Text = string.Format(CultureInfo.CurrentCulture, LocalizationManager.Tr("LEVEL {0}"), Num(levelReached));
                LevelNextText.Text = string.Format(CultureInfo.CurrentCulture, LocalizationManager.Tr("LEVEL {0}"), Num(levelReached + 1));
                SetLevelBadges(levelReached);
                SlamLevelBadge(levelReached - 1, levelReached);
                // The previous fill is removed, because otherwise its held value would override
                // the reset to 0.
                BeginAnimation(MeterShownProperty, null);
                // Intermediate bands are computed with BandTotalFor. The final band comes from the
                // report's own XpNextBandTotal.
                _activeBandTotal = Math.Max(1, isFinal ? r.XpNextBandTotal : BandTotalFor(r, levelReached));
                // Resetting the gate makes the readout redraw at 0 even if the last step had the
                // same gated number.
                _lastMeterXp = long.MinValue;
                MeterShown = 0;
                ApplyMeter();
                // Intermediate levels fill to 1.0 to show the whole band passing. The final level
                // stops at the report's progress in the new band.
                var target = isFinal ? r.XpProgressNext : 1.0;
                var refill = new DoubleAnimation(0, target, TimeSpan.FromMilliseconds(refillDuration))
                {
                    BeginTime = TimeSpan.FromMilliseconds(refillDelay),
                    EasingFunction = ease,
                };
                refill.Completed += (_, _) =>
                {
                    if (gen != _generation) return;
                    SetMeterTextExact(target);
                    // Each refill completion starts the next level, so the chain runs one level at
                    // a time until isFinal.
                    if (!isFinal) IgniteLevelUp(gen, r, levelReached + 1);
                };
                BeginAnimation(MeterShownProperty, refill);
            };
            // Both halves drop at once.
            LevelUpWordScale.BeginAnimation(ScaleTransform.ScaleXProperty, wordX);
            LevelUpWordScale.BeginAnimation(ScaleTransform.ScaleYProperty, wordY);
        }

        /// <summary>
        /// Runs one payout column. It rises at riseAtMs and draws its underline 60 ms later. If
        /// something was earned, the amount slams down at slamAtMs, and on impact the balance
        /// bounces, the card shakes, and the balance rolls from from to to over 620 ms.
        /// </summary>
        private void LandColumn(int gen, int index, UIElement host, TranslateTransform move, UIElement earned, ScaleTransform earnedScale, TranslateTransform earnedMove, ScaleTransform balanceScale, ScaleTransform underline, UIElement earnedRest,
            long earnedAmount, int riseAtMs, int slamAtMs, DependencyProperty rollProperty, long from, long to)
        {
            var outEase = new CubicEase { EasingMode = EasingMode.EaseOut };
            // RiseIn animates from the offset ResetColumn set, which is 16 below.
            RiseIn(host, move, riseAtMs, 240, 280);
            underline.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(340)) { BeginTime = TimeSpan.FromMilliseconds(riseAtMs + 60), EasingFunction = outEase });

            // With nothing earned there is no slam or roll. The rest line just fades in 120 ms
            // after the rise, and the balance keeps its start value.
            if (earnedAmount <= 0)
            {
                FadeInEarnedRest(earnedRest, riseAtMs + 120);
                return;
            }

            var slamTime = TimeSpan.FromMilliseconds(slamAtMs);
            var slam = new PowerEase { EasingMode = EasingMode.EaseIn, Power = 4 };
            var slamDuration = TimeSpan.FromMilliseconds(SlamDurationMs);
            earned.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(80)) { BeginTime = slamTime });
            var slamX = new DoubleAnimation(1.9, 1.0, slamDuration) { BeginTime = slamTime, EasingFunction = slam };
            var slamY = new DoubleAnimation(1.9, 1.0, slamDuration) { BeginTime = slamTime, EasingFunction = slam };
            var drop = new DoubleAnimation(-30, 0, slamDuration) { BeginTime = slamTime, EasingFunction = slam };

            // The drop carries the Completed handler. The two scale animations share its start and
            // duration, so all three end together.
            drop.Completed += (_, _) =>
            {
                if (gen != _generation) return;
                SettleBounce(balanceScale, 1.085, 0);
                // The first column shakes with 4, the others with 3.
                ShakeCard(index == 0 ? 4 : 3, 90);
                var roll = new DoubleAnimation(from, to, TimeSpan.FromMilliseconds(RollDurationMs)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
                // SnapOne pins only this column's exact total when its roll ends, leaving columns
                // that have not rolled yet alone.
                roll.Completed += (_, _) =>
                {
                    if (gen != _generation) return;
                    SnapOne(index);
                };
                BeginAnimation(rollProperty, roll);
                var fadeOverlay = new DoubleAnimationUsingKeyFrames();
                fadeOverlay.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(340))));
                fadeOverlay.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(760))));
                earned.BeginAnimation(OpacityProperty, fadeOverlay);
                earnedMove.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(0, -26, TimeSpan.FromMilliseconds(760)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
                // The rest line fades in at impact, as the earned overlay begins to fade and drift
                // up 26.
                FadeInEarnedRest(earnedRest, 0);
            };
            // Starting the animations is what schedules the slam. They begin at their BeginTime
            // offsets, not immediately.
            earnedScale.BeginAnimation(ScaleTransform.ScaleXProperty, slamX);
            earnedScale.BeginAnimation(ScaleTransform.ScaleYProperty, slamY);
            earnedMove.BeginAnimation(TranslateTransform.YProperty, drop);
        }

        /// <summary>
        /// Fades a column's rest line in over 300 ms after the given delay.
        /// </summary>
        private static void FadeInEarnedRest(UIElement earnedRest, int beginMs)
        {
            earnedRest.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(300)) { BeginTime = TimeSpan.FromMilliseconds(beginMs), EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
        }

        /// <summary>
        /// Fades an element in and slides its transform to 0, with both starting at beginMs.
        /// </summary>
        private static void RiseIn(UIElement element, TranslateTransform move, int beginMs, int fadeMs, int moveMs)
        {
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            var begin = TimeSpan.FromMilliseconds(beginMs);
            element.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(fadeMs)) { BeginTime = begin, EasingFunction = ease });
            // Starts from the transform's current Y instead of a fixed value, so the rise distance
            // is whatever ResetPose or ResetColumn left.
            move.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(move.Y, 0, TimeSpan.FromMilliseconds(moveMs)) { BeginTime = begin, EasingFunction = ease });
        }

        /// <summary>
        /// A squash and bounce on both axes: 0.95 at 55 ms, the overshoot at 125 ms and back to 1.0
        /// at 215 ms.
        /// </summary>
        private static void SettleBounce(ScaleTransform scale, double overshoot, int beginMs)
        {
            var begin = TimeSpan.FromMilliseconds(beginMs);
            var anim = new DoubleAnimationUsingKeyFrames { BeginTime = begin };
            anim.KeyFrames.Add(new EasingDoubleKeyFrame(0.95, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(55))));
            anim.KeyFrames.Add(new EasingDoubleKeyFrame(overshoot, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(125))));
            anim.KeyFrames.Add(new EasingDoubleKeyFrame(1.0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(215))));
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, anim);
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, anim.Clone());
        }

        /// <summary>
        /// Jolts the card with separate X and Y keyframes that return to 0. Example: amount 4 over
        /// 90 ms moves X to −4 at 22.5 ms, to 2.8 at 49.5 ms and back to 0 at 90 ms. Y goes to 2.4
        /// at 27 ms and back to 0 at 76.5 ms.
        /// </summary>
        private void ShakeCard(double amount, int ms)
        {
            var shakeX = new DoubleAnimationUsingKeyFrames();
            shakeX.KeyFrames.Add(new LinearDoubleKeyFrame(-amount, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(ms * 0.25))));
            shakeX.KeyFrames.Add(new LinearDoubleKeyFrame(amount * 0.7, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(ms * 0.55))));
            shakeX.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(ms))));
            var shakeY = new DoubleAnimationUsingKeyFrames();
            shakeY.KeyFrames.Add(new LinearDoubleKeyFrame(amount * 0.6, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(ms * 0.30))));
            shakeY.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(ms * 0.85))));
            CardShake.BeginAnimation(TranslateTransform.XProperty, shakeX);
            CardShake.BeginAnimation(TranslateTransform.YProperty, shakeY);
        }

        // ---------------- interaction ----------------
        private void Close_Click(object sender, RoutedEventArgs e) => Dismiss();
        private void Continue_Click(object sender, RoutedEventArgs e) => Dismiss();
        private void Scrim_MouseDown(object sender, MouseButtonEventArgs e) => Dismiss();
        /// <summary>
        /// Marks presses on the card handled, so they stop routing further up the element tree.
        /// </summary>
        private void Card_MouseDown(object sender, MouseButtonEventArgs e) => e.Handled = true;

        /// <summary>Snaps every value to its final state, animates the card out, and tears the overlay down once the animation completes.</summary>
        public void Dismiss()
        {
            // A second request while already dismissing, or any request while hidden, skips the
            // animation and tears down at once.
            if (_dismissing || Visibility != Visibility.Visible) { Finish(); return; }
            _dismissing = true;
            // Finish runs from the fade only if no new report has opened before the 170 ms fade
            // ends.
            var gen = _generation;
            // Snapping first means the fade-out shows final numbers even when the player dismisses
            // mid-sequence.
            SnapTotalsToFinal();

            var outEase = new CubicEase { EasingMode = EasingMode.EaseIn };
            var dur = TimeSpan.FromMilliseconds(170);
            // The scrim and card fade from their current opacities, so a dismiss during the
            // entrance does not jump to full opacity first.
            Scrim.BeginAnimation(OpacityProperty, new DoubleAnimation(Scrim.Opacity, 0, dur));
            CardScale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(1.0, 0.985, dur) { EasingFunction = outEase });
            CardScale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(1.0, 0.985, dur) { EasingFunction = outEase });
            CardSlide.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(0, 14, dur) { EasingFunction = outEase });
            var card = new DoubleAnimation(Card.Opacity, 0, dur) { EasingFunction = outEase };
            // Finish runs once the card has faded out, unless the generation has moved on.
            card.Completed += (_, __) => { if (gen != _generation) return; Finish(); };
            Card.BeginAnimation(OpacityProperty, card);
        }

        /// <summary>
        /// Teardown: hides and unmounts the overlay, returns the turn, hands the report to
        /// AfterActionReportService.RememberDismissed, and resolves the task from Open. A failure
        /// in the service call is logged and does not stop the task from resolving.
        /// </summary>
        private void Finish()
        {
            _dismissing = false;
            // Collapsed also turns false the visibility predicates given to
            // PopupTrafficController.
            Visibility = Visibility.Collapsed;
            OverlayHost.Unmount(this);
            // The turn is released before the service call and before the task resolves.
            PopupTrafficController.ReleaseTurn(TurnId);
            try
            {
                // A dismissed report is remembered so the user can reopen it.
                App.Services?.GetService<AfterActionReportService>()?.RememberDismissed(_report);
            }
            catch (Exception ex)
            {
                CrashLogger.Breadcrumb($"AfterActionReport chip handoff (suppressed): {ex.Message}");
            }
            // The field is cleared before resolving, so a repeated Finish finds null and resolves
            // nothing twice.
            var closed = _closed;
            _closed = null;
            closed?.TrySetResult(true);
        }
    }
}
