/*
 * Maps a bound install-status string to one of two shared static brushes for a status dot. The
 * match ignores case, and a null or non-string value falls through to the grey brush.
 */
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace EvmeRen.Helpers;

/// <summary>
/// Green dot (#00C853) for "INSTALLED", muted grey (#555555) for anything else.
/// </summary>
public sealed class InstallStatusToDotBrushConverter : IValueConverter
{
    private static readonly SolidColorBrush InstalledBrush = new(Color.FromRgb(0x00, 0xC8, 0x53));
    private static readonly SolidColorBrush NotInstalledBrush = new(Color.FromRgb(0x55, 0x55, 0x55));

    public object Convert(object value, System.Type targetType, object parameter, CultureInfo culture)
    {
        var s = value as string ?? string.Empty;
        return string.Equals(s, "INSTALLED", System.StringComparison.OrdinalIgnoreCase)
            ? InstalledBrush
            : NotInstalledBrush;
    }

    /// <summary>
    /// One-way only: returning Binding.DoNothing leaves the source status untouched when WPF tries
    /// to write back.
    /// </summary>
    public object ConvertBack(object value, System.Type targetType, object parameter, CultureInfo culture)
        => System.Windows.Data.Binding.DoNothing;
}
