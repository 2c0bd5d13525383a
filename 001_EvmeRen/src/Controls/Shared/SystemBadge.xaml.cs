/*
 * Shows a platform logo and, optionally, the platform name. All five properties rebuild the badge
 * through Refresh. Refresh resolves an asset key from the token and display name, then loads that
 * asset's image; if either step fails, the whole badge collapses. The logo height is LogoSize
 * scaled by the asset's multiplier, and the width follows the image, capped by MaxLogoWidth or by
 * 2.75 × LogoSize.
 */
using System.Windows;
using System.Windows.Controls;
using EvmeRen.Helpers.Imaging;
using EvmeRen.Helpers.Platform;

namespace EvmeRen.Controls.Shared;

/// <summary>
/// Platform logo marker with an optional name label. Callers choose <see cref="LogoSize"/>;
/// the control resolves the logo, applies its height multiplier and collapses when no logo is found.
/// </summary>
public partial class SystemBadge : UserControl
{
    public static readonly DependencyProperty PlatformTokenProperty =
        DependencyProperty.Register(nameof(PlatformToken), typeof(string), typeof(SystemBadge),
            new PropertyMetadata(string.Empty, OnPlatformChanged));

    public static readonly DependencyProperty PlatformDisplayNameProperty =
        DependencyProperty.Register(nameof(PlatformDisplayName), typeof(string), typeof(SystemBadge),
            new PropertyMetadata(string.Empty, OnPlatformChanged));

    public static readonly DependencyProperty ShowNameProperty =
        DependencyProperty.Register(nameof(ShowName), typeof(bool), typeof(SystemBadge),
            new PropertyMetadata(false, OnPlatformChanged));

    public static readonly DependencyProperty LogoSizeProperty =
        DependencyProperty.Register(nameof(LogoSize), typeof(double), typeof(SystemBadge),
            new PropertyMetadata(16.0, OnPlatformChanged));

    /// <summary>
    /// The default of 0, or any value of 0 or below, means the width cap falls back to LogoSize ×
    /// 2.75.
    /// </summary>
    public static readonly DependencyProperty MaxLogoWidthProperty =
        DependencyProperty.Register(nameof(MaxLogoWidth), typeof(double), typeof(SystemBadge),
            new PropertyMetadata(0.0, OnPlatformChanged));

    public string PlatformToken
    {
        get => (string)GetValue(PlatformTokenProperty);
        set => SetValue(PlatformTokenProperty, value);
    }

    public string PlatformDisplayName
    {
        get => (string)GetValue(PlatformDisplayNameProperty);
        set => SetValue(PlatformDisplayNameProperty, value);
    }

    public bool ShowName
    {
        get => (bool)GetValue(ShowNameProperty);
        set => SetValue(ShowNameProperty, value);
    }

    public double LogoSize
    {
        get => (double)GetValue(LogoSizeProperty);
        set => SetValue(LogoSizeProperty, value);
    }

    public double MaxLogoWidth
    {
        get => (double)GetValue(MaxLogoWidthProperty);
        set => SetValue(MaxLogoWidthProperty, value);
    }

    public SystemBadge()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Every property shares this callback, so setting several properties in XAML runs Refresh once
    /// per property, and an early run may collapse the badge before the last one restores it.
    /// </summary>
    private static void OnPlatformChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        (d as SystemBadge)?.Refresh();
    }

    private void Refresh()
    {
        var asset = SystemLogoResolver.Resolve(PlatformToken, PlatformDisplayName);
        // An empty key means no logo matched; collapsing leaves the previous LogoImage source and
        // name in place.
        if (asset.Length == 0)
        {
            Visibility = Visibility.Collapsed;
            return;
        }

        var logo = PlatformMarkImage.Resolve(asset, 512);
        // A key that resolves to no image also collapses the badge.
        if (logo is null)
        {
            Visibility = Visibility.Collapsed;
            return;
        }
        double heightMultiplier = PlatformMarkImage.HeightMultiplierFor(asset);

        LogoImage.Source = logo;
        // Example: LogoSize 16 with a multiplier of 1.25 gives a height of 20. A NaN width lets
        // the width follow the image's aspect, capped at MaxLogoWidth or at 16 × 2.75 = 44.
        LogoImage.Height = LogoSize * heightMultiplier;
        LogoImage.Width = double.NaN;
        LogoImage.MaxWidth = MaxLogoWidth > 0 ? MaxLogoWidth : LogoSize * 2.75;
        // A null display name becomes empty, which keeps the name label collapsed even when
        // ShowName is true.
        var name = PlatformDisplayName ?? string.Empty;
        NameText.Text = name;
        NameText.Visibility = ShowName && name.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Set last so that a successful refresh undoes any earlier collapse.
        Visibility = Visibility.Visible;
    }
}
