using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace EvmeRen.Helpers;

/// <summary>
/// Drives the console-recap segmented control's active state. The first bound value is the chip's own
/// key, the second the currently active key; the chip is active when they match (case-insensitive).
/// A chip is one of two visual states: not selected (grey border, muted text, dark fill) and selected
/// (green border, green-tinted fill, white text).
///
/// Parameter selects which part this drives: "fg" for the foreground, "bg" for the background, and
/// anything else (default "border") for the border.
/// </summary>
public class ConsoleChipActiveConverter : IMultiValueConverter
{
    private static readonly Brush ActiveBorder = new SolidColorBrush(Color.FromRgb(0x00, 0xC8, 0x53));  // #00C853
    private static readonly Brush InactiveBorder = new SolidColorBrush(Color.FromRgb(0x33, 0x33, 0x33));

    private static readonly Brush ActiveFg = Brushes.White;
    private static readonly Brush InactiveFg = new SolidColorBrush(Color.FromRgb(0xAA, 0xAA, 0xAA));

    private static readonly Brush ActiveBg = new SolidColorBrush(Color.FromRgb(0x15, 0x28, 0x1A));
    private static readonly Brush InactiveBg = new SolidColorBrush(Color.FromRgb(0x1A, 0x1A, 0x1A));

    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        // Missing or null values become an empty string, so two empty keys compare equal and the
        // chip shows as active.
        var host = values != null && values.Length > 0 ? (values[0]?.ToString() ?? string.Empty) : string.Empty;
        var active = values != null && values.Length > 1 ? (values[1]?.ToString() ?? string.Empty) : string.Empty;
        var isActive = string.Equals(host, active, StringComparison.OrdinalIgnoreCase);

        // Any parameter other than "fg" or "bg", including null, styles the border. The match is
        // case-sensitive.
        var property = parameter?.ToString() ?? "border";

        return property switch
        {
            "fg" => isActive ? ActiveFg : InactiveFg,
            "bg" => isActive ? ActiveBg : InactiveBg,
            _ => isActive ? ActiveBorder : InactiveBorder
        };
    }

    /// <summary>
    /// This converter is one-way only. An empty array gives nothing back to the source.
    /// </summary>
    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        => Array.Empty<object>();
}
