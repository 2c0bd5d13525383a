using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace EvmeRen.Helpers.Localization;

/// <summary>
/// The "Want to Translate to?" catalogue. Codes are Azure Translator codes; each entry carries
/// a built-in display name, its region and a flag code.
///
/// Display names come from the OS culture's own display name where it resolves, else from
/// Azure's <c>/languages</c> catalogue (requested with the UI language as
/// <c>Accept-Language</c>), else the built-in name. Native names come from Azure's
/// catalogue, else the built-in name.
/// </summary>
public static class TranslationLanguages
{
    public const string RegionEurope = "Europe";
    public const string RegionAsia = "Asia";
    public const string RegionMiddleEastAfrica = "Middle East & Africa";
    public const string RegionAmericas = "Americas";

    /// <summary>Canonical region order (also the picker's group order).</summary>
    public static readonly string[] RegionOrder =
    {
        RegionEurope, RegionAsia, RegionMiddleEastAfrica, RegionAmericas
    };

    /// <summary>
    /// Code → (built-in name, region, flag code). The built-in name is the fallback used when
    /// neither the OS culture nor Azure's catalogue names the language.
    /// </summary>
    private static readonly (string Code, string Name, string Region, string FlagCode)[] Targets = new[]
    {
        // Europe.
        ("en-GB", "English (UK)",        RegionEurope, "gb"),
        ("es",    "Español",             RegionEurope, "es"),
        ("fr",    "Français",            RegionEurope, "fr"),
        ("de",    "Deutsch",             RegionEurope, "de"),
        ("it",    "Italiano",            RegionEurope, "it"),
        ("nl",    "Nederlands",          RegionEurope, "nl"),
        ("pt-PT", "Português (PT)",      RegionEurope, "pt"),
        ("ru",    "Русский",             RegionEurope, "ru"),
        ("pl",    "Polski",              RegionEurope, "pl"),
        ("uk",    "Українська",          RegionEurope, "ua"),
        ("sv",    "Svenska",             RegionEurope, "se"),
        ("nb",    "Norsk",               RegionEurope, "no"),
        ("da",    "Dansk",               RegionEurope, "dk"),
        ("fi",    "Suomi",               RegionEurope, "fi"),
        ("cs",    "Čeština",             RegionEurope, "cz"),
        ("hu",    "Magyar",              RegionEurope, "hu"),
        ("ro",    "Română",              RegionEurope, "ro"),
        ("el",    "Ελληνικά",            RegionEurope, "gr"),
        ("bg",    "Български",           RegionEurope, "bg"),

        // Asia.
        ("ja",      "日本語",             RegionAsia, "jp"),
        ("ko",      "한국어",             RegionAsia, "kr"),
        ("zh-Hans", "简体中文",           RegionAsia, "cn"),
        ("zh-Hant", "繁體中文",           RegionAsia, "tw"),
        ("hi",      "हिन्दी",            RegionAsia, "in"),
        ("bn",      "বাংলা",             RegionAsia, "bd"),
        ("ta",      "தமிழ்",            RegionAsia, "in"),
        ("te",      "తెలుగు",            RegionAsia, "in"),
        ("ur",      "اردو",              RegionAsia, "pk"),
        ("vi",      "Tiếng Việt",        RegionAsia, "vn"),
        ("th",      "ไทย",               RegionAsia, "th"),
        ("id",      "Bahasa Indonesia",  RegionAsia, "id"),
        ("ms",      "Bahasa Melayu",     RegionAsia, "my"),
        ("fil",     "Filipino",          RegionAsia, "ph"),

        // Middle East & Africa.
        ("ar",          "العربية",        RegionMiddleEastAfrica, "sa"),
        ("fa",          "فارسی",          RegionMiddleEastAfrica, "ir"),
        ("he",          "עברית",          RegionMiddleEastAfrica, "il"),

        // Americas.
        ("en-US", "English (US)",              RegionAmericas, "us"),
        ("es-MX", "Español (Latinoamérica)",   RegionAmericas, "mx"),
        ("pt",    "Português (BR)",            RegionAmericas, "br"),
    };

    // —— localized name resolution (per the user's own UI language) ——

