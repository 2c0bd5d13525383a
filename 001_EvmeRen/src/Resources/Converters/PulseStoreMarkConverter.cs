using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace EvmeRen.Resources.Converters
{
    /// <summary>
    /// Maps a store name string to a store mark: the matching
    /// PulseStoreMark{X} style by default, the mark letter when the
    /// parameter is <c>"Letter"</c>, or a <c>Visibility</c> when the
    /// parameter is <c>"Visibility"</c>.
    ///
    /// Recognised values: Steam (S), Epic (E, incl. "Epic Games" /
    /// "EpicGames" / "Epic"), GOG (G), Xbox (X), EA (EA, incl.
    /// "Origin"), Valdemex (U, incl. "Renvito"), Itch (I, incl.
    /// "Itch.io"), Battle.net (B, incl. "Battle.net" / "BattleNet"
    /// / "bnet"), Riot (R, incl. "Riot Games"), and PlayStation
    /// (P, incl. "PlayStation" / "PSN"). Other values return an
    /// empty letter (or <c>Visibility.Collapsed</c> for visibility
    /// binds) so the surrounding glyph panel collapses instead of
    /// drawing a blank letter.
    /// </summary>
    public sealed class PulseStoreMarkConverter : IValueConverter
    {
        #pragma warning disable SA1505

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Both checks ignore case. A null or any other parameter selects the default Style
            // result.
            var requestedLetter = string.Equals(parameter as string, "Letter", StringComparison.OrdinalIgnoreCase);
            var requestedVisibility = string.Equals(parameter as string, "Visibility", StringComparison.OrdinalIgnoreCase);

            // Matching is a whole-string comparison after trimming, ignoring case. Substrings such
            // as "Steam Deck" do not match, and null or non-string values become empty and fall to
            // the unrecognised branch.
            var raw = (value as string ?? string.Empty).Trim();
            string canonical;
            string letter;

            // Each canonical name is appended to "PulseStoreMark" to form a style key. Renaming a
            // canonical value requires a matching XAML style key, or the mark falls back to the
            // generic style.
            if (Is(raw, "steam"))
            {
                canonical = "Steam";
                letter = "S";
            }
            else if (Is(raw, "epic") || Is(raw, "epicgames") || Is(raw, "epic games"))
            {
                canonical = "Epic";
                letter = "E";
            }
            else if (Is(raw, "gog"))
            {
                canonical = "Gog";
                letter = "G";
            }
            else if (Is(raw, "xbox"))
            {
                canonical = "Xbox";
                letter = "X";
            }
            else if (Is(raw, "ea") || Is(raw, "origin"))
            {
                // "EA" is the only two-letter mark, so the glyph area must fit two characters.
                canonical = "Ea";
                letter = "EA";
            }
            else if (Is(raw, "valdemex") || Is(raw, "renvito"))
            {
                canonical = "Valdemex";
                letter = "U";
            }
            else if (Is(raw, "itch") || Is(raw, "itch.io"))
            {
                canonical = "Itch";
                letter = "I";
            }
            else if (Is(raw, "battlenet") || Is(raw, "battle.net") || Is(raw, "bnet"))
            {
                canonical = "BattleNet";
                letter = "B";
            }
            else if (Is(raw, "riot") || Is(raw, "riot games"))
            {
                canonical = "Riot";
                letter = "R";
            }
            else if (Is(raw, "psn") || Is(raw, "playstation"))
            {
                canonical = "PlayStation";
                letter = "P";
            }
            else
            {
                canonical = string.Empty;
                letter = string.Empty;
            }

            // Visibility is checked before Letter. Only one of the two can be true, since the
            // parameter is a single string.
            if (requestedVisibility)
                return canonical.Length == 0 ? Visibility.Collapsed : Visibility.Visible;

            if (requestedLetter)
                return letter;

            // An unrecognised store uses the generic "PulseStoreMark" style directly.
            var styleKey = canonical.Length == 0 ? "PulseStoreMark" : "PulseStoreMark" + canonical;

            // The null-forgiving operator hides a possible null: if the generic style is also
            // missing, or there is no Application, null is returned.
            return Lookup(styleKey) ?? Lookup("PulseStoreMark")!;
        }

        private static bool Is(string token, string candidate)
            => string.Equals(token, candidate, StringComparison.OrdinalIgnoreCase);

        private static Style? Lookup(string key)
        {
            try
            {
                if (Application.Current is not { } app)
                    return null;
                return app.TryFindResource(key) as Style;
            }
            catch
            {
                return null;
            }
        }

        #pragma warning restore SA1505

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => Binding.DoNothing;
    }
}
