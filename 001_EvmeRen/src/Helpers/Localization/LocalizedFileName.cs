using System;
using System.IO;
using System.Text;

namespace EvmeRen.Helpers.Localization
{
    /// <summary>
    /// Localized file-name tokens: a user-visible file NAME is userdata, so it
    /// spawns in the UI's current language. The category WORD resolves through
    /// <see cref="LocalizationManager"/> (an untranslated string hands back its
    /// English); this turns the result into one filesystem-legal token, clipped
    /// to a maximum length so path-length limits still hold in every script.
    /// </summary>
    public static class LocalizedFileName
    {
        /// <summary>
        /// Localize an English category phrase and sanitise it for use inside
        /// a file name — the single call every localized-name site makes.
        /// </summary>
        public static string Part(string englishPhrase, string fallback = "EvmeRen")
            => Sanitize(LocalizationManager.Tr(englishPhrase), 60, fallback);

        /// <summary>
        /// Make any string filesystem-legal: path characters removed, whitespace
        /// runs collapsed to a single underscore, and the result clipped at
        /// <paramref name="maxLength"/> characters. Exposed for callers that
        /// already hold a localized phrase.
        /// </summary>
        public static string Sanitize(string? value, int maxLength = 60, string fallback = "EvmeRen")
        {
            // Null, empty or whitespace-only input gives the fallback, not an empty name.
            if (string.IsNullOrWhiteSpace(value))
                return fallback;
            var sb = new StringBuilder();
            var invalid = Path.GetInvalidFileNameChars();
            bool lastWasUnderscore = false;
            foreach (char c in value.Trim())
            {
                // Invalid characters are dropped, not replaced, so "A/B" becomes "AB".
                if (Array.IndexOf(invalid, c) >= 0) continue;
                if (char.IsWhiteSpace(c))
                {
                    // Consecutive whitespace gives one underscore: "Quick  Save" becomes
                    // "Quick_Save".
                    if (!lastWasUnderscore) { sb.Append('_'); lastWasUnderscore = true; }
                    continue;
                }
                sb.Append(c);
                lastWasUnderscore = false;
            }
            // Leading and trailing underscores, dots and spaces are stripped; a name ending in a
            // dot or space causes trouble on Windows.
            var s = sb.ToString().Trim('_', '.', ' ');
            if (s.Length > maxLength)
                s = s.Substring(0, maxLength).Trim('_', '.', ' ');
            // Input made only of invalid characters or separators ends empty and gives the
            // fallback.
            return s.Length == 0 ? fallback : s;
        }
    }
}
