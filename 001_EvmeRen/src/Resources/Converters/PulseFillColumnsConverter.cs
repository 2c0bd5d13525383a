using System;
using System.Globalization;
using System.Windows.Data;

namespace EvmeRen.Resources.Converters
{
    /// <summary>
    /// Maps an item count onto the number of columns the Pulse release
    /// grid should reserve: at least one, capped at a maximum taken from
    /// the converter parameter (default 4).
    /// </summary>
    public sealed class PulseFillColumnsConverter : IValueConverter
    {
        private const int DefaultMaximum = 4;

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var maximum = DefaultMaximum;

            // A non-numeric, zero or negative parameter keeps the default of 4.
            if (parameter != null
                && int.TryParse(parameter.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)
                && parsed > 0)
                maximum = parsed;

            // Non-int values count as 0. Example: count 7 with parameter "4" gives 4, count 2
            // gives 2, and count 0 or negative gives 1, so the grid always has at least one
            // column.
            var count = value is int i ? i : 0;
            if (count < 1) return 1;

            return count > maximum ? maximum : count;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => Binding.DoNothing;
    }
}
