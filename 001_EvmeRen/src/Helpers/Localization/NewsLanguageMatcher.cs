using System;
using System.Collections.Generic;
using System.Linq;

namespace EvmeRen.Helpers.Localization
{
    /// <summary>
    /// Whether a news text is written in the app's language, judged by its letters' script: a
    /// story in another script (Cyrillic in an English app, Latin in a Japanese one) is held back.
    /// Languages sharing a script can't be told apart this way and all pass.
    /// </summary>
    public static class NewsLanguageMatcher
    {
        private enum Script { Latin, Cyrillic, Greek, Arabic, Hebrew, Thai, Devanagari, Bengali, Tamil, Telugu, Han, Kana, Hangul, Other }

        private static readonly Dictionary<string, Script[]> ScriptsByLanguage = new(StringComparer.OrdinalIgnoreCase)
        {
            ["ru"] = new[] { Script.Cyrillic }, ["uk"] = new[] { Script.Cyrillic }, ["bg"] = new[] { Script.Cyrillic },
            ["el"] = new[] { Script.Greek },
            ["ar"] = new[] { Script.Arabic }, ["fa"] = new[] { Script.Arabic }, ["ur"] = new[] { Script.Arabic },
            ["he"] = new[] { Script.Hebrew },
            ["th"] = new[] { Script.Thai },
            ["hi"] = new[] { Script.Devanagari }, ["bn"] = new[] { Script.Bengali },
            ["ta"] = new[] { Script.Tamil }, ["te"] = new[] { Script.Telugu },
            ["zh"] = new[] { Script.Han }, ["zh-Hans"] = new[] { Script.Han }, ["zh-Hant"] = new[] { Script.Han },
            ["ja"] = new[] { Script.Kana, Script.Han },
            ["ko"] = new[] { Script.Hangul, Script.Han },
        };

        /// <summary>The app's language code ("en", "pt-BR", ...).</summary>
        public static string CurrentLanguage() => LocalizationManager.Instance.CurrentLanguage ?? "en";

        /// <summary>True when <paramref name="text"/> reads in the app's language (or has no letters).</summary>
        public static bool ShouldShow(string? text) => Rank(text, CurrentLanguage()) >= 1;

        /// <summary>
        /// 2 when most letters are in the language's script, 1 when the text has no letters to
        /// judge or enough of them are, 0 when it is written in another script.
        /// </summary>
        public static int Rank(string? text, string? language)
        {
            var counts = new Dictionary<Script, int>();
            int letters = 0;
            foreach (char c in text ?? string.Empty)
            {
                if (!char.IsLetter(c)) continue;
                var script = ScriptOf(c);
                counts[script] = counts.TryGetValue(script, out int n) ? n + 1 : 1;
                letters++;
            }
            if (letters == 0) return 1;
            var wanted = ScriptsFor(language);
            int own = wanted.Sum(s => counts.TryGetValue(s, out int n) ? n : 0);
            double share = (double)own / letters;
            // Latin brand names and titles inside a non-Latin story still leave it in its language.
            return share >= 0.6 ? 2 : share >= 0.3 ? 1 : 0;
        }

        private static Script[] ScriptsFor(string? language)
        {
            string code = (language ?? "en").Trim();
            if (ScriptsByLanguage.TryGetValue(code, out var scripts)) return scripts;
            int dash = code.IndexOf('-');
            if (dash > 0 && ScriptsByLanguage.TryGetValue(code[..dash], out scripts)) return scripts;
            return new[] { Script.Latin };
        }

        private static Script ScriptOf(char c)
        {
            if (c < 0x0250) return Script.Latin;
            if (c >= 0x1E00 && c <= 0x1EFF) return Script.Latin;
            if (c >= 0x0370 && c <= 0x03FF) return Script.Greek;
            if (c >= 0x0400 && c <= 0x052F) return Script.Cyrillic;
            if (c >= 0x0590 && c <= 0x05FF) return Script.Hebrew;
            if ((c >= 0x0600 && c <= 0x06FF) || (c >= 0x0750 && c <= 0x077F) || (c >= 0xFB50 && c <= 0xFEFF)) return Script.Arabic;
            if (c >= 0x0900 && c <= 0x097F) return Script.Devanagari;
            if (c >= 0x0980 && c <= 0x09FF) return Script.Bengali;
            if (c >= 0x0B80 && c <= 0x0BFF) return Script.Tamil;
            if (c >= 0x0C00 && c <= 0x0C7F) return Script.Telugu;
            if (c >= 0x0E00 && c <= 0x0E7F) return Script.Thai;
            if ((c >= 0x3040 && c <= 0x30FF) || (c >= 0x31F0 && c <= 0x31FF) || (c >= 0xFF66 && c <= 0xFF9F)) return Script.Kana;
            if ((c >= 0x1100 && c <= 0x11FF) || (c >= 0x3130 && c <= 0x318F) || (c >= 0xAC00 && c <= 0xD7AF)) return Script.Hangul;
            if ((c >= 0x4E00 && c <= 0x9FFF) || (c >= 0x3400 && c <= 0x4DBF) || (c >= 0xF900 && c <= 0xFAFF)) return Script.Han;
            return Script.Other;
        }
    }
}
