/*
 * Produces a new, filtered and sorted copy of the game collection for the history view. Search
 * text is applied first, then the named filter, then the named sort. An unknown filter name leaves
 * the set unchanged, and an unknown sort name falls back to newest install date first. All steps
 * stay deferred LINQ until the final copy runs them once.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using EvmeRen.Models;

namespace EvmeRen.Helpers
{
    public static class HistorySearchFilter
    {
        public static ObservableCollection<GameData> Apply(
            ObservableCollection<GameData> source, string filter, string sort, string search)
        {
            // A null source yields an empty collection instead of throwing.
            if (source == null)
                return new ObservableCollection<GameData>();

            IEnumerable<GameData> filtered = source;
            if (!string.IsNullOrWhiteSpace(search))
                filtered = ApplyAdvancedSearch(filtered, search);

            // Status is matched case-insensitively against the literal strings. "Favorites" means
            // a parsed rating of 8 or more, "ToPlay" means installed with under 60 minutes played,
            // and "Abandoned" means any game with an uninstall reason.
            filtered = filter switch
            {
                "Completed" => filtered.Where(g => g.IsCompleted),
                "Installed" => filtered.Where(g => string.Equals(g.Status, "INSTALLED", StringComparison.OrdinalIgnoreCase)),
                "NotInstalled" => filtered.Where(g => string.Equals(g.Status, "NOT INSTALLED", StringComparison.OrdinalIgnoreCase)),
                "HallOfFame" => filtered.Where(g => g.IsHallOfFame),
                "Favorites" => filtered.Where(g => RatingParser.TryParse(g.PersonalRating, out var r) && r >= 8),
                "ToPlay" => filtered.Where(g => string.Equals(g.Status, "INSTALLED", StringComparison.OrdinalIgnoreCase) && g.EffectivePlaytimeMinutes < 60),
                "Abandoned" => filtered.Where(g => !string.IsNullOrEmpty(g.WhyUninstalled)),
                _ => filtered
            };

            // Unparseable dates and null timestamps map to DateTime.MinValue, so they sort last in
            // descending orders and first in ascending ones. An unparseable rating maps to -1,
            // which places it below a real 0. An unparseable price maps to 0, the same as free.
            filtered = sort switch
            {
                "DateAsc" => filtered.OrderBy(g => DateDisplayHelper.ParseLoose(g.DateInstalled) ?? DateTime.MinValue),
                "NameAsc" => filtered.OrderBy(g => g.Name),
                "NameDesc" => filtered.OrderByDescending(g => g.Name),
                "PlaytimeDesc" => filtered.OrderByDescending(g => g.EffectivePlaytimeMinutes),
                "RatingDesc" => filtered.OrderByDescending(g => RatingParser.TryParse(g.PersonalRating, out var r) ? r : -1),
                "PriceDesc" => filtered.OrderByDescending(g => PriceParser.TryParse(g.GamePrice, out var p) ? p : 0),
                "LastPlayedDesc" => filtered.OrderByDescending(g => g.LastPlayedUtcResolved ?? DateTime.MinValue),
                "LastPlayedAsc" => filtered.OrderBy(g => g.LastPlayedUtcResolved ?? DateTime.MinValue),
                "AddedDesc" => filtered.OrderByDescending(g => g.AddedToLibraryUtc ?? DateTime.MinValue),
                "AddedAsc" => filtered.OrderBy(g => g.AddedToLibraryUtc ?? DateTime.MinValue),
                _ => filtered.OrderByDescending(g => DateDisplayHelper.ParseLoose(g.DateInstalled) ?? DateTime.MinValue)
            };

            // Building the collection runs the deferred query; the result is a separate collection
            // from the source.
            return new ObservableCollection<GameData>(filtered);
        }

        private static IEnumerable<GameData> ApplyAdvancedSearch(IEnumerable<GameData> games, string query)
        {
            var remaining = new StringBuilder();
            // Tokens are split on spaces, so a prefixed value cannot contain a space. For example,
            // "platform:pc zelda" gives a platform filter plus the free text "zelda".
            var tokens = query.Split(' ', StringSplitOptions.RemoveEmptyEntries);

            foreach (var token in tokens)
            {
                // Prefixes match case-insensitively, and each recognised token adds another Where,
                // so all conditions must hold. An empty value after the colon adds no filter.
                if (token.StartsWith("platform:", StringComparison.OrdinalIgnoreCase))
                {
                    var val = SearchTerms.Parse(token["platform:".Length..]);
                    if (!val.IsEmpty)
                        games = games.Where(g => val.Matches(g.Platform));
                }
                else if (token.StartsWith("genre:", StringComparison.OrdinalIgnoreCase))
                {
                    var val = SearchTerms.Parse(token["genre:".Length..]);
                    if (!val.IsEmpty)
                        games = games.Where(g => val.Matches(g.Genre));
                }
                else if (token.StartsWith("tags:", StringComparison.OrdinalIgnoreCase))
                {
                    var val = SearchTerms.Parse(token["tags:".Length..]);
                    if (!val.IsEmpty)
                        games = games.Where(g => val.Matches(g.CustomTags));
                }
                else if (token.StartsWith("rating:>", StringComparison.OrdinalIgnoreCase))
                {
                    var valStr = token["rating:>".Length..];
                    if (RatingParser.TryParse(valStr, out var minRating))
                        games = games.Where(g => RatingParser.TryParse(g.PersonalRating, out var r) && r > minRating);
                }
                else if (token.StartsWith("completed:", StringComparison.OrdinalIgnoreCase))
                {
                    // Only "true" or "false" filter; any other value drops the token silently
                    // rather than treating it as free text.
                    var valStr = token["completed:".Length..].ToLower();
                    if (valStr == "true") games = games.Where(g => g.IsCompleted);
                    if (valStr == "false") games = games.Where(g => !g.IsCompleted);
                }
                else
                {
                    // Unrecognised tokens are rejoined with spaces and parsed together as one
                    // free-text query.
                    remaining.Append(token).Append(' ');
                }
            }

            var terms = SearchTerms.Parse(remaining.ToString());
            if (!terms.IsEmpty)
            {
                // Free-text terms are checked against seven fields in a single Matches call.
                games = games.Where(g =>
                    terms.Matches(
                        g.Name, g.Platform, g.Genre,
                        g.Developer, g.Publisher, g.Description, g.CustomTags));
            }

            return games;
        }
    }
}
