using System;
using System.Globalization;

namespace EvmeRen.Helpers.Localization
{
    /// <summary>
    /// Resolve an OS UI culture to one of our supported language codes.
    /// Pure: culture only, deterministic, no startup/network/file work.
    ///
    /// Resolution runs in three stages: (1) an exact supported code, UI
    /// culture first, then format culture; (2) a script/region variant of
    /// Chinese, Portuguese, Spanish or English (see ResolveRegionVariant);
    /// (3) the bare two-letter language, UI then format. Anything left
    /// resolves to English.
    ///
    /// NEVER throws: any failure resolves to English.
    /// </summary>
    public static class OsLanguageResolver
    {
        /// <summary>
        /// Null cultures fall back to the current thread's cultures, so callers may pass null.
        /// </summary>
        public static string Resolve(CultureInfo uiCulture, CultureInfo formatCulture)
        {
            try
            {
                var ui = uiCulture ?? CultureInfo.CurrentUICulture;
                var fmt = formatCulture ?? CultureInfo.CurrentCulture;

                // 1. Exact full code, UI first, then format when it shares the UI language
                //    or the UI language has no supported match.
                var exact = ExactMatch(ui.Name)
                            ?? (string.Equals(fmt.TwoLetterISOLanguageName, ui.TwoLetterISOLanguageName, StringComparison.OrdinalIgnoreCase)
                                || (ResolveRegionVariant(ui, fmt) == null && ExactMatch(ui.TwoLetterISOLanguageName) == null)
                                ? ExactMatch(fmt.Name) : null);
                if (exact != null)
                    return exact;

                // 2. SCRIPT/REGION variants of a supported Chinese,
                //    Portuguese, Spanish or English language code, before
                //    the language-wide fallback.
                var variant = ResolveRegionVariant(ui, fmt);
                if (variant != null)
                    return variant;

                // 3. Broader-to-language fallback: stage 2, UI then format.
                var language = ExactMatch(ui.TwoLetterISOLanguageName)
                               ?? ExactMatch(fmt.TwoLetterISOLanguageName);
                if (language != null)
                    return language;

                return "en";
            }
            catch { return "en"; }
        }

        /// <summary>
        /// Exact supported-code match, case-insensitive:
        /// "en-us" still means en-US, but "en-150" remains unknown.
        /// </summary>
        private static string? ExactMatch(string? code)
        {
            if (string.IsNullOrWhiteSpace(code))
                return null;
            foreach (var s in LocalizationManager.Supported)
                if (string.Equals(s, code, StringComparison.OrdinalIgnoreCase))
                    return s;
            return null;
        }

        /// <summary>
        /// Resolve a culture to the supported variant its script/region
        /// identifies. "zh" is Traditional (zh-Hant) when the name carries
        /// Hant or a Taiwan/Hong Kong/Macau region, else Simplified (zh-Hans).
        /// "pt" is pt-PT for Portugal, else pt-BR. "es" is es for Spain or a
        /// bare "es", else es-419. "en" is en-GB for the UK, else en-US.
        /// Every other language returns null, so the caller falls through to
        /// the language-wide match and the English default.
        /// </summary>
        private static string? ResolveRegionVariant(CultureInfo ui, CultureInfo fmt)
        {
            // When UI and format culture share the base language, a region
            // or script token in the format culture counts as well.
            string lang = ui.TwoLetterISOLanguageName;
            // When UI and format languages differ, a format culture such as "fr-CA" must not
            // decide the variant of an English UI.
            bool sameBaseLanguage = string.Equals(
                fmt.TwoLetterISOLanguageName, lang, StringComparison.OrdinalIgnoreCase);

            switch (lang.ToLowerInvariant())
            {
                case "zh":
                {
                    // Traditional signals: an explicit Hant script token, or
                    // a Taiwan/Hong Kong/Macau region. zh-Hant is NEVER
                    // coerced to zh-Hans.
                    bool hant = Has(ui, fmt, sameBaseLanguage, "Hant")
                        || Has(ui, fmt, sameBaseLanguage, "-TW")
                        || Has(ui, fmt, sameBaseLanguage, "-HK")
                        || Has(ui, fmt, sameBaseLanguage, "-MO");
                    // Script or region only; a bare "zh" with no Hant marker resolves to
                    // Simplified.
                    return hant ? "zh-Hant" : "zh-Hans";
                }
                case "pt":
                    // Portugal vs every other Portuguese region, including a
                    // country-less "pt": treat as pt-BR.
                    return Has(ui, fmt, sameBaseLanguage, "-PT") ? "pt-PT" : "pt-BR";
                case "es":
                    // Spain, or a bare "es", keeps es; every other Spanish
                    // region resolves to es-419.
                    if (string.Equals(ui.Name, "es", StringComparison.OrdinalIgnoreCase)) return "es";
                    // Substring test: "es-ES" contains "-ES", and so does any other name
                    // containing that text.
                    return Has(ui, fmt, sameBaseLanguage, "-ES") ? "es" : "es-419";
                case "en":
                    // UK English only; every other English variant
                    // canonicalizes to en-US (en-AU, en-CA, "en").
                    if (Has(ui, fmt, sameBaseLanguage, "-GB")) return "en-GB";
                    // Any English culture without "-GB" ends here, so stage 3 never returns bare
                    // "en" for English.
                    return "en-US";
                default:
                    return null;
            }
        }

        /// <summary>
        /// UI culture carries the token, OR format culture does when the
        /// languages are the same.
        /// </summary>
        private static bool Has(CultureInfo ui, CultureInfo fmt, bool sameBaseLanguage, string token) =>
            ui.Name.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0
            || (sameBaseLanguage && fmt.Name.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0);
    }
}
