using System.Globalization;
using System.Text;
using EvmeRen.Models;

namespace EvmeRen.Helpers
{
    /// <summary>
    /// Reads a game's Metacritic score and the page to open for it.
    /// </summary>
    public static class MetacriticHelper
    {
        /// <summary>
        /// True when the game holds a score from 1 to 100; "N/A", blank and other text count as
        /// no score.
        /// </summary>
        public static bool TryGetScore(GameData? game, out int score)
        {
            score = 0;
            string raw = game?.MetacriticScore?.Trim() ?? string.Empty;
            if (!int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value)) return false;
            if (value < 1 || value > 100) return false;
            score = value;
            return true;
        }

        /// <summary>
        /// The stored Metacritic page, or the game page its name leads to ("Half-Life 2" goes to
        /// .../game/half-life-2/); empty when the game has neither.
        /// </summary>
        public static string ResolveUrl(GameData? game)
        {
            if (game == null) return string.Empty;
            if (!string.IsNullOrWhiteSpace(game.MetacriticUrl)) return game.MetacriticUrl.Trim();
            string slug = Slug(game.Name);
            return slug.Length == 0 ? string.Empty : "https://www.metacritic.com/game/" + slug + "/";
        }

        // Lower-case letters and digits, every other run of characters becomes one hyphen.
        private static string Slug(string? name)
        {
            var sb = new StringBuilder();
            foreach (char ch in (name ?? string.Empty).ToLowerInvariant())
            {
                if (char.IsLetterOrDigit(ch)) sb.Append(ch);
                else if (ch == '\'') continue;
                else if (sb.Length > 0 && sb[sb.Length - 1] != '-') sb.Append('-');
            }
            return sb.ToString().Trim('-');
        }
    }
}
