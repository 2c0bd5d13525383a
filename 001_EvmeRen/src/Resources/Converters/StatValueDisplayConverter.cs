using System;
using System.Globalization;
using System.Text;
using System.Windows.Data;

namespace EvmeRen.Resources.Converters
{
    /// <summary>
    /// Maps raw metadata strings that arrive in a ShoutyCaps ("SINGLE-PLAYER",
    /// "ONLINE CO-OP", "PVP") to the document-cased vocabulary the rest of the
    /// UI speaks. Unknown strings fall through unchanged so a deliberately-
    /// styled label (acronym "FPS", multi-word phrase, etc) is never mangled.
    /// Empty strings always render as empty so the conversion never inserts
    /// visible content where the binding source produced none.
    /// </summary>
    public sealed class StatValueDisplayConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Non-string values are shown through their ToString text, so numbers and enums pass
            // through the same casing rules.
            var raw = value as string ?? value?.ToString();
            return Display(raw);
        }

        public static string Display(string? raw)
        {
            var trimmed = (raw ?? string.Empty).Trim();
            // Null and whitespace-only input both give empty output without calling the localiser.
            if (trimmed.Length == 0) return string.Empty;

            // Comma-separated list: split, normalise each, join back up.
            if (trimmed.IndexOf(',') >= 0)
            {
                // Each piece recurses, so every entry gets its own mapping and casing. Empty
                // pieces are dropped. Example: "PVP, ,COOP" becomes "PvP, Co-op".
                var parts = trimmed.Split(',');
                var sb = new StringBuilder(trimmed.Length + 8);
                foreach (var part in parts)
                {
                    var p = part.Trim();
                    if (p.Length == 0) continue;
                    if (sb.Length > 0) sb.Append(", ");
                    sb.Append(Display(p));
                }

                // If every piece was empty (e.g. ",,"), this falls through and the whole trimmed
                // string is treated as one token.
                if (sb.Length > 0) return sb.ToString();
            }

            // Mappings for the canonical "modes" tokens that arrive in
            // title case (e.g. "Multiplayer") as well as the shouty raw
            // variants (e.g. "MULTIPLAYER"). Each path goes through the
            // localisation manager instead of emitting the literal directly.
            switch (trimmed.ToUpperInvariant())
            {
                case "SINGLE-PLAYER":
                case "SINGLE PLAYER":
                case "SINGLEPLAYER":
                    return Tr("Single-player");
                case "MULTIPLAYER":
                case "MULTI-PLAYER":
                case "MULTI PLAYER":
                    return Tr("Multiplayer");
                case "CO-OP":
                case "CO OP":
                case "COOP":
                    return Tr("Co-op");
                case "ONLINE CO-OP":
                    return Tr("Online co-op");
                case "LOCAL CO-OP":
                    return Tr("Local co-op");
                case "PVP":
                    return Tr("PvP");
                case "MMO":
                    return Tr("MMO");
                case "REMOTE PLAY TOGETHER":
                    return Tr("Remote Play Together");
                default:
                    // Unknown tokens are still passed through Tr after casing, so an entry whose
                    // key matches the cased text overrides it.
                    return Tr(ShoutingToSentenceCase(trimmed));
            }
        }

        /// <summary>
        /// Sentence-cases a string that is entirely upper-case. Returns the
        /// original string unchanged when it contains any lowercase letter,
        /// so deliberately-styled labels like "eSports" are left alone.
        /// Strings of three characters or fewer (e.g. "FPS") never qualify
        /// as shouty.
        /// </summary>
        private static string ShoutingToSentenceCase(string s)
        {
            var hasLetters = false;
            foreach (var c in s)
            {
                // A single lowercase letter anywhere leaves the whole string untouched.
                if (char.IsLower(c)) return s;
                if (char.IsLetter(c)) hasLetters = true;
            }

            // Digit- or symbol-only strings and strings of three characters or fewer (after
            // trimming) are returned as they are.
            if (!hasLetters || s.Length <= 3) return s;

            // Uses the current culture for casing, so results can differ by locale, e.g. dotted
            // and dotless i in Turkish.
            var lower = s.ToLower(CultureInfo.CurrentCulture);
            for (int i = 0; i < lower.Length; i++)
            {
                // Capitalises the first letter, not the first character. Example: "3D SHOOTER"
                // becomes "3d shooter", and "-ONLINE" becomes "-Online".
                if (char.IsLetter(lower[i]))
                {
                    return lower.Substring(0, i) + char.ToUpper(lower[i], CultureInfo.CurrentCulture) + lower.Substring(i + 1);
                }
            }

            return lower;
        }

        /// <summary>Resolves a localisation key through the shared manager.</summary>
        private static string Tr(string key) => Helpers.Localization.LocalizationManager.Tr(key);

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => System.Windows.Data.Binding.DoNothing;
    }
}
