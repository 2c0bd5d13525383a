/*
 * Shows an element only when the bound value is the boolean true. False, null or any other type
 * collapses it, and converting back returns UnsetValue, so no value flows to the source.
 */
using System.Windows;
using System.Windows.Data;

namespace EvmeRen.ViewModels.StatsInsights;

public sealed class BoolToVisibilityConverter : IValueConverter
{
    public static readonly BoolToVisibilityConverter Instance = new();

    public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => value is true ? Visibility.Visible : Visibility.Collapsed;

    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => DependencyProperty.UnsetValue;
}
