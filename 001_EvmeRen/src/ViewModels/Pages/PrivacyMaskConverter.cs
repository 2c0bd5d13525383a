/*
 * Formats a bound value for display, or returns a fixed mask whenever account privacy mode is
 * active.
 */
using System.Globalization;
using System.Windows.Data;
using EvmeRen.Helpers;

namespace EvmeRen.ViewModels.Pages;

public sealed class PrivacyMaskConverter : IValueConverter
{
    public static readonly PrivacyMaskConverter Instance = new();

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // The mask is checked before null, so even null values are masked; the flag is read only
        // when the binding converts again.
        if (AccountPreferences.PrivacyActive) return "••••";
        if (value == null) return string.Empty;
        var format = parameter as string;
        // For example, value 1234.5 with parameter "N0" and an en-US culture gives "1,235"; a
        // value that is not IFormattable ignores the parameter.
        if (!string.IsNullOrEmpty(format) && value is System.IFormattable f)
            return f.ToString(format, culture);
        return value.ToString() ?? string.Empty;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Binding.DoNothing;
}
