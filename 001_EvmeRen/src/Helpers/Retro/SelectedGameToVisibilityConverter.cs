using System;
using System.Windows;
using System.Windows.Data;

namespace EvmeRen.Helpers.Retro;

/// <summary>
/// Returns Visible when the list row's data context (first binding) is the same
/// object as SelectedGame (second binding), else Collapsed.
/// </summary>
public sealed class SelectedGameToVisibilityConverter : IMultiValueConverter
{
    /// <summary>
    /// values[0] is the row's data context and values[1] is SelectedGame; any other order or fewer
    /// than two values gives Collapsed.
    /// </summary>
    public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        if (values == null || values.Length < 2)
            return Visibility.Collapsed;
        if (values[0] == null || values[1] == null)
            return Visibility.Collapsed;
        // Matches by reference, not Equals, so an equal but separate copy of the selected game
        // stays collapsed.
        return ReferenceEquals(values[0], values[1]) ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// One-way only: a TwoWay binding through this converter throws.
    /// </summary>
    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        => throw new NotSupportedException();
}
