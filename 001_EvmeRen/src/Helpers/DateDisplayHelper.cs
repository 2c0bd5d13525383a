using System;
using System.Globalization;
using System.Windows.Data;

namespace EvmeRen.Helpers
{
    public static class DateDisplayHelper
    {
        /// <summary>
        /// These formats are tried before any culture parse. A value such as "03/04/2024" is
        /// therefore always read month-first, even in day-first cultures.
        /// </summary>
        private static readonly string[] StoredDateFormats =
        {
            "MM/dd/yyyy", "M/d/yyyy",
            "yyyy-MM-dd", "yyyy/MM/dd",
            "MM-dd-yyyy", "M-d-yyyy",
        };

        private static CultureInfo Culture => CultureInfo.CurrentCulture;

        /// <summary>True when the current culture's short date pattern starts with the day.</summary>
        public static bool IsDayFirst
        {
            get
            {
                try
                {
                    // Leading quotes, spaces and brackets are skipped so that a quoted literal
                    // before the pattern does not hide a leading day field.
                    string pattern = Culture.DateTimeFormat.ShortDatePattern.TrimStart('\'', ' ', '[');
                    return pattern.StartsWith("d", StringComparison.OrdinalIgnoreCase);
                }
                catch { return false; }
            }
        }

        /// <summary>True when the current culture's language is English.</summary>
        private static bool IsEnglish
        {
            get
            {
                try
                {
                    return string.Equals(Culture.TwoLetterISOLanguageName, "en", StringComparison.OrdinalIgnoreCase);
                }
                catch { return false; }
            }
        }

        // ── Shared formatting for user-facing dates. ─────────────────────────────────────────────
        public static string Date(DateTime dt) =>
            IsEnglish
                ? dt.ToString(IsDayFirst ? "dd/MM/yyyy" : "MM/dd/yyyy", Culture) // English: fixed numeric day/month order
                : dt.ToString("d", Culture);                                    // other languages: culture short date
        public static string Date(DateTime? dt, string fallback = "—") =>
            dt.HasValue ? Date(dt.Value) : fallback;

        /// <summary>
        /// Two spaces separate the date from the culture's short time.
        /// </summary>
        public static string DateTime(DateTime dt) => Date(dt) + "  " + dt.ToString("t", Culture);
        public static string DateTime(DateTime? dt, string fallback = "—") =>
            dt.HasValue ? DateTime(dt.Value) : fallback;

        /// <summary>Day and month only. English: numeric day/month order; other languages: the culture's
        /// short date pattern without the year.</summary>
        public static string DayMonth(DateTime dt)
        {
            if (IsEnglish) return dt.ToString(IsDayFirst ? "dd/MM" : "MM/dd", Culture);
            // If stripping the pattern leaves an invalid or empty format, ToString may throw. In
            // that case the fixed numeric order is used instead.
            try { return dt.ToString(NumericShortPatternWithout("y"), Culture); }
            catch { return dt.ToString(IsDayFirst ? "dd/MM" : "MM/dd", Culture); }
        }

        /// <summary>Month and year only.</summary>
        public static string MonthYear(DateTime dt)
        {
            if (IsEnglish) return dt.ToString("MM/yyyy", Culture);
            try { return dt.ToString(NumericShortPatternWithout("d"), Culture); }
            catch { return dt.ToString("MM/yyyy", Culture); }
        }

        /// <summary>Culture ShortDatePattern with the year (field "y") or day (field "d") and its
        /// separators removed, so e.g. "dd/MM/yyyy" → "dd/MM" and "M/d/yyyy" → "M/d".</summary>
        private static string NumericShortPatternWithout(string field)
        {
            string p = Culture.DateTimeFormat.ShortDatePattern;
            string f = field == "y" ? "y" : "d";
            // The first alternative removes a leading field and the separators after it. The
            // second removes the field and the separators before it. For example, "yyyy-MM-dd"
            // with "y" gives "MM-dd".
            p = System.Text.RegularExpressions.Regex.Replace(p, "^" + f + "+\\W*|\\W*" + f + "+", "");
            return p.Trim().Trim('/', '.', '-', ' ', ',', '\'');
        }

        /// <summary>Re-renders a stored date string in the user's format. Empty input returns an empty
        /// string; unparseable input is returned unchanged.</summary>
        public static string DateString(string? raw)
        {
            // Null comes back as an empty string, and whitespace comes back as it was given.
            if (string.IsNullOrWhiteSpace(raw)) return raw ?? string.Empty;
            if (TryParse(raw, out DateTime dt)) return Date(dt); // re-render in the user's format
            return raw; // unparseable — leave as stored
        }

        /// <summary>Parse a free-form date string. The stored formats (month-first and year-first) are
        /// tried first, then the invariant culture, then the user's culture.</summary>
        public static bool TryParse(string? raw, out DateTime dt)
        {
            // On failure dt is always default(DateTime).
            dt = default;
            if (string.IsNullOrWhiteSpace(raw)) return false;
            raw = raw.Trim();
            if (System.DateTime.TryParseExact(raw, StoredDateFormats, CultureInfo.InvariantCulture,
                                       DateTimeStyles.None, out dt)) return true;
            // The invariant parse comes before the user's culture, so ambiguous numeric dates are
            // settled month-first.
            if (System.DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.None, out dt)) return true;
            if (System.DateTime.TryParse(raw, Culture, DateTimeStyles.None, out dt)) return true;
            return false;
        }
        public static DateTime? ParseLoose(string? raw) => TryParse(raw, out var dt) ? dt : (DateTime?)null;
    }

    /// <summary>Formats a DateTime value as a date in the user's format, converting UTC and
    /// unspecified values to local time first.</summary>
    public sealed class DateTimeDisplayConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is DateTime dt)
            {
                // Unspecified values are treated as UTC.
                DateTime display = dt.Kind switch
                {
                    DateTimeKind.Utc => dt.ToLocalTime(),
                    DateTimeKind.Unspecified => DateTime.SpecifyKind(dt, DateTimeKind.Utc).ToLocalTime(),
                    _ => dt
                };
                return DateDisplayHelper.Date(display);
            }
            // Null and any non-DateTime value show as an empty string.
            return string.Empty;
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => Binding.DoNothing;
    }

    /// <summary>Formats a date string in the user's format.</summary>
    public sealed class DateDisplayConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            => DateDisplayHelper.DateString(value as string);
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => value;
    }
}
