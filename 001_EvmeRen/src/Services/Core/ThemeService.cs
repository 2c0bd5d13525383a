/*
 * Builds a left-to-right progress brush whose two stops sit at the same offset, so the colors meet
 * at a hard edge rather than blending. The value is used as the stop offset itself, so 0.4 fills
 * the left 40%.
 */
using System.Windows;
using System.Windows.Media;

namespace EvmeRen.Services.Core;

public static class ThemeService
{
    public static LinearGradientBrush CreateProgressGradient(double percentage)
    {
        // Dark blue up to the given offset, near-black after it
        var gradient = new LinearGradientBrush();
        gradient.StartPoint = new Point(0, 0);
        gradient.EndPoint = new Point(1, 0);

        gradient.GradientStops.Add(new GradientStop
        {
            Color = Color.FromRgb(26, 58, 106),
            Offset = percentage
        });
        gradient.GradientStops.Add(new GradientStop
        {
            Color = Color.FromRgb(5, 5, 5),
            Offset = percentage
        });

        return gradient;
    }
}
