using System.Windows;
using System.Windows.Controls;

namespace EvmeRen.Controls.Speedrun;

/// <summary>Streaming-service badge: shows the YouTube badge or the Twitch badge
/// depending on <see cref="Brand"/>.</summary>
public partial class StreamBrandLogo : UserControl
{
    public StreamBrandLogo()
    {
        InitializeComponent();
        // Applied once here because the default "twitch" value never raises OnBrandChanged.
        Apply(Brand);
    }

    public static readonly DependencyProperty BrandProperty =
        DependencyProperty.Register(nameof(Brand), typeof(string),
            typeof(StreamBrandLogo), new PropertyMetadata("twitch", OnBrandChanged));

    /// <summary><c>"youtube"</c> or <c>"yt"</c> (case-insensitive) shows the YouTube
    /// badge; anything else shows the Twitch badge.</summary>
    public string Brand
    {
        get => (string)GetValue(BrandProperty);
        set => SetValue(BrandProperty, value);
    }

    private static void OnBrandChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Runs only on actual value changes; setting the same brand again does nothing.
        if (d is StreamBrandLogo l) l.Apply((string)e.NewValue);
    }

    private void Apply(string? brand)
    {
        // Null or any other string falls through to the Twitch badge, so exactly one badge is
        // always visible.
        bool yt = string.Equals(brand, "youtube", System.StringComparison.OrdinalIgnoreCase)
               || string.Equals(brand, "yt", System.StringComparison.OrdinalIgnoreCase);
        YtBadge.Visibility = yt ? Visibility.Visible : Visibility.Collapsed;
        TwBadge.Visibility = yt ? Visibility.Collapsed : Visibility.Visible;
    }
}
