/*
 * Filters the ROM library down to the games that satisfy a playlist's stored rules. Evaluate
 * deserializes the JSON rule set, reads the match mode from the raw JSON text, and keeps each
 * library game whose rules pass, all of them or any one. EvaluateRule picks a comparison helper by
 * field, and each helper applies the rule's operator to one game property. SerializeRules writes
 * the same JSON shape that Evaluate reads back.
 */
using System.Collections.Generic;
using System.Linq;
using EvmeRen.Models.Retro;

namespace EvmeRen.Services.Retro;

/// <summary>
/// Evaluates smart playlist rules against the full library to produce
/// filtered, auto-updating game lists.
/// </summary>
public class SmartPlaylistEngine : ISmartPlaylistEngine
{
    private readonly IRomLibraryService _libraryService;

    public SmartPlaylistEngine(IRomLibraryService libraryService)
    {
        _libraryService = libraryService;
    }

    /// <summary>
    /// Evaluates the smart playlist's rules against the library and returns matching games.
    /// Returns empty if the playlist is not smart or has no rules.
    /// </summary>
    public IEnumerable<RetroGame> Evaluate(RetroPlaylist playlist)
    {
        // Non-smart playlists and empty queries short-circuit before any JSON parsing, so the
        // library is never touched for them.
        if (!playlist.IsSmart || string.IsNullOrEmpty(playlist.SmartQuery))
            return Enumerable.Empty<RetroGame>();

        var rules = DeserializeRules(playlist.SmartQuery);
        // A null here covers both unparseable JSON and a JSON null, because DeserializeRules
        // swallows exceptions.
        if (rules == null || rules.Count == 0)
            return Enumerable.Empty<RetroGame>();

        var allGames = _libraryService.Games;
        // The match mode is read by substring search on the raw text rather than from the
        // deserialized set, so only the exact compact form "MatchAll":false selects any-match.
        // Default JsonSerializer output from SerializeRules is compact, so it produces that form.
        var matchAll = playlist.SmartQuery.Contains("\"MatchAll\":false") ? false : true;

        // The Where query is deferred, so the library is filtered each time the caller enumerates
        // the result.
        return allGames.Where(game => matchAll
            ? rules.All(r => EvaluateRule(game, r))
            : rules.Any(r => EvaluateRule(game, r)));
    }

    /// <summary>
    /// Returns the count of games matching the smart playlist rules.
    /// </summary>
    public int EvaluateCount(RetroPlaylist playlist) => Evaluate(playlist).Count();

    // --- Rule Evaluation ---

    private static bool EvaluateRule(RetroGame game, SmartPlaylistRule rule)
    {
        // Nullable string fields are coalesced to "" so the string helpers can call Contains
        // safely. Fields not listed here make the rule fail.
        return rule.Field switch
        {
            SmartPlaylistField.Platform => EvaluateString(game.PlatformId, rule),
            SmartPlaylistField.Genre => EvaluateListContains(game.Genres, rule),
            SmartPlaylistField.Favorite => EvaluateBool(game.IsFavorite, rule),
            SmartPlaylistField.Rating => EvaluateNumeric(game.PersonalRating, rule),
            SmartPlaylistField.Region => EvaluateString(game.Region.ToString(), rule),
            SmartPlaylistField.RecentlyPlayed => EvaluateRecentlyPlayed(game, rule),
            SmartPlaylistField.PlayCount => EvaluateNumeric(game.PlayCount, rule),
            SmartPlaylistField.Tag => EvaluateListContains(game.CustomTags, rule),
            SmartPlaylistField.Completed => EvaluateBool(game.Completed, rule),
            SmartPlaylistField.Series => EvaluateString(game.Series ?? "", rule),
            SmartPlaylistField.YearRange => EvaluateYearRange(game, rule),
            SmartPlaylistField.Developer => EvaluateString(game.Developer ?? "", rule),
            SmartPlaylistField.Publisher => EvaluateString(game.Publisher ?? "", rule),
            _ => false
        };
    }

    private static bool EvaluateString(string value, SmartPlaylistRule rule)
    {
        // Only the rule value is trimmed, so a game value with surrounding spaces will not satisfy
        // Equals.
        var ruleVal = rule.Value.Trim();
        return rule.Operator switch
        {
            SmartPlaylistOperator.Equals => string.Equals(value, ruleVal, System.StringComparison.OrdinalIgnoreCase),
            SmartPlaylistOperator.NotEquals => !string.Equals(value, ruleVal, System.StringComparison.OrdinalIgnoreCase),
            SmartPlaylistOperator.Contains => value.Contains(ruleVal, System.StringComparison.OrdinalIgnoreCase),
            _ => false
        };
    }

