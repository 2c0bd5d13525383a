/*
 * Turns a 0–100 percentage into a pixel width along a track whose length comes from the converter
 * parameter, defaulting to 200.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace EvmeRen.ViewModels.StatsInsights;

public sealed class InsightsPercentToWidthConverter : IValueConverter
{
    public static readonly InsightsPercentToWidthConverter Instance = new();

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Only int, double and long are read; null or any other type, including float or decimal,
        // counts as 0.
        var pct = value switch
        {
            int i    => i,
            double d => d,
            long l   => l,
            _        => 0d,
        };

        var track = 200d;
        // The parameter is parsed with the invariant culture, so "150.5" works under any UI
        // culture; an unparsable parameter keeps 200.
        if (parameter is not null &&
            double.TryParse(parameter.ToString(),
                            NumberStyles.Float,
                            CultureInfo.InvariantCulture,
                            out var t))
        {
            track = t;
        }

        // Out-of-range values clamp: 37 on a 200 track gives 74, while 130 gives the full 200 and
        // -5 gives 0.
        var p = Math.Clamp(pct, 0d, 100d);
        return p / 100d * track;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => DependencyProperty.UnsetValue;
}