    /// <summary>
    /// Maps the app's UI language code to the translation engine's code:
    /// en → en-US, en-GB stays en-GB, es-419 → es-MX, pt-BR → pt, pt-PT → pt-PT,
    /// anything else passes through; blank → en.
    /// </summary>
    public static string AppCodeToAzureCode(string appCode)
    {
        // Null and surrounding whitespace are cleared first, so " en-gb " still matches the checks
        // below, which all ignore case.
        var code = (appCode ?? string.Empty).Trim();
        if (code.Length == 0) return "en";
        // This must stay ahead of the "en" prefix test, or en-GB would be turned into en-US.
        if (code.Equals("en-GB", StringComparison.OrdinalIgnoreCase)) return "en-GB";
        // This is a prefix test, so any English variant other than en-GB (en, en-AU, en-IN)
        // becomes en-US.
        if (code.StartsWith("en", StringComparison.OrdinalIgnoreCase)) return "en-US";
        if (code.Equals("es-419", StringComparison.OrdinalIgnoreCase)) return "es-MX";
        if (code.Equals("pt-BR", StringComparison.OrdinalIgnoreCase)) return "pt";
        if (code.Equals("pt-PT", StringComparison.OrdinalIgnoreCase)) return "pt-PT";
        // Other codes come back trimmed but with their case unchanged, because the catalogue
        // lookup ignores case.
        return code;
    }

    /// <summary>
    /// The cache holds one built list and the UI language it was built for. A language switch
    /// counts as a miss, so a new list is built.
    /// </summary>
    private static IReadOnlyList<TranslationLanguage>? _cached;
    private static string _cachedForLanguage = string.Empty;
    /// <summary>
    /// Only one build runs at a time. Await is allowed inside it, which a lock statement would not
    /// permit.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);

    /// <summary>
    /// The language list WITHOUT any network hop. On a cache miss it kicks off a background
    /// fetch (so a later call gets the fetched catalogue) and returns a list built from the
    /// OS culture names and the built-in names. Cache-hit calls return the cached catalogue.
    /// </summary>
    public static IReadOnlyList<TranslationLanguage> GetCachedOrFallback()
    {
        var uiLang = LocalizationManager.Instance.CurrentLanguage ?? "en";
        // The field is read once into a local, so the null check and the value returned refer to
        // the same list even if another thread replaces it.
        var snapshot = _cached;
        if (snapshot != null && string.Equals(_cachedForLanguage, uiLang, StringComparison.OrdinalIgnoreCase))
            return snapshot;

        // Errors are swallowed because nothing awaits this task. A failed fetch leaves the
        // fallback list in the cache, so this call never blocks and never throws.
        _ = Task.Run(async () => { try { await GetAsync().ConfigureAwait(false); } catch { } });
        return Build(null);
    }

    /// <summary>Fire-and-forget warm-up of the catalogue cache.</summary>
    public static void Prewarm()
    {
        _ = Task.Run(async () => { try { await GetAsync().ConfigureAwait(false); } catch { } });
    }

    /// <summary>
    /// Build (once per UI language, thread-safe) the final, ordered list the picker shows:
    /// OS culture name → Azure's localized name → built-in name.
    /// </summary>
    public static async Task<IReadOnlyList<TranslationLanguage>> GetAsync()
    {
        var uiLang = LocalizationManager.Instance.CurrentLanguage ?? "en";
        var snapshot = _cached;
        if (snapshot != null && string.Equals(_cachedForLanguage, uiLang, StringComparison.OrdinalIgnoreCase))
            return snapshot;

        // Callers that missed the lock-free check wait here, and the second check below stops them
        // from fetching the same catalogue again.
        await Gate.WaitAsync().ConfigureAwait(false);
        try
        {
            snapshot = _cached;
            if (snapshot != null && string.Equals(_cachedForLanguage, uiLang, StringComparison.OrdinalIgnoreCase))
                return snapshot;

            // FetchAzureNamesAsync returns null on any failure, and Build(null) then falls back to
            // the OS culture names and the built-in names.
            var azure = await FetchAzureNamesAsync(uiLang).ConfigureAwait(false);
            var built = Build(azure);
            _cached = built;
            _cachedForLanguage = uiLang;
            return built;
        }
        catch
        {
            // The fallback list is cached for this UI language as well, so a failed build is not
            // retried until the language changes.
            var fallback = Build(null);
            _cached = fallback;
            _cachedForLanguage = uiLang;
            return fallback;
        }
        finally { Gate.Release(); }
    }

