using System;
using System.Globalization;
using System.Windows.Data;

namespace EvmeRen.Helpers.Localization
{
    /// <summary>
    /// WPF binding converter -- the binding-side way to reach
    /// <see cref="LocalizedNumber"/>.
    ///
    /// Purpose: integer count labels display their value in the UI language's
    /// own digits and grouping per <see cref="LocalizedNumber.Format"/>, while
    /// the underlying bound value stays UNTOUCHED -- ConvertBack never writes
    /// back since digits display only.
    /// </summary>
    public sealed class LocalizedNumberConverter : IValueConverter
    {
        public object Convert(object? value, Type targetType, object? parameter,
                              CultureInfo culture)
        {
            // The binding value carries the RAW integer (count/tally/index) --
            // pass it straight to Format(long).
            //
            // Accept any number shape plus a purely numeric string; anything
            // non-numeric passes through as its own ToString() unchanged --
            // never a throw.
            long n;
            // Every branch either returns or sets n before Format, so n is always assigned.
            switch (value)
            {
                case null:
                    // An empty label for null, not "0".
                    return string.Empty;
                case long lv:
                    n = lv;
                    break;
                case int iv:
                    n = iv;
                    break;
                case double dv:
                    // Math.Round uses banker's rounding, so 2.5 shows as 2 and 3.5 as 4; NaN or
                    // values out of long range cast to an unspecified long.
                    n = (long)Math.Round(dv);
                    break;
                case decimal mv:
                    n = (long)Math.Round(mv);
                    break;
                default:
                    // NumberStyles.Any accepts "1,234" and "3.5", but TryParse into long fails on
                    // "3.5", which is returned unchanged.
                    if (!long.TryParse(value.ToString(), NumberStyles.Any,
                                       CultureInfo.InvariantCulture, out n))
                        return value.ToString() ?? string.Empty;
                    break;
            }
            // No language code is passed, so the manager's current language is used and not the
            // binding's culture argument.
            var token = LocalizedNumber.Format(n);
            // Optional ConverterParameter appends a plain caption/suffix.
            var extra = parameter as string;
            // "5" with parameter "files" gives "5 files"; the caption is not translated here.
            return string.IsNullOrEmpty(extra) ? token : token + " " + extra;
        }

        /// <summary>
        /// The converter is ONE-WAY and deliberately never writes back: a
        /// localized digit string must not replace the raw bound value, so
        /// the source is left unchanged.
        /// </summary>
        public object ConvertBack(object? value, Type targetType, object? parameter,
                                  CultureInfo culture)
            => System.Windows.Data.Binding.DoNothing;
    }
}
