using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace EvmeRen.Controls;

/// <summary>The dark rounded card the code-built overlays centre their content in.</summary>
internal static class OverlayCard
{
    public static Border Frame(UIElement content) => new Border
    {
        Background = new SolidColorBrush(Color.FromRgb(0x14, 0x14, 0x14)),
        CornerRadius = new CornerRadius(10),
        Padding = new Thickness(28),
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
        Child = content
    };

    /// <summary>The card's heading: large, bold, white and centred.</summary>
    public static TextBlock Title(string text) => new TextBlock
    {
        Text = text,
        FontSize = 20,
        FontWeight = FontWeights.Bold,
        Foreground = Brushes.White,
        TextAlignment = TextAlignment.Center
    };
}
