using System;
using System.Globalization;
using System.Windows.Data;

namespace EvmeRen.Resources.Converters
{
    /// <summary>
    /// Converter that estimates the rest-state clamp height of a
    /// <see cref="System.Windows.Controls.TextBlock"/> from its font
    /// size and the intended visible line count (parameter, default 3).
    ///
    /// The multiplier (<c>1.42</c>) is fixed and approximates the
    /// height of one wrapped line.
    /// </summary>
    public sealed class PulseLineClampConverter : IValueConverter
    {
        private const double LineSpacingFactor = 1.42;

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A missing, non-double, zero or negative font size falls back to 14.
            var fontSize = value is double d && d > 0 ? d : 14;

            var count = 3;
            if (parameter != null
                && int.TryParse(parameter.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)
                && parsed > 0)
                count = parsed;

            // Rounded up to a whole DIP so the last line isn't clipped. Example: 14 × 1.42 × 3 =
            // 59.64, which becomes 60.
            return Math.Ceiling(fontSize * LineSpacingFactor * count);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => Binding.DoNothing;
    }
}
