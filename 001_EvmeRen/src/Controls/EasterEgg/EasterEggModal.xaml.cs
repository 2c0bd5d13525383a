/*
 * Shows a themed discovery card for an easter egg as a child of a host panel, after asking
 * PopupTrafficController for a turn under a fixed id. Show builds the control and adds it to the
 * panel; on Loaded it skins the card from the egg's style, fills the text, logo, hero art and
 * reward line, adds a style-specific overlay, then runs an entrance. Each entrance method sets
 * _landedAtMs, which the content choreography, staggered fades and halo bloom then read, so the
 * entrance must be chosen first. Every animation is started on its target as soon as it is
 * attached, so all begin and key times count from roughly one shared moment. Closing plays a short
 * exit, then removes the control, clears the static live reference and releases the turn.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Achievements;
using EvmeRen.Helpers.Imaging;
using EvmeRen.Helpers.Localization;
using EvmeRen.Services.EasterEggs;
using EvmeRen.Services.Core;

namespace EvmeRen.Controls.EasterEgg;

public partial class EasterEggModal : UserControl
{
    /// <summary>
    /// Egg definition supplying style, key, texts, icon and rewards; read throughout skinning,
    /// content and choreography.
    /// </summary>
    private readonly EasterEggDef _def;
    /// <summary>
    /// When true, the reward line shows a grey "already claimed" text and the found badge instead
    /// of the CR/GS/XP amounts.
    /// </summary>
    private readonly bool _alreadyFound;
    /// <summary>
    /// Panel this control was added to; set only by Show and used by RemoveSelf to detach the
    /// control.
    /// </summary>
    private Panel? _host;
    /// <summary>
    /// Guards Close so a second click during the exit animation does not start another exit or a
    /// second removal.
    /// </summary>
    private bool _closing;
    // Stable id — there is exactly one secret-discovery modal on screen
    // at any moment, so a fixed string is safe.
    private const string TurnId = "EasterEgg";

    /// <summary>
    /// The modal currently mounted by Show; the blocker predicate reads it, and RemoveSelf clears
    /// it only if it still points at that instance.
    /// </summary>
    private static EasterEggModal? _live;
    /// <summary>
    /// Process-wide flag so the blocker predicate is registered with PopupTrafficController once,
    /// not on every Show.
    /// </summary>
    private static bool _blockerRegistered;

    // Time (ms) at which the card has settled; content choreography keys off it.
    private int _landedAtMs = 420;

    /// Mount a discovery modal over <paramref name="parent"/>.
    public static void Show(Panel parent, EasterEggDef def, bool alreadyFound = false)
    {
        // A null parent or definition makes Show do nothing: no turn is requested and no blocker
        // is registered.
        if (parent == null || def == null) return;
        // Registered before the turn request so the blocker predicate exists before any modal can
        // be mounted.
        EnsureBlockerRegistered();
        EasterEggModal? granted = null;
        // The first lambda is the work to run when the turn is granted; the second reports whether
        // the granted modal is still visible, and stays false if construction failed and granted
        // is null.
        PopupTrafficController.RequestTurn(
            TurnId,
            () =>
            {
                // Construction or adding the child may throw; the catch clears granted and gives
                // the turn back so it is not left held by a modal that never appeared.
                try
                {
                    granted = new EasterEggModal(def, alreadyFound) { _host = parent };
                    _live = granted;
                    parent.Children.Add(granted);
                }
                catch
                {
                    granted = null;
                    PopupTrafficController.ReleaseTurn(TurnId);
                }
            },
            () => granted != null && granted.IsVisible);
    }

    /// <summary>
    /// One-time registration of a predicate that is true while the static live modal exists and is
    /// visible.
    /// </summary>
    private static void EnsureBlockerRegistered()
    {
        // The flag is set before the registration call, so an exception during registration does
        // not lead to a retry on a later Show.
        if (_blockerRegistered) return;
        _blockerRegistered = true;
        PopupTrafficController.RegisterBlocker("EasterEggModal",
            () => _live != null && _live.IsVisible);
    }

    public EasterEggModal(EasterEggDef def, bool alreadyFound)
    {
        InitializeComponent();
        _def = def;
        _alreadyFound = alreadyFound;
        Loaded += OnLoaded;
        // Hooks RepaintLocalizedText to language changes for this control, so the header and badge
        // texts follow a switch of language while the card is open.
        LocalizationRefresh.OnLanguageChanged(this, RepaintLocalizedText);
    }

    /// <summary>
    /// The steps run in a fixed order: PopulateContent, through ApplyHeroArt, sets hero visibility
    /// and card width, which the entrance, choreography and sheen read. A throw in any step skips
    /// the steps after it.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        try
        {
            ApplySkin();
            PopulateContent();
            BuildSpecial();
            PlayEntrance();
        }
        catch { /* cosmetic — never let a visual glitch crash the window */ }
    }

    /// Per-style palette: border + accent + close-button, with the close
    /// button's foreground computed for legibility against that background.
    private void ApplySkin()
    {
        string accentHex, bgHex, fontFamily;
        string? bodyOverride = null, titleOverride = null;

        // Each style sets the accent, background and font family; only Bsod and Terminal override
        // the text colours, and any style not listed falls back to the same values as WowOk.
        switch (_def.Style)
        {
            case EggModalStyle.Nes:      // Nintendo-red pixel card
                accentHex = "#E4000F"; bgHex = "#0A0A16"; fontFamily = "Segoe UI"; break;
            case EggModalStyle.Doom:     // Hell red + stone dark
                accentHex = "#B71C1C"; bgHex = "#0B0403"; fontFamily = "Consolas"; break;
            case EggModalStyle.Dos:      // Amber phosphor on black
                accentHex = "#FFB000"; bgHex = "#000000"; fontFamily = "Consolas"; break;
            case EggModalStyle.Bsod:     // Windows error blue
                accentHex = "#DCE2FF"; bgHex = "#0A38C4";
                fontFamily = "Consolas"; bodyOverride = "#E8ECFF"; titleOverride = "#FFFFFF"; break;
            case EggModalStyle.Genesis:  // Sega blue + black
                accentHex = "#1565C0"; bgHex = "#06101E"; fontFamily = "Segoe UI"; break;
            case EggModalStyle.Arcade:   // CRT green on near-black
                accentHex = "#00C853"; bgHex = "#04120A"; fontFamily = "Segoe UI"; break;
            case EggModalStyle.Windows:  // 3.1-era teal utility dialog
                accentHex = "#0A9E9E"; bgHex = "#0A0A0A"; fontFamily = "Tahoma"; break;
            case EggModalStyle.Terminal: // matrix green
                accentHex = "#33FF66"; bgHex = "#020602";
                fontFamily = "Consolas"; bodyOverride = "#8CFFA8"; break;
            case EggModalStyle.PowerOn:  // cool power-on flash
                accentHex = "#66E0FF"; bgHex = "#04040A"; fontFamily = "Segoe UI"; break;
            case EggModalStyle.WowOk:    // brand green
                accentHex = "#00C853"; bgHex = "#0A0A0A"; fontFamily = "Segoe UI"; break;
            case EggModalStyle.Quest:    // antique gold parchment
                accentHex = "#C9A227"; bgHex = "#12100A"; fontFamily = "Segoe UI"; break;
            case EggModalStyle.Master:   // cinema gold on black
                accentHex = "#FFD54A"; bgHex = "#0A0A0A"; fontFamily = "Segoe UI"; break;
            default:
                accentHex = "#00C853"; bgHex = "#0A0A0A"; fontFamily = "Segoe UI"; break;
        }

        // The accent colour drives the border, accent bar, dismiss button and halo; accentFg is
        // picked by ContrastText so button text stays readable on that accent.
        var accent = Hex(accentHex);
        var accentBrush = new SolidColorBrush(accent);
        var accentFg    = new SolidColorBrush(ContrastText(accent));

        CardBorder.Background  = new SolidColorBrush(Hex(bgHex));
        CardBorder.BorderBrush = accentBrush;
        AccentBar.Background   = accentBrush;
        HeaderText.Foreground  = accentFg;
        HeaderText.FontFamily  = new FontFamily(fontFamily);
        TitleText.FontFamily   = new FontFamily(fontFamily);
        BodyText.FontFamily    = new FontFamily(fontFamily);
        DismissButton.Background = accentBrush;
        DismissButton.Foreground = accentFg;
        DismissButton.FontFamily = new FontFamily(fontFamily);

        // The overrides are applied after the shared setup so they win over whatever foregrounds
        // the XAML gives the title and body.
        if (titleOverride != null) TitleText.Foreground = new SolidColorBrush(Hex(titleOverride));
        if (bodyOverride  != null) BodyText.Foreground  = new SolidColorBrush(Hex(bodyOverride));

        // Soft accent halo behind the card.
        HaloInner.Color = Color.FromArgb(0x55, accent.R, accent.G, accent.B);
        // The close glyph uses the same contrast colour as the dismiss button text.
        CloseXButton.Foreground = accentFg;

        // Green skins get a light-to-deep green top-to-bottom band.
        if (accentHex == "#00C853")
        {
            // The comparison is on the hex string, so the gradient applies to every style whose
            // accent is that exact green: Arcade, WowOk and the default case.
            var grad = new LinearGradientBrush
            {
                StartPoint = new Point(0.0, 0.0),
                EndPoint   = new Point(0.0, 1.0),
            };
            grad.GradientStops.Add(new GradientStop(Hex("#69F0AE"), 0.0));   // light green
            // Two stops at offset 0.5 make a hard colour step at the middle instead of a smooth
            // blend.
            grad.GradientStops.Add(new GradientStop(Hex("#00C853"), 0.5));
            grad.GradientStops.Add(new GradientStop(Hex("#00A344"), 0.5));
            grad.GradientStops.Add(new GradientStop(Hex("#0A7A34"), 1.0));   // deep green
            // Frozen because this one brush instance is shared by three elements and never changed
            // afterwards.
            grad.Freeze();
            CardBorder.BorderBrush   = grad;
            AccentBar.Background     = grad;
            DismissButton.Background = grad;
        }
    }

    private void PopulateContent()
    {
        // Header text is a fixed framing line.
        HeaderText.Text = _def.Style switch
        {
            EggModalStyle.Master => Tr("EasterEgg_Header_Master"),
            EggModalStyle.Quest  => Tr("EasterEgg_Header_Quest"),
            _                    => Tr("EasterEgg_Header_Secret"),
        };

        // Brand logo when one exists — fallback to the text icon otherwise,
        // so the modal never has a dead icon slot.
        FrameworkElement? brand = EggBrandLogos.TryBuild(_def.Key);
        // Hero art, applied later by ApplyHeroArt, collapses whichever of the brand box or icon
        // text is chosen here, so this choice only shows for eggs without hero art.
        if (brand != null)
        {
            // The Mario family gets a bigger stage.
            bool bigHero = _def.Key is "EGG_MARIO" or "EGG_SUPERMARIO"
                                      or "EGG_LUIGI" or "EGG_BOWSER";
            // A height of 162 is used for the four listed keys, 66 for every other key that has a
            // brand logo.
            BrandLogoBox.Height = bigHero ? 162 : 66;
            BrandLogoBox.Child = brand;
            BrandLogoBox.Visibility = Visibility.Visible;
            IconText.Visibility = Visibility.Collapsed;
        }
        else
        {
            IconText.Text = _def.Icon;
            IconText.Visibility = Visibility.Visible;
            BrandLogoBox.Visibility = Visibility.Collapsed;
        }
        // The title comes straight from the definition and is not passed through Tr, so
        // RepaintLocalizedText leaves it unchanged.
        TitleText.Text = _def.ModalTitle;

        // Hero art stage above the title, for the eggs that have one.
        ApplyHeroArt();

        // Embedded newlines render as real line breaks — XAML whitespace
        // normalization would collapse a bare "\n" into a space.
        BodyText.Inlines.Clear();
        // A null body becomes one empty run. Example: "A\nB" splits into two pieces and yields Run
        // "A", LineBreak, Run "B"; the break is skipped after the last piece so no trailing blank
        // line appears.
        string[] bodyLines = (_def.ModalBody ?? string.Empty).Split('\n');
        for (int i = 0; i < bodyLines.Length; i++)
        {
            BodyText.Inlines.Add(new Run(bodyLines[i]));
            if (i < bodyLines.Length - 1) BodyText.Inlines.Add(new LineBreak());
        }

        RewardText.Inlines.Clear();
        // The already-found case is checked first, so a previously found egg shows the claimed
        // text even if its reward values are zero.
        if (_alreadyFound)
        {
            AlreadyFoundBadge.Visibility = Visibility.Visible;
            AlreadyFoundText.Text = Tr("ALREADY FOUND");
            RewardText.Inlines.Add(new Run(Tr("ALREADY CLAIMED"))
            {
                Foreground = new SolidColorBrush(Hex("#8A8A8A")),
            });
        }
        else if (_def.Cr <= 0 && _def.Gs <= 0 && _def.Xp <= 0)
        {
            // With no positive reward in any currency, the reward line is hidden instead of
            // showing "+0" amounts.
            RewardText.Visibility = Visibility.Collapsed;
        }
        else
        {
            // Inline runs so CR/GS/XP show as separate colored chunks.
            RewardText.Inlines.Add(new Run($"+{_def.Cr} CR")
                { Foreground = new SolidColorBrush(Hex("#00C853")) });
            // The four-space runs separate the chunks. Once any amount is positive all three are
            // shown, so e.g. Cr=50, Gs=0, Xp=10 reads "+50 CR    +0 GS    +10 XP".
            RewardText.Inlines.Add(new Run("    "));
            RewardText.Inlines.Add(new Run($"+{_def.Gs} GS")
                { Foreground = new SolidColorBrush(Hex("#FFD54A")) });
            RewardText.Inlines.Add(new Run("    "));
            RewardText.Inlines.Add(new Run($"+{_def.Xp} XP")
                { Foreground = new SolidColorBrush(Hex("#4FC3F7")) });
        }

        // The dismiss label is taken from the definition as is, without Tr.
        DismissButton.Content = _def.ModalDismiss;
    }

    /// Re-paint language-driven strings without touching the animations.
    /// Fires once per language change on the live modal.
    private void RepaintLocalizedText()
    {
        try
        {
            // Same header choice as PopulateContent; keep the two switches in step when adding a
            // style-specific header.
            HeaderText.Text = _def.Style switch
            {
                EggModalStyle.Master => Tr("EasterEgg_Header_Master"),
                EggModalStyle.Quest  => Tr("EasterEgg_Header_Quest"),
                _                    => Tr("EasterEgg_Header_Secret"),
            };

            // Only the claimed texts are localized; the "+n CR/GS/XP" runs of a fresh find are not
            // rebuilt here.
            if (_alreadyFound)
            {
                AlreadyFoundText.Text = Tr("ALREADY FOUND");
                RewardText.Inlines.Clear();
                RewardText.Inlines.Add(new Run(Tr("ALREADY CLAIMED"))
                {
                    Foreground = new SolidColorBrush(Hex("#8A8A8A")),
                });
            }
        }
        catch { /* cosmetic */ }
    }

    /// Hero artwork for the few eggs that have one.
    private static string? HeroArtFor(string key) => key switch
    {
        "EGG_TIME_TRAVELER"             => "pack://application:,,,/img/88mph.png",
        // Sibling eggs share one logo so they read as one family.
        "EGG_IDDQD" or "EGG_IDKFA"      => "pack://application:,,,/img/doomlogo.png",
        "EGG_BILLGATES"                 => "pack://application:,,,/img/msdos.png" ,
        _ => null,
    };

    /// Hero art stage above the icon/title stack. It sits in the layout,
    /// so it can never cover text.
    private void ApplyHeroArt()
    {
        try
        {
            // Keys without an entry in HeroArtFor return early and leave the icon or brand slot
            // from PopulateContent in place.
            string? uri = HeroArtFor(_def.Key);
            if (uri == null) return;
            // A null image also returns early, leaving the hero slot hidden and the layout
            // unchanged.
            var img = GatedBitmap.FromUri(uri, 720);
            if (img == null) return;
            HeroImage.Source = img;
            HeroImage.Visibility = Visibility.Visible;
            // Dos keeps its card width and only sizes the image. The other styles widen the card
            // to 620, which ArtDrivesThrough and Sheen later read as the card width.
            if (_def.Style == EggModalStyle.Dos)
            {
                // The MS-DOS card stays narrow and shows the logo smaller.
                HeroImage.Width = 200;
                HeroImage.MaxHeight = 210;
            }
            else
            {
                CardBorder.Width = 620;
                if (_def.Style == EggModalStyle.Doom)
                {
                    HeroImage.Width = 540;
                    HeroImage.MaxHeight = 290;
                }
                else
                {
                    HeroImage.Width = 560;
                    HeroImage.MaxHeight = 330;
                }
            }
            // Hero art is its own stage — hide the emoji/brand slot.
            IconText.Visibility = Visibility.Collapsed;
            BrandLogoBox.Visibility = Visibility.Collapsed;
            // Even side gutters for the text stack under the art.
            IdentityStack.Margin = new Thickness(24, 12, 24, 6);
        }
        catch (Exception ex)
        {
            // On failure the art is hidden and logged, but any widening or collapsing already done
            // before the throw stays in effect.
            CrashLogger.Breadcrumb($"EasterEgg hero art (suppressed): {ex.Message}");
            HeroImage.Visibility = Visibility.Collapsed;
        }
    }

    // ===================================================================
    // Entrance
    // ===================================================================

    private void PlayEntrance()
    {
        // If building the entrance throws, the catch sets the animated elements to their resting
        // opacities so the card and its content are still visible without motion.
        try
        {
            BuildAndPlayEntrance();
        }
        catch (Exception ex)
        {
            CrashLogger.Breadcrumb($"EasterEgg entrance (suppressed): {ex.Message}");
            try
            {
                // The halo rests at 0.72, matching where HaloBloom ends, rather than at full
                // opacity.
                CardBorder.Opacity = 1;
                CardHalo.Opacity = 0.72;
                IdentityStack.Opacity = 1;
                BodyText.Opacity = 1;
                RewardText.Opacity = 1;
                DismissButton.Opacity = 1;
                if (HeroImage.Visibility == Visibility.Visible) HeroImage.Opacity = 1;
            }
            catch { }
        }
    }

    private void BuildAndPlayEntrance()
    {
        // The storyboard is passed along to every helper, but each animation is started by Attach
        // directly on its target.
        var sb = new Storyboard();
        // Every Enter method sets _landedAtMs, so it must run before the three calls below that
        // read it.
        switch (_def.Style)
        {
            case EggModalStyle.Nes:      EnterStamp(sb); break;
            case EggModalStyle.Doom:     EnterSlam(sb); break;
            case EggModalStyle.Dos:      EnterScanlineOpen(sb, null); break;
            case EggModalStyle.Bsod:     EnterCrash(sb); break;
            case EggModalStyle.Genesis:  EnterSlideIn(sb, -760); break;
            case EggModalStyle.Arcade:   EnterDriveIn(sb); break;
            case EggModalStyle.Windows:  EnterUnfold(sb); break;
            case EggModalStyle.Terminal: EnterScanlineOpen(sb, Colors.LimeGreen); break;
            case EggModalStyle.PowerOn:  EnterPowerOn(sb); break;
            case EggModalStyle.WowOk:    EnterRubberBand(sb); break;
            case EggModalStyle.Quest:    EnterUnfurl(sb); break;
            case EggModalStyle.Master:   EnterDescend(sb); break;
            default:                     EnterStamp(sb); break;
        }
        // Choreography and stagger key off the landing time that the chosen entrance has just set.
        ChoreographContent(sb);
        StaggerContent(sb);
        HaloBloom(sb);
    }

    /// Hero art and the identity stack get their own per-style motion,
    /// timed against the moment the card lands.
    private void ChoreographContent(Storyboard sb)
    {
        try
        {
            // Read here because ApplyHeroArt has already decided visibility; with no art, an
            // Arcade, Doom or Dos egg falls through to the plain per-style switch below.
            bool hasArt = HeroImage.Visibility == Visibility.Visible;
            // Offsets below are relative to landing. Example: Master lands at 820, so its identity
            // stack starts at 820 - 300 = 520 ms; Bsod lands at 300 and starts at 180.
            int landed = _landedAtMs;

            // Arcade art drives across the card; the identity rises 90 ms after landing, and no
            // ArtSettles runs because this branch returns.
            if (hasArt && _def.Style == EggModalStyle.Arcade)
            {
                ArtDrivesThrough(sb, landed);
                IdentityRises(sb, landed + 90);
                return;
            }
            // Doom art: with a landing at 430 the art flicker starts at 430 and the identity
            // charges in at 690.
            if (hasArt && _def.Style == EggModalStyle.Doom)
            {
                ArtHaunts(sb, landed);
                IdentityChargesIn(sb, landed + 260, 460);
                return;
            }
            // Dos art starts 120 ms before landing, so it is already printing while the card
            // finishes opening.
            if (hasArt && _def.Style == EggModalStyle.Dos)
            {
                ArtPrintsIn(sb, landed - 120);
                IdentityPrintsItself(sb, landed + 70);
                return;
            }

            // Styles with their own art branch above only reach this switch when they have no hero
            // art.
            switch (_def.Style)
            {
                case EggModalStyle.Nes:      IdentitySlamsDown(sb, landed - 60); break;
                case EggModalStyle.Doom:     IdentityChargesIn(sb, landed - 30, 460); break;
                case EggModalStyle.Genesis:  IdentityChargesIn(sb, landed - 120, 460); break;
                case EggModalStyle.Dos:      IdentityPrintsItself(sb, landed - 40); break;
                case EggModalStyle.Terminal: IdentityPrintsItself(sb, landed - 40); break;
                case EggModalStyle.Bsod:     IdentityGlitchesIn(sb, landed - 120); break;
                case EggModalStyle.Windows:  IdentityUnfoldsFromCorner(sb, landed - 60); break;
                case EggModalStyle.PowerOn:  IdentityBlooms(sb, landed - 140); break;
                case EggModalStyle.WowOk:    IdentityWobbles(sb, landed - 180); break;
                case EggModalStyle.Quest:    IdentityRisesAndTurns(sb, landed - 240); break;
                case EggModalStyle.Master:   IdentityDescends(sb, landed - 300); break;
                default:                     IdentityRises(sb, landed - 60); break;
            }
            // Art that had no style-specific motion above gets a generic fade and scale-up
            // starting 60 ms before landing.
            if (hasArt) ArtSettles(sb, landed - 60);
        }
        catch (Exception ex)
        {
            // Falls back to full opacity for the identity stack and any visible art so a failed
            // choreography never leaves content invisible.
            CrashLogger.Breadcrumb($"EasterEgg choreography (suppressed): {ex.Message}");
            try
            {
                IdentityStack.Opacity = 1;
                if (HeroImage.Visibility == Visibility.Visible) HeroImage.Opacity = 1;
            }
            catch { }
        }
    }

    /// The art races in from the left, holds, then races out to the right
    /// and is collapsed once it has left the card.
    private void ArtDrivesThrough(Storyboard sb, int at)
    {
        // Width may be unset (NaN), and NaN > 0 is false, so the fallbacks apply; 620 and 560
        // match the sizes ApplyHeroArt sets for non-Dos art.
        double cardWidth = CardBorder.Width > 0 ? CardBorder.Width : 620;
        double artWidth = HeroImage.Width > 0 ? HeroImage.Width : 560;
        // Half the summed widths plus a margin puts the art fully past the card edge. Example:
        // (620 + 560) / 2 + 60 = 650.
        double offscreen = (cardWidth + artWidth) / 2 + 60;
        // Phases: arrive 560 ms after start, hold 2000 ms, exit over 300 ms. With Arcade's landing
        // of 700: arrived 1260, leaving 3260, gone 3560.
        int arrived = at + 560;
        int leaving = arrived + 2000;
        int gone = leaving + 300;

        // Fires 30 ms after the exit ends (3590 ms in the example) and collapses the art so it no
        // longer takes layout space; it stops itself after one tick.
        var clear = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(gone + 30) };
        clear.Tick += (_, _) =>
        {
            clear.Stop();
            try { HeroImage.Visibility = Visibility.Collapsed; } catch { }
        };
        clear.Start();

        // The first two discrete frames hold the art off to the left from time zero until the
        // start, so it never appears at its resting spot before the drive.
        var moveX = new DoubleAnimationUsingKeyFrames
        {
            KeyFrames =
            {
                new DiscreteDoubleKeyFrame(-offscreen, K(0)),
                new DiscreteDoubleKeyFrame(-offscreen, K(at)),
                new EasingDoubleKeyFrame(0, K(arrived), new PowerEase { EasingMode = EasingMode.EaseOut, Power = 4 }),
                new LinearDoubleKeyFrame(0, K(leaving)),
                new EasingDoubleKeyFrame(offscreen, K(gone), new PowerEase { EasingMode = EasingMode.EaseIn, Power = 5 }),
            },
        };
        Attach(sb, moveX, HeroMove, TranslateTransform.XProperty);

        // Opacity jumps to 1 at the start and back to 0 just after the exit, with no fade.
        var opacity = new DoubleAnimationUsingKeyFrames
        {
            KeyFrames =
            {
                new DiscreteDoubleKeyFrame(0, K(0)),
                new DiscreteDoubleKeyFrame(1, K(at)),
                new DiscreteDoubleKeyFrame(0, K(gone + 10)),
            },
        };
        Attach(sb, opacity, HeroImage, OpacityProperty);

        // Horizontal stretch and the vertical squash below mirror the motion: stretched while
        // moving, 1:1 while held, stretched harder on the way out.
        var stretchX = new DoubleAnimationUsingKeyFrames
        {
            KeyFrames =
            {
                new DiscreteDoubleKeyFrame(1.16, K(0)),
                new DiscreteDoubleKeyFrame(1.16, K(at)),
                new EasingDoubleKeyFrame(1, K(arrived), new PowerEase { EasingMode = EasingMode.EaseOut, Power = 4 }),
                new LinearDoubleKeyFrame(1, K(leaving)),
                new EasingDoubleKeyFrame(1.22, K(gone), new PowerEase { EasingMode = EasingMode.EaseIn, Power = 4 }),
            },
        };
        Attach(sb, stretchX, HeroScale, ScaleTransform.ScaleXProperty);

        var stretchY = new DoubleAnimationUsingKeyFrames
        {
            KeyFrames =
            {
                new DiscreteDoubleKeyFrame(0.9, K(0)),
                new DiscreteDoubleKeyFrame(0.9, K(at)),
                new EasingDoubleKeyFrame(1, K(arrived), new PowerEase { EasingMode = EasingMode.EaseOut, Power = 4 }),
                new LinearDoubleKeyFrame(1, K(leaving)),
                new EasingDoubleKeyFrame(0.88, K(gone), new PowerEase { EasingMode = EasingMode.EaseIn, Power = 4 }),
            },
        };
        Attach(sb, stretchY, HeroScale, ScaleTransform.ScaleYProperty);
    }

    /// The art flickers in with a shudder, then breathes and sways forever.
    private void ArtHaunts(Storyboard sb, int at)
    {
        // Discrete frames give hard opacity jumps rather than a smooth fade, ending at full
        // opacity 430 ms after the start.
        var flicker = new DoubleAnimationUsingKeyFrames
        {
            KeyFrames =
            {
                new DiscreteDoubleKeyFrame(0, K(0)),
                new DiscreteDoubleKeyFrame(0.55, K(at)),
                new DiscreteDoubleKeyFrame(0, K(at + 40)),
                new DiscreteDoubleKeyFrame(0.3, K(at + 95)),
                new DiscreteDoubleKeyFrame(0, K(at + 120)),
                new DiscreteDoubleKeyFrame(0.85, K(at + 205)),
                new DiscreteDoubleKeyFrame(0.12, K(at + 240)),
                new DiscreteDoubleKeyFrame(1, K(at + 330)),
                new DiscreteDoubleKeyFrame(0.42, K(at + 380)),
                new DiscreteDoubleKeyFrame(1, K(at + 430)),
            },
        };
        Attach(sb, flicker, HeroImage, OpacityProperty);

        // Shake amplitude shrinks on each step (-22, 17, -9, 6, -3) and eases to zero at 470 ms.
        var shakeX = new DoubleAnimationUsingKeyFrames
        {
            KeyFrames =
            {
                new DiscreteDoubleKeyFrame(-22, K(0)),
                new DiscreteDoubleKeyFrame(-22, K(at)),
                new DiscreteDoubleKeyFrame(17, K(at + 95)),
                new DiscreteDoubleKeyFrame(-9, K(at + 205)),
                new DiscreteDoubleKeyFrame(6, K(at + 330)),
                new DiscreteDoubleKeyFrame(-3, K(at + 380)),
                new EasingDoubleKeyFrame(0, K(at + 470), new CubicEase { EasingMode = EasingMode.EaseOut }),
            },
        };
        Attach(sb, shakeX, HeroMove, TranslateTransform.XProperty);

        var shakeY = new DoubleAnimationUsingKeyFrames
        {
            KeyFrames =
            {
                new DiscreteDoubleKeyFrame(0, K(0)),
                new DiscreteDoubleKeyFrame(9, K(at + 95)),
                new DiscreteDoubleKeyFrame(-7, K(at + 205)),
                new DiscreteDoubleKeyFrame(4, K(at + 330)),
                new EasingDoubleKeyFrame(0, K(at + 470), new CubicEase { EasingMode = EasingMode.EaseOut }),
            },
        };
        Attach(sb, shakeY, HeroMove, TranslateTransform.YProperty);

        // Zoom starts at 1.42 and steps down to 1 at 480 ms; a copy drives ScaleY so both axes
        // match.
        var zoom = new DoubleAnimationUsingKeyFrames
        {
            KeyFrames =
            {
                new DiscreteDoubleKeyFrame(1.42, K(0)),
                new DiscreteDoubleKeyFrame(1.42, K(at)),
                new DiscreteDoubleKeyFrame(1.26, K(at + 95)),
                new DiscreteDoubleKeyFrame(1.31, K(at + 205)),
                new DiscreteDoubleKeyFrame(1.09, K(at + 330)),
                new EasingDoubleKeyFrame(1, K(at + 480), new CubicEase { EasingMode = EasingMode.EaseOut }),
            },
        };
        Attach(sb, zoom, HeroScale, ScaleTransform.ScaleXProperty);
        Attach(sb, zoom.Clone(), HeroScale, ScaleTransform.ScaleYProperty);

        // Tilt alternates sign with shrinking angle and eases to 0 at 480 ms, in time with the
        // zoom.
        var tilt = new DoubleAnimationUsingKeyFrames
        {
            KeyFrames =
            {
                new DiscreteDoubleKeyFrame(-6.5, K(0)),
                new DiscreteDoubleKeyFrame(-6.5, K(at)),
                new DiscreteDoubleKeyFrame(4.2, K(at + 95)),
                new DiscreteDoubleKeyFrame(-2.4, K(at + 205)),
                new DiscreteDoubleKeyFrame(1.3, K(at + 330)),
                new EasingDoubleKeyFrame(0, K(at + 480), new CubicEase { EasingMode = EasingMode.EaseOut }),
            },
        };
        Attach(sb, tilt, HeroRotate, RotateTransform.AngleProperty);

        // Fires 500 ms after the start, just after the zoom and tilt have ended, then starts
        // endless breathing and swaying on the same scale and rotation properties.
        var haunt = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(at + 500) };
        haunt.Tick += (_, _) =>
        {
            haunt.Stop();
            try
            {
                // Breathing scales between 1 and 1.045 over 2.3 s each way; sway rotates between
                // -1.1 and 1.1 degrees over 3.1 s each way. Both repeat until the control is
                // removed.
                var breathe = new DoubleAnimation(1, 1.045, TimeSpan.FromMilliseconds(2300))
                {
                    AutoReverse = true,
                    RepeatBehavior = RepeatBehavior.Forever,
                    EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut },
                };
                HeroScale.BeginAnimation(ScaleTransform.ScaleXProperty, breathe);
                HeroScale.BeginAnimation(ScaleTransform.ScaleYProperty, breathe.Clone());

                var sway = new DoubleAnimation(-1.1, 1.1, TimeSpan.FromMilliseconds(3100))
                {
                    AutoReverse = true,
                    RepeatBehavior = RepeatBehavior.Forever,
                    EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut },
                };
                HeroRotate.BeginAnimation(RotateTransform.AngleProperty, sway);
            }
            catch { }
        };
        haunt.Start();
    }

    /// The art flickers on like a CRT and opens out from a thin line.
    private void ArtPrintsIn(Storyboard sb, int at)
    {
        // Opacity steps 0.45, 0.18, 0.8, then 1 at 190 ms, while the scales below open the art
        // from a near-flat line.
        var flicker = new DoubleAnimationUsingKeyFrames
        {
            KeyFrames =
            {
                new DiscreteDoubleKeyFrame(0, K(0)),
                new DiscreteDoubleKeyFrame(0.45, K(at)),
                new DiscreteDoubleKeyFrame(0.18, K(at + 60)),
                new DiscreteDoubleKeyFrame(0.8, K(at + 120)),
                new DiscreteDoubleKeyFrame(1, K(at + 190)),
            },
        };
        Attach(sb, flicker, HeroImage, OpacityProperty);

        // ScaleY holds at 0.04 until the start and reaches 1 at 280 ms; ScaleX opens from 0.72
        // faster, by 200 ms.
        var openY = new DoubleAnimationUsingKeyFrames
        {
            KeyFrames =
            {
                new DiscreteDoubleKeyFrame(0.04, K(0)),
                new DiscreteDoubleKeyFrame(0.04, K(at)),
                new EasingDoubleKeyFrame(1, K(at + 280), new CubicEase { EasingMode = EasingMode.EaseOut }),
            },
        };
        Attach(sb, openY, HeroScale, ScaleTransform.ScaleYProperty);

        var openX = new DoubleAnimationUsingKeyFrames
        {
            KeyFrames =
            {
                new DiscreteDoubleKeyFrame(0.72, K(0)),
                new DiscreteDoubleKeyFrame(0.72, K(at)),
                new EasingDoubleKeyFrame(1, K(at + 200), new CubicEase { EasingMode = EasingMode.EaseOut }),
            },
        };
        Attach(sb, openX, HeroScale, ScaleTransform.ScaleXProperty);
    }

    private void ArtSettles(Storyboard sb, int at)
    {
        // Generic art entrance used whenever no art-specific branch matched: 300 ms fade and a 480
        // ms scale from 0.86 with slight overshoot.
        Fade(sb, HeroImage, 0, 1, 300, at, new CubicEase { EasingMode = EasingMode.EaseOut });
        AnimateDouble(sb, HeroScale, ScaleTransform.ScaleXProperty, 0.86, 1, 480, at,
            new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.5 });
        AnimateDouble(sb, HeroScale, ScaleTransform.ScaleYProperty, 0.86, 1, 480, at,
            new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.5 });
    }

    private void IdentitySlamsDown(Storyboard sb, int at)
    {
        // A short 120 ms fade, so the stack is visible almost as soon as it starts dropping.
        Fade(sb, IdentityStack, 0, 1, 120, at, new CubicEase { EasingMode = EasingMode.EaseOut });

        // Drops from 104 px above to its place in 240 ms, rebounds 9 px up, and settles at 430 ms.
        var drop = new DoubleAnimationUsingKeyFrames
        {
            KeyFrames =
            {
                new DiscreteDoubleKeyFrame(-104, K(0)),
                new DiscreteDoubleKeyFrame(-104, K(at)),
                new EasingDoubleKeyFrame(0, K(at + 240), new PowerEase { EasingMode = EasingMode.EaseIn, Power = 3 }),
                new EasingDoubleKeyFrame(-9, K(at + 330), new CubicEase { EasingMode = EasingMode.EaseOut }),
                new EasingDoubleKeyFrame(0, K(at + 430), new CubicEase { EasingMode = EasingMode.EaseInOut }),
            },
        };
        Attach(sb, drop, IdentityMove, TranslateTransform.YProperty);

        // Squash starts at the moment of impact (240 ms): wider on X and shorter on Y, then
        // springs back to 1 by 440 ms.
        var squashX = new DoubleAnimationUsingKeyFrames
        {
            KeyFrames =
            {
                new DiscreteDoubleKeyFrame(1, K(0)),
                new DiscreteDoubleKeyFrame(1, K(at + 240)),
                new EasingDoubleKeyFrame(1.18, K(at + 300), new CubicEase { EasingMode = EasingMode.EaseOut }),
                new EasingDoubleKeyFrame(1, K(at + 440), new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.8 }),
            },
        };
        Attach(sb, squashX, IdentityScale, ScaleTransform.ScaleXProperty);

        var squashY = new DoubleAnimationUsingKeyFrames
        {
            KeyFrames =
            {
                new DiscreteDoubleKeyFrame(1, K(0)),
                new DiscreteDoubleKeyFrame(1, K(at + 240)),
                new EasingDoubleKeyFrame(0.8, K(at + 300), new CubicEase { EasingMode = EasingMode.EaseOut }),
                new EasingDoubleKeyFrame(1, K(at + 440), new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.8 }),
            },
        };
        Attach(sb, squashY, IdentityScale, ScaleTransform.ScaleYProperty);
    }

    private void IdentityChargesIn(Storyboard sb, int at, double fromX)
    {
        // Reused by Doom and Genesis with fromX 460, so the stack always comes in from the right.
        Fade(sb, IdentityStack, 0, 1, 150, at, new CubicEase { EasingMode = EasingMode.EaseOut });

        // Overshoots past the rest position by 4.5% of the distance before settling. Example:
        // fromX 460 overshoots to -20.7 at 340 ms, then 0 at 500 ms.
        var charge = new DoubleAnimationUsingKeyFrames
        {
            KeyFrames =
            {
                new DiscreteDoubleKeyFrame(fromX, K(0)),
                new DiscreteDoubleKeyFrame(fromX, K(at)),
                new EasingDoubleKeyFrame(-fromX * 0.045, K(at + 340), new PowerEase { EasingMode = EasingMode.EaseOut, Power = 4 }),
                new EasingDoubleKeyFrame(0, K(at + 500), new CubicEase { EasingMode = EasingMode.EaseInOut }),
            },
        };
        Attach(sb, charge, IdentityMove, TranslateTransform.XProperty);

        // The lean follows the entry side: +5 degrees from the right, -5 from the left.
        double lean = fromX > 0 ? 5 : -5;
        var tilt = new DoubleAnimationUsingKeyFrames
        {
            KeyFrames =
            {
                new DiscreteDoubleKeyFrame(lean, K(0)),
                new DiscreteDoubleKeyFrame(lean, K(at)),
                new EasingDoubleKeyFrame(0, K(at + 500), new PowerEase { EasingMode = EasingMode.EaseOut, Power = 3 }),
            },
        };
        Attach(sb, tilt, IdentityRotate, RotateTransform.AngleProperty);

        var stretch = new DoubleAnimationUsingKeyFrames
        {
            KeyFrames =
            {
                new DiscreteDoubleKeyFrame(1.14, K(0)),
                new DiscreteDoubleKeyFrame(1.14, K(at)),
                new EasingDoubleKeyFrame(1, K(at + 420), new PowerEase { EasingMode = EasingMode.EaseOut, Power = 4 }),
            },
        };
        Attach(sb, stretch, IdentityScale, ScaleTransform.ScaleXProperty);
    }

    private void IdentityPrintsItself(Storyboard sb, int at)
    {
        // Opacity flicker with hard steps (0.34, 0, 0.68, 0.24) reaching 1 at 220 ms.
        var flicker = new DoubleAnimationUsingKeyFrames
        {
            KeyFrames =
            {
                new DiscreteDoubleKeyFrame(0, K(0)),
                new DiscreteDoubleKeyFrame(0.34, K(at)),
                new DiscreteDoubleKeyFrame(0, K(at + 55)),
                new DiscreteDoubleKeyFrame(0.68, K(at + 110)),
                new DiscreteDoubleKeyFrame(0.24, K(at + 165)),
                new DiscreteDoubleKeyFrame(1, K(at + 220)),
            },
        };
        Attach(sb, flicker, IdentityStack, OpacityProperty);

        // Opens vertically from 6% height while sliding 46 px from the left, both ending by 300
        // ms.
        var openY = new DoubleAnimationUsingKeyFrames
        {
            KeyFrames =
            {
                new DiscreteDoubleKeyFrame(0.06, K(0)),
                new DiscreteDoubleKeyFrame(0.06, K(at)),
                new EasingDoubleKeyFrame(1, K(at + 260), new CubicEase { EasingMode = EasingMode.EaseOut }),
            },
        };
        Attach(sb, openY, IdentityScale, ScaleTransform.ScaleYProperty);

        var slide = new DoubleAnimationUsingKeyFrames
        {
            KeyFrames =
            {
                new DiscreteDoubleKeyFrame(-46, K(0)),
                new DiscreteDoubleKeyFrame(-46, K(at)),
                new EasingDoubleKeyFrame(0, K(at + 300), new CubicEase { EasingMode = EasingMode.EaseOut }),
            },
        };
        Attach(sb, slide, IdentityMove, TranslateTransform.XProperty);
    }

    private void IdentityGlitchesIn(Storyboard sb, int at)
    {
        // Opacity jumps straight to 1 at the start, then dips twice before holding at 1 from 240
        // ms.
        var flicker = new DoubleAnimationUsingKeyFrames
        {
            KeyFrames =
            {
                new DiscreteDoubleKeyFrame(0, K(0)),
                new DiscreteDoubleKeyFrame(1, K(at)),
                new DiscreteDoubleKeyFrame(0.25, K(at + 70)),
                new DiscreteDoubleKeyFrame(1, K(at + 120)),
                new DiscreteDoubleKeyFrame(0.55, K(at + 190)),
                new DiscreteDoubleKeyFrame(1, K(at + 240)),
            },
        };
        Attach(sb, flicker, IdentityStack, OpacityProperty);

        // Horizontal jolts shrink in size every 60 ms and end at 0 at 240 ms, matching the
        // flicker.
        var jolt = new DoubleAnimationUsingKeyFrames
        {
            KeyFrames =
            {
                new DiscreteDoubleKeyFrame(0, K(0)),
                new DiscreteDoubleKeyFrame(-16, K(at)),
                new DiscreteDoubleKeyFrame(13, K(at + 60)),
                new DiscreteDoubleKeyFrame(-8, K(at + 120)),
                new DiscreteDoubleKeyFrame(5, K(at + 180)),
                new DiscreteDoubleKeyFrame(0, K(at + 240)),
            },
        };
        Attach(sb, jolt, IdentityMove, TranslateTransform.XProperty);

        var warp = new DoubleAnimationUsingKeyFrames
        {
            KeyFrames =
            {
                new DiscreteDoubleKeyFrame(1, K(0)),
                new DiscreteDoubleKeyFrame(1.09, K(at)),
                new DiscreteDoubleKeyFrame(0.94, K(at + 90)),
                new DiscreteDoubleKeyFrame(1.03, K(at + 160)),
                new EasingDoubleKeyFrame(1, K(at + 250), new CubicEase { EasingMode = EasingMode.EaseOut }),
            },
        };
        Attach(sb, warp, IdentityScale, ScaleTransform.ScaleXProperty);
    }

    private void IdentityUnfoldsFromCorner(Storyboard sb, int at)
    {
        // Moves the scale pivot to near the top-left of the stack so it grows from that corner;
        // this change remains after the animation.
        IdentityStack.RenderTransformOrigin = new Point(0.06, 0);
        Fade(sb, IdentityStack, 0, 1, 200, at, new CubicEase { EasingMode = EasingMode.EaseOut });

        var openX = new DoubleAnimationUsingKeyFrames
        {
            KeyFrames =
            {
                new DiscreteDoubleKeyFrame(0.42, K(0)),
                new DiscreteDoubleKeyFrame(0.42, K(at)),
                new EasingDoubleKeyFrame(1, K(at + 300), new CubicEase { EasingMode = EasingMode.EaseOut }),
            },
        };
        Attach(sb, openX, IdentityScale, ScaleTransform.ScaleXProperty);

        var openY = new DoubleAnimationUsingKeyFrames
        {
            KeyFrames =
            {
                new DiscreteDoubleKeyFrame(0.3, K(0)),
                new DiscreteDoubleKeyFrame(0.3, K(at)),
                new EasingDoubleKeyFrame(1, K(at + 420), new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.4 }),
            },
        };
        Attach(sb, openY, IdentityScale, ScaleTransform.ScaleYProperty);
    }

    private void IdentityBlooms(Storyboard sb, int at)
    {
        Fade(sb, IdentityStack, 0, 1, 220, at, new CubicEase { EasingMode = EasingMode.EaseOut });

        // Grows on Y from 24% past full size to 1.12 and back to 1, while X narrows from 1.14, so
        // it reads as a bloom.
        var growY = new DoubleAnimationUsingKeyFrames
        {
            KeyFrames =
            {
                new DiscreteDoubleKeyFrame(0.24, K(0)),
                new DiscreteDoubleKeyFrame(0.24, K(at)),
                new EasingDoubleKeyFrame(1.12, K(at + 320), new CubicEase { EasingMode = EasingMode.EaseOut }),
                new EasingDoubleKeyFrame(1, K(at + 470), new CubicEase { EasingMode = EasingMode.EaseInOut }),
            },
        };
        Attach(sb, growY, IdentityScale, ScaleTransform.ScaleYProperty);

        var narrowX = new DoubleAnimationUsingKeyFrames
        {
            KeyFrames =
            {
                new DiscreteDoubleKeyFrame(1.14, K(0)),
                new DiscreteDoubleKeyFrame(1.14, K(at)),
                new EasingDoubleKeyFrame(1, K(at + 420), new CubicEase { EasingMode = EasingMode.EaseOut }),
            },
        };
        Attach(sb, narrowX, IdentityScale, ScaleTransform.ScaleXProperty);
    }

    private void IdentityWobbles(Storyboard sb, int at)
    {
        Fade(sb, IdentityStack, 0, 1, 180, at, new CubicEase { EasingMode = EasingMode.EaseOut });

        // Uniform rubber-band scale: 0.3, overshoot 1.2, dip 0.92, 1.06, then 1 at 620 ms; a copy
        // drives ScaleY.
        var bounce = new DoubleAnimationUsingKeyFrames
        {
            KeyFrames =
            {
                new DiscreteDoubleKeyFrame(0.3, K(0)),
                new DiscreteDoubleKeyFrame(0.3, K(at)),
                new EasingDoubleKeyFrame(1.2, K(at + 260), new CubicEase { EasingMode = EasingMode.EaseOut }),
                new EasingDoubleKeyFrame(0.92, K(at + 390), new CubicEase { EasingMode = EasingMode.EaseInOut }),
                new EasingDoubleKeyFrame(1.06, K(at + 500), new CubicEase { EasingMode = EasingMode.EaseInOut }),
                new EasingDoubleKeyFrame(1, K(at + 620), new CubicEase { EasingMode = EasingMode.EaseOut }),
            },
        };
        Attach(sb, bounce, IdentityScale, ScaleTransform.ScaleXProperty);
        // Each axis gets its own copy of the keyframe animation.
        Attach(sb, bounce.Clone(), IdentityScale, ScaleTransform.ScaleYProperty);

        var wobble = new DoubleAnimationUsingKeyFrames
        {
            KeyFrames =
            {
                new DiscreteDoubleKeyFrame(-13, K(0)),
                new DiscreteDoubleKeyFrame(-13, K(at)),
                new EasingDoubleKeyFrame(8, K(at + 280), new CubicEase { EasingMode = EasingMode.EaseOut }),
                new EasingDoubleKeyFrame(-4, K(at + 430), new CubicEase { EasingMode = EasingMode.EaseInOut }),
                new EasingDoubleKeyFrame(0, K(at + 620), new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.8 }),
            },
        };
        Attach(sb, wobble, IdentityRotate, RotateTransform.AngleProperty);
    }

    private void IdentityRisesAndTurns(Storyboard sb, int at)
    {
        // The longest fade of the identity set (460 ms), with a slow rise, turn and grow that end
        // between 640 and 720 ms.
        Fade(sb, IdentityStack, 0, 1, 460, at, new CubicEase { EasingMode = EasingMode.EaseOut });

        var rise = new DoubleAnimationUsingKeyFrames
        {
            KeyFrames =
            {
                new DiscreteDoubleKeyFrame(46, K(0)),
                new DiscreteDoubleKeyFrame(46, K(at)),
                new EasingDoubleKeyFrame(0, K(at + 640), new CubicEase { EasingMode = EasingMode.EaseOut }),
            },
        };
        Attach(sb, rise, IdentityMove, TranslateTransform.YProperty);

        var turn = new DoubleAnimationUsingKeyFrames
        {
            KeyFrames =
            {
                new DiscreteDoubleKeyFrame(-4.5, K(0)),
                new DiscreteDoubleKeyFrame(-4.5, K(at)),
                new EasingDoubleKeyFrame(0, K(at + 720), new CubicEase { EasingMode = EasingMode.EaseOut }),
            },
        };
        Attach(sb, turn, IdentityRotate, RotateTransform.AngleProperty);

        var grow = new DoubleAnimationUsingKeyFrames
        {
            KeyFrames =
            {
                new DiscreteDoubleKeyFrame(0.9, K(0)),
                new DiscreteDoubleKeyFrame(0.9, K(at)),
                new EasingDoubleKeyFrame(1, K(at + 640), new CubicEase { EasingMode = EasingMode.EaseOut }),
            },
        };
        Attach(sb, grow, IdentityScale, ScaleTransform.ScaleXProperty);
        Attach(sb, grow.Clone(), IdentityScale, ScaleTransform.ScaleYProperty);
    }

    private void IdentityDescends(Storyboard sb, int at)
    {
        // Slowest identity entrance: a 620 ms fade while descending 58 px and shrinking from 1.34
        // over 860 ms.
        Fade(sb, IdentityStack, 0, 1, 620, at, new CubicEase { EasingMode = EasingMode.EaseOut });

        var descend = new DoubleAnimationUsingKeyFrames
        {
            KeyFrames =
            {
                new DiscreteDoubleKeyFrame(-58, K(0)),
                new DiscreteDoubleKeyFrame(-58, K(at)),
                new EasingDoubleKeyFrame(0, K(at + 860), new CubicEase { EasingMode = EasingMode.EaseOut }),
            },
        };
        Attach(sb, descend, IdentityMove, TranslateTransform.YProperty);

        var shrink = new DoubleAnimationUsingKeyFrames
        {
            KeyFrames =
            {
                new DiscreteDoubleKeyFrame(1.34, K(0)),
                new DiscreteDoubleKeyFrame(1.34, K(at)),
                new EasingDoubleKeyFrame(1, K(at + 860), new CubicEase { EasingMode = EasingMode.EaseOut }),
            },
        };
        Attach(sb, shrink, IdentityScale, ScaleTransform.ScaleXProperty);
        Attach(sb, shrink.Clone(), IdentityScale, ScaleTransform.ScaleYProperty);
    }

    private void IdentityRises(Storyboard sb, int at)
    {
        // Default identity motion: a 300 ms fade and a 28 px rise with slight overshoot.
        Fade(sb, IdentityStack, 0, 1, 300, at, new CubicEase { EasingMode = EasingMode.EaseOut });

        var rise = new DoubleAnimationUsingKeyFrames
        {
            KeyFrames =
            {
                new DiscreteDoubleKeyFrame(28, K(0)),
                new DiscreteDoubleKeyFrame(28, K(at)),
                new EasingDoubleKeyFrame(0, K(at + 420), new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.5 }),
            },
        };
        Attach(sb, rise, IdentityMove, TranslateTransform.YProperty);
    }

    /// Oversized card stamps down, overshoots and settles with a shock.
    private void EnterStamp(Storyboard sb)
    {
        // The card scale settles at 510 ms, so content is timed from 520.
        _landedAtMs = 520;
        Fade(sb, CardBorder, 0, 1, 110, 0, new CubicEase { EasingMode = EasingMode.EaseOut });

        // X and Y start equal at 2.05 but undershoot differently (0.955 against 0.9) and rebound
        // differently, so the card squashes on impact before settling at 1.
        var stampX = new DoubleAnimationUsingKeyFrames
        {
            KeyFrames =
            {
                new DiscreteDoubleKeyFrame(2.05, K(0)),
                new EasingDoubleKeyFrame(1.3, K(180), new CubicEase { EasingMode = EasingMode.EaseIn }),
                new EasingDoubleKeyFrame(0.955, K(300), new PowerEase { EasingMode = EasingMode.EaseIn, Power = 2 }),
                new EasingDoubleKeyFrame(1.035, K(390), new CubicEase { EasingMode = EasingMode.EaseOut }),
                new EasingDoubleKeyFrame(1, K(510), new CubicEase { EasingMode = EasingMode.EaseInOut }),
            },
        };
        Attach(sb, stampX, CardScale, ScaleTransform.ScaleXProperty);

        var stampY = new DoubleAnimationUsingKeyFrames
        {
            KeyFrames =
            {
                new DiscreteDoubleKeyFrame(2.05, K(0)),
                new EasingDoubleKeyFrame(1.3, K(180), new CubicEase { EasingMode = EasingMode.EaseIn }),
                new EasingDoubleKeyFrame(0.9, K(300), new PowerEase { EasingMode = EasingMode.EaseIn, Power = 2 }),
                new EasingDoubleKeyFrame(1.05, K(390), new CubicEase { EasingMode = EasingMode.EaseOut }),
                new EasingDoubleKeyFrame(1, K(510), new CubicEase { EasingMode = EasingMode.EaseInOut }),
            },
        };
        Attach(sb, stampY, CardScale, ScaleTransform.ScaleYProperty);

        // The shake begins at 300 ms, the same moment as the deepest squash.
        Shock(sb, 300, 6, 3);
        Sheen(sb, 430, 700);
    }

    /// Card drops from above and slams into place.
    private void EnterSlam(Storyboard sb)
    {
        // Landing at 430 lines up with the sheen start below.
        _landedAtMs = 430;
        Fade(sb, CardBorder, 0, 1, 60, 0);
        // The card falls 520 px in 360 ms with an accelerating ease, then scales from 1.12 to 1 as
        // the shake starts at 360.
        Move(sb, CardMove, TranslateTransform.YProperty, -520, 0, 360, 0,
            new PowerEase { EasingMode = EasingMode.EaseIn, Power = 3 });
        Scale(sb, 1.12, 1, 220, 360, new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.9 });
        Shock(sb, 360, 9, 4);
        Sheen(sb, 430, 700);
    }

    /// Card opens like a CRT: a thin line widens, then opens vertically.
    private void EnterScanlineOpen(Storyboard sb, Color? flashColor)
    {
        // Shared by Dos (no flash colour) and Terminal (lime flash); with null the flash sheet
        // keeps whatever fill it already has.
        _landedAtMs = 460;
        if (flashColor.HasValue) FlashSheet.Fill = new SolidColorBrush(flashColor.Value);
        Fade(sb, CardBorder, 0, 1, 40, 0);
        AnimateDouble(sb, CardScale, ScaleTransform.ScaleXProperty, 0.15, 1, 190, 0,
            new CubicEase { EasingMode = EasingMode.EaseOut });

        // Height holds at a 1.2% sliver until 150 ms while the width is opening, then opens fully
        // by 480 ms.
        var openY = new DoubleAnimationUsingKeyFrames
        {
            KeyFrames =
            {
                new DiscreteDoubleKeyFrame(0.012, K(0)),
                new DiscreteDoubleKeyFrame(0.012, K(150)),
                new EasingDoubleKeyFrame(1, K(480), new CubicEase { EasingMode = EasingMode.EaseOut }),
            },
        };
        Attach(sb, openY, CardScale, ScaleTransform.ScaleYProperty);

        // The flash starts as the vertical opening begins, peaks at 0.2 opacity 50 ms later and
        // fades out by 520 ms.
        Flash(sb, 150, 0.2, 520);
    }

    /// Card appears instantly with a jitter and skew, like a crash screen.
    private void EnterCrash(Storyboard sb)
    {
        // Appears almost instantly (1 ms fade); the 300 ms landing matches the end of the jitter
        // below.
        _landedAtMs = 300;
        Fade(sb, CardBorder, 0, 1, 1, 0);
        // Four 60 ms beats at 5 px: +5, -5, +5, -5, then back to 0 at 300 ms.
        Jitter(sb, 0, 5, 60, 4);
        Skew(sb, 0, 0.8, 70);
    }

    private void EnterSlideIn(Storyboard sb, double fromX)
    {
        // Used by Genesis with fromX -760, so the card slides in from the left over 460 ms with
        // slight overshoot.
        _landedAtMs = 480;
        Fade(sb, CardBorder, 0, 1, 120, 0);
        Move(sb, CardMove, TranslateTransform.XProperty, fromX, 0, 460, 0,
            new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.55 });
        Scale(sb, 0.94, 1, 460, 0, new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.6 });
        Sheen(sb, 420, 700);
    }

    /// Card races in from the left, skewed, overshoots and brakes.
    private void EnterDriveIn(Storyboard sb)
    {
        // The drive-in ends at 700 ms, which is also the late landing that ArtDrivesThrough keys
        // off.
        _landedAtMs = 700;
        Fade(sb, CardBorder, 0, 1, 130, 0, new CubicEase { EasingMode = EasingMode.EaseOut });

        // Travels 1180 px from the left, overshoots 24 px right at 430 ms, then eases back to 0 at
        // 700; the skew and stretch below follow the same two phases.
        var drive = new DoubleAnimationUsingKeyFrames
        {
            KeyFrames =
            {
                new DiscreteDoubleKeyFrame(-1180, K(0)),
                new EasingDoubleKeyFrame(24, K(430), new PowerEase { EasingMode = EasingMode.EaseOut, Power = 5 }),
                new EasingDoubleKeyFrame(0, K(700), new CubicEase { EasingMode = EasingMode.EaseInOut }),
            },
        };
        Attach(sb, drive, CardMove, TranslateTransform.XProperty);

        var lean = new DoubleAnimationUsingKeyFrames
        {
            KeyFrames =
            {
                new DiscreteDoubleKeyFrame(-9, K(0)),
                new EasingDoubleKeyFrame(-6, K(430), new PowerEase { EasingMode = EasingMode.EaseOut, Power = 5 }),
                new EasingDoubleKeyFrame(0, K(700), new CubicEase { EasingMode = EasingMode.EaseInOut }),
            },
        };
        Attach(sb, lean, CardSkew, SkewTransform.AngleXProperty);

        var stretchX = new DoubleAnimationUsingKeyFrames
        {
            KeyFrames =
            {
                new DiscreteDoubleKeyFrame(1.1, K(0)),
                new EasingDoubleKeyFrame(1.02, K(430), new PowerEase { EasingMode = EasingMode.EaseOut, Power = 5 }),
                new EasingDoubleKeyFrame(1, K(700), new CubicEase { EasingMode = EasingMode.EaseInOut }),
            },
        };
        Attach(sb, stretchX, CardScale, ScaleTransform.ScaleXProperty);

        var stretchY = new DoubleAnimationUsingKeyFrames
        {
            KeyFrames =
            {
                new DiscreteDoubleKeyFrame(0.94, K(0)),
                new EasingDoubleKeyFrame(0.99, K(430), new PowerEase { EasingMode = EasingMode.EaseOut, Power = 5 }),
                new EasingDoubleKeyFrame(1, K(700), new CubicEase { EasingMode = EasingMode.EaseInOut }),
            },
        };
        Attach(sb, stretchY, CardScale, ScaleTransform.ScaleYProperty);

        Sheen(sb, 560, 760);
    }

    /// A light sheen sweeps across the card.
    private void Sheen(Storyboard sb, int atMs, int durMs)
    {
        // Travel covers the card width plus 320, from -260. Example: a 620-wide card sweeps from
        // -260 to 940; an unset width falls back to 440, giving 760.
        double travel = (CardBorder.Width > 0 ? CardBorder.Width : 440) + 320;
        var sweep = new DoubleAnimation(-260, travel, TimeSpan.FromMilliseconds(durMs))
        {
            BeginTime = TimeSpan.FromMilliseconds(atMs),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut },
        };
        Attach(sb, sweep, SheenMove, TranslateTransform.XProperty);

        // A fifth of the duration is spent fading in and out, at least 1 ms. Example: 700 ms gives
        // frames at 0, 140, 560 and 700.
        int edge = Math.Max(1, durMs / 5);
        var glow = new DoubleAnimationUsingKeyFrames
        {
            BeginTime = TimeSpan.FromMilliseconds(atMs),
            KeyFrames =
            {
                new DiscreteDoubleKeyFrame(0, K(0)),
                new EasingDoubleKeyFrame(1, K(edge)),
                new EasingDoubleKeyFrame(1, K(durMs - edge)),
                new EasingDoubleKeyFrame(0, K(durMs)),
            },
        };
        Attach(sb, glow, SheenSheet, OpacityProperty);
    }

    /// Card unfolds from its top-left corner like an old utility dialog.
    private void EnterUnfold(Storyboard sb)
    {
        // The scale grows from about the top-left corner because of the origin set next, which
        // stays set after the animation.
        _landedAtMs = 400;
        CardBorder.RenderTransformOrigin = new Point(0.12, 0.08);
        Fade(sb, CardBorder, 0, 1, 100, 0);
        AnimateDouble(sb, CardScale, ScaleTransform.ScaleXProperty, 0.25, 1, 260, 0,
            new CubicEase { EasingMode = EasingMode.EaseOut });

        var openY = new DoubleAnimationUsingKeyFrames
        {
            KeyFrames =
            {
                new DiscreteDoubleKeyFrame(0.25, K(0)),
                new DiscreteDoubleKeyFrame(0.25, K(60)),
                new EasingDoubleKeyFrame(1, K(400), new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.35 }),
            },
        };
        Attach(sb, openY, CardScale, ScaleTransform.ScaleYProperty);
    }

    /// Card powers on: a flickering line blooms open behind a flash.
    private void EnterPowerOn(Storyboard sb)
    {
        // Landing at 620 waits for the vertical overshoot to settle at 560.
        _landedAtMs = 620;
        FlashSheet.Fill = new SolidColorBrush(Color.FromRgb(0xCF, 0xF4, 0xFF));
        // The card becomes visible 60 ms in, after the line has started flickering on the flash
        // sheet.
        Fade(sb, CardBorder, 0, 1, 1, 60);
        AnimateDouble(sb, CardScale, ScaleTransform.ScaleXProperty, 0.55, 1, 260, 60,
            new CubicEase { EasingMode = EasingMode.EaseOut });

        // Height flickers between tiny values (0.006, 0.02, 0.012) for 190 ms before blooming to
        // 1.06 and settling at 1.
        var openY = new DoubleAnimationUsingKeyFrames
        {
            KeyFrames =
            {
                new DiscreteDoubleKeyFrame(0.006, K(0)),
                new EasingDoubleKeyFrame(0.02, K(120)),
                new EasingDoubleKeyFrame(0.012, K(190)),
                new EasingDoubleKeyFrame(1.06, K(430), new CubicEase { EasingMode = EasingMode.EaseOut }),
                new EasingDoubleKeyFrame(1, K(560), new CubicEase { EasingMode = EasingMode.EaseInOut }),
            },
        };
        Attach(sb, openY, CardScale, ScaleTransform.ScaleYProperty);

        // Flash opacity pulses 0.38, 0.05, 0.22 and fades out at 560 ms, in time with the vertical
        // bloom.
        var flash = new DoubleAnimationUsingKeyFrames
        {
            KeyFrames =
            {
                new DiscreteDoubleKeyFrame(0, K(0)),
                new EasingDoubleKeyFrame(0.38, K(90)),
                new EasingDoubleKeyFrame(0.05, K(170)),
                new EasingDoubleKeyFrame(0.22, K(240)),
                new EasingDoubleKeyFrame(0, K(560), new CubicEase { EasingMode = EasingMode.EaseOut }),
            },
        };
        Attach(sb, flash, FlashSheet, OpacityProperty);
    }

    /// Card pops out of nothing and wobbles like a rubber band.
    private void EnterRubberBand(Storyboard sb)
    {
        // Uniform bounce and a rotation that swings -7 to 4 degrees, both ending at 600 ms.
        _landedAtMs = 620;
        Fade(sb, CardBorder, 0, 1, 120, 0);

        var bounce = new DoubleAnimationUsingKeyFrames
        {
            KeyFrames =
            {
                new DiscreteDoubleKeyFrame(0.35, K(0)),
                new EasingDoubleKeyFrame(1.14, K(260), new CubicEase { EasingMode = EasingMode.EaseOut }),
                new EasingDoubleKeyFrame(0.94, K(390), new CubicEase { EasingMode = EasingMode.EaseInOut }),
                new EasingDoubleKeyFrame(1.04, K(500), new CubicEase { EasingMode = EasingMode.EaseInOut }),
                new EasingDoubleKeyFrame(1, K(600), new CubicEase { EasingMode = EasingMode.EaseOut }),
            },
        };
        Attach(sb, bounce, CardScale, ScaleTransform.ScaleXProperty);
        Attach(sb, bounce.Clone(), CardScale, ScaleTransform.ScaleYProperty);

        var wobble = new DoubleAnimationUsingKeyFrames
        {
            KeyFrames =
            {
                new DiscreteDoubleKeyFrame(-7, K(0)),
                new EasingDoubleKeyFrame(4, K(300), new CubicEase { EasingMode = EasingMode.EaseOut }),
                new EasingDoubleKeyFrame(0, K(600), new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.7 }),
            },
        };
        Attach(sb, wobble, CardRotate, RotateTransform.AngleProperty);

        Sheen(sb, 560, 720);
    }

    /// Card rises slowly from below like an unrolled scroll.
    private void EnterUnfurl(Storyboard sb)
    {
        // Slow 420 ms fade with a 74 px rise and a scale from 0.92 over 620 ms.
        _landedAtMs = 620;
        Fade(sb, CardBorder, 0, 1, 420, 0);
        Move(sb, CardMove, TranslateTransform.YProperty, 74, 0, 620, 0,
            new CubicEase { EasingMode = EasingMode.EaseOut });
        Scale(sb, 0.92, 1, 620, 0, new CubicEase { EasingMode = EasingMode.EaseOut });
        Sheen(sb, 600, 900);
    }

    /// Oversized card descends from above and settles, cinema-style.
    private void EnterDescend(Storyboard sb)
    {
        // The longest entrance: 1.55 scale and a 70 px descent over 820 ms, with a turn that runs
        // 80 ms longer.
        _landedAtMs = 820;
        Fade(sb, CardBorder, 0, 1, 460, 0);
        Scale(sb, 1.55, 1, 820, 0, new CubicEase { EasingMode = EasingMode.EaseOut });
        Move(sb, CardMove, TranslateTransform.YProperty, -70, 0, 820, 0,
            new CubicEase { EasingMode = EasingMode.EaseOut });
        // A single DoubleAnimation without a BeginTime, so it starts at zero with the other card
        // animations.
        var turn = new DoubleAnimation(-4, 0, TimeSpan.FromMilliseconds(900))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
        };
        Attach(sb, turn, CardRotate, RotateTransform.AngleProperty);
        Sheen(sb, 780, 1000);
    }

    /// Body, reward and button fade in one after another once the card lands.
    private void StaggerContent(Storyboard sb)
    {
        // Body at landing + 40, reward at + 150, button at + 280, so the three arrive in sequence
        // after the card settles.
        int landed = _landedAtMs;
        Fade(sb, BodyText, 0, 1, 240, landed + 40);
        Fade(sb, RewardText, 0, 1, 200, landed + 150);

        // The keyframe animation carries its own BeginTime, so its key times are relative to
        // landing + 150, ending at landing + 430.
        var rewardPop = new DoubleAnimationUsingKeyFrames
        {
            BeginTime = TimeSpan.FromMilliseconds(landed + 150),
            KeyFrames =
            {
                new DiscreteDoubleKeyFrame(0.8, K(0)),
                new EasingDoubleKeyFrame(1.12, K(150), new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 1.1 }),
                new EasingDoubleKeyFrame(1, K(280), new CubicEase { EasingMode = EasingMode.EaseOut }),
            },
        };
        Attach(sb, rewardPop, RewardScale, ScaleTransform.ScaleXProperty);
        Attach(sb, rewardPop.Clone(), RewardScale, ScaleTransform.ScaleYProperty);

        // Fading the button last keeps it from being clicked before the content it dismisses has
        // appeared.
        Fade(sb, DismissButton, 0, 1, 220, landed + 280);

        // The title pops from 0.92 to 1 starting exactly at landing, ahead of the body fade.
        var titlePop = new DoubleAnimationUsingKeyFrames
        {
            BeginTime = TimeSpan.FromMilliseconds(landed),
            KeyFrames =
            {
                new DiscreteDoubleKeyFrame(0.92, K(0)),
                new EasingDoubleKeyFrame(1, K(260), new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.9 }),
            },
        };
        Attach(sb, titlePop, TitleScale, ScaleTransform.ScaleXProperty);
        Attach(sb, titlePop.Clone(), TitleScale, ScaleTransform.ScaleYProperty);
    }

    /// The accent halo flares as the card lands, then settles.
    private void HaloBloom(Storyboard sb)
    {
        // Halo opacity peaks at 1 just after landing and eases to 0.72, the resting value the
        // entrance fallback also uses.
        var glow = new DoubleAnimationUsingKeyFrames
        {
            KeyFrames =
            {
                new DiscreteDoubleKeyFrame(0, K(0)),
                new EasingDoubleKeyFrame(1, K(_landedAtMs + 40), new CubicEase { EasingMode = EasingMode.EaseOut }),
                new EasingDoubleKeyFrame(0.72, K(_landedAtMs + 620), new CubicEase { EasingMode = EasingMode.EaseInOut }),
            },
        };
        Attach(sb, glow, CardHalo, OpacityProperty);

        // Halo scale starts at 0.72, swells to 1.08 120 ms after landing, and settles at 1.
        var grow = new DoubleAnimationUsingKeyFrames
        {
            KeyFrames =
            {
                new DiscreteDoubleKeyFrame(0.72, K(0)),
                new EasingDoubleKeyFrame(1.08, K(_landedAtMs + 120), new CubicEase { EasingMode = EasingMode.EaseOut }),
                new EasingDoubleKeyFrame(1, K(_landedAtMs + 620), new CubicEase { EasingMode = EasingMode.EaseInOut }),
            },
        };
        Attach(sb, grow, HaloScale, ScaleTransform.ScaleXProperty);
        Attach(sb, grow.Clone(), HaloScale, ScaleTransform.ScaleYProperty);
    }

    /// Vertical shake that dies down over <paramref name="beats"/> beats.
    private void Shock(Storyboard sb, int atMs, double amount, int beats)
    {
        // Key times are relative to atMs because the BeginTime sits on the animation.
        var shake = new DoubleAnimationUsingKeyFrames { BeginTime = TimeSpan.FromMilliseconds(atMs) };
        shake.KeyFrames.Add(new DiscreteDoubleKeyFrame(0, K(0)));
        for (int i = 0; i < beats; i++)
        {
            // Strength falls linearly with each beat and signs alternate. Example: amount 6, 3
            // beats gives +6 at 40 ms, -4 at 86, +2 at 132, then 0 at 178.
            double strength = amount * (1 - (double)i / beats);
            shake.KeyFrames.Add(new EasingDoubleKeyFrame(i % 2 == 0 ? strength : -strength, K(40 + i * 46)));
        }
        // The final frame returns the card to rest one beat step after the last shake.
        shake.KeyFrames.Add(new EasingDoubleKeyFrame(0, K(40 + beats * 46),
            new CubicEase { EasingMode = EasingMode.EaseOut }));
        Attach(sb, shake, CardMove, TranslateTransform.YProperty);
    }

    /// Hard horizontal jitter with no easing.
    private void Jitter(Storyboard sb, int atMs, double amount, int stepMs, int beats)
    {
        // Discrete frames only, so the card snaps between offsets with no easing in between.
        var jitter = new DoubleAnimationUsingKeyFrames { BeginTime = TimeSpan.FromMilliseconds(atMs) };
        jitter.KeyFrames.Add(new DiscreteDoubleKeyFrame(0, K(0)));
        for (int i = 0; i < beats; i++)
            jitter.KeyFrames.Add(new DiscreteDoubleKeyFrame(i % 2 == 0 ? amount : -amount, K(stepMs * (i + 1))));
        // The closing frame at stepMs × (beats + 1) returns the card to 0, e.g. 60 × 5 = 300 ms.
        jitter.KeyFrames.Add(new DiscreteDoubleKeyFrame(0, K(stepMs * (beats + 1))));
        Attach(sb, jitter, CardMove, TranslateTransform.XProperty);
    }

    private void Skew(Storyboard sb, int atMs, double amount, int durMs)
    {
        // Skew jumps to the given angle at atMs and eases back to 0 over durMs.
        var skew = new DoubleAnimationUsingKeyFrames
        {
            BeginTime = TimeSpan.FromMilliseconds(atMs),
            KeyFrames =
            {
                new DiscreteDoubleKeyFrame(amount, K(0)),
                new EasingDoubleKeyFrame(0, K(durMs)),
            },
        };
        Attach(sb, skew, CardSkew, SkewTransform.AngleXProperty);
    }

    private void Flash(Storyboard sb, int atMs, double peak, int durMs)
    {
        // Flash rises to the peak in 50 ms, then fades out by durMs; durMs must exceed 50 for the
        // frames to stay in order.
        var flash = new DoubleAnimationUsingKeyFrames
        {
            BeginTime = TimeSpan.FromMilliseconds(atMs),
            KeyFrames =
            {
                new DiscreteDoubleKeyFrame(0, K(0)),
                new EasingDoubleKeyFrame(peak, K(50)),
                new EasingDoubleKeyFrame(0, K(durMs), new CubicEase { EasingMode = EasingMode.EaseOut }),
            },
        };
        Attach(sb, flash, FlashSheet, OpacityProperty);
    }

    // ===================================================================
    // Special overlay — runs under the standard reveal so the modal
    // carries its own set-piece.
    // ===================================================================

    private void BuildSpecial()
    {
        // Only WowOk and Master get an overlay; the special canvas stays hidden for other styles.
        if (_def.Style == EggModalStyle.WowOk)
            BuildStickFigureJuggler();
        else if (_def.Style == EggModalStyle.Master)
            BuildStarfield();
    }

    /// A stick figure juggling the platform logos under the title.
    private void BuildStickFigureJuggler()
    {
        // Shapes are placed by absolute canvas coordinates, so the figure and balls assume the
        // fixed canvas width noted below.
        SpecialCanvas.Visibility = Visibility.Visible;
        var line = new SolidColorBrush(Hex("#EDEDED"));
        // cx is the horizontal centre of the figure; the head, torso and limbs are all placed
        // relative to it.
        const double cx = 180; // canvas is 360 wide

        // Body + limbs (pure WPF vectors).
        var head = new Ellipse { Width = 22, Height = 22 };
        head.Stroke = line; head.StrokeThickness = 3;
        Canvas.SetLeft(head, cx - 11); Canvas.SetTop(head, 72);
        SpecialCanvas.Children.Add(head);

        L(cx, 94, cx, 122, 3);                 // torso
        L(cx, 122, cx - 12, 144, 3);           // legs
        L(cx, 122, cx + 12, 144, 3);
        L(cx, 100, cx - 26, 84, 3);            // arms, held out
        L(cx, 100, cx + 26, 84, 3);

        // The juggled balls carry the PC platform logos.
        string?[] logos =
        {
            AchievementIconMapper.ResolvePcPlatformChipLogo("Steam"),
            AchievementIconMapper.ResolvePcPlatformChipLogo("Epic"),
            AchievementIconMapper.ResolvePcPlatformChipLogo("GOG"),
            AchievementIconMapper.ResolvePcPlatformChipLogo("Xbox"),
            AchievementIconMapper.ResolvePcPlatformChipLogo("Battlenet"),
        };
        // Ball paths staggered in x with a short up-down toss each.
        double[] ballX = { 96, 138, 180, 222, 264 };
        // logos and ballX have five entries each and are indexed together, so they must stay the
        // same length.
        for (int i = 0; i < logos.Length; i++)
        {
            var ball = MakeBall(logos[i]);
            // Subtracts half the 34 px ball size so each ball is centred on its ballX value.
            Canvas.SetLeft(ball, ballX[i] - 17);
            Canvas.SetTop(ball, 6);
            var tr = new TranslateTransform();
            ball.RenderTransform = tr;
            SpecialCanvas.Children.Add(ball);

            // Each ball drops 66 px and comes back every 1.5 s, starting 0.15 s after the previous
            // one, so the five never move in step.
            var toss = new DoubleAnimation
            {
                From = 0,
                To   = 66,
                Duration = TimeSpan.FromSeconds(0.75),
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
                BeginTime = TimeSpan.FromSeconds(i * 0.15),
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut },
            };
            tr.BeginAnimation(TranslateTransform.YProperty, toss);
        }

        // Adds one round-capped stroke in the shared line brush; every call in this method passes
        // a thickness of 3.
        void L(double x1, double y1, double x2, double y2, double t = 3)
        {
            var l = new Line
            {
                X1 = x1, Y1 = y1, X2 = x2, Y2 = y2,
                Stroke = line, StrokeThickness = t,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
            };
            SpecialCanvas.Children.Add(l);
        }
    }

    /// One juggling ball: a dark disc with the platform logo on top.
    private FrameworkElement MakeBall(string? logoPack)
    {
        // The disc alone is the fallback ball; the logo is added only when an image is produced.
        var grid = new Grid { Width = 34, Height = 34 };
        grid.Children.Add(new Ellipse
        {
            Fill = new SolidColorBrush(Color.FromRgb(0x16, 0x16, 0x16)),
            Stroke = new SolidColorBrush(Color.FromArgb(0x46, 0xFF, 0xFF, 0xFF)),
            StrokeThickness = 1,
        });
        // The logo is requested at 72 px for a 22 px slot (34 minus two 6 px margins) and drawn
        // with Fant scaling when downsized.
        var img = GatedBitmap.FromUri(logoPack, 72);
        if (img != null)
        {
            var logo = new Image
            {
                Source = img, Stretch = Stretch.Uniform, Margin = new Thickness(6),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            RenderOptions.SetBitmapScalingMode(logo, BitmapScalingMode.Fant);
            grid.Children.Add(logo);
        }
        return grid;
    }

    /// Twinkling starfield for the Master-style egg. Tiny WPF stars, one
    /// animation per star.
    private void BuildStarfield()
    {
        SpecialCanvas.Visibility = Visibility.Visible;
        // A fixed seed gives the same star sizes, positions and timings each time the starfield is
        // built.
        var rng = new Random(1977);
        // Forty stars; every third (i divisible by 3, 14 in all) is gold and the rest white. Sizes
        // range from 1.5 to 4 px.
        for (int i = 0; i < 40; i++)
        {
            double size = 1.5 + rng.NextDouble() * 2.5;
            var star = new Ellipse
            {
                Width = size, Height = size,
                Fill = i % 3 == 0
                    ? new SolidColorBrush(Hex("#FFD54A"))
                    : Brushes.White,
            };
            // Positions stay within a 356 × 146 area of the special canvas.
            Canvas.SetLeft(star, rng.NextDouble() * 356);
            Canvas.SetTop(star,  rng.NextDouble() * 146);
            SpecialCanvas.Children.Add(star);

            var twinkle = new DoubleAnimation
            {
                From = 0.15, To = 1.0,
                Duration = TimeSpan.FromSeconds(0.7 + rng.NextDouble() * 1.4),
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
                BeginTime = TimeSpan.FromSeconds(rng.NextDouble() * 1.5),
            };
            star.BeginAnimation(OpacityProperty, twinkle);
        }
    }

    // ===================================================================
    // Close
    // ===================================================================

    private void Dismiss_Click(object sender, RoutedEventArgs e) => Close();

    /// Keep a stray click on the card body from reaching the dim backdrop.
    private void Card_MouseDown(object sender, MouseButtonEventArgs e) => e.Handled = true;

    private void Close()
    {
        // Only the first call proceeds; later calls return until the control is removed.
        if (_closing) return;
        _closing = true;
        // If starting the exit throws, the control is removed straight away so the turn is still
        // released.
        try { PlayExit(RemoveSelf); }
        catch { RemoveSelf(); }
    }

    /// Card fades, shrinks and sinks; <paramref name="done"/> runs afterwards.
    private void PlayExit(Action done)
    {
        try
        {
            // The fades start from the current opacities, so closing mid-entrance does not jump
            // back to full opacity first.
            var sb = new Storyboard();
            Fade(sb, CardBorder, CardBorder.Opacity, 0, 170, 0, new CubicEase { EasingMode = EasingMode.EaseIn });
            Fade(sb, CardHalo, CardHalo.Opacity, 0, 150, 0);
            Scale(sb, 1, 0.88, 180, 0, new CubicEase { EasingMode = EasingMode.EaseIn });
            Move(sb, CardMove, TranslateTransform.YProperty, 0, 22, 180, 0,
                new CubicEase { EasingMode = EasingMode.EaseIn });

            // The 210 ms wait outlasts the longest exit animation (180 ms) before done removes the
            // control.
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(210) };
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                done();
            };
            timer.Start();
        }
        catch
        {
            done();
        }
    }

    private void RemoveSelf()
    {
        // Each cleanup step has its own try so a failure in one still lets the turn be released.
        try { _host?.Children.Remove(this); } catch { }
        // The identity check keeps this instance from clearing a newer modal that has already
        // become the live one.
        try { if (ReferenceEquals(_live, this)) _live = null; } catch { }
        // Releasing the turn last lets PopupTrafficController move on only after the control is
        // gone.
        try { PopupTrafficController.ReleaseTurn(TurnId); } catch { }
    }

    // ===================================================================
    // Helpers
    // ===================================================================

    private static KeyTime K(int ms) => KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(ms));

    /// <summary>
    /// Starts the animation at once on the target if it supports animation and does nothing
    /// otherwise; all BeginTime and key times are therefore measured from this call.
    /// </summary>
    private static void Attach(Storyboard sb, AnimationTimeline anim, DependencyObject target, DependencyProperty prop)
    {
        if (target is IAnimatable animatable) animatable.BeginAnimation(prop, anim);
    }

    private static void Fade(Storyboard sb, UIElement target, double from, double to,
        int durMs, int beginMs, IEasingFunction? ease = null)
    {
        // Duration is at least 1 ms, so a zero or negative durMs still gives a valid, near-instant
        // change.
        var fade = new DoubleAnimation(from, to, TimeSpan.FromMilliseconds(Math.Max(1, durMs)))
        {
            BeginTime = TimeSpan.FromMilliseconds(beginMs),
            EasingFunction = ease,
        };
        Attach(sb, fade, target, OpacityProperty);
    }

    private static void AnimateDouble(Storyboard sb, DependencyObject target, DependencyProperty prop,
        double from, double to, int durMs, int beginMs, IEasingFunction? ease = null)
    {
        var anim = new DoubleAnimation(from, to, TimeSpan.FromMilliseconds(Math.Max(1, durMs)))
        {
            BeginTime = TimeSpan.FromMilliseconds(beginMs),
            EasingFunction = ease,
        };
        Attach(sb, anim, target, prop);
    }

    /// Uniform card scale.
    private void Scale(Storyboard sb, double from, double to, int durMs, int beginMs, IEasingFunction? ease = null)
    {
        // Drives both axes of CardScale with the same values so the card scales uniformly.
        AnimateDouble(sb, CardScale, ScaleTransform.ScaleXProperty, from, to, durMs, beginMs, ease);
        AnimateDouble(sb, CardScale, ScaleTransform.ScaleYProperty, from, to, durMs, beginMs, ease);
    }

    private static void Move(Storyboard sb, DependencyObject target, DependencyProperty prop,
        double from, double to, int durMs, int beginMs, IEasingFunction? ease = null)
        => AnimateDouble(sb, target, prop, from, to, durMs, beginMs, ease);

    private static string Tr(string key)
    {
        // If the lookup throws, the key itself is returned, so a failed lookup shows raw keys
        // instead of breaking the modal.
        try { return LocalizationManager.Instance[key]; } catch { return key; }
    }

    /// <summary>
    /// An unparsable string throws from ColorConverter; within OnLoaded that exception is absorbed
    /// by its catch.
    /// </summary>
    private static Color Hex(string hex)
        => (Color)ColorConverter.ConvertFromString(hex);

    /// Dark or white — whichever reads against the supplied background,
    /// via relative luminance so the close button never goes mute.
    private static Color ContrastText(Color c)
    {
        // Weighted brightness in 0–1; above 0.6 gives dark text, otherwise white. Example: #FFB000
        // gives (76.2 + 103.3 + 0) / 255 ≈ 0.70, so dark; #00C853 gives (0 + 117.4 + 9.5) / 255 ≈
        // 0.50, so white.
        double lum = (0.299 * c.R + 0.587 * c.G + 0.114 * c.B) / 255.0;
        return lum > 0.6 ? Color.FromRgb(0x03, 0x21, 0x0F) : Colors.White;
    }
}
