/*
 * Animates the background of each Border directly inside ShimmerGrid, pulsing forever between two
 * dark grays once the control loads.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace EvmeRen.Controls;

public partial class ShimmerRow : UserControl
{
    public ShimmerRow() { InitializeComponent(); Loaded += OnLoaded; }
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        var anim = new ColorAnimation
        {
            From = Color.FromRgb(0x1F, 0x1F, 0x1F),
            To   = Color.FromRgb(0x28, 0x28, 0x28),
            Duration = System.TimeSpan.FromMilliseconds(800),
            AutoReverse = true,
            RepeatBehavior = RepeatBehavior.Forever,
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut }
        };

        foreach (UIElement child in ShimmerGrid.Children)
        {
            if (child is Border b)
            {
                // Each Border gets a new brush, and that brush is animated rather than the
                // existing Background; it starts at the animation's From color, so the first frame
                // does not jump.
                var brush = new SolidColorBrush(Color.FromRgb(0x1F, 0x1F, 0x1F));
                b.Background = brush;
                brush.BeginAnimation(SolidColorBrush.ColorProperty, anim);
            }
        }
    }
}
