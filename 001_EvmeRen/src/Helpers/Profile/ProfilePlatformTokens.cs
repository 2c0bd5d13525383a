/*
 * Turns the platform tokens a server sends for a profile into display names. Each token is trimmed
 * and matched case-insensitively against a fixed map, while unknown or blank tokens are dropped.
 * Duplicates collapse to one entry, and the result follows CanonicalOrder whatever the input
 * order.
 */
using System.Collections.Generic;

namespace EvmeRen.Helpers.Profile;

public static class ProfilePlatformTokens
{
    private static readonly string[] CanonicalOrder =
        { "Steam", "Xbox", "PSN", "GOG", "Epic", "EA", "Valdemex", "Battlenet", "itch", "Riot" };

    private static readonly Dictionary<string, string> TokenToCanonical =
        new(System.StringComparer.OrdinalIgnoreCase)
        {
            { "steam", "Steam" },   { "xbox", "Xbox" },     { "psn", "PSN" },
            { "gog", "GOG" },       { "epic", "Epic" },     { "ea", "EA" },
            { "valdemex", "Valdemex" }, { "battlenet", "Battlenet" },
            { "itch", "itch" },     { "riot", "Riot" },
        };

    public static IReadOnlyList<string> ForDisplay(IEnumerable<string>? serverTokens)
    {
        // Null input, or input with no known tokens, gives an empty list rather than null.
        if (serverTokens is null) return System.Array.Empty<string>();

        var seen = new HashSet<string>(System.StringComparer.Ordinal);
        foreach (var raw in serverTokens)
        {
            if (string.IsNullOrWhiteSpace(raw)) continue;
            if (TokenToCanonical.TryGetValue(raw.Trim(), out var canonical))
                seen.Add(canonical);
        }
        if (seen.Count == 0) return System.Array.Empty<string>();

        var ordered = new List<string>(seen.Count);
        foreach (var name in CanonicalOrder)
            if (seen.Contains(name)) ordered.Add(name);
        return ordered;
    }
}
