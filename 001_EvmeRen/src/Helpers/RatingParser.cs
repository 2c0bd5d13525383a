using System;
using System.Globalization;

namespace EvmeRen.Helpers
{
    /// <summary>
    /// One parser for every score entry box in the app. Forgiving about
    /// comma-vs-period decimals and stray whitespace, so every surface that
    /// turns score text into a number follows the same rule.
    /// </summary>
    public static class RatingParser
    {
        /// <summary>
        /// Commas become periods first, so "7,5" and "7.5" both give 7.5. Thousands separators are
        /// not accepted: "1,000.5" becomes "1.000.5" and fails. Exponents and currency symbols are
        /// also rejected.
        /// </summary>
        public static bool TryParse(string raw, out double value)
        {
            value = 0;

            if (string.IsNullOrWhiteSpace(raw)) return false;

            var normalized = raw.Trim().Replace(',', '.');
            return double.TryParse(
                normalized,
                NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite
                | NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture,
                out value);
        }
    }
}
