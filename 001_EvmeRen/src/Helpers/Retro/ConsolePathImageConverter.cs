/*
 * Turns a bound string path into an image for display by passing it with DecodeWidth to
 * GatedBitmap.FromUri; a null, non-string or blank value gives null instead.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace EvmeRen.Helpers.Retro
{
    /// <summary>Binds a console image path to a bitmap.</summary>
    public sealed class ConsolePathImageConverter : IValueConverter
    {
        /// <summary>Decode width in pixels.</summary>
        public int DecodeWidth { get; set; }

        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            return value is string path && !string.IsNullOrWhiteSpace(path)
                ? Imaging.GatedBitmap.FromUri(path, DecodeWidth, 0)
                : null;
        }

        /// <summary>
        /// One-way only: ConvertBack always returns null.
        /// </summary>
        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => null;
    }
}
