/*
 * Shows a small pill badge beside a name for a prestige tier, Admin, Moderator, Founder or Pro
 * status. Every flag property routes to UpdateVisual. UpdateVisual sets visibility, then either
 * paints a prestige pill and returns, or picks a localized label and styles the pill as glass,
 * Founder or plain Pro. UpdateVisual also calls UpdateAnimations, which the window activation
 * watcher re-runs as well, so the pulse and glint storyboards follow both the badge state and
 * window focus. PinLabelLineHeight is reapplied after label changes and on Loaded, and language
 * changes re-run UpdateVisual to refresh the translated text.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;

namespace EvmeRen.Controls;

public partial class ProFlairBadge : UserControl
{
    public static readonly DependencyProperty IsProProperty = DependencyProperty.Register(nameof(IsPro), typeof(bool), typeof(ProFlairBadge),
        new PropertyMetadata(false, OnFlairChanged));
    public static readonly DependencyProperty IsFounderProperty = DependencyProperty.Register(nameof(IsFounder), typeof(bool), typeof(ProFlairBadge),
        new PropertyMetadata(false, OnFlairChanged));
    public static readonly DependencyProperty GlassProperty = DependencyProperty.Register(nameof(Glass), typeof(bool), typeof(ProFlairBadge),
        new PropertyMetadata(false, OnFlairChanged));
    public static readonly DependencyProperty IsModeratorProperty = DependencyProperty.Register(nameof(IsModerator), typeof(bool), typeof(ProFlairBadge),
        new PropertyMetadata(false, OnFlairChanged));
    public static readonly DependencyProperty IsAdminProperty = DependencyProperty.Register(nameof(IsAdmin), typeof(bool), typeof(ProFlairBadge),
        new PropertyMetadata(false, OnFlairChanged));

    /// <summary>
    /// A tier of 1 or more outranks every flag: UpdateVisual applies prestige text and colors and
    /// ignores the Pro, Founder, Admin and Moderator styling. Values below 1 mean no prestige.
    /// </summary>
    public static readonly DependencyProperty PrestigeTierProperty = DependencyProperty.Register(nameof(PrestigeTier), typeof(int), typeof(ProFlairBadge),
        new PropertyMetadata(0, OnFlairChanged));

    public bool IsPro { get => (bool)GetValue(IsProProperty); set => SetValue(IsProProperty, value); }
    public bool IsFounder { get => (bool)GetValue(IsFounderProperty); set => SetValue(IsFounderProperty, value); }
    public bool Glass { get => (bool)GetValue(GlassProperty); set => SetValue(GlassProperty, value); }
    public bool IsModerator { get => (bool)GetValue(IsModeratorProperty); set => SetValue(IsModeratorProperty, value); }
    public bool IsAdmin { get => (bool)GetValue(IsAdminProperty); set => SetValue(IsAdminProperty, value); }
    public int PrestigeTier { get => (int)GetValue(PrestigeTierProperty); set => SetValue(PrestigeTierProperty, value); }

    private readonly HostWindowActivationWatcher _windowWatcher;
    /// <summary>
    /// _pulsing and _glinting record whether each storyboard has been started, so Begin and Stop
    /// are only called on transitions.
    /// </summary>
    private bool _pulsing;
    private bool _glinting;
    /// <summary>
    /// Fetched lazily from the control's own Resources on the first UpdateAnimations call and then
    /// cached. Each stays null if its key is missing or is not a Storyboard, and that animation is
    /// then skipped.
    /// </summary>
    private Storyboard? _pulse;
    private Storyboard? _glint;

    public ProFlairBadge()
    {
        InitializeComponent();
        _windowWatcher = new HostWindowActivationWatcher(this, _ => UpdateAnimations());
        // Called directly because property callbacks fire only on change; a badge left at its
        // defaults still gets its collapsed state here.
        UpdateVisual();
        // Registers UpdateVisual to run again on a language change, so the Tr lookups fetch the
        // new strings.
        LocalizationRefresh.OnLanguageChanged(this, UpdateVisual);
        // Reassert the line metric after load so measure and render use one
        // authoritative value.
        Loaded += (_, _) => PinLabelLineHeight();
    }

    // Equal measure/render line metrics.
    private void PinLabelLineHeight()
    {
        if (Label == null) return;
        double size = Label.FontSize;
        var family = Label.FontFamily;
        // Gives up when the font is missing or its size is unusable. For example, a FontSize of 12
        // with a family LineSpacing of 1.2 gives a LineHeight of 14.4.
        if (family == null || double.IsNaN(size) || size <= 0) return;
        // BlockLineHeight makes each line exactly LineHeight tall, regardless of the glyphs it
        // contains.
        Label.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
        Label.LineHeight = family.LineSpacing * size;
    }

    // Idle motion only plays while the host window is the foreground
    // window; a background window repeating a pulse/shimmer is idle waste.
    private void UpdateAnimations()
    {
        if (BadgeHost == null) return;
        _pulse ??= Resources["PulseStoryboard"] as Storyboard;
        _glint ??= Resources["GlassGlintStoryboard"] as Storyboard;

        bool hasBadge = IsPro || IsFounder || IsModerator || IsAdmin;
        bool active = _windowWatcher.IsActive;
        // Admin/Moderator are static; the pulse is a Pro-tier cue, not theirs.
        bool wantPulse = hasBadge && active && !Glass && !IsAdmin && !IsModerator;
        bool wantGlint = hasBadge && active && Glass;

        if (_pulse != null)
        {
            // Passing true for isControllable lets Stop(this) act on the same running instance
            // later. Exceptions are swallowed, and the flag flips only on success, so a failed
            // Begin is retried on the next call.
            if (wantPulse && !_pulsing) { try { _pulse.Begin(this, true); _pulsing = true; } catch { } }
            else if (!wantPulse && _pulsing) { try { _pulse.Stop(this); _pulsing = false; } catch { } }
        }
        if (_glint != null)
        {
            if (wantGlint && !_glinting) { try { _glint.Begin(this, true); _glinting = true; } catch { } }
            else if (!wantGlint && _glinting) { try { _glint.Stop(this); _glinting = false; } catch { } }
        }
    }

    private static void OnFlairChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is ProFlairBadge b) b.UpdateVisual();
    }

    private void UpdateVisual()
    {
        if (BadgeHost == null) return;
        // Prestige alone is enough to show the badge, even with every flag false.
        bool show = IsPro || IsFounder || IsModerator || IsAdmin || PrestigeTier >= 1;
        BadgeHost.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        // Runs before the early return so that hiding the badge also stops any running storyboard.
        UpdateAnimations();
        if (!show) return;

        if (PrestigeTier >= 1)
        {
            if (Label != null)
            {
                Label.Text = LevelTitleHelper.GetPrestigeBadgeText(PrestigeTier);
                Label.Foreground = new SolidColorBrush(LevelTitleHelper.GetPrestigeInkColor(PrestigeTier));
                Label.Margin = new Thickness(6, 1, 6, 1);
                PinLabelLineHeight();
            }
            if (Crown != null) Crown.Visibility = Visibility.Collapsed;
            if (GlassSheen != null) GlassSheen.Visibility = Visibility.Collapsed;
            if (GlassGlint != null) GlassGlint.Visibility = Visibility.Collapsed;
            // Clears any glass border and shadow that an earlier state may have left on the pill.
            if (Pill != null)
            {
                Pill.Background = LevelTitleHelper.GetPrestigeBrush(PrestigeTier);
                Pill.BorderThickness = new Thickness(0);
                Pill.Effect = null;
            }
            return;
        }

        // Priority is Admin, then Moderator, then Founder, then Pro; for example, IsAdmin and
        // IsFounder both true yield the admin label.
        string text =
            IsAdmin ? LocalizationManager.Tr("Admin_Badge_Label") :
            IsModerator ? LocalizationManager.Tr("Moderator_Badge_Label") :
            IsFounder ? LocalizationManager.Tr("Pro_Badge_Founder") : LocalizationManager.Tr("Nav_Pro");
        if (Label != null) Label.Text = text;
        PinLabelLineHeight();

        // Founder crown is reserved for Founders — Admin / Moderator never
        // wear it even though they also carry the Pro tier. Label margin
        // tracks crown presence so the gap collapses cleanly.
        bool founderCrown = IsFounder && !IsModerator && !IsAdmin;
        if (Crown != null) Crown.Visibility = founderCrown ? Visibility.Visible : Visibility.Collapsed;
        // The wider left margin of 20 leaves room for the crown; without the crown it shrinks to
        // 6.
        if (Label != null) Label.Margin = founderCrown ? new Thickness(20, 1, 6, 1) : new Thickness(6, 1, 6, 1);

        // Admin / Moderator always take glass treatment; Pro gets the gold
        // pill with dark ink.
        if (Glass || IsModerator || IsAdmin)
        {
            if (Pill != null)
            {
                // A missing resource leaves the previous brush in place rather than clearing it.
                if (TryFindResource("GlassBodyBrush") is Brush body) Pill.Background = body;
                if (TryFindResource("GlassBorderBrush") is Brush border) Pill.BorderBrush = border;
                Pill.BorderThickness = new Thickness(1);
                // A new shadow effect is built on every glass refresh.
                Pill.Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = Color.FromRgb(0, 0, 0),
                    BlurRadius = 5, ShadowDepth = 0, Opacity = 0.35
                };
            }
            if (GlassSheen != null)
            {
                if (TryFindResource("GlassSheenBrush") is Brush sheen) GlassSheen.Background = sheen;
                GlassSheen.Visibility = Visibility.Visible;
            }
            if (GlassGlint != null) GlassGlint.Visibility = Visibility.Visible;

            // The label and crown share the ProNameGold brush; if that brush is missing, both keep
            // whatever brushes they had before.
            if (TryFindResource("ProNameGold") is Brush goldName)
            {
                if (Label != null) Label.Foreground = goldName;
                if (Crown != null) Crown.Fill = goldName;
            }
        }
        else
        {
            if (GlassSheen != null) GlassSheen.Visibility = Visibility.Collapsed;
            if (GlassGlint != null) GlassGlint.Visibility = Visibility.Collapsed;
            if (Pill != null)
            {
                Pill.BorderThickness = new Thickness(0);
                Pill.Effect = null;
            }

            if (IsFounder)
            {
                // Founder = the same glass family as Admin/Moderator, tuned
                // gold. Never the molten foil — that prominence is reserved
                // for Pro.
                if (Pill != null)
                {
                    if (TryFindResource("GlassBodyBrush") is Brush body) Pill.Background = body;
                    // The border thickness becomes 1 only when the border brush is found;
                    // otherwise it stays at the 0 set just above.
                    if (TryFindResource("GlassBorderBrush") is Brush border)
                    {
                        Pill.BorderBrush = border;
                        Pill.BorderThickness = new Thickness(1);
                    }
                }
                // FounderNameGold is preferred, with ProNameGold as the fallback when it is
                // absent.
                if ((TryFindResource("FounderNameGold") ?? TryFindResource("ProNameGold")) is Brush founderGold)
                {
                    if (Label != null) Label.Foreground = founderGold;
                    if (Crown != null) Crown.Fill = founderGold;
                }
            }
            else
            {
                // Plain Pro fills the pill with ProNameGold and uses fixed ink colors for the
                // label and crown. The crown is collapsed here, but its fill is still set.
                if (Pill != null && TryFindResource("ProNameGold") is Brush pro) Pill.Background = pro;
                if (Label != null) Label.Foreground = new SolidColorBrush(Color.FromRgb(0x24, 0x1A, 0x02));
                if (Crown != null) Crown.Fill = new SolidColorBrush(Color.FromRgb(0x3A, 0x2A, 0x05));
            }
        }
    }
}
