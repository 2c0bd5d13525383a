/*
 * Formats a minute count, given as a common numeric type or an invariant-culture string, as
 * playtime text through PlaytimeDisplayResolver, or as a dash when there is nothing to show.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using EvmeRen.Helpers;

namespace EvmeRen.Resources.Converters;

public sealed class MinutesToPlaytimeConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        double minutes;
        switch (value)
        {
            case double d: minutes = d; break;
            case int i: minutes = i; break;
            case long l: minutes = l; break;
            case float f: minutes = f; break;
            case string s when double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var p): minutes = p; break;
            default: return "—";
        }

        // Zero, negative, NaN and infinite minutes show the dash too, as do unparseable strings
        // and other types.
        if (double.IsNaN(minutes) || double.IsInfinity(minutes) || minutes <= 0) return "—";
        return PlaytimeDisplayResolver.FormatHoursMinutes(minutes);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => Binding.DoNothing;
}
