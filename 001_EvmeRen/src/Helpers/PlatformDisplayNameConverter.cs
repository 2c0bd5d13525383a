/*
 * Turns a stored platform code into its display label, both as a static method for code and as a
 * one-way WPF converter.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace EvmeRen.Helpers;

/// <summary>
/// Friendlier labels for platform codes. The stored Platform value stays intact; only the
/// displayed text is mapped here.
/// </summary>
public sealed class PlatformDisplayNameConverter : IValueConverter
{
    public static string ToDisplayName(string? platform)
    {
        // A null or blank code yields an empty label. Otherwise the code is trimmed and compared
        // ignoring case, so " psn " becomes "PlayStation", while an unmapped code such as "Steam"
        // comes back trimmed but otherwise unchanged.
        if (string.IsNullOrWhiteSpace(platform)) return string.Empty;
        var code = platform.Trim();
        if (string.Equals(code, "PSN", StringComparison.OrdinalIgnoreCase))
            return "PlayStation";
        if (string.Equals(code, "Battlenet", StringComparison.OrdinalIgnoreCase))
            return "Battle.net";
        if (string.Equals(code, "EvmeRen", StringComparison.OrdinalIgnoreCase))
            return "PC";
        return code;
    }

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => ToDisplayName(value as string);

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => System.Windows.Data.Binding.DoNothing;
}
