/*
 * Mirror of BoolToVisibilityConverter: collapses an element only when the bound value is the
 * boolean true and shows it for false, null or anything else. Converting back returns UnsetValue.
 */
using System.Windows;
using System.Windows.Data;

namespace EvmeRen.ViewModels.StatsInsights;

public sealed class InverseBoolToVisibilityConverter : IValueConverter
{
    public static readonly InverseBoolToVisibilityConverter Instance = new();

    public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => value is true ? Visibility.Collapsed : Visibility.Visible;

    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => DependencyProperty.UnsetValue;
}
