/*
 * Picks a gold or teal metallic brush from a level given as a number or as display text, with the
 * parameter "Adaptive" selecting another pair of resource keys. The public static helpers and
 * Instance expose the same mapping outside bindings.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace EvmeRen.Resources.Converters;

public sealed class LevelMetalBrushConverter : IValueConverter
{
    public const int GoldFromLevel = 56;

    public static readonly LevelMetalBrushConverter Instance = new();

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => BrushForLevel(ToLevel(value), IsAdaptive(parameter));

    public static Brush BrushForLevel(int level, bool adaptive = false)
    {
        // Levels 56 and up are gold; lower levels, including the 0 used for unreadable input, are
        // teal.
        var isGold = level >= GoldFromLevel;
        var key = adaptive
            ? (isGold ? "AdaptiveGsMetalBrush" : "AdaptiveXpMetalBrush")
            : (isGold ? "GsMetalGoldTextBrush" : "XpMetalTealFixedBrush");

        var brush = Application.Current?.TryFindResource(key) as Brush;
        // White is used when the key cannot be found or there is no application.
        return brush ?? Brushes.White;
    }

    private static bool IsAdaptive(object parameter)
        => string.Equals(parameter as string, "Adaptive", StringComparison.OrdinalIgnoreCase);

    private static int ToLevel(object value) => value switch
    {
        int i => i,
        long l => l > int.MaxValue ? int.MaxValue : (int)l,
        double d => (int)d,
        string s => LevelFromText(s),
        _ => 0,
    };

    /// <summary>
    /// Reads the first run of digits, skipping separators and whitespace within it and any text
    /// before it: "Lv. 1,204" gives 1204, "12 of 99" gives 12, and no digit gives 0; values past
    /// int.MaxValue are capped.
    /// </summary>
    public static int LevelFromText(string s)
    {
        if (string.IsNullOrEmpty(s)) return 0;
        long n = 0;
        var any = false;
        foreach (var ch in s)
        {
            if (ch is >= '0' and <= '9')
            {
                any = true;
                n = n * 10 + (ch - '0');
                if (n > int.MaxValue) return int.MaxValue;
                continue;
            }
            if (ch is ',' or '.' or '\'' || char.IsWhiteSpace(ch)) continue;
            if (any) break;
        }
        return any ? (int)n : 0;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => Binding.DoNothing;
}
