/*
 * Three converters that turn a bound value into a Visibility, each exposed through a shared
 * Instance. Hidden states always use Collapsed rather than Hidden.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace EvmeRen.ViewModels.Pages;

public sealed class BoolToVisibilityConverter : IValueConverter
{
    public static readonly BoolToVisibilityConverter Instance = new();

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is bool b && b ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Round-trips with Convert: Visible becomes true, and Hidden, Collapsed or a non-Visibility
    /// value becomes false.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is Visibility v && v == Visibility.Visible;
}

public sealed class BoolToVisibilityInverseConverter : IValueConverter
{
    public static readonly BoolToVisibilityInverseConverter Instance = new();

    /// <summary>
    /// Null and non-bool values count as false here, so they show the element.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is bool b && b ? Visibility.Collapsed : Visibility.Visible;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => System.Windows.DependencyProperty.UnsetValue;
}

public sealed class StringEmptyToVisibilityConverter : IValueConverter
{
    public static readonly StringEmptyToVisibilityConverter Instance = new();

    /// <summary>
    /// A whitespace-only string counts as empty, and a non-string value becomes null through the as
    /// cast, so a number also collapses the element.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => string.IsNullOrWhiteSpace(value as string) ? Visibility.Collapsed : Visibility.Visible;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => System.Windows.DependencyProperty.UnsetValue;
}