    private static IReadOnlyList<TranslationLanguage> Build(Dictionary<string, (string Name, string NativeName)>? azure)
    {
        // Every Targets entry produces exactly one row, so the picker always shows all of them, 40
        // in total.
        var list = new List<TranslationLanguage>(Targets.Length);
        foreach (var (code, extraName, region, flag) in Targets)
        {
            // Culture display names first; on a culture miss fall through to Azure's
            // name and finally the always non-empty built-in name (never a blank row).
            var name = LocalizedLanguageName(code);
            // The native name starts as the built-in name and is replaced only by a non-blank
            // catalogue native name.
            var native = extraName;
            if (azure != null && azure.TryGetValue(code, out var m))
            {
                // The catalogue's display name is used only when the OS culture gave no name. A
                // culture name always takes priority.
                if (name.Length == 0 && !string.IsNullOrWhiteSpace(m.Name)) name = m.Name;
                if (!string.IsNullOrWhiteSpace(m.NativeName)) native = m.NativeName;
            }
            // The built-in name is the last fallback, which keeps DisplayName from ever being
            // empty.
            if (name.Length == 0) name = extraName;
            list.Add(new TranslationLanguage
            {
                Code = code,
                DisplayName = name,
                NativeName = native,
                Region = region,
                FlagCode = flag
            });
        }

        // Region groups (canonical order) + alphabetical inside each, by the
        // RESOLVED display name.
        return list
            .OrderBy(l => Array.IndexOf(RegionOrder, l.Region))
            .ThenBy(l => l.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// The OS culture's display name for a code, or empty when the culture can't be resolved
    /// or names itself unknown / invariant.
    /// </summary>
    private static string LocalizedLanguageName(string code)
    {
        try
        {
            // GetCultureInfo throws CultureNotFoundException for a code it cannot resolve. The
            // catch below turns that into an empty name.
            var ci = CultureInfo.GetCultureInfo(code);
            if (ci.IsNeutralCulture || !ci.Equals(CultureInfo.InvariantCulture))
            {
                var n = ci.DisplayName ?? string.Empty;
                // Names containing "Unknown" or "Invariant" are rejected, so a placeholder culture
                // name never appears in the list.
                if (n.Length > 0
                    && n.IndexOf("Unknown", StringComparison.OrdinalIgnoreCase) < 0
                    && n.IndexOf("Invariant", StringComparison.OrdinalIgnoreCase) < 0)
                    return n;
            }
        }
        catch { }
        return string.Empty;
    }

    /// <summary>
    /// Azure's own language catalogue, localized to the user's UI language, keyed by code →
    /// (display name, native name). Matching is OrdinalIgnoreCase (codes like zh-Hans, fil).
    /// </summary>
    private static async Task<Dictionary<string, (string Name, string NativeName)>?> FetchAzureNamesAsync(string uiLang)
    {
        try
        {
            // A 12-second timeout bounds how long the Gate is held by a slow network.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(12) };
            using var req = new HttpRequestMessage(
                HttpMethod.Get,
                "https://api.cognitive.microsofttranslator.com/languages?api-version=3.0&scope=translation");
            // The UI language decides which language the names come back in.
            req.Headers.TryAddWithoutValidation("Accept-Language", uiLang);
            using var resp = await http.SendAsync(req).ConfigureAwait(false);
            // A non-success status and a body without "translation" both give null, the same
            // result as a network failure.
            if (!resp.IsSuccessStatusCode) return null;
            var json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);

            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("translation", out var translation)) return null;

            // Codes are matched ignoring case, so a catalogue key in a different case still
            // matches the entry in Targets.
            var map = new Dictionary<string, (string Name, string NativeName)>(StringComparer.OrdinalIgnoreCase);
            foreach (var prop in translation.EnumerateObject())
            {
                // A missing or null "name" or "nativeName" is stored as empty. Build skips blank
                // values.
                var name = prop.Value.TryGetProperty("name", out var n) ? (n.GetString() ?? string.Empty) : string.Empty;
                var nat = prop.Value.TryGetProperty("nativeName", out var nn) ? (nn.GetString() ?? string.Empty) : string.Empty;
                // Indexer assignment is used so a repeated key overwrites the earlier value
                // instead of throwing.
                map[prop.Name] = (name, nat);
            }
            return map;
        }
        catch { return null; }
    }
}
