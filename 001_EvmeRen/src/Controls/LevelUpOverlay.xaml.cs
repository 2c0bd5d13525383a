/*
 * Runs a level-up celebration on a card placed on a Canvas. ShowCore resets every element and
 * picks one of three paths: the teal card for an ordinary level, a gold skin for levels at or past
 * prestige 1, or a prestige-crossing finale that swells the card and reveals an emblem. It then
 * sizes and centers the card and starts a chain of animation beats, each begun from the previous
 * beat's Completed handler. A shared integer generation counter is bumped by every ShowCore and
 * Hide, and each handler compares its captured value against it, so a re-show or a dismiss stops
 * the rest of an older chain. The meter and the reward amounts are dependency properties whose
 * change callbacks repaint their text. Hide fades the card out, collapses the control and raises
 * Closed.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using EvmeRen.Helpers;
using static EvmeRen.Helpers.RankIconResolver;
using EvmeRen.Helpers.Localization;
using EvmeRen.Resources.Converters;
using EvmeRen.ViewModels;

namespace EvmeRen.Controls
{
    public partial class LevelUpOverlay : UserControl
    {
        /// <summary>Process-wide handle to the live overlay, set once it has
        /// loaded. Null until then -- every reader must tolerate that.</summary>
        public static LevelUpOverlay? Current { get; private set; }

        /// <summary>Raised once, after the close fade has fully landed and
        /// Visibility is back to Collapsed.</summary>
        public event EventHandler? Closed;

        // ---- Identity row sizing ---------------------------------------------
        private const double NameFontMax = 30;
        /// <summary>
        /// Floor for the shrink loop in FitIdentityRow; once the font reaches this size the loop
        /// stops even if the row still overflows.
        /// </summary>
        private const double NameFontMin = 15;
        private const double AvatarSizeMax = 46;
        private const double AvatarGapMax = 12;
        private const double IdentityRowSidePadding = 28;

        /// <summary>
        /// Set by ShowCore for a level that crosses into a new prestige tier; it selects the
        /// swell/explosion finale and tells RepaintLocalizedText to rebuild the finale captions.
        /// </summary>
        private bool _isPrestige;
        private int _prestigeTier;
        /// <summary>
        /// True only between Hide starting its fade and that fade completing; ShowCore clears it so
        /// a re-show during the fade is not treated as a dismiss.
        /// </summary>
        private bool _dismissing;
        /// <summary>
        /// Bumped by every ShowCore and Hide; each animation callback captured the value that was
        /// current when it was scheduled and does nothing once the two differ.
        /// </summary>
        private int _generation;
        /// <summary>
        /// Gates the old-badge fade and new-badge pop in beats B1 and B2; when false the old rank
        /// art simply stays on screen.
        /// </summary>
        private bool _rankArtChanges;

        public LevelUpOverlay()
        {
            InitializeComponent();
            // Current is assigned on Loaded rather than in the constructor, so it stays null until
            // the control is in a loaded tree; nothing in this class ever clears it again.
            Loaded += (_, _) => Current = this;
            // Repaint the code-built text ("Let's Go!", prestige captions) the
            // moment the language changes.
            EvmeRen.Helpers.Localization.LocalizationRefresh.OnLanguageChanged(this, RepaintLocalizedText);
        }

        /// <summary>Re-translate the overlay's dynamically built text.</summary>
        private void RepaintLocalizedText()
        {
            // Only the captions of the mode used by the current run are rebuilt; any exception is
            // swallowed because the text is cosmetic.
            try
            {
                LetsGoButton.Content = LocalizationManager.Tr("Let's Go!");
                LetsGoGoldButton.Content = LocalizationManager.Tr("Let's Go!").ToUpperInvariant();
                // _isGoldLevelUp and _goldTier come from the last ShowCore, so after a language
                // change the caption keeps the same tier but in the new language.
                if (_isGoldLevelUp)
                {
                    // Tier 11 or higher reads as the master caption; any lower tier is formatted
                    // into the translated "PRESTIGE {0}" pattern, so tier 3 gives the translation
                    // of "PRESTIGE 3".
                    PrestigeTierCaption.Text = _goldTier >= 11
                        ? LocalizationManager.Tr("PRESTIGE MASTER")
                        : string.Format(System.Globalization.CultureInfo.CurrentCulture,
                            LocalizationManager.Tr("PRESTIGE {0}"), _goldTier);
                }
                if (_isPrestige)
                {
                    bool master = _prestigeTier >= 11;
                    PrestigeTierText.Text = master ? LocalizationManager.Tr("PRESTIGE MASTER")
                        : string.Format(System.Globalization.CultureInfo.CurrentCulture,
                            LocalizationManager.Tr("PRESTIGE {0}"), _prestigeTier);
                    // A failing title lookup leaves the previously shown emblem name in place.
                    try { PrestigeEmblemNameText.Text = PrestigeTitleHelper.Title(_prestigeTier); } catch { }
                }
            }
            catch { /* non-fatal */ }
        }
        // ---- MeterValue DP --------------------------------------------------
        public static readonly DependencyProperty MeterValueProperty =
            DependencyProperty.Register(
                nameof(MeterValue), typeof(double), typeof(LevelUpOverlay),
                new PropertyMetadata(0.0, OnMeterValueChanged));

        /// <summary>
        /// Fill fraction of the XP bar. RunSequence and OnImpact animate it, and because it is
        /// normally 0..1 the change callback clamps it before use.
        /// </summary>
        public double MeterValue
        {
            get => (double)GetValue(MeterValueProperty);
            set => SetValue(MeterValueProperty, value);
        }

        private static void OnMeterValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // The callback runs for both animated and local value changes, but only when the
            // effective value actually changes.
            if (d is LevelUpOverlay overlay) overlay.ApplyMeter();
        }

        // ---- Reward count-up DPs --------------------------------------------
        public static readonly DependencyProperty CrShownProperty =
            DependencyProperty.Register(
                nameof(CrShown), typeof(double), typeof(LevelUpOverlay),
                new PropertyMetadata(0.0, (d, _) => (d as LevelUpOverlay)?.ApplyRewardTexts()));

        /// <summary>
        /// CrShown and GsShown are animated counters for the credit and GameScore chips; each
        /// change repaints both chip texts.
        /// </summary>
        public static readonly DependencyProperty GsShownProperty =
            DependencyProperty.Register(
                nameof(GsShown), typeof(double), typeof(LevelUpOverlay),
                new PropertyMetadata(0.0, (d, _) => (d as LevelUpOverlay)?.ApplyRewardTexts()));

        public double CrShown
        {
            get => (double)GetValue(CrShownProperty);
            set => SetValue(CrShownProperty, value);
        }

        public double GsShown
        {
            get => (double)GetValue(GsShownProperty);
            set => SetValue(GsShownProperty, value);
        }

        /// <summary>
        /// Rounds the animated double to a whole number before formatting, so 1234.6 shows as
        /// "+1,235" under an en-US culture; N0 uses the current culture's group separator.
        /// </summary>
        private void ApplyRewardTexts()
        {
            try
            {
                CrAmountText.Text = "+" + ((long)Math.Round(CrShown)).ToString("N0", System.Globalization.CultureInfo.CurrentCulture);
                GsAmountText.Text = "+" + ((long)Math.Round(GsShown)).ToString("N0", System.Globalization.CultureInfo.CurrentCulture);
            }
            catch { /* cosmetic */ }
        }

        /// <summary>
        /// A null account clears every flair and the avatar, then collapses the whole row.
        /// </summary>
        private void ApplyIdentityRow(AccountDisplayViewModel? acct)
        {
            try
            {
                // Pro flairs show regardless of streamer mode.
                bool st = acct?.IsPro ?? false;
                // Each flag falls back to false when the account is null, so the pills and ring
                // switch off rather than keep a previous user's state.
                bool fdr = acct?.IsFounder ?? false;
                bool adm = acct?.IsAdmin ?? false;
                bool mod = acct?.IsModerator ?? false;
                AvatarImageBrush.ImageSource = acct?.AvatarImage;
                AvatarProRing.IsPro = st;
                AvatarProRing.IsFounder = fdr;
                AccountNameText.Foreground = NameFlairBrushConverter.ForFlags(st, fdr, adm, mod);
                // The prestige pill shows the larger of the account's stored prestige and the tier
                // implied by its level; stored 0 with a level that implies tier 2 shows tier 2.
                int prestige = acct?.Prestige ?? 0;
                int levelPrestige = CareerXpHelper.PrestigeForLevel(acct?.Level ?? 0);
                if (levelPrestige > prestige) prestige = levelPrestige;
                NamePrestigePill.PrestigeTier = prestige;
                NameAdminPill.IsAdmin = adm;
                NameModeratorPill.IsModerator = mod;
                // A Founder name badge shows the Pro pill too, in its Founder variant.
                bool pro = acct?.NameBadgeIsPro == true || (acct?.NameBadgeIsFounder ?? false);
                NameProPill.IsPro = acct?.NameBadgeIsPro ?? false;
                NameProPill.IsFounder = acct?.NameBadgeIsFounder ?? false;
                // The prestige pill gets its gap only from tier 1 upward, matching the case where
                // a tier is shown.
                SetPillGap(NamePrestigePill, prestige >= 1);
                SetPillGap(NameAdminPill, adm);
                SetPillGap(NameModeratorPill, mod);
                SetPillGap(NameProPill, pro);
                // Margins must be set before FitIdentityRow, because the widths it measures
                // include them.
                IdentityRow.Visibility = acct == null ? Visibility.Collapsed : Visibility.Visible;
                FitIdentityRow();
            }
            catch { /* cosmetic */ }
        }

        /// <summary>Scale the identity row as ONE unit so every pill fits on a
        /// single line: the name font (15-30 px) and the avatar/spacing (46/12 px,
        /// scaled by the same factor) shrink together, keeping a constant
        /// spacing:font ratio and a perfect circle.
        /// The name line never ellipsizes.</summary>
        private void FitIdentityRow()
        {
            // Shrinks the name font one pixel at a time until avatar, gap, name and pills fit in
            // the card's content width, then derives avatar size and gap from the final font.
            try
            {
                string name = AccountNameText.Text ?? string.Empty;
                // Card.Width is NaN while the width is automatic; 400 matches NormalCardWidth and
                // is used as the fallback.
                double cardW = Card.Width;
                if (double.IsNaN(cardW) || cardW <= 0) cardW = 400;
                // Example: a 400 px card leaves 344 px for the row.
                double maxRowW = cardW - 56; // card content padding, both sides
                // Visible pills with their 10px edge margins; collapsed ones measure 0.
                double pillW = MeasuredWidth(NamePrestigePill) + MeasuredWidth(NameAdminPill)
                             + MeasuredWidth(NameModeratorPill) + MeasuredWidth(NameProPill);
                // Pixels-per-dip keeps the FormattedText measurement consistent with the monitor's
                // DPI.
                var dpi = VisualTreeHelper.GetDpi(this);
                var typeface = new Typeface(AccountNameText.FontFamily, AccountNameText.FontStyle,
                    FontWeights.Bold, AccountNameText.FontStretch);
                // Worked case: maxRowW 344, pills 60 px and a name 250 px wide at 30 px. If width
                // scales linearly with font size, the row is about 10.27*font + 60, which gives
                // 368 at 30 and 347.5 at 28, and first fits at 27 with 337.2.
                double font = NameFontMax;
                // An empty name skips the loop and keeps the largest font and avatar.
                if (!string.IsNullOrEmpty(name))
                {
                    while (font > NameFontMin)
                    {
                        double scale = font / NameFontMax;
                        double rowW = AvatarSizeMax * scale + AvatarGapMax * scale
                                    + TextWidth(name, typeface, font, dpi.PixelsPerDip) + pillW;
                        // The check happens before the decrement, so the loop ends either on the
                        // first fitting size or at NameFontMin.
                        if (rowW <= maxRowW) break;
                        font -= 1;
                    }
                }
                // Avatar and gap scale by the same factor as the font. For font 27 the factor is
                // 0.9, the diameter rounds from 41.4 to 41 and the gap from 10.8 to 11.
                double s = font / NameFontMax;
                double diameter = Math.Round(AvatarSizeMax * s);
                AccountNameText.FontSize = font;
                AvatarDisc.Width = AvatarDisc.Height = diameter;
                // Half the diameter as corner radius keeps the disc, its clip and the pro ring a
                // circle at every size.
                AvatarDisc.CornerRadius = new CornerRadius(diameter / 2);
                AvatarClip.CornerRadius = new CornerRadius(diameter / 2);
                AvatarProRing.Radius = diameter / 2;
                AvatarDisc.Margin = new Thickness(0, 0, Math.Round(AvatarGapMax * s), 0);
            }
            catch { /* cosmetic */ }
        }

        /// <summary>
        /// Width includes trailing whitespace so a name ending in spaces is not underestimated; the
        /// brush does not affect the measurement.
        /// </summary>
        private static double TextWidth(string text, Typeface typeface, double fontSize, double pixelsPerDip)
        {
            var ft = new FormattedText(text, System.Globalization.CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight, typeface, fontSize, Brushes.White, pixelsPerDip);
            return ft.WidthIncludingTrailingWhitespace;
        }

        private static double MeasuredWidth(ProFlairBadge? pill)
        {
            if (pill == null) return 0;
            // Forces a measure with unlimited space so DesiredSize is current even if the pill has
            // not been laid out yet.
            pill.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
            double w = pill.DesiredSize.Width;
            // A non-positive width is treated as no space at all.
            return w > 0 ? w : 0;  // Collapsed pills measure 0 and take no space
        }

        /// <summary>The pill's 10px edge margin only counts while it shows.</summary>
        private static void SetPillGap(ProFlairBadge? pill, bool showing)
        {
            if (pill == null) return;
            // The gap is removed for hidden pills so they add nothing to the row width measured by
            // FitIdentityRow.
            pill.Margin = showing ? new Thickness(10, 0, 0, 0) : new Thickness(0);
        }

        /// <summary>True when reaching <paramref name="newLevel"/> crosses into a new
        /// prestige tier; levels up to 55 never do.</summary>
        internal static bool IsPrestigeLevel(int newLevel)
        {
            // Levels up to 55 never count; above that, only the one level where PrestigeForLevel
            // steps up compared with the level before returns true.
            if (newLevel < 56) return false;
            return EvmeRen.Helpers.CareerXpHelper.PrestigeForLevel(newLevel)
                > EvmeRen.Helpers.CareerXpHelper.PrestigeForLevel(newLevel - 1);
        }

        // ---- Frozen skin brushes (cross-fade targets) ---------------------
        // Teal for a normal Level Up, Gold for prestige levels: a diagonal
        // border, a radial wash and a solid shockwave tone. All frozen once.
        private static readonly Brush TealBorderBrush = CreateFrozenBorder("#FF000000", "#FF22D3EE");
        /// <summary>
        /// Static and frozen, so every overlay instance shares the same immutable brushes. The gold
        /// border's three stops fall at offsets 0, 0.5 and 1.
        /// </summary>
        private static readonly Brush GoldBorderBrush = CreateFrozenBorder("#FF000000", "#FFC9A84C", "#FF6B5A2A");
        /// <summary>
        /// The teal wash is centered lower (0.62) and fainter than the gold wash (0.40, higher
        /// alpha).
        /// </summary>
        private static readonly Brush TealWashBrush = CreateFrozenWash(0.62, "#2622D3EE");
        private static readonly Brush GoldWashBrush = CreateFrozenWash(0.40, "#34C9A84C");
        private static readonly Brush TealAccentBrush = CreateFrozenSolid("#FF22D3EE");
        private static readonly Brush GoldRingBrush = CreateFrozenSolid("#FFC9A84C");

        // Gold numbers: vertical sheen light -> true gold -> shadow-gold with a
        // hard center split.
        private static readonly Brush GoldNumberBrush = CreateFrozenVertical(
            ("#FFFFE9A8", 0.0), ("#FFFFD54A", 0.5), ("#FFE6A81E", 0.5), ("#FFA9741A", 1.0));
        /// <summary>
        /// The meter fill runs left to right from a dark to a bright gold, so a partly scaled fill
        /// still shows the dark start.
        /// </summary>
        private static readonly Brush GoldMeterFillBrush = CreateFrozenHorizontal(
            ("#FF4A3608", 0.0), ("#FFB8860B", 0.45), ("#FFE6A81E", 1.0));
        private static readonly Brush GoldMeterTrackBrush = CreateFrozenSolid("#FF171308");
        private static readonly Brush GoldMeterBorderBrush = CreateFrozenSolid("#FF3A2E12");

        /// <summary>Diagonal 0,0->1,1 border with evenly spread stops. One
        /// stop reads as a flat solid ring.</summary>
        private static Brush CreateFrozenBorder(params string[] hex)
        {
            // The 0,0 to 1,1 points make the gradient run corner to corner across the border.
            var brush = new LinearGradientBrush
            {
                StartPoint = new System.Windows.Point(0, 0),
                EndPoint = new System.Windows.Point(1, 1),
            };
            // Two stops land at 0 and 1, and three at 0, 0.5 and 1.
            for (int i = 0; i < hex.Length; i++)
            {
                // Single stop sits at offset 0 (flat); otherwise spread evenly.
                double offset = hex.Length == 1 ? 0.0 : (double)i / (hex.Length - 1);
                brush.GradientStops.Add(new GradientStop(ParseColor(hex[i]), offset));
            }
            // Freezing makes the brush read-only, so the one static instance can be assigned to
            // many elements; later changes to it would throw.
            brush.Freeze();
            return brush;
        }

        /// <summary>Radial wash: the lit color centered at the given vertical
        /// position, fading to transparent at the corners.</summary>
        private static Brush CreateFrozenWash(double centerY, string innerHex)
        {
            // Radius 0.8 of the element's box means the color reaches transparent a little past
            // the nearer edges and before the far corners.
            var brush = new RadialGradientBrush
            {
                Center = new System.Windows.Point(0.5, centerY),
                GradientOrigin = new System.Windows.Point(0.5, centerY),
                RadiusX = 0.8,
                RadiusY = 0.8,
            };
            brush.GradientStops.Add(new GradientStop(ParseColor(innerHex), 0));
            brush.GradientStops.Add(new GradientStop(Colors.Transparent, 1));
            brush.Freeze();
            return brush;
        }

        private static Brush CreateFrozenSolid(string hex)
        {
            var brush = new SolidColorBrush(ParseColor(hex));
            brush.Freeze();
            return brush;
        }

        /// <summary>Parses a #AARRGGBB string; falls back to gray.</summary>
        private static Color ParseColor(string hex)
        {
            try
            {
                // ConvertFromString returns an object that is unboxed here; any malformed literal
                // yields gray, so a bad color cannot throw from these static initializers.
                return (Color)ColorConverter.ConvertFromString(hex);
            }
            catch
            {
                return Colors.Gray;
            }
        }

        /// <summary>
        /// Vertical runs top to bottom and horizontal runs left to right; both share
        /// CreateFrozenLinear.
        /// </summary>
        private static Brush CreateFrozenVertical(params (string Hex, double Offset)[] stops)
            => CreateFrozenLinear(new System.Windows.Point(0, 0), new System.Windows.Point(0, 1), stops);

        private static Brush CreateFrozenHorizontal(params (string Hex, double Offset)[] stops)
            => CreateFrozenLinear(new System.Windows.Point(0, 0), new System.Windows.Point(1, 0), stops);

        /// <summary>
        /// Offsets are used exactly as given, so two stops at the same offset (0.5 in
        /// GoldNumberBrush) give a hard color edge instead of a blend.
        /// </summary>
        private static Brush CreateFrozenLinear(
            System.Windows.Point start, System.Windows.Point end, (string Hex, double Offset)[] stops)
        {
            var brush = new LinearGradientBrush { StartPoint = start, EndPoint = end };
            foreach (var s in stops) brush.GradientStops.Add(new GradientStop(ParseColor(s.Hex), s.Offset));
            brush.Freeze();
            return brush;
        }

        // Original theme brushes captured ONCE before the first gold run, so the
        // teal skin can be restored afterwards.
        private bool _skinCaptured;
        /// <summary>
        /// Theme brushes to restore after a gold run. They are read once from the XAML defaults,
        /// and a null capture leaves that element untouched on reset.
        /// </summary>
        private Brush? _origNumberBrush, _origXpTextBrush, _origMeterFillBrush;
        private Brush? _origMeterTrackBrush, _origMeterBorderBrush;

        private void CaptureOriginalSkin()
        {
            // The flag makes only the first call capture. ShowCore always calls
            // ResetPrestigeVisuals before any gold brush is applied, so that first capture sees
            // the theme values.
            if (_skinCaptured) return;
            _origNumberBrush = OldLevelText.Foreground;
            _origXpTextBrush = XpText.Foreground;
            _origMeterFillBrush = MeterFill.Background;
            _origMeterTrackBrush = MeterTrack.Background;
            _origMeterBorderBrush = MeterTrack.BorderBrush;
            _skinCaptured = true;
        }
        /// <summary>
        /// The prestige card swells from 400 to 560 px wide and gets 50 px more height than its
        /// measured layout.
        /// </summary>
        const double NormalCardWidth = 400;
        const double PrestigeCardWidth = 560;
        const double PrestigeExtraHeight = 50;
        /// <summary>
        /// Filled by SetUpPrestigeGrowth and read by RunPrestigeSwell as the From and To values of
        /// the four swell animations.
        /// </summary>
        double _growFromHeight, _growToHeight;
        double _growFromLeft, _growToLeft, _growFromTop, _growToTop;

        /// <summary>
        /// Badge sizes are 8 px smaller than their stage in both skins.
        /// </summary>
        const double NormalRankStageSize = 248;
        const double NormalRankBadgeSize = 240;
        const double GoldRankStageSize = 320;
        const double GoldRankBadgeSize = 312;
        const double GoldExtraHeight = 24;
        /// <summary>
        /// Negative top margins pull the identity row up under the rank stage; the gold lift is
        /// larger because the gold stage is 72 px taller.
        /// </summary>
        const double NormalIdentityRowLift = -34;
        const double GoldIdentityRowLift = -46;

        /// <summary>
        /// Set by ShowCore; together with _goldTier it tells RepaintLocalizedText whether a gold
        /// caption needs rebuilding.
        /// </summary>
        bool _isGoldLevelUp;
        int _goldTier;

        /// <summary>Swap the completion moment's entire skin to Gold for a level
        /// that reaches or exceeds Prestige 1 (PrestigeForLevel(newLevel) &gt; 0).</summary>
        private void ApplyGoldLevelUpSkin(int newLevel)
        {
            // Swaps the brushes and header visibility, sets the tier caption, enlarges the rank
            // stage and replaces the teal button with the gold one; the card's height is adjusted
            // separately by ApplyGoldLevelUpHeight.
            try
            {
                // Capture precedes any assignment so the first run stores theme brushes, not gold
                // ones.
                CaptureOriginalSkin();
                Card.BorderBrush = GoldBorderBrush;
                BodyWash.Background = GoldWashBrush;
                Shockwave.Stroke = GoldRingBrush;
                HeaderLabel.Visibility = Visibility.Collapsed;
                HeaderLabelPrestige.Visibility = Visibility.Collapsed;
                HeaderLabelGold.Visibility = Visibility.Visible;
                OldLevelText.Foreground = GoldNumberBrush;
                NewLevelText.Foreground = GoldNumberBrush;
                XpText.Foreground = GoldNumberBrush;
                MeterFill.Background = GoldMeterFillBrush;
                MeterTrack.Background = GoldMeterTrackBrush;
                MeterTrack.BorderBrush = GoldMeterBorderBrush;
                // The tier is capped at 11, so every level past the master tier still reads as the
                // master caption.
                int tier = EvmeRen.Helpers.CareerXpHelper.PrestigeForLevel(newLevel);
                if (tier > 11) tier = 11;
                _goldTier = tier;
                PrestigeTierCaption.Text = tier >= 11
                    ? EvmeRen.Helpers.Localization.LocalizationManager.Tr("PRESTIGE MASTER")
                    : string.Format(System.Globalization.CultureInfo.CurrentCulture,
                        EvmeRen.Helpers.Localization.LocalizationManager.Tr("PRESTIGE {0}"), tier);
                PrestigeTierCaption.Visibility = Visibility.Visible;
                // Larger rank stage and badges, identity row lifted to match;
                // the card keeps its width.
                RankStage.Width = GoldRankStageSize;
                RankStage.Height = GoldRankStageSize;
                OldRankBadge.Size = GoldRankBadgeSize;
                NewRankBadge.Size = GoldRankBadgeSize;
                IdentityRow.Margin = new Thickness(0, GoldIdentityRowLift, 0, 0);
                // Only one of the two buttons is visible at a time; both call Hide when clicked.
                LetsGoButton.Visibility = Visibility.Collapsed;
                LetsGoGoldButton.Content = EvmeRen.Helpers.Localization.LocalizationManager
                    .Tr("Let's Go!").ToUpperInvariant();
                LetsGoGoldButton.Visibility = Visibility.Visible;
            }
            catch { /* cosmetic */ }
        }

        /// <summary>Gold Level-Up card height: measure (UpdateLayout), add
        /// GoldExtraHeight, clamp to the 48px inset, re-measure, re-center.
        /// Must run after the gold skin is applied.</summary>
        private void ApplyGoldLevelUpHeight(double hostW, double hostH)
        {
            try
            {
                // The card may use the host height minus a 48 px inset, but never less than 360
                // px, even on a short host.
                double maxH = Math.Max(360, hostH - 48);
                // UpdateLayout forces a synchronous pass so ActualHeight reflects the larger gold
                // stage; 520 is used if the card still has no height.
                UpdateLayout();
                double measured = Card.ActualHeight > 0 ? Card.ActualHeight : 520;
                // Example: measured 600 px on an 800 px host gives maxH 752 and a card of 624 px.
                double targetH = measured + GoldExtraHeight;
                if (targetH > maxH) targetH = maxH;
                Card.Height = targetH;
                UpdateLayout();
                // The card is centered horizontally at the normal width because the gold skin
                // keeps it; left is floored at 12 px and top at 24 px, the values of the two
                // constants used here.
                Canvas.SetLeft(Card, Math.Max(AvatarGapMax, (hostW - NormalCardWidth) / 2));
                Canvas.SetTop(Card, Math.Max(GoldExtraHeight, (hostH - targetH) / 2));
            }
            catch { /* cosmetic */ }
        }

        /// <summary>
        /// Shared by every instance for the whole process and never emptied; null results are
        /// stored too, so a tier that failed to load is not retried.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<int, System.Windows.Media.Imaging.BitmapImage?> _prestigeEmblemCache = new();

        /// <summary>The prestige emblem for a tier, loaded into a FROZEN
        /// BitmapImage and cached per tier for the whole process (null when it
        /// fails to load).</summary>
        private static System.Windows.Media.Imaging.BitmapImage? LoadPrestigeEmblem(int tier)
        {
            // A cached entry, including a cached null, returns without touching the resource
            // again.
            if (_prestigeEmblemCache.TryGetValue(tier, out var cached)) return cached;
            System.Windows.Media.Imaging.BitmapImage? bmp = null;
            try
            {
                var icon = new RankIcon(RankIconKind.Prestige, tier);
                bmp = new System.Windows.Media.Imaging.BitmapImage();
                bmp.BeginInit();
                // The pack URI comes from the rank icon for this tier. OnLoad decodes the whole
                // image during EndInit, so the frozen bitmap does not depend on the source
                // afterwards.
                bmp.UriSource = new Uri(icon.PackUri, UriKind.Absolute);
                bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bmp.CreateOptions = System.Windows.Media.Imaging.BitmapCreateOptions.IgnoreColorProfile;
                bmp.EndInit();
                bmp.Freeze();
            }
            catch { bmp = null; }
            _prestigeEmblemCache[tier] = bmp;
            return bmp;
        }

        /// <summary>Restore the default Level-Up skin: teal card/wash/ring,
        /// gone Gold header + caption, card size animations removed,
        /// number/meter brushes back to their captured theme values.</summary>
        private void ResetPrestigeVisuals()
        {
            // Brings the card back to the teal default and clears every animation that could pin
            // the card's size, position or stage opacity. ShowCore runs it first on each show.
            try
            {
                CaptureOriginalSkin();
                Card.BorderBrush = TealBorderBrush;
                BodyWash.Background = TealWashBrush;
                HeaderLabel.Visibility = Visibility.Visible;
                HeaderLabelPrestige.Visibility = Visibility.Collapsed;
                HeaderLabelGold.Visibility = Visibility.Collapsed;
                Shockwave.Stroke = TealAccentBrush;
                // Null checks keep the current brush when the capture found none.
                if (_origNumberBrush != null) { OldLevelText.Foreground = _origNumberBrush; NewLevelText.Foreground = _origNumberBrush; }
                if (_origXpTextBrush != null) XpText.Foreground = _origXpTextBrush;
                if (_origMeterFillBrush != null) MeterFill.Background = _origMeterFillBrush;
                if (_origMeterTrackBrush != null) MeterTrack.Background = _origMeterTrackBrush;
                if (_origMeterBorderBrush != null) MeterTrack.BorderBrush = _origMeterBorderBrush;
                PrestigeTierCaption.Visibility = Visibility.Collapsed;
                RankStage.Width = NormalRankStageSize;
                RankStage.Height = NormalRankStageSize;
                OldRankBadge.Size = NormalRankBadgeSize;
                NewRankBadge.Size = NormalRankBadgeSize;
                IdentityRow.Margin = new Thickness(0, NormalIdentityRowLift, 0, 0);
                LetsGoButton.Visibility = Visibility.Visible;
                LetsGoGoldButton.Visibility = Visibility.Collapsed;
                // Clearing an animation is needed before the local values below take effect,
                // because an animated or held value outranks a local value.
                Card.BeginAnimation(FrameworkElement.WidthProperty, null);
                Card.BeginAnimation(FrameworkElement.HeightProperty, null);
                Card.BeginAnimation(Canvas.LeftProperty, null);
                Card.BeginAnimation(Canvas.TopProperty, null);
                Card.Width = NormalCardWidth;
                // NaN height returns the card to automatic height for normal layout.
                Card.Height = double.NaN;
                // The normal stage may have been faded and moved down by a previous explosion, so
                // both the animations and the values are reset.
                NormalStage.BeginAnimation(UIElement.OpacityProperty, null);
                NormalStageMove.BeginAnimation(TranslateTransform.YProperty, null);
                NormalStage.Opacity = 1;
                NormalStageMove.Y = 0;
                PrestigeStage.BeginAnimation(UIElement.OpacityProperty, null);
                PrestigeStage.Opacity = 0;
                PrestigeStage.Visibility = Visibility.Collapsed;
                NormalStage.Visibility = Visibility.Visible;
                ExplosionLayer.Visibility = Visibility.Collapsed;
                // Explosion flash and burst rings are stopped here too, in case a previous finale
                // was still running.
                StopExplosionAnimations();
            }
            catch { /* cosmetic */ }
        }

        /// <summary>Lay out the Prestige Level finale hidden beneath the normal
        /// card: the congrats text off-screen above, the YOU HAVE PRESTIGED
        /// caption and the emblem below, all transparent.</summary>
        private void PreparePrestigeStage(int newLevel)
        {
            // The tier is clamped to 1..11, so the emblem lookup and caption always get a valid
            // tier even if the helper returns 0.
            int tier = EvmeRen.Helpers.CareerXpHelper.PrestigeForLevel(newLevel);
            if (tier < 1) tier = 1;
            if (tier > 11) tier = 11;
            _prestigeTier = tier;
            // Tier 11 is the Master moment: the caption reads PRESTIGE MASTER.
            bool master = tier >= 11;
            // The emblem may be null after a failed load, in which case the image simply shows
            // nothing.
            PrestigeEmblemImage.Source = LoadPrestigeEmblem(tier);
            PrestigeTierText.Text = master
                ? LocalizationManager.Tr("PRESTIGE MASTER")
                : string.Format(System.Globalization.CultureInfo.CurrentCulture, LocalizationManager.Tr("PRESTIGE {0}"), tier);
            // A failing title lookup becomes an empty name, which the next statement collapses.
            try { PrestigeEmblemNameText.Text = PrestigeTitleHelper.Title(tier); }
            catch { PrestigeEmblemNameText.Text = string.Empty; }
            PrestigeEmblemNameText.Visibility = string.IsNullOrWhiteSpace(PrestigeEmblemNameText.Text)
                ? Visibility.Collapsed
                : Visibility.Visible;
            LetsGoGoldButton.Content = EvmeRen.Helpers.Localization.LocalizationManager
                .Tr("Let's Go!").ToUpperInvariant();
            // Every finale animation is cleared first; otherwise values held from a previous run's
            // finished animations would override the start values set below.
            CongratsText.BeginAnimation(UIElement.OpacityProperty, null);
            CongratsScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            CongratsScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            CongratsMove.BeginAnimation(TranslateTransform.YProperty, null);
            PrestigedText.BeginAnimation(UIElement.OpacityProperty, null);
            PrestigedMove.BeginAnimation(TranslateTransform.YProperty, null);
            PrestigeEmblemImage.BeginAnimation(UIElement.OpacityProperty, null);
            PrestigeEmblemScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            PrestigeEmblemScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            PrestigeEmblemMove.BeginAnimation(TranslateTransform.YProperty, null);
            EmblemShock.BeginAnimation(UIElement.OpacityProperty, null);
            EmblemShockScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            EmblemShockScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            PrestigeTierText.BeginAnimation(UIElement.OpacityProperty, null);
            PrestigeEmblemNameText.BeginAnimation(UIElement.OpacityProperty, null);
            // These start values match the From values of the later slams: the congrats text
            // starts 150 px up at 260%, the emblem 230 px down at 22%, and the shock ring at 30%.
            CongratsText.Opacity = 0;
            CongratsScale.ScaleX = 2.6;
            CongratsScale.ScaleY = 2.6;
            CongratsMove.Y = -150;
            PrestigedText.Opacity = 0;
            PrestigedMove.Y = 22;
            PrestigeEmblemImage.Opacity = 0;
            PrestigeEmblemScale.ScaleX = 0.22;
            PrestigeEmblemScale.ScaleY = 0.22;
            PrestigeEmblemMove.Y = 230;
            EmblemShock.Opacity = 0;
            EmblemShockScale.ScaleX = 0.3;
            EmblemShockScale.ScaleY = 0.3;
            PrestigeTierText.Opacity = 0;
            PrestigeEmblemNameText.Opacity = 0;
            // Burst rings return to invisible at 20% scale, the From value AnimateBurstRing uses.
            StopExplosionAnimations();
            ExplosionFlash.Opacity = 0;
            BurstRing1.Opacity = 0; BurstScale1.ScaleX = 0.2; BurstScale1.ScaleY = 0.2;
            BurstRing2.Opacity = 0; BurstScale2.ScaleX = 0.2; BurstScale2.ScaleY = 0.2;
            BurstRing3.Opacity = 0; BurstScale3.ScaleX = 0.2; BurstScale3.ScaleY = 0.2;
            BurstRing4.Opacity = 0; BurstScale4.ScaleX = 0.2; BurstScale4.ScaleY = 0.2;
            // The stage is made visible but fully transparent so SetUpPrestigeGrowth can measure
            // it. RunPrestigeExplosion fades it in.
            PrestigeStage.Opacity = 0;
            PrestigeStage.Visibility = Visibility.Visible;
            ExplosionLayer.Visibility = Visibility.Visible;
            LetsGoButton.Visibility = Visibility.Collapsed;
            LetsGoGoldButton.Visibility = Visibility.Visible;
        }

        /// <summary>Measure the prestige-card height (the normal one must already
        /// be laid out) and stage the values that grow the card.
        /// The animation starts from the measured normal height, so the card is
        /// the exact normal card for the swell beat.</summary>
        private void SetUpPrestigeGrowth(double hostW, double hostH)
        {
            // Runs two layout passes: one with the prestige stage shown at 560 px to find the
            // target height, and one with it hidden at 400 px to find the starting height.
            try
            {
                double maxH = Math.Max(360, hostH - 48);
                // The prestige stage has to be visible for its height to count in the measurement.
                PrestigeStage.Visibility = Visibility.Visible;
                Card.Width = PrestigeCardWidth;
                Card.Height = double.NaN;
                UpdateLayout();
                // If the card has no layout yet, 560 is used as the measured height before the 50
                // px extra is added.
                double measured = Card.ActualHeight > 0 ? Card.ActualHeight : PrestigeCardWidth;
                double targetH = measured + PrestigeExtraHeight;
                if (targetH > maxH) targetH = maxH;
                // The stage is hidden again so the second pass measures the normal card alone.
                PrestigeStage.Visibility = Visibility.Collapsed;
                Card.Width = NormalCardWidth;
                Card.Height = double.NaN;
                UpdateLayout();
                double normalH = Card.ActualHeight > 0 ? Card.ActualHeight : 480;
                if (normalH > maxH) normalH = maxH;
                // The target is raised to at least the normal height, so the swell never shrinks
                // the card.
                if (targetH < normalH) targetH = normalH;
                // The height is fixed to the measured normal value so the animation's From matches
                // what is on screen.
                Card.Height = normalH;
                UpdateLayout();
                _growFromHeight = normalH;
                _growToHeight = targetH;
                // Example on a 1200x800 host with a 480 px normal card and a 650 px target: left
                // goes 400 to 320 and top goes 160 to 75; left is floored at 12 and top at 24.
                _growFromLeft = Math.Max(AvatarGapMax, (hostW - NormalCardWidth) / 2);
                _growToLeft = Math.Max(AvatarGapMax, (hostW - PrestigeCardWidth) / 2);
                _growFromTop = Math.Max(GoldExtraHeight, (hostH - normalH) / 2);
                _growToTop = Math.Max(GoldExtraHeight, (hostH - targetH) / 2);
                Canvas.SetLeft(Card, _growFromLeft);
                Canvas.SetTop(Card, _growFromTop);
            }
            catch { /* cosmetic */ }
        }

        /// <summary>
        /// Removes every explosion animation so the local values set afterwards are the ones that
        /// show.
        /// </summary>
        private void StopExplosionAnimations()
        {
            ExplosionFlash.BeginAnimation(UIElement.OpacityProperty, null);
            BurstRing1.BeginAnimation(UIElement.OpacityProperty, null);
            BurstRing2.BeginAnimation(UIElement.OpacityProperty, null);
            BurstRing3.BeginAnimation(UIElement.OpacityProperty, null);
            BurstRing4.BeginAnimation(UIElement.OpacityProperty, null);
            BurstScale1.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            BurstScale1.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            BurstScale2.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            BurstScale2.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            BurstScale3.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            BurstScale3.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            BurstScale4.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            BurstScale4.BeginAnimation(ScaleTransform.ScaleYProperty, null);
        }

        /// <summary>Prestige card swell: 0.30s pause so the Level Up slam is
        /// clearly complete, then one smooth 620ms swell from the normal to the
        /// prestige card size, then the explosion.</summary>
        private void RunPrestigeSwell(int gen)
        {
            // All four animations share the 300 ms delay, the 620 ms duration and one ease, so
            // width, height and position end on the same frame.
            if (gen != _generation) return;
            var at0 = TimeSpan.FromMilliseconds(300);
            var swellEase = new CubicEase { EasingMode = EasingMode.EaseInOut };
            var swellDur = TimeSpan.FromMilliseconds(620);
            var swell = new DoubleAnimation(NormalCardWidth, PrestigeCardWidth, swellDur)
            {
                BeginTime = at0, EasingFunction = swellEase
            };
            // Only the width animation's completion continues the chain, and only if no newer show
            // or hide has happened.
            swell.Completed += (_, _) => { if (gen == _generation) RunPrestigeExplosion(gen); };
            Card.BeginAnimation(FrameworkElement.WidthProperty, swell);
            Card.BeginAnimation(FrameworkElement.HeightProperty,
                new DoubleAnimation(_growFromHeight, _growToHeight, swellDur)
                { BeginTime = at0, EasingFunction = swellEase });
            Card.BeginAnimation(Canvas.LeftProperty,
                new DoubleAnimation(_growFromLeft, _growToLeft, swellDur)
                { BeginTime = at0, EasingFunction = swellEase });
            Card.BeginAnimation(Canvas.TopProperty,
                new DoubleAnimation(_growFromTop, _growToTop, swellDur)
                { BeginTime = at0, EasingFunction = swellEase });
        }

        /// <summary>The explosion: the card turns gold, the wash flashes and four
        /// gold burst rings detonate outward; the Level Up stage fades and slides
        /// out as the congrats stage fades in.</summary>
        private void RunPrestigeExplosion(int gen)
        {
            // The card turns gold and the burst fires at once (delay 0). The normal stage fades
            // over 340 ms and slides down 46 px over 380 ms.
            if (gen != _generation) return;
            RecolorToGold();
            FireGoldBurst(0);
            var inEase = new CubicEase { EasingMode = EasingMode.EaseIn };
            NormalStage.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(340)) { EasingFunction = inEase });
            NormalStageMove.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(0, AvatarSizeMax, TimeSpan.FromMilliseconds(380)) { EasingFunction = inEase });
            // The stage must be visible before its opacity animation can show anything. Its fade
            // starts 220 ms in, so it overlaps the outgoing stage.
            PrestigeStage.Visibility = Visibility.Visible;
            var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(340))
            {
                BeginTime = TimeSpan.FromMilliseconds(220),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            // Completion of this fade, not the burst, starts the congratulations slam.
            fadeIn.Completed += (_, _) => { if (gen == _generation) SlamCongratulations(gen); };
            PrestigeStage.BeginAnimation(UIElement.OpacityProperty, fadeIn);
        }

        /// <summary>One synchronized gold detonation: the wash flash plus four
        /// staggered burst rings and a card shake, starting after delayMs.</summary>
        private void FireGoldBurst(int delayMs)
        {
            // The flash rises from its current value to 1 by 60 ms, holds to 150 ms, then eases to
            // 0 by 880 ms.
            var easeOut = new CubicEase { EasingMode = EasingMode.EaseOut };
            var flash = new DoubleAnimationUsingKeyFrames { BeginTime = TimeSpan.FromMilliseconds(delayMs) };
            flash.KeyFrames.Add(new EasingDoubleKeyFrame(1.0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(60))));
            flash.KeyFrames.Add(new EasingDoubleKeyFrame(1.0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(150))));
            flash.KeyFrames.Add(new EasingDoubleKeyFrame(0.0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(880)), easeOut));
            ExplosionFlash.BeginAnimation(UIElement.OpacityProperty, flash);
            // The rings start 140 ms apart with growing durations; the fourth starts at 420 ms and
            // grows largest (4.4x), ending 1720 ms after the delay.
            AnimateBurstRing(BurstRing1, BurstScale1, delayMs, 3.6, 900, easeOut);
            AnimateBurstRing(BurstRing2, BurstScale2, delayMs + 140, 3.0, 980, easeOut);
            AnimateBurstRing(BurstRing3, BurstScale3, delayMs + 280, 2.4, 1060, easeOut);
            AnimateBurstRing(BurstRing4, BurstScale4, delayMs + 420, 4.4, 1300, easeOut);
            // With no delay the shake runs at once. Otherwise a one-shot timer stops itself on its
            // first tick and checks the generation, so a cancelled run does not shake.
            if (delayMs <= 0) ShakeCard(11, 8);
            else
            {
                // Delay the shake so it lands with the wave.
                var shakeAt = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(delayMs) };
                int gen = _generation;
                shakeAt.Tick += (_, _) => { shakeAt.Stop(); if (gen == _generation) ShakeCard(11, 8); };
                shakeAt.Start();
            }
        }

        /// <summary>One burst ring: a gold stroke ring ballooning from center while fading out.</summary>
        private static void AnimateBurstRing(Ellipse ring, ScaleTransform scale, int delayMs,
            double to, int durMs, IEasingFunction ease)
        {
            // Before BeginTime passes, each ring keeps its base value, which PreparePrestigeStage
            // sets to invisible at 20% scale.
            var begin = TimeSpan.FromMilliseconds(delayMs);
            var dur = TimeSpan.FromMilliseconds(durMs);
            ring.BeginAnimation(UIElement.OpacityProperty,
                new DoubleAnimation(0.95, 0, dur) { BeginTime = begin, EasingFunction = ease });
            scale.BeginAnimation(ScaleTransform.ScaleXProperty,
                new DoubleAnimation(0.2, to, dur) { BeginTime = begin, EasingFunction = ease });
            scale.BeginAnimation(ScaleTransform.ScaleYProperty,
                new DoubleAnimation(0.2, to, dur) { BeginTime = begin, EasingFunction = ease });
        }

        /// <summary>The card's color turn from Level-Up (teal) to Prestige
        /// (gold): border, wash, shockwave ring and the header label swap.</summary>
        private void RecolorToGold()
        {
            // Only the border, wash, ring and header change here; number and meter brushes keep
            // the teal theme in the prestige finale.
            try
            {
                Card.BorderBrush = GoldBorderBrush;
                BodyWash.Background = GoldWashBrush;
                HeaderLabel.Visibility = Visibility.Collapsed;
                HeaderLabelPrestige.Visibility = Visibility.Visible;
                Shockwave.Stroke = GoldRingBrush;
            }
            catch { /* cosmetic */ }
        }

        /// <summary>"CONGRATULATIONS!" slams onto the screen (330ms accelerating
        /// drop from 260% to 100%, then a small bounce) with a card shake; then
        /// YOU HAVE PRESTIGED rises into place.</summary>
        private void SlamCongratulations(int gen)
        {
            if (gen != _generation) return;
            // An ease-in of power 4 accelerates into the landing. Opacity reaches 1 after 110 ms,
            // while the text is still high and large.
            var fastIn = new PowerEase { EasingMode = EasingMode.EaseIn, Power = 4 };
            var slamDur = TimeSpan.FromMilliseconds(330);
            CongratsText.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(110)));
            CongratsMove.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(-150, 0, slamDur) { EasingFunction = fastIn });
            var scaleX = new DoubleAnimation(2.6, 1.0, slamDur) { EasingFunction = fastIn };
            var scaleY = new DoubleAnimation(2.6, 1.0, slamDur) { EasingFunction = fastIn };
            // Only the X scale's completion triggers the bounce, shake and next beat. Y runs the
            // same timing, so both finish together.
            scaleX.Completed += (_, _) =>
            {
                if (gen != _generation) return;
                // The bounce starts from the current scale of 1.0, dips to 0.88, overshoots to
                // 1.08 and settles at 1.0 by 300 ms; Y gets its own copy.
                var bounce = new DoubleAnimationUsingKeyFrames();
                bounce.KeyFrames.Add(new EasingDoubleKeyFrame(0.88, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(80))));
                bounce.KeyFrames.Add(new EasingDoubleKeyFrame(1.08, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(185))));
                bounce.KeyFrames.Add(new EasingDoubleKeyFrame(1.0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(300))));
                CongratsScale.BeginAnimation(ScaleTransform.ScaleXProperty, bounce);
                CongratsScale.BeginAnimation(ScaleTransform.ScaleYProperty, bounce.Clone());
                ShakeCard(7, 5);
                RiseYouHavePrestiged(gen);
            };
            CongratsScale.BeginAnimation(ScaleTransform.ScaleXProperty, scaleX);
            CongratsScale.BeginAnimation(ScaleTransform.ScaleYProperty, scaleY);
        }

        /// <summary>"YOU HAVE PRESTIGED" rises into place after a 420ms pause;
        /// the Prestige emblem then slams in from below.</summary>
        private void RiseYouHavePrestiged(int gen)
        {
            // riseDur serves as the delay for both animations. The fade ends at 780 ms and its
            // completion starts the emblem slam.
            if (gen != _generation) return;
            var riseEase = new CubicEase { EasingMode = EasingMode.EaseOut };
            var riseDur = TimeSpan.FromMilliseconds(420);
            var fade = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(360))
            {
                BeginTime = riseDur, EasingFunction = riseEase
            };
            fade.Completed += (_, _) => { if (gen == _generation) SlamEmblemUp(gen); };
            PrestigedText.BeginAnimation(UIElement.OpacityProperty, fade);
            PrestigedMove.BeginAnimation(TranslateTransform.YProperty,
                new DoubleAnimation(22, 0, TimeSpan.FromMilliseconds(400))
                {
                    BeginTime = riseDur, EasingFunction = riseEase
                });
        }

        /// <summary>The medallion rises from below into its slot while scaling
        /// in from 22%; on impact it flashes a shockwave ring, the card shakes,
        /// and the tier caption + badge name fade in below.</summary>
        private void SlamEmblemUp(int gen)
        {
            // The emblem waits 380 ms, then rises 230 px and scales from 22% to full over 430 ms;
            // its opacity is full after 130 ms, well before it lands.
            if (gen != _generation) return;
            var fastIn = new PowerEase { EasingMode = EasingMode.EaseIn, Power = 4 };
            var slamDur = TimeSpan.FromMilliseconds(430);
            var begin = TimeSpan.FromMilliseconds(380);
            PrestigeEmblemImage.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(130)) { BeginTime = begin });
            PrestigeEmblemMove.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(230, 0, slamDur) { BeginTime = begin, EasingFunction = fastIn });
            var scX = new DoubleAnimation(0.22, 1.0, slamDur) { BeginTime = begin, EasingFunction = fastIn };
            var scY = new DoubleAnimation(0.22, 1.0, slamDur) { BeginTime = begin, EasingFunction = fastIn };
            // As in the other slams, only the X scale's completion leads to the impact.
            scX.Completed += (_, _) => { if (gen == _generation) OnEmblemImpact(gen); };
            PrestigeEmblemScale.BeginAnimation(ScaleTransform.ScaleXProperty, scX);
            PrestigeEmblemScale.BeginAnimation(ScaleTransform.ScaleYProperty, scY);
        }

        /// <summary>Emblem landing: a small overshoot bounce, a translucent accent
        /// shockwave ring expanding outward and fading, basic screenshake, and the
        /// tier caption + badge name fading in beneath the emblem.</summary>
        private void OnEmblemImpact(int gen)
        {
            // The bounce dips to 0.9, overshoots to 1.07 and settles at 1.0 by 320 ms; the shock
            // ring grows from 30% to 260% while fading over 640 ms.
            if (gen != _generation) return;
            var bouncePx = new DoubleAnimationUsingKeyFrames();
            bouncePx.KeyFrames.Add(new EasingDoubleKeyFrame(0.9, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(80))));
            bouncePx.KeyFrames.Add(new EasingDoubleKeyFrame(1.07, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(190))));
            bouncePx.KeyFrames.Add(new EasingDoubleKeyFrame(1.0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(320))));
            PrestigeEmblemScale.BeginAnimation(ScaleTransform.ScaleXProperty, bouncePx);
            PrestigeEmblemScale.BeginAnimation(ScaleTransform.ScaleYProperty, bouncePx.Clone());
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            var shockDur = TimeSpan.FromMilliseconds(640);
            EmblemShock.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0.95, 0, shockDur) { EasingFunction = ease });
            EmblemShockScale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(0.3, 2.6, shockDur) { EasingFunction = ease });
            EmblemShockScale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(0.3, 2.6, shockDur) { EasingFunction = ease });
            ShakeCard(10, 7);
            var riseEase = new CubicEase { EasingMode = EasingMode.EaseOut };
            // The tier caption starts fading in at 160 ms and the emblem name at 300 ms after
            // impact, so the two appear one after the other.
            PrestigeTierText.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(320)) { BeginTime = TimeSpan.FromMilliseconds(160), EasingFunction = riseEase });
            PrestigeEmblemNameText.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(320)) { BeginTime = TimeSpan.FromMilliseconds(300), EasingFunction = riseEase });
            // In the prestige path this is the only place rewards are revealed. The meter never
            // re-sweeps to the new band and stays on the full old band.
            RevealRewards(gen);
        }

        /// <summary>Screenshake: quick-decay oscillation over ~300ms on the card's
        /// own CardShake transform.</summary>
        private void ShakeCard(double amountX, double amountY)
        {
            // A decaying oscillation: ShakeCard(11, 8) moves X through -11, 8.8, -4.95, 2.2, 0 by
            // 300 ms and Y through 8, -5.6, 2.4, 0 by 250 ms. Linear keyframes start from the
            // current offset, so a new shake continues smoothly from an earlier one.
            var shakeX = new DoubleAnimationUsingKeyFrames();
            shakeX.KeyFrames.Add(new LinearDoubleKeyFrame(-amountX, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(45))));
            shakeX.KeyFrames.Add(new LinearDoubleKeyFrame(amountX * 0.8, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(105))));
            shakeX.KeyFrames.Add(new LinearDoubleKeyFrame(-amountX * 0.45, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(170))));
            shakeX.KeyFrames.Add(new LinearDoubleKeyFrame(amountX * 0.2, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(235))));
            shakeX.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(300))));
            var shakeY = new DoubleAnimationUsingKeyFrames();
            shakeY.KeyFrames.Add(new LinearDoubleKeyFrame(amountY, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(45))));
            shakeY.KeyFrames.Add(new LinearDoubleKeyFrame(-amountY * 0.7, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(105))));
            shakeY.KeyFrames.Add(new LinearDoubleKeyFrame(amountY * 0.3, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(180))));
            shakeY.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(250))));
            CardShake.BeginAnimation(TranslateTransform.XProperty, shakeX);
            CardShake.BeginAnimation(TranslateTransform.YProperty, shakeY);
        }

        // XP band the meter text is measured against, and the last value shown.
        private long _bandTotal = 1;
        /// <summary>
        /// long.MinValue is a sentinel that no real XP value matches, so the next ApplyMeter always
        /// repaints.
        /// </summary>
        private long _lastShownXp = long.MinValue;

        /// <summary>Quantized bar text: MeterValue is animated, so the shown
        /// XP tracks the animation in 1% steps and repaints only when the step
        /// changes.</summary>
        private void ApplyMeter()
        {
            // The fill is a horizontal scale on the fill element, so the clamped fraction maps
            // directly to how much of the track shows.
            try
            {
                double clamped = Math.Max(0, Math.Min(1, MeterValue));
                MeterFillScale.ScaleX = clamped;
                // The step is 1% of the band but at least 1. With a 2500 XP band the step is 25,
                // and a value of 0.733 gives 1832.5/25 = 73.3, rounded to 73, which shows 1825 XP.
                // Bands under 100 XP show exact values.
                long step = Math.Max(1, _bandTotal / 100);
                long xp = (long)Math.Round(clamped * _bandTotal / step) * step;
                // Text is rebuilt only when the quantized value moves, not on every animation
                // frame.
                if (xp != _lastShownXp)
                {
                    _lastShownXp = xp;
                    XpText.Text = string.Format(System.Globalization.CultureInfo.CurrentCulture, "{0:N0} / {1:N0} XP", xp, _bandTotal);
                }
            }
            catch { /* cosmetic */ }
        }

        /// <summary>Exact, unquantized XP text for a fill fraction.</summary>
        private void SetXpTextExact(double value)
        {
            // Skips quantizing. With a 2560 XP band and a 25 XP step, a full bar quantizes to
            // 102*25 = 2550, so this is what shows the true 2560.
            try
            {
                double clamped = Math.Max(0, Math.Min(1, value));
                long xp = (long)Math.Round(clamped * _bandTotal);
                // Recording the value keeps ApplyMeter from repainting the same figure on the next
                // frame.
                _lastShownXp = xp;
                XpText.Text = string.Format(System.Globalization.CultureInfo.CurrentCulture, "{0:N0} / {1:N0} XP", xp, _bandTotal);
            }
            catch { /* cosmetic */ }
        }

        /// <summary>Show the Level-Up overlay for <paramref name="newLevel"/> with the
        /// credits and GameScore that were awarded. The bar fills to the end of the
        /// old band, the old number dissolves into the new one, and the bar
        /// re-sweeps to the true new progress.</summary>
        public void Show(int newLevel, long creditsAwarded, long gameScoreAwarded)
            => ShowCore(newLevel, creditsAwarded, gameScoreAwarded);

        /// <summary>
        /// Awards clamped to zero or more; they set chip visibility and are the count-up targets in
        /// RevealRewards.
        /// </summary>
        private long _crAwarded, _gsAwarded;

        // Meter fraction the first fill starts from.
        const double FillRampStart = 0.72;
        /// <summary>
        /// _newProgress and _newBandTotal describe the new level's band. OnImpact switches the
        /// meter to them after the old band has filled.
        /// </summary>
        double _newProgress;
        long _newBandTotal = 1;

        /// <summary>True when the rank art differs between the old and new level:
        /// up to level 55 every level has its own art, above that the art changes
        /// only with the prestige tier. False suppresses the badge swap.</summary>
        private static bool RankArtChanges(int oldLevel, int newLevel)
        {
            // Up to level 55 any two different levels count as a change, so 54 to 55 is true.
            // Crossing 55 to 56 is always true. Above 55 only a change in prestige tier counts.
            const int unrankedCutoff = 55;
            bool oldMaxed = oldLevel > unrankedCutoff;
            bool newMaxed = newLevel > unrankedCutoff;
            if (oldMaxed != newMaxed) return true;
            if (!oldMaxed) return oldLevel != newLevel;
            return EvmeRen.Helpers.CareerXpHelper.PrestigeForLevel(oldLevel)
                != EvmeRen.Helpers.CareerXpHelper.PrestigeForLevel(newLevel);
        }

        private void ShowCore(int newLevel, long creditsAwarded, long gameScoreAwarded)
        {
            // Incrementing the generation makes every pending callback from an earlier show, and
            // the completion of an in-flight Hide fade, return without acting.
            _dismissing = false;
            int gen = ++_generation;

            // The old level never drops below 0, so a new level of 0 or 1 shows 0 as the old
            // number.
            int oldLevel = Math.Max(0, newLevel - 1);
            OldLevelText.Text = oldLevel.ToString(System.Globalization.CultureInfo.CurrentCulture);
            NewLevelText.Text = newLevel.ToString(System.Globalization.CultureInfo.CurrentCulture);

            // The cast yields null if the main window is not a MainWindow; every later use of acct
            // tolerates null.
            var mw = System.Windows.Application.Current?.MainWindow as MainWindow;
            var acct = mw?.AccountDisplayVm;

            // Both rank badges are assigned up front so the new art is ready
            // when it pops in.
            OldRankBadge.Level = Math.Max(1, oldLevel);
            NewRankBadge.Level = Math.Max(1, newLevel);
            // Computed before the prestige branch, which may override it to false.
            _rankArtChanges = RankArtChanges(oldLevel, newLevel);
            _isPrestige = IsPrestigeLevel(newLevel);
            // Any level at or past Prestige 1 that is not itself a prestige
            // crossing gets the Gold completion skin.
            _isGoldLevelUp = !_isPrestige && EvmeRen.Helpers.CareerXpHelper.PrestigeForLevel(newLevel) >= 1;
            // Reset to the teal skin and auto card height first, so a re-show
            // never keeps the previous run's gold or prestige state.
            ResetPrestigeVisuals();
            if (_isPrestige)
            {
                // Preparing the finale also switches to the gold button and lays the stage out
                // invisibly for measurement.
                PreparePrestigeStage(newLevel);
                // The emblem is the single rank mark in the finale, so no
                // badge swap runs.
                _rankArtChanges = false;
            }
            else if (_isGoldLevelUp)
            {
                // Gold runs keep the normal number, badge and meter beats; only their look and
                // card height differ.
                ApplyGoldLevelUpSkin(newLevel);
            }

            // Streamer mode shows the mask text. Otherwise the display name is used, falling back
            // to the username when it is blank.
            string? name = acct?.StreamerMode == true
                ? acct.MaskText
                : (!string.IsNullOrWhiteSpace(acct?.DisplayName) ? acct!.DisplayName : acct?.Username);
            AccountNameText.Text = name ?? string.Empty;
            // A blank name collapses the text, so FitIdentityRow measures no name and keeps the
            // largest font.
            AccountNameText.Visibility = string.IsNullOrWhiteSpace(name) ? Visibility.Collapsed : Visibility.Visible;
            ApplyIdentityRow(acct);
            // Reset here because ResetPrestigeVisuals shows this button again after any gold run.
            LetsGoButton.Content = EvmeRen.Helpers.Localization.LocalizationManager.Tr("Let's Go!");

            // Current XP and prestige from the cached server snapshot.
            long oldXp;
            int prestige;
            try
            {
                // Any missing service, missing snapshot or exception leaves XP and prestige at 0.
                var snap = App.Services?.GetService<EvmeRen.Services.Server.L6DB2Cache>()?.Current;
                oldXp = snap?.Xp ?? 0;
                prestige = snap?.Prestige ?? 0;
            }
            catch
            {
                oldXp = 0;
                prestige = 0;
            }
            // The band edges come from the helper for the account's prestige. The following lines
            // only take differences and clamp them.
            long xpTo55 = CareerXpHelper.XpTo55(prestige);
            long oldFloor = CareerXpHelper.XpForLevelInBand(oldLevel, xpTo55);
            long newFloor = CareerXpHelper.XpForLevelInBand(newLevel, xpTo55);
            long newNextFloor = CareerXpHelper.XpForLevelInBand(newLevel + 1, xpTo55);
            // Worked case with helper values of 10,000, 12,500 and 15,200 and snapshot XP of
            // 13,000: oldBand is 2,500, newBand is 2,700, earned is 500 and progress is about
            // 0.185. XP below the new floor gives 0, and XP past the next floor gives a full bar.
            long oldBand = Math.Max(1, newFloor - oldFloor);
            long newBand = Math.Max(1, newNextFloor - newFloor);
            long earned = Math.Max(0, Math.Min(newBand, oldXp - newFloor));
            _newProgress = Math.Max(0, Math.Min(1, (double)earned / newBand));
            _newBandTotal = newBand;
            _bandTotal = oldBand;          // meter carries the FROM band that fills first

            // A re-show mid-dismiss or mid-reveal can still carry the previous
            // run's animations; clear them and reset every element.
            BeginAnimation(MeterValueProperty, null);
            _lastShownXp = long.MinValue;
            MeterValue = FillRampStart;
            // The previous run's held number and badge values are cleared so the start values
            // below take effect.
            OldLevelText.BeginAnimation(UIElement.OpacityProperty, null);
            NewLevelText.BeginAnimation(UIElement.OpacityProperty, null);
            OldScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            OldScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            OldMove.BeginAnimation(TranslateTransform.YProperty, null);
            NewScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            NewScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            Shockwave.BeginAnimation(UIElement.OpacityProperty, null);
            ShockScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            ShockScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            CardShake.BeginAnimation(TranslateTransform.XProperty, null);
            CardShake.BeginAnimation(TranslateTransform.YProperty, null);
            OldRankBadge.BeginAnimation(UIElement.OpacityProperty, null);
            NewRankBadge.BeginAnimation(UIElement.OpacityProperty, null);
            OldRankScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            OldRankScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            NewRankScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            NewRankScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            // These match the From values of DissolveOldNumber and SlamNewNumber: old number and
            // badge full and at scale 1, new ones invisible at 3x, shock ring at 25%.
            OldLevelText.Opacity = 1;
            OldScale.ScaleX = 1; OldScale.ScaleY = 1; OldMove.Y = 0;
            NewLevelText.Opacity = 0;
            NewScale.ScaleX = 3; NewScale.ScaleY = 3;
            OldRankBadge.Opacity = 1;
            OldRankScale.ScaleX = 1; OldRankScale.ScaleY = 1;
            NewRankBadge.Opacity = 0;
            NewRankScale.ScaleX = 3; NewRankScale.ScaleY = 3;
            Shockwave.Opacity = 0;
            ShockScale.ScaleX = 0.25; ShockScale.ScaleY = 0.25;
            CardShake.X = 0; CardShake.Y = 0;

            // Negative awards clamp to 0. A chip shows only for a positive amount, and with both
            // at 0 the row collapses, which also makes RevealRewards return early.
            _crAwarded = Math.Max(0, creditsAwarded);
            _gsAwarded = Math.Max(0, gameScoreAwarded);
            CrChip.Visibility = _crAwarded > 0 ? Visibility.Visible : Visibility.Collapsed;
            GsChip.Visibility = _gsAwarded > 0 ? Visibility.Visible : Visibility.Collapsed;
            RewardRow.Visibility = (_crAwarded > 0 || _gsAwarded > 0) ? Visibility.Visible : Visibility.Collapsed;
            RewardRow.BeginAnimation(UIElement.OpacityProperty, null);
            RewardRowMove.BeginAnimation(TranslateTransform.YProperty, null);
            CrChipScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            CrChipScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            GsChipScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            GsChipScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            // Count animations are cleared before zeroing, and the texts are painted explicitly
            // because setting 0 over an existing 0 raises no change callback.
            BeginAnimation(CrShownProperty, null);
            BeginAnimation(GsShownProperty, null);
            RewardRow.Opacity = 0;
            // The row starts 12 px low, the From value of the rise in RevealRewards.
            RewardRowMove.Y = AvatarGapMax;
            CrChipScale.ScaleX = 1; CrChipScale.ScaleY = 1;
            GsChipScale.ScaleX = 1; GsChipScale.ScaleY = 1;
            CrShown = 0; GsShown = 0;
            ApplyRewardTexts();

            // The control must be visible before UpdateLayout can give it a size. 1200x800 is the
            // fallback when it still has none.
            Visibility = Visibility.Visible;
            UpdateLayout();
            double hostW = ActualWidth > 0 ? ActualWidth : 1200;
            double hostH = ActualHeight > 0 ? ActualHeight : 800;
            // Caps the card at the host height minus 48 px, with a 360 px minimum, matching the
            // limit used by the gold and prestige sizing.
            Card.MaxHeight = Math.Max(360, hostH - 48);
            UpdateLayout();
            // Falls back through the laid-out width, the set width and then 400, and for height
            // through the desired height and then at most 560.
            double cardW = Card.ActualWidth > 0 ? Card.ActualWidth : (Card.Width > 0 ? Card.Width : 400);
            double cardH = Card.ActualHeight > 0 ? Card.ActualHeight :
                           (Card.DesiredSize.Height > 0 ? Card.DesiredSize.Height : Math.Min(560, hostH - 56));
            double left = Math.Max(12, (hostW - cardW) / 2);
            double top = Math.Max(24, (hostH - cardH) / 2);
            Canvas.SetLeft(Card, left);
            Canvas.SetTop(Card, top);
            // Centering the render origin makes the scale and shake pivot on the card's middle.
            Card.RenderTransformOrigin = new System.Windows.Point(0.5, 0.5);
            // These paths measure again after their skin changes and re-center the card, replacing
            // the position just set.
            if (_isPrestige)
                SetUpPrestigeGrowth(hostW, hostH);
            else if (_isGoldLevelUp)
                ApplyGoldLevelUpHeight(hostW, hostH);
            // Called explicitly because MeterValue may already have been 0.72, which raises no
            // callback, while the band has changed.
            ApplyMeter();
            AnimateIn();
            RunSequence(gen);
        }

        /// <summary>
        /// Fade over 150 ms and scale from 92% over 170 ms. One scale timeline drives both axes.
        /// </summary>
        private void AnimateIn()
        {
            var fade = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(150))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            var scale = new DoubleAnimation(0.92, 1.0, TimeSpan.FromMilliseconds(170))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            Card.BeginAnimation(UIElement.OpacityProperty, fade);
            CardScale.BeginAnimation(ScaleTransform.ScaleXProperty, scale);
            CardScale.BeginAnimation(ScaleTransform.ScaleYProperty, scale);
        }

        private void RunSequence(int gen)
        {
            // Beat A (after a 260ms hold): the meter fills to the end of the band,
            // then Beat B. A prestige level creeps up to 1.00 so the full bar
            // reads before the card swells; every other level runs one ramp from
            // FillRampStart.
            var holdEase = new CubicEase { EasingMode = EasingMode.EaseOut };
            // In the prestige path the first keyframe ramps from the current 0.72 to 0.94 by 700
            // ms, then 0.99 by 1500 ms and 1.0 by 1900 ms, after the 260 ms hold. The normal ramp
            // ends 1110 ms after start.
            var segA = _isPrestige
                ? (AnimationTimeline)new DoubleAnimationUsingKeyFrames
                {
                    BeginTime = TimeSpan.FromMilliseconds(260),
                    KeyFrames =
                    {
                        new EasingDoubleKeyFrame(0.94, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(700)), holdEase),
                        new EasingDoubleKeyFrame(0.99, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(1500)), holdEase),
                        new EasingDoubleKeyFrame(1.0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(1900)), holdEase),
                    },
                }
                : new DoubleAnimation(FillRampStart, 1.0, TimeSpan.FromMilliseconds(850))
                {
                    BeginTime = TimeSpan.FromMilliseconds(260),
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                };
            // On completion the text snaps to the exact band total, then either the prestige swell
            // or the number swap runs.
            segA.Completed += (_, _) =>
            {
                if (gen != _generation) return;
                SetXpTextExact(1.0);
                if (_isPrestige) RunPrestigeSwell(gen);
                else DissolveOldNumber(gen);
            };
            BeginAnimation(MeterValueProperty, segA);
        }

        /// <summary>Beat B1: the old number dissolves upward and, when the rank
        /// art changes, the old badge fades and grows out too.</summary>
        private void DissolveOldNumber(int gen)
        {
            // The old number fades, grows to 155% and rises 22 px over 380 ms with an accelerating
            // ease. The old badge fades and grows to 135% only when the art changes.
            var ease = new CubicEase { EasingMode = EasingMode.EaseIn };
            var dur = TimeSpan.FromMilliseconds(380);
            OldLevelText.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(1, 0, dur) { EasingFunction = ease });
            OldScale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(1.0, 1.55, dur) { EasingFunction = ease });
            OldScale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(1.0, 1.55, dur) { EasingFunction = ease });
            OldMove.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(0, -22, dur) { EasingFunction = ease });
            if (_rankArtChanges)
            {
                OldRankBadge.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(1, 0, dur) { EasingFunction = ease });
                OldRankScale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(1.0, 1.35, dur) { EasingFunction = ease });
                OldRankScale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(1.0, 1.35, dur) { EasingFunction = ease });
            }
            // Called at once, but the slam waits 240 ms by its BeginTime, so it overlaps the end
            // of the dissolve.
            SlamNewNumber(gen);
        }

        /// <summary>Beat B1 slam: the new number drops 3.0 -> 1.0 (~200ms) while the new rank art pops 3.0 -> 1.0.</summary>
        private void SlamNewNumber(int gen)
        {
            // The new number is fully opaque after 90 ms and lands at 100% after 200 ms, about 440
            // ms after the dissolve began.
            var begin = TimeSpan.FromMilliseconds(240);
            var dur = TimeSpan.FromMilliseconds(200);
            var fastIn = new PowerEase { EasingMode = EasingMode.EaseIn, Power = 4 };
            NewLevelText.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(90)) { BeginTime = begin });
            var scaleX = new DoubleAnimation(3.0, 1.0, dur) { BeginTime = begin, EasingFunction = fastIn };
            var scaleY = new DoubleAnimation(3.0, 1.0, dur) { BeginTime = begin, EasingFunction = fastIn };
            // Only the X scale's completion triggers the impact beat.
            scaleX.Completed += (_, _) => { if (gen != _generation) return; OnImpact(gen); };
            NewScale.BeginAnimation(ScaleTransform.ScaleXProperty, scaleX);
            NewScale.BeginAnimation(ScaleTransform.ScaleYProperty, scaleY);
            // Without an art change the new badge stays hidden and the old badge stays unchanged.
            if (_rankArtChanges)
            {
                NewRankBadge.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(90)) { BeginTime = begin });
                NewRankScale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(3.0, 1.0, dur) { BeginTime = begin, EasingFunction = fastIn });
                NewRankScale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(3.0, 1.0, dur) { BeginTime = begin, EasingFunction = fastIn });
            }
        }

        /// <summary>Beat B2 on impact: the new number (and rank art) bounce 0.9 -&gt; 1.06 -&gt; 1.0, the shockwave ring expands outward while fading, and a ~220ms crisp screenshake runs on the card.</summary>
        private void OnImpact(int gen)
        {
            // The bounce dips to 0.9, overshoots to 1.06 and settles at 1.0 by 210 ms. Every other
            // axis gets a copy of the first timeline.
            var bounce = new DoubleAnimationUsingKeyFrames();
            bounce.KeyFrames.Add(new EasingDoubleKeyFrame(0.9, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(60))));
            bounce.KeyFrames.Add(new EasingDoubleKeyFrame(1.06, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(130))));
            bounce.KeyFrames.Add(new EasingDoubleKeyFrame(1.0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(210))));
            NewScale.BeginAnimation(ScaleTransform.ScaleXProperty, bounce);
            NewScale.BeginAnimation(ScaleTransform.ScaleYProperty, bounce.Clone());
            if (_rankArtChanges)
            {
                NewRankScale.BeginAnimation(ScaleTransform.ScaleXProperty, bounce.Clone());
                NewRankScale.BeginAnimation(ScaleTransform.ScaleYProperty, bounce.Clone());
            }
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            var shockDur = TimeSpan.FromMilliseconds(480);
            // The ring fades from 0.85 while growing from 25% to 210% over 480 ms.
            Shockwave.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0.85, 0, shockDur) { EasingFunction = ease });
            ShockScale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(0.25, 2.1, shockDur) { EasingFunction = ease });
            ShockScale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(0.25, 2.1, shockDur) { EasingFunction = ease });
            // A fixed small shake (5 px across, 3 px down) lasting 220 ms, lighter than the
            // finale's ShakeCard calls.
            var shakeX = new DoubleAnimationUsingKeyFrames();
            shakeX.KeyFrames.Add(new LinearDoubleKeyFrame(-5, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(40))));
            shakeX.KeyFrames.Add(new LinearDoubleKeyFrame(4, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(90))));
            shakeX.KeyFrames.Add(new LinearDoubleKeyFrame(-2, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(150))));
            shakeX.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(220))));
            var shakeY = new DoubleAnimationUsingKeyFrames();
            shakeY.KeyFrames.Add(new LinearDoubleKeyFrame(3, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(40))));
            shakeY.KeyFrames.Add(new LinearDoubleKeyFrame(-2, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(90))));
            shakeY.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(160))));
            CardShake.BeginAnimation(TranslateTransform.XProperty, shakeX);
            CardShake.BeginAnimation(TranslateTransform.YProperty, shakeY);
            // Beat B3: switch the meter to the new level's band and grow the bar
            // from empty to the true new progress, so every frame's label matches
            // its bar.
            BeginAnimation(MeterValueProperty, null);
            // The held 1.0 from beat A is cleared first. Then the new band is set and the bar
            // drops to 0, so the label reads 0 of the new band before the re-sweep.
            _bandTotal = _newBandTotal;
            MeterValue = 0;
            ApplyMeter();
            // The bar starts filling 140 ms later and eases over 780 ms to the new progress.
            var beatB3 = new DoubleAnimation(0, _newProgress, TimeSpan.FromMilliseconds(780))
            {
                BeginTime = TimeSpan.FromMilliseconds(140),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            // Land on the exact XP value.
            beatB3.Completed += (_, _) => { if (gen == _generation) SetXpTextExact(_newProgress); };
            BeginAnimation(MeterValueProperty, beatB3);
            // Rewards start revealing at the same moment, in parallel with the re-sweep.
            RevealRewards(gen);
        }

        /// <summary>Beat B4: the reward chips drift up and fade in, then each awarded amount counts up with a small pop (Credits first, then GameScore).</summary>
        private void RevealRewards(int gen)
        {
            // A collapsed row means nothing was awarded, so no reveal runs.
            if (RewardRow.Visibility != Visibility.Visible) return;
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            var rowDur = TimeSpan.FromMilliseconds(220);
            // rowDur is used as the delay. The row fades in over 260 ms and rises 12 px over 300
            // ms.
            RewardRow.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(260)) { BeginTime = rowDur, EasingFunction = ease });
            RewardRowMove.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(AvatarGapMax, 0, TimeSpan.FromMilliseconds(300)) { BeginTime = rowDur, EasingFunction = ease });

            if (_crAwarded > 0)
            {
                // Credits count up over 700 ms after a 300 ms delay, and GameScore starts 90 ms
                // later. Each chip pops when its count ends, if the run is still current.
                var count = new DoubleAnimation(0, _crAwarded, TimeSpan.FromMilliseconds(700))
                {
                    BeginTime = TimeSpan.FromMilliseconds(300),
                    EasingFunction = ease
                };
                count.Completed += (_, _) => { if (gen == _generation) PopChip(CrChipScale); };
                BeginAnimation(CrShownProperty, count);
            }
            if (_gsAwarded > 0)
            {
                var count = new DoubleAnimation(0, _gsAwarded, TimeSpan.FromMilliseconds(700))
                {
                    BeginTime = TimeSpan.FromMilliseconds(390),
                    EasingFunction = ease
                };
                count.Completed += (_, _) => { if (gen == _generation) PopChip(GsChipScale); };
                BeginAnimation(GsShownProperty, count);
            }
        }

        /// <summary>
        /// Scales the chip to 110% by 90 ms and back to 100% by 200 ms. Y gets its own copy.
        /// </summary>
        private static void PopChip(ScaleTransform scale)
        {
            var bounce = new DoubleAnimationUsingKeyFrames();
            bounce.KeyFrames.Add(new EasingDoubleKeyFrame(1.10, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(90))));
            bounce.KeyFrames.Add(new EasingDoubleKeyFrame(1.0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(200))));
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, bounce);
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, bounce.Clone());
        }

        /// <summary>Quick ~120ms fade + slight scale-down close, then collapses. Any in-flight fill/reveal animations are cancelled.</summary>
        public void Hide()
        {
            // Hiding while a dismiss is already running, or while the overlay is not visible,
            // collapses at once without raising Closed.
            if (_dismissing || Visibility != Visibility.Visible) { Visibility = Visibility.Collapsed; return; }
            _dismissing = true;
            // Bumping the generation stops every pending beat of the running show.
            int gen = ++_generation;
            var ease = new CubicEase { EasingMode = EasingMode.EaseIn };
            // The fade starts from the card's current opacity, so dismissing during the fade-in
            // does not jump to full opacity first.
            var fade = new DoubleAnimation(Card.Opacity, 0, TimeSpan.FromMilliseconds(120))
            { EasingFunction = ease };
            var scaleOut = new DoubleAnimation(1.0, 0.94, TimeSpan.FromMilliseconds(120))
            { EasingFunction = ease };
            // The completion ignores itself if ShowCore ran during the fade, so a re-show is not
            // collapsed.
            fade.Completed += (_, _) =>
            {
                if (gen != _generation) return;
                // Clearing the animations and setting 0 opacity at 92% scale leaves the card in
                // the same state AnimateIn starts from.
                Card.BeginAnimation(UIElement.OpacityProperty, null);
                CardScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
                CardScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
                BeginAnimation(MeterValueProperty, null);
                BeginAnimation(CrShownProperty, null);
                BeginAnimation(GsShownProperty, null);
                Card.Opacity = 0;
                CardScale.ScaleX = 0.92;
                CardScale.ScaleY = 0.92;
                Visibility = Visibility.Collapsed;
                _dismissing = false;
                // Closed fires after the flag is cleared and Visibility is Collapsed, so a handler
                // may call Show again.
                Closed?.Invoke(this, EventArgs.Empty);
            };
            Card.BeginAnimation(UIElement.OpacityProperty, fade);
            CardScale.BeginAnimation(ScaleTransform.ScaleXProperty, scaleOut);
            CardScale.BeginAnimation(ScaleTransform.ScaleYProperty, scaleOut);
        }

        /// <summary>
        /// Marking the event handled stops a click on the card from bubbling to the overlay's
        /// ancestors.
        /// </summary>
        private void Card_MouseDown(object sender, MouseButtonEventArgs e) { e.Handled = true; }

        /// <summary>
        /// Both the close button and the Let's Go buttons end in the same Hide.
        /// </summary>
        private void Close_Click(object sender, RoutedEventArgs e) => Hide();

        private void LetsGo_Click(object sender, RoutedEventArgs e) => Hide();
    }
}
