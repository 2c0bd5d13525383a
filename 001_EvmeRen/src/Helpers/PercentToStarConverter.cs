/*
 * WPF converter that turns a percentage into a star-sized GridLength. The value is clamped to
 * 0–100, and the parameter "inverse" returns the remainder instead, so 30 becomes 30* and, with
 * "inverse", 70*.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace EvmeRen.Helpers
{
    public sealed class PercentToStarConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            double v;
            // Any value that cannot be converted, such as text or null, is treated as 0.
            try { v = System.Convert.ToDouble(value, CultureInfo.InvariantCulture); }
            catch { v = 0; }

            if (v < 0) v = 0;
            if (v > 100) v = 100;

            bool inverse = string.Equals(parameter as string, "inverse", StringComparison.OrdinalIgnoreCase);
            double weight = inverse ? (100.0 - v) : v;

            return new GridLength(weight, GridUnitType.Star);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
