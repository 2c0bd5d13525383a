/*
 * Pulls a few fields out of game-info YAML text with line-oriented regular expressions rather than
 * a YAML parser. A document counts as launchable only when both a start_game key and an
 * executables key begin some line. The name comes from the first of several keys whose value is
 * not blank, a token like l100247, or an all-caps identifier. Empty input or any exception gives
 * an all-empty, non-launchable result.
 */
using System.Text.RegularExpressions;

namespace EvmeRen.Helpers.Valdemex
{
    internal static class ValdemexGameInfoYaml
    {
        internal readonly struct ParsedGameInfo
        {
            public bool IsLaunchableGame { get; }
            public string Name { get; }
            public string GameIdentifier { get; }
            public string SpaceId { get; }

            /// <summary>
            /// Null strings are stored as empty, so readers never see null.
            /// </summary>
            public ParsedGameInfo(bool isLaunchableGame, string name, string gameIdentifier, string spaceId)
            {
                IsLaunchableGame = isLaunchableGame;
                Name = name ?? "";
                GameIdentifier = gameIdentifier ?? "";
                SpaceId = spaceId ?? "";
            }
        }

        internal static ParsedGameInfo Parse(string yaml)
        {
            if (string.IsNullOrEmpty(yaml))
                return new ParsedGameInfo(false, "", "", "");

            try
            {
                bool isLaunchableGame = StartGameRegex.IsMatch(yaml) && ExecutablesRegex.IsMatch(yaml);
                string primaryName   = FindFirstScalar(yaml, "name");
                string displayName   = FindFirstScalar(yaml, "display_name");
                string gameIdentifier = FindFirstScalar(yaml, "game_identifier");
                string shortcutName  = FindFirstScalar(yaml, "shortcut_name");
                string sortString    = FindFirstScalar(yaml, "sort_string");
                string name          = ResolveName(primaryName, displayName, gameIdentifier, shortcutName, sortString);
                string spaceId       = FindFirstScalar(yaml, "space_id");
                return new ParsedGameInfo(isLaunchableGame, name, gameIdentifier, spaceId);
            }
            catch
            {
                return new ParsedGameInfo(false, "", "", "");
            }
        }

        // `name` alone is often a localization token (l100247) or an ALL_CAPS asset key instead of a title.
        private static string ResolveName(string primaryName, string displayName, string gameIdentifier,
                                          string shortcutName, string sortString)
        {
            if (!IsPlaceholder(primaryName)) return primaryName;
            if (!IsPlaceholder(displayName)) return displayName;
            if (!IsPlaceholder(gameIdentifier)) return gameIdentifier;
            if (!IsPlaceholder(shortcutName)) return shortcutName;
            if (!IsPlaceholder(sortString)) return sortString;
            // When every candidate looks like a placeholder, the primary name is returned anyway,
            // even if it is a token or empty.
            return primaryName ?? "";
        }

        private static bool IsPlaceholder(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return true;
            string trimmed = value.Trim();
            if (LocTokenRegex.IsMatch(trimmed)) return true;        // l100247 / l1019
            if (AllCapsTokenRegex.IsMatch(trimmed)) return true;    // THSG_CIRCLE_BLESSING_USELESS_NAME
            return false;
        }

        private static string FindFirstScalar(string yaml, string key)
        {
            // Tolerates "- name:" index entries; idx `name: {}` / `sort_string: ""` yield "".
            var rx = new Regex("(?m)^\\s*(?:-\\s+)?" + Regex.Escape(key) + "\\s*:[ \\t]*(.*?)\\s*$");
            for (var m = rx.Match(yaml); m.Success; m = m.NextMatch())
            {
                string raw = m.Groups[1].Value;
                string cleaned = CleanScalar(raw);
                // Values that clean to empty are skipped, so "name: {}" followed later by "name:
                // Foo" yields Foo.
                if (!string.IsNullOrEmpty(cleaned)) return cleaned;
            }
            return "";
        }

        private static string CleanScalar(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return "";
            string t = raw.Trim();
            // Empty flow collections and block-scalar indicators carry no inline value, so they
            // count as empty; one pair of matching quotes is stripped, turning "\"Foo\"" into Foo.
            if (t == "{}" || t == "[]" || t == "|" || t == ">") return "";
            if (t.Length >= 2 && ((t[0] == '"' && t[t.Length - 1] == '"') || (t[0] == '\'' && t[t.Length - 1] == '\'')))
                t = t.Substring(1, t.Length - 2).Trim();
            return t;
        }

        private static readonly Regex LocTokenRegex = new Regex(@"^l\d+$", RegexOptions.Compiled);
        /// <summary>
        /// Needs two or more uppercase letters, digits or underscores, so "AB" and an all-digit
        /// name such as 1942 count as placeholders, while "Ab" does not.
        /// </summary>
        private static readonly Regex AllCapsTokenRegex = new Regex(@"^[A-Z0-9_]{2,}$", RegexOptions.Compiled);
        private static readonly Regex StartGameRegex = new Regex("(?m)^\\s*start_game\\s*:", RegexOptions.Compiled);
        private static readonly Regex ExecutablesRegex = new Regex("(?m)^\\s*executables\\s*:", RegexOptions.Compiled);
    }
}
