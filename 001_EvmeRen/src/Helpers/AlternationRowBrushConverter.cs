/*
 * Picks one of two colours for alternating list rows: the converter parameter names both colours,
 * and the bound value selects one of them. GetBrush then parses the chosen colour and caches it as
 * a frozen brush that every instance shares.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace EvmeRen.Helpers
{
    // Returns brush based on AlternationCount order.
    // ConverterParameter format: Alt0Hex|Alt1Hex  e.g. "#1A1424|Transparent"
    public sealed class AlternationRowBrushConverter : IValueConverter
    {
        /// <summary>
        /// Keyed case-insensitively on the trimmed colour text. Text that can't be parsed is cached
        /// as Transparent too, so a bad parameter is parsed only once.
        /// </summary>
        private static readonly Dictionary<string, Brush> _brushCache =
            new Dictionary<string, Brush>(System.StringComparer.OrdinalIgnoreCase);
        private static readonly object _cacheLock = new object();

        public object Convert(object value, Type targetType,
            object parameter, CultureInfo culture)
        {
            if (parameter is not string param || string.IsNullOrWhiteSpace(param))
                return Brushes.Transparent;

            var sep = param.IndexOf('|');
            // There must be text on both sides of the first bar. "|x" gives sep 0, and "x|" puts
            // the bar on the last character; both fall back to Transparent.
            if (sep <= 0 || sep >= param.Length - 1) return Brushes.Transparent;

            var raw0 = param.Substring(0, sep).Trim();
            var raw1 = param.Substring(sep + 1).Trim();

            bool isAlt = false;
            // Only an int of exactly 1 picks the second colour. 0, 2, null or any non-int value
            // gets the first.
            if (value is int idx) isAlt = idx == 1;

            return GetBrush(isAlt ? raw1 : raw0);
        }

        public object ConvertBack(object value, Type targetType,
            object parameter, CultureInfo culture) => Binding.DoNothing;

        private static Brush GetBrush(string hex)
        {
            if (string.IsNullOrWhiteSpace(hex)) return Brushes.Transparent;
            lock (_cacheLock)
            {
                if (_brushCache.TryGetValue(hex, out var cached))
                    return cached;

                Brush result;
                try
                {
                    var color = (Color)ColorConverter.ConvertFromString(hex);
                    var frozen = new SolidColorBrush(color);
                    frozen.Freeze();
                    result = frozen;
                }
                catch
                {
                    result = Brushes.Transparent;
                }

                _brushCache[hex] = result;
                return result;
            }
        }
    }
}
