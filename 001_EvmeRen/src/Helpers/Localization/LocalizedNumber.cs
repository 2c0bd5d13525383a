using System;
using System.Globalization;

namespace EvmeRen.Helpers.Localization
{
    /// <summary>
    /// Localized-number formatting: digits DISPLAY in the UI language's script
    /// from the SAME value — Arabic-Indic for ar, Persian for fa, Western for
    /// everything else — with the language's own grouping separator. Storage,
    /// logs, math and Windows dialogs stay Western (that is not this class's
    /// business, and mixing the two would corrupt sorting, charts and paths).
    /// </summary>
    public static class LocalizedNumber
    {
        // Arabic-Indic: digits ٠-٩, group separator ٬ (U+066C) -- the SAME
        // separator character fa uses. The DECIMAL separator (U+066B) is
        // deliberately NOT handled: every payload is an integer count.
        private const char ArabicThousands = '٬';

        /// <summary>
        /// Localized integer for <paramref name="value"/> using <paramref name="code"/>
        /// (default <see cref="LocalizationManager.CurrentLanguage"/>).
        /// </summary>
        public static string Format(long value, string? code = null)
        {
            // An explicit code lets callers format for a language other than the active one.
            code ??= LocalizationManager.Instance.CurrentLanguage;
            if (IsArabicScript(code))
            {
                // Build with separators per the script contract: ar and fa
                // share the separator ٬ (U+066C). Digits are substituted
                // ASCII->script.
                var raw = value.ToString("#,##0", CultureInfo.InvariantCulture)
                               .Replace(",", ArabicThousands.ToString());
                // The minus sign of a negative value stays ASCII; only the digits 0-9 are
                // replaced.
                return SubstituteDigits(raw, code);
            }
            try
            {
                // Other languages use their culture's own group separator, for example a period
                // for "de": 1.234.
                return value.ToString("#,##0", CultureFor(code));
            }
            catch
            {
                return value.ToString("#,##0", CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Localize a preformatted ASCII number. An invariant integer is
        /// reformatted per code; anything else only has its digits substituted.
        /// </summary>
        public static string FormatToken(string westernDigits, string? code = null)
        {
            code ??= LocalizationManager.Instance.CurrentLanguage;
            // Only plain integers such as "-42" parse; "1,234" or "3.5" fail and get digit
            // substitution alone.
            if (long.TryParse(westernDigits, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v))
                return Format(v, code);
            // Fallback for non-integer preformatted numerals: best-effort digit
            // substitution only, no separator repair possible from a crumb.
            return IsArabicScript(code) ? SubstituteDigits(westernDigits, code) : westernDigits;
        }

        private static bool IsArabicScript(string code) =>
            string.Equals(code, "ar", StringComparison.OrdinalIgnoreCase)
            || string.Equals(code, "fa", StringComparison.OrdinalIgnoreCase);

        private static CultureInfo CultureFor(string code)
        {
            // en alias pinned to en-US (default ApplyCulture behavior).
            var name = string.Equals(code, "en", StringComparison.OrdinalIgnoreCase) ? "en-US" : code;
            // An unknown tag gives invariant formatting instead of an exception.
            try { return CultureInfo.GetCultureInfo(name); }
            catch { return CultureInfo.InvariantCulture; }
        }

        private static readonly char[] ArabicIndic =
            { '٠', '١', '٢', '٣', '٤', '٥', '٦', '٧', '٨', '٩' };
        private static readonly char[] PersianDigit =
            { '۰', '۱', '۲', '۳', '۴', '۵', '۶', '۷', '۸', '۹' };

        private static string SubstituteDigits(string s, string code)
        {
            // Every code except "fa" uses the Arabic-Indic table.
            var table = string.Equals(code, "fa", StringComparison.OrdinalIgnoreCase)
                ? PersianDigit : ArabicIndic;
            var chars = s.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
                if (chars[i] >= '0' && chars[i] <= '9')
                    chars[i] = table[chars[i] - '0'];
            return new string(chars);
        }
    }
}
