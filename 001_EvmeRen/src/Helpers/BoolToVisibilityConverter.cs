/*
 * Maps a bool to Visible or Collapsed for WPF bindings and back; a non-bool input becomes
 * Collapsed.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace EvmeRen.Helpers
{
    public class BoolToVisibilityConverter : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value is bool b)
                return b ? Visibility.Visible : Visibility.Collapsed;
            return Visibility.Collapsed;
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            // Hidden and Collapsed both convert back to false, and a non-Visibility value also
            // gives false.
            if (value is Visibility v)
                return v == Visibility.Visible;
            return false;
        }
    }
}
