/*
 * Turns a bound width into a height for an aspect ratio, 16:9 by default or a positive
 * invariant-culture number given as the converter parameter; reverse conversion does nothing.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace EvmeRen.Resources.Converters;

public class AspectRatioHeightConverter : IValueConverter
{
    private const double DefaultRatio = 16.0 / 9.0;

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Unusable widths yield UnsetValue, so the binding falls back instead of receiving a zero
        // or NaN height.
        if (value is not double width || double.IsNaN(width) || double.IsInfinity(width) || width <= 0)
            return DependencyProperty.UnsetValue;

        double ratio = DefaultRatio;
        if (parameter != null
            && double.TryParse(
                parameter.ToString(),
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out var parsed)
            && parsed > 0
            && !double.IsInfinity(parsed))
        {
            ratio = parsed;
        }

        // Example: width 320 with the default ratio gives 180; with parameter "4" it gives 80.
        return width / ratio;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => DependencyProperty.UnsetValue;
}
