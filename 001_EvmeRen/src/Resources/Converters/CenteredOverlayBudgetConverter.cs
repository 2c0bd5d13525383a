/*
 * Limits how wide a centered overlay may grow before it reaches content on its left. The limit is
 * half the space right of that content, minus reserved chrome and a gap, times a multiplier, with
 * a floor. Values arrive as scope width, left width and reserved chrome, and an optional
 * "gap;multiplier" parameter tunes the result.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace EvmeRen.Resources.Converters;

public class CenteredOverlayBudgetConverter : IMultiValueConverter
{
    private const double DefaultGap = 26d;
    private const double MinimumBudget = 80d;

    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        var scopeWidth = Read(values, 0);
        var leftWidth = Read(values, 1);
        var reservedHorizontalChrome = Read(values, 2);

        // Without a measured scope width there is nothing to limit, so the budget is unbounded.
        if (scopeWidth <= 0) return double.PositiveInfinity;

        ParseParameter(parameter, out var gap, out var multiplier);
        // Example: scope 1000, left 200, chrome 50 and the default gap 26 give (400 - 50 - 26) * 1
        // = 324; parameter "0;0.5" gives 175.
        var budget = ((scopeWidth - leftWidth) / 2d - reservedHorizontalChrome - gap) * multiplier;
        return budget < MinimumBudget ? MinimumBudget : budget;
    }

    private static void ParseParameter(object parameter, out double gap, out double multiplier)
    {
        gap = DefaultGap;
        multiplier = 1d;
        if (parameter == null) return;

        // A part that fails to parse or is out of range keeps its default, so "10" alone changes
        // only the gap.
        var parts = parameter.ToString()!.Split(';');
        if (parts.Length > 0
            && double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var parsedGap)
            && parsedGap >= 0
            && !double.IsInfinity(parsedGap))
        {
            gap = parsedGap;
        }

        if (parts.Length > 1
            && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var parsedMultiplier)
            && parsedMultiplier > 0
            && !double.IsInfinity(parsedMultiplier))
        {
            multiplier = parsedMultiplier;
        }
    }

    /// <summary>Converter is one-way.</summary>
    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        => throw new NotSupportedException("CenteredOverlayBudgetConverter is one-way.");

    private static double Read(object[] values, int index)
    {
        // Missing, non-double, NaN, infinite and non-positive inputs all read as 0.
        if (values == null
            || index >= values.Length
            || values[index] is not double value
            || double.IsNaN(value)
            || double.IsInfinity(value)
            || value <= 0)
        {
            return 0d;
        }

        return value;
    }
}
