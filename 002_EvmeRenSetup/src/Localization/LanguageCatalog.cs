/*
 * Holds the installer's language list and resolves a language code to one of its entries. ForCode
 * first tries an exact case-insensitive match. Failing that, it maps any code starting with "en"
 * to en-US, and otherwise it returns the first entry, so it never returns null.
 */
using System;

namespace EvmeRenSetup.Localization;

/// <summary>
/// Every language the installer ships, in picker order (English first).
/// </summary>
public static class LanguageCatalog
{
    /// <summary>
    /// Order here is picker order, and All[0] is also ForCode's fallback, so reordering changes the
    /// default. Some entries share a flag file; ta and te both use flag-in.png.
    /// </summary>
    public static readonly LanguageEntry[] All =
    [
        new("en-US", "English (US)", "flag-us.png"),
        new("en-GB", "English (UK)", "flag-gb.png"),
        new("es", "Español", "flag-es.png"),
        new("fr", "Français", "flag-fr.png"),
        new("de", "Deutsch", "flag-de.png"),
        new("pt-BR", "Português (BR)", "flag-br.png"),
        new("it", "Italiano", "flag-it.png"),
        new("ja", "日本語", "flag-jp.png"),
        new("ko", "한국어", "flag-kr.png"),
        new("zh-Hans", "简体中文", "flag-cn.png"),
        new("nl", "Nederlands", "flag-nl.png"),
        new("ru", "Русский", "flag-ru.png"),
        new("ar", "العربية", "flag-sa.png"),
        new("fa", "فارسی", "flag-ir.png"),
        new("hi", "हिन्दी", "flag-in.png"),
        new("vi", "Tiếng Việt", "flag-vn.png"),
        new("zh-Hant", "繁體中文", "flag-tw.png"),
        new("tr", "Türkçe", "flag-tr.png"),
        new("pl", "Polski", "flag-pl.png"),
        new("uk", "Українська", "flag-ua.png"),
        new("th", "ไทย", "flag-th.png"),
        new("id", "Bahasa Indonesia", "flag-id.png"),
        new("sv", "Svenska", "flag-se.png"),
        new("nb", "Norsk", "flag-no.png"),
        new("da", "Dansk", "flag-dk.png"),
        new("fi", "Suomi", "flag-fi.png"),
        new("cs", "Čeština", "flag-cz.png"),
        new("hu", "Magyar", "flag-hu.png"),
        new("ro", "Română", "flag-ro.png"),
        new("el", "Ελληνικά", "flag-gr.png"),
        new("bn", "বাংলা", "flag-bd.png"),
        new("ur", "اردو", "flag-pk.png"),
        new("ta", "தமிழ்", "flag-in.png"),
        new("te", "తెలుగు", "flag-in.png"),
        new("fil", "Filipino", "flag-ph.png"),
        new("ms", "Bahasa Melayu", "flag-my.png"),
        new("he", "עברית", "flag-il.png"),
        new("pt-PT", "Português (PT)", "flag-pt.png"),
        new("bg", "Български", "flag-bg.png"),
        new("es-419", "Español (Latinoamérica)", "flag-mx.png"),
    ];

    public static LanguageEntry ForCode(string code)
    {
        if (!string.IsNullOrWhiteSpace(code))
        {
            foreach (var e in All)
            {
                // The match ignores case, so "EN-us" finds en-US and "ZH-HANS" finds zh-Hans.
                if (e.Code.Equals(code, StringComparison.OrdinalIgnoreCase)) return e;
            }
            // Only English has a regional fallback: "en-AU" resolves to en-US, while "fr-CA" or a
            // bare "pt" find no match and drop to All[0].
            var root = code.StartsWith("en", StringComparison.OrdinalIgnoreCase) ? "en-US" : null;
            if (root != null)
            {
                foreach (var e in All)
                {
                    if (e.Code.Equals(root, StringComparison.OrdinalIgnoreCase)) return e;
                }
            }
        }
        // Reached for null, empty or whitespace codes as well as for unmatched ones.
        return All[0];
    }
}
