/*
 * Returns a glow Color for an achievement tier string, matched without regard to case; a null,
 * non-string or unknown value gets the green default. The result is a Color struct, not a brush.
 */
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace EvmeRen.ViewModels.Pages;

public sealed class AchievementTierToGlowColorConverter : IValueConverter
{
    public static readonly AchievementTierToGlowColorConverter Instance = new();

    private static Color C(string hex) => (Color)ColorConverter.ConvertFromString(hex);

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var theme = (value as string ?? "normal").ToLowerInvariant();
        return theme switch
        {
            "gold"       => C("#F4CB45"),
            "silver"     => C("#FFFFFF"),
            "dark"       => C("#C23030"),
            "darklocked" => C("#5E5E5E"),
            _            => C("#3FBF6F"),
        };
    }

    /// <summary>
    /// Binding.DoNothing leaves the source unchanged.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Binding.DoNothing;
}
