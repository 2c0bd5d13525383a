/*
 * Declares the band's bindable state and wires its lifecycle and change notifications to the
 * rendering methods. A null Player puts the band in owner mode, where name, level and avatar come
 * from the MainWindow's account view model. Otherwise they come from the Player. Handlers on
 * Design and the account are attached in OnLoaded and removed in OnUnloaded, and each watched
 * property name is routed to the Apply method that renders it. Replacing Design re-runs identity,
 * rank, band width and Reflow, while replacing Player re-runs read-only state, identity and rank.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Imaging;
using EvmeRen.Helpers.Localization;
using EvmeRen.Helpers.Profile;
using EvmeRen.Models.Profile;
using EvmeRen.ViewModels;
using EvmeRen.ViewModels.Pages;
namespace EvmeRen.Controls.PublicProfile;
public partial class ProfileHeroBand : UserControl
{
    /// <summary>
    /// Freezing makes the brush immutable so the static fields can share it.
    /// </summary>
    private static Brush CreateFrozen(byte r, byte g, byte b){var brush=new SolidColorBrush(Color.FromRgb(r,g,b));brush.Freeze();return brush;}

    /// <summary>
    /// The default is the shared PublicProfileCustomization.Current. The replace callback does not
    /// fire for a default, so OnLoaded attaches the change handler itself.
    /// </summary>
    public static readonly DependencyProperty DesignProperty =
        DependencyProperty.Register(nameof(Design), typeof(PublicProfileCustomization), typeof(ProfileHeroBand),
            new PropertyMetadata(PublicProfileCustomization.Current, OnDesignReplaced));

    public static readonly DependencyProperty PlayerProperty =
        DependencyProperty.Register(nameof(Player), typeof(EvmeRen.ViewModels.Pages.PublicProfile), typeof(ProfileHeroBand),
            new PropertyMetadata(null, OnPlayerReplaced));

    public static readonly DependencyProperty IsOwnProfileProperty =
        DependencyProperty.Register(nameof(IsOwnProfile), typeof(bool), typeof(ProfileHeroBand),
            new PropertyMetadata(false, OnIsOwnProfileChanged));

    /// <summary>
    /// A shared empty array, so an unbound band starts with no platform keys rather than null.
    /// </summary>
    public static readonly DependencyProperty PlatformKeysProperty =
        DependencyProperty.Register(nameof(PlatformKeys), typeof(IReadOnlyList<KeyValuePair<string, string>>), typeof(ProfileHeroBand),
            new PropertyMetadata(System.Array.Empty<KeyValuePair<string, string>>()));

    /// <summary>
    /// Matches the widest tier's icon size until Reflow sets it.
    /// </summary>
    public static readonly DependencyProperty PlatformIconSizeProperty =
        DependencyProperty.Register(nameof(PlatformIconSize), typeof(double), typeof(ProfileHeroBand),
            new PropertyMetadata(20.0));

    public ProfileHeroBand()
    {
        InitializeComponent();
        // Runs after InitializeComponent because it attaches handlers to named XAML elements.
        InitializeInteractions();
        // The fill is rescaled whenever the track's measured width changes.
        XpTrackInner.SizeChanged += (_, _) => ApplyXpFillWidth();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        // On a language change the translated title, tooltips and rank line are rebuilt.
        LocalizationRefresh.OnLanguageChanged(this, ApplyLanguageSurfaces);
    }

    public PublicProfileCustomization Design { get => (PublicProfileCustomization)GetValue(DesignProperty); set => SetValue(DesignProperty, value); }

    public EvmeRen.ViewModels.Pages.PublicProfile? Player { get => (EvmeRen.ViewModels.Pages.PublicProfile?)GetValue(PlayerProperty); set => SetValue(PlayerProperty, value); }

    public bool IsOwnProfile { get => (bool)GetValue(IsOwnProfileProperty); set => SetValue(IsOwnProfileProperty, value); }

    private static void OnIsOwnProfileChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is ProfileHeroBand band) band.ApplyReadOnly();
    }

    /// <summary>
    /// With no Player the band is always in owner mode, whatever IsOwnProfile says.
    /// </summary>
    private bool IsViewingOther => Player != null && !IsOwnProfile;

    public IReadOnlyList<KeyValuePair<string, string>> PlatformKeys { get => (IReadOnlyList<KeyValuePair<string, string>>)GetValue(PlatformKeysProperty); set => SetValue(PlatformKeysProperty, value); }

    public double PlatformIconSize { get => (double)GetValue(PlatformIconSizeProperty); set => SetValue(PlatformIconSizeProperty, value); }

    private static void OnDesignReplaced(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not ProfileHeroBand band) return;
        if (e.OldValue is PublicProfileCustomization oldDesign) oldDesign.PropertyChanged -= band.OnDesignChanged;
        // A new design is subscribed here only while loaded, since otherwise OnLoaded subscribes
        // it. This keeps the handler from being attached twice.
        if (band.IsLoaded && e.NewValue is PublicProfileCustomization newDesign) newDesign.PropertyChanged += band.OnDesignChanged;
        band.ApplyIdentity();
        band.ApplyRank();
        band.ApplyBandWidth();
        band.Reflow();
    }

    /// <summary>
    /// Both start at their widest-tier values until the first Reflow runs.
    /// </summary>
    private bool _meterFitsWidth = true;
    private double _nameWidthFactor = 1.0;
    /// <summary>
    /// Remembers the exact account subscribed in OnLoaded, so OnUnloaded detaches from that object
    /// even if Account no longer resolves to it.
    /// </summary>
    private AccountDisplayViewModel? _subscribedAccount;

    private static void OnPlayerReplaced(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not ProfileHeroBand band) return;
        // A Player change leaves width and tiers alone, because they depend only on the band's
        // size and Design.
        band.ApplyReadOnly();
        band.ApplyIdentity();
        band.ApplyRank();
    }

    private void ApplyLanguageSurfaces()
    {
        ApplyTitleChipText();
        ApplyPlayerFacts();
        ApplyRank();
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        Design.PropertyChanged += OnDesignChanged;
        var account = Account;
        if (account != null) account.PropertyChanged += OnAccountChanged;
        _subscribedAccount = account;
        ApplyReadOnly();
        ApplyIdentity();
        ApplyRank();
        ApplyBandWidth();
        Reflow();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        Design.PropertyChanged -= OnDesignChanged;
        var account = _subscribedAccount;
        _subscribedAccount = null;
        if (account != null) account.PropertyChanged -= OnAccountChanged;
    }

    /// <summary>
    /// Null whenever the band is not hosted in a MainWindow, including before it is attached to a
    /// window.
    /// </summary>
    private AccountDisplayViewModel? Account => (Window.GetWindow(this) as MainWindow)?.AccountDisplayVm;

    private void OnAccountChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Account changes only matter in owner mode, and a shown Player takes precedence.
        if (Player != null) return;
        switch (e.PropertyName)
        {
            case nameof(AccountDisplayViewModel.AvatarImage):
            case nameof(AccountDisplayViewModel.AccountNameDisplayText):
            case nameof(AccountDisplayViewModel.UserLevelDisplayText):
                ApplyIdentity();
                ApplyRank();
                break;
        }
    }

    /// <summary>
    /// Only these six properties have a handler here, and any other property name is ignored.
    /// </summary>
    private void OnDesignChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(PublicProfileCustomization.AccentColor): ApplyRank(); break;
            case nameof(PublicProfileCustomization.EquippedTitle): ApplyIdentity(); break;
            case nameof(PublicProfileCustomization.HeroWidthFraction): ApplyBandWidth(); break;
            case nameof(PublicProfileCustomization.NameFontSize): ApplyNameSize(); break;
            case nameof(PublicProfileCustomization.PresenceVisibility): ApplyPresenceDot(); break;
            case nameof(PublicProfileCustomization.PlatformsVisibility): ApplyPlatformStrip(); break;
        }
    }

    private void ApplyReadOnly()
    {
        bool viewing = IsViewingOther;
        ResizeGrip.Visibility = viewing ? Visibility.Collapsed : Visibility.Visible;
        NameText.Cursor = viewing ? System.Windows.Input.Cursors.Arrow : System.Windows.Input.Cursors.Hand;
        // The name-size popup is closed when switching to a visitor's view, since visitors cannot
        // resize the name.
        if (viewing) NameSizePopup.IsOpen = false;
    }

    private void ApplyIdentity()
    {
        try
        {
            var player = Player;
            if (player != null)
            {
                NameText.Text = player.DisplayName;
                LevelValue.Text = player.Level.ToString("N0");
                OwnerAvatar.Visibility = Visibility.Collapsed;
                OtherAvatar.Visibility = Visibility.Visible;
                AvatarBrush.SetUrl(OtherAvatar, player.AvatarPath);
            }
            else
            {
                var account = Account;
                NameText.Text = account?.AccountNameDisplayText ?? string.Empty;
                LevelValue.Text = account?.UserLevelDisplayText ?? string.Empty;
                OwnerAvatar.Visibility = Visibility.Visible;
                OtherAvatar.Visibility = Visibility.Collapsed;
                OwnerAvatarBrush.ImageSource = account?.AvatarImage;
            }
            ApplyTitleChipText();
            ApplyPlayerFacts();
        }
        catch {}
    }

    private void ApplyTitleChipText()
    {
        try
        {
            // A shown Player's own title takes priority over the design's. The title text is
            // passed through the translator.
            string title = Player != null ? (Player.EquippedTitle ?? string.Empty) : (Design.EquippedTitle ?? string.Empty);
            bool has = !string.IsNullOrWhiteSpace(title);
            TitleChipText.Text = has ? LocalizationManager.Tr(title) : string.Empty;
            TitleChip.Visibility = has ? Visibility.Visible : Visibility.Collapsed;
        }
        catch {}
    }

    private void ApplyRank()
    {
        try
        {
            var player = Player;
            var account = Account;
            // Level falls back from the player to the account and then to 1, and prestige falls
            // back the same way to 0.
            int level = player?.Level ?? account?.Level ?? 1;
            int prestige = player?.Prestige ?? account?.Prestige ?? 0;

            RankBadge.Level = level;
            RankBadge.PrestigeTier = prestige;

            if (prestige > 0)
            {
                RankLine.Text = PrestigeTitleHelper.Title(prestige);
                // When the gold resource is not found, a literal gold color is used instead.
                RankLine.Foreground = (TryBrush("ProfileGoldMetal") as Brush) ?? new SolidColorBrush(Color.FromRgb(0xC9, 0xA2, 0x27));
            }
            else
            {
                RankLine.Text = LevelNameHelper.GetName(level);
                RankLine.Foreground = Design.AccentBrush;
            }

            // The rank line collapses when the helper returns no name.
            RankLine.Visibility = string.IsNullOrWhiteSpace(RankLine.Text) ? Visibility.Collapsed : Visibility.Visible;
        }
        catch { RankLine.Visibility = Visibility.Collapsed; }
    }

    private static Brush? TryBrush(string key)
    {
        var app = Application.Current;
        // Without a running Application there are no resources, so the caller uses its fallback
        // color.
        if (app == null) return null;
        return app.TryFindResource(key) as Brush;
    }
}