    /// <summary>
    /// For an empty list, Equals and Contains are false and NotEquals is true, since NotEquals
    /// means that no element equals the value.
    /// </summary>
    private static bool EvaluateListContains(List<string> values, SmartPlaylistRule rule)
    {
        var ruleVal = rule.Value.Trim();
        return rule.Operator switch
        {
            SmartPlaylistOperator.Equals => values.Any(v => string.Equals(v, ruleVal, System.StringComparison.OrdinalIgnoreCase)),
            SmartPlaylistOperator.NotEquals => !values.Any(v => string.Equals(v, ruleVal, System.StringComparison.OrdinalIgnoreCase)),
            SmartPlaylistOperator.Contains => values.Any(v => v.Contains(ruleVal, System.StringComparison.OrdinalIgnoreCase)),
            _ => false
        };
    }

    private static bool EvaluateBool(bool value, SmartPlaylistRule rule)
    {
        // bool.TryParse accepts "true" or "false" in any case, so an unparseable Value makes
        // Equals fail instead of throwing.
        return rule.Operator switch
        {
            SmartPlaylistOperator.IsTrue => value,
            SmartPlaylistOperator.IsFalse => !value,
            SmartPlaylistOperator.Equals => bool.TryParse(rule.Value, out var b) && b == value,
            _ => false
        };
    }

    private static bool EvaluateNumeric(double value, SmartPlaylistRule rule)
    {
        // An unparseable threshold fails the rule whatever the operator is.
        if (!double.TryParse(rule.Value, out var threshold)) return false;
        // Equality uses a 0.001 tolerance, so 3.0005 equals 3. GreaterThan and LessThan are
        // inclusive, so a play count of 5 passes both GreaterThan 5 and LessThan 5.
        return rule.Operator switch
        {
            SmartPlaylistOperator.Equals => System.Math.Abs(value - threshold) < 0.001,
            SmartPlaylistOperator.NotEquals => System.Math.Abs(value - threshold) >= 0.001,
            SmartPlaylistOperator.GreaterThan => value >= threshold,
            SmartPlaylistOperator.LessThan => value <= threshold,
            _ => false
        };
    }

    private static bool EvaluateRecentlyPlayed(RetroGame game, SmartPlaylistRule rule)
    {
        // Never-played games match only IsFalse. For played games IsFalse always fails.
        if (!game.LastPlayed.HasValue) return rule.Operator == SmartPlaylistOperator.IsFalse;
        if (rule.Operator == SmartPlaylistOperator.IsTrue) return true;
        // With Value "7", a game matches if LastPlayed is at or after UtcNow minus 7 days.
        if (rule.Operator == SmartPlaylistOperator.InLastDays && int.TryParse(rule.Value, out var days))
            return game.LastPlayed.Value >= System.DateTime.UtcNow.AddDays(-days);
        return false;
    }

    private static bool EvaluateYearRange(RetroGame game, SmartPlaylistRule rule)
    {
        if (string.IsNullOrEmpty(game.ReleaseDate)) return false;
        // Only the first four characters are parsed, so "1998-11-21" gives 1998. Shorter strings
        // are parsed whole, so "98" gives year 98.
        if (!int.TryParse(game.ReleaseDate.Length >= 4 ? game.ReleaseDate[..4] : game.ReleaseDate, out var gameYear)) return false;
        if (!int.TryParse(rule.Value, out var targetYear)) return false;
        // The bounds are inclusive in the same way as in EvaluateNumeric.
        return rule.Operator switch
        {
            SmartPlaylistOperator.Equals => gameYear == targetYear,
            SmartPlaylistOperator.GreaterThan => gameYear >= targetYear,
            SmartPlaylistOperator.LessThan => gameYear <= targetYear,
            _ => false
        };
    }

    /// <summary>
    /// Serializes a list of rules to a JSON string for storage.
    /// </summary>
    public static string SerializeRules(List<SmartPlaylistRule> rules, bool matchAll)
    {
        // The MatchAll flag is stored next to the rules, so Evaluate can detect it in the JSON
        // text.
        var set = new SmartPlaylistRuleSet { Rules = rules, MatchAll = matchAll };
        return System.Text.Json.JsonSerializer.Serialize(set);
    }

    private static List<SmartPlaylistRule>? DeserializeRules(string json)
    {
        try
        {
            // Any exception (malformed JSON, wrong shape) makes the method return null instead of
            // propagating.
            var set = System.Text.Json.JsonSerializer.Deserialize<SmartPlaylistRuleSet>(json);
            return set?.Rules;
        }
        catch { return null; }
    }

    /// <summary>
    /// Serialized form of a smart playlist: rules with combination logic.
    /// </summary>
    private class SmartPlaylistRuleSet
    {
        /// <summary>
        /// Defaults apply when the JSON omits a property, so a missing MatchAll means match-all.
        /// </summary>
        public List<SmartPlaylistRule> Rules { get; set; } = new();
        public bool MatchAll { get; set; } = true;
    }
}
