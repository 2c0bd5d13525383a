using System.IO;
using System.Reflection;
using System.Text;

namespace EvmeRenSetup.Services;

/// <summary>Terms of Service text shown by the installer. A regional header (US, UK or EU)
/// is followed by the body for the current language, loaded from an embedded resource
/// with an English fallback. For a non-English language a convenience note is prepended
/// when the language pack provides one.</summary>
public static class TextResources
{
    public static string TermsOfService(TosRegion region = TosRegion.Us)
    {
        string lang = EvmeRenSetup.Localization.InstallerLoc.Instance.CurrentLanguage;
        string en = Header(region) + "\n\n" + Body(lang);
        if (!IsEnglishLang(lang))
        {
            string note = EvmeRenSetup.Localization.InstallerLoc.Instance["Tos_ConvenienceNote"];
            if (!string.IsNullOrWhiteSpace(note) && note != "Tos_ConvenienceNote")
                en = note + "\n\n" + en;
        }
        return en;
    }

    private static bool IsEnglishLang(string lang)
    {
        return string.IsNullOrWhiteSpace(lang) || lang.StartsWith("en", StringComparison.OrdinalIgnoreCase);
    }

    private static string Body(string lang)
    {
        string code = NormalizeLang(lang);
        if (_bodyCache.TryGetValue(code, out string? cached))
            return cached;
        string? raw = LoadTosRaw(code)
                     ?? LoadTosRaw("en")
                     ?? LoadLegacyTos();
        string value = string.IsNullOrWhiteSpace(raw) ? "Terms of Service unavailable." : Reflow(raw);
        _bodyCache[code] = value;
        return value;
    }

    private static string NormalizeLang(string lang)
    {
        if (string.IsNullOrWhiteSpace(lang)) return "en";
        if (lang.StartsWith("en", StringComparison.OrdinalIgnoreCase)) return "en";
        return lang;
    }

    /// <summary>Load the local-language ToS from the embedded resource tos.&lt;code&gt;.txt.
    /// Returns null if absent — the caller falls back to English.</summary>
    private static string? LoadTosRaw(string code)
    {
        try
        {
            using Stream? stream = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream($"tos.{code}.txt");
            if (stream == null) return null;
            using StreamReader r = new(stream, Encoding.UTF8);
            return r.ReadToEnd();
        }
        catch { return null; }
    }

    /// <summary>Fallback if the per-language resource is missing.</summary>
    private static string? LoadLegacyTos()
    {
        try
        {
            using Stream? stream = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("EvmeRenSetup.TOS.txt");
            if (stream == null) return null;
            using StreamReader r = new(stream, Encoding.UTF8);
            return r.ReadToEnd();
        }
        catch { return null; }
    }

    private static string Header(TosRegion region)
    {
        return region switch
        {
            TosRegion.Uk => EvmeRenSetup.Localization.InstallerLoc.Instance["Tos_Header_Uk"],
            TosRegion.Eu => EvmeRenSetup.Localization.InstallerLoc.Instance["Tos_Header_Eu"],
            _ => EvmeRenSetup.Localization.InstallerLoc.Instance["Tos_Header_Us"],
        };
    }

    /// <summary>Re-wrap: the source text is hard-wrapped, which a TextBlock treats as hard
    /// line breaks; this rejoins prose paragraphs with spaces so the text re-flows to the
    /// available width. Standalone lines (numbered or lettered items, list bullets) are kept
    /// verbatim.</summary>
    private static readonly System.Text.RegularExpressions.Regex StandaloneLine = new System.Text.RegularExpressions.Regex(
        @"^\s*(\d+[\.\)]\s|[A-Za-z][\.\)]\s|\(\d+\)|\([a-zA-Z]\)|[-*•‣◦]\s)",
        System.Text.RegularExpressions.RegexOptions.Compiled);

    private static string Reflow(string raw)
    {
        string[] lines = raw.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n');
        System.Text.StringBuilder sb = new(raw.Length);
        System.Text.StringBuilder para = new();

        void Flush()
        {
            if (para.Length > 0)
            {
                sb.Append(para).Append('\n');
                para.Clear();
            }
        }

        foreach (string rawLine in lines)
        {
            string line = rawLine.Trim();
            if (line.Length == 0)
            {
                Flush();
                sb.Append('\n');
                continue;
            }

            if (StandaloneLine.IsMatch(line))
            {
                Flush();
                sb.Append(line).Append('\n');
                continue;
            }

            if (para.Length > 0) para.Append(' ');
            para.Append(line);
        }
        Flush();

        return System.Text.RegularExpressions.Regex.Replace(sb.ToString(), @"\n{3,}", "\n\n").Trim();
    }

    /// Per-language cached TOS body (English variants share one key).
    private static readonly Dictionary<string, string> _bodyCache = new();
}
