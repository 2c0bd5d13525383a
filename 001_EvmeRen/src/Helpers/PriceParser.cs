/*
 * Turns loosely formatted price text into a number by keeping only digits, dots, commas and minus
 * signs. It then decides from the positions and count of dots and commas which one is the decimal
 * mark. IsFree uses the same parsing to test whether a price means free.
 */
using System;
using System.Globalization;
using System.Text;

namespace EvmeRen.Helpers
{
    public static class PriceParser
    {
        public static bool TryParse(string raw, out double value)
        {
            value = 0;
            if (string.IsNullOrWhiteSpace(raw)) return false;

            var sb = new StringBuilder(raw.Length);
            foreach (char c in raw)
                if (char.IsDigit(c) || c == '.' || c == ',' || c == '-') sb.Append(c);
            string normalized = sb.ToString();
            if (normalized.Length == 0) return false;

            int lastDot = normalized.LastIndexOf('.');
            int lastComma = normalized.LastIndexOf(',');
            if (lastDot >= 0 && lastComma >= 0)
            {
                // When both marks are present, the later one is the decimal mark: "1.234,56" and
                // "1,234.56" both become 1234.56.
                if (lastComma > lastDot) normalized = normalized.Replace(".", "").Replace(',', '.');
                else normalized = normalized.Replace(",", "");
            }
            else if (lastComma >= 0)
            {
                int commaCount = 0;
                foreach (char c in normalized) if (c == ',') commaCount++;
                int trailingDigits = normalized.Length - lastComma - 1;
                // With commas only, a single comma not followed by exactly three digits is a
                // decimal mark ("12,5" → 12.5). Otherwise commas are removed as thousands
                // separators ("1,234" → 1234, "1,2,3" → 123).
                if (commaCount == 1 && trailingDigits != 3)
                    normalized = normalized.Replace(',', '.');
                else
                    normalized = normalized.Replace(",", "");
            }

            return double.TryParse(normalized, NumberStyles.Number, CultureInfo.InvariantCulture, out value);
        }

        public static bool IsFree(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return false;
            if (raw.IndexOf("free", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            // Text containing "free" anywhere counts as free, and so does any price that parses to
            // zero, such as "$0.00".
            return TryParse(raw, out double v) && v == 0;
        }
    }
}
