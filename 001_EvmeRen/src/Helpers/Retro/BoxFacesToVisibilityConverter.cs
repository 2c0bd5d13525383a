using System;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Data;

namespace EvmeRen.Helpers.Retro;

/// <summary>
/// Returns Visible when a front-face box art PNG exists on disk for the bound
/// <see cref="Models.Retro.RetroGame"/>.  Pass parameter="Invert" to flip the
/// result (Collapsed when art exists).
/// </summary>
public sealed class BoxFacesToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Any failure while reading the game or checking the file counts as missing art rather
        // than breaking the binding.
        bool exists = false;
        try
        {
            if (value is Models.Retro.RetroGame g)
            {
                string? path = g.Media?.BoxFront;
                // File.Exists is hit on every evaluation, so the result follows whatever is on
                // disk when the binding refreshes.
                exists = !string.IsNullOrEmpty(path) && File.Exists(path);
            }
        }
        catch { exists = false; }

        // Only the exact word Invert, in any case, flips the result; any other parameter or none
        // leaves it as is.
        bool invert = string.Equals(parameter as string, "Invert",
                                    StringComparison.OrdinalIgnoreCase);
        if (invert) exists = !exists;

        return exists ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// One-way only: returning DoNothing leaves the source untouched.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter,
                              CultureInfo culture) => Binding.DoNothing;
}
