/*
 * Builds game details by asking the Steam metadata helper first and filling only the fields it
 * left blank from an IGDB search. FetchAsync returns the Steam result untouched when genre,
 * developer, publisher, description and game modes are all present. Otherwise BestIgdbMatchAsync
 * picks one of up to five IGDB results, and its values fill the gaps. Failures in either lookup
 * are swallowed, so the caller gets whatever was gathered, possibly null. A value counts as blank
 * when it is empty, whitespace, "N/A" or "Unknown".
 */
using EvmeRen.Services.Completion;

namespace EvmeRen.Helpers;

public static class GameMetadataResolver
{
    private const int IgdbCandidates = 5;

    public static async Task<SteamMetadataHelper.SteamGameDetails?> FetchAsync(
        string? gameTitle, CancellationToken ct = default)
    {
        SteamMetadataHelper.SteamGameDetails? details = null;
        try
        {
            details = await SteamMetadataHelper
                .FetchSteamDetailsAsync(gameTitle)
                .ConfigureAwait(false);
        }
        catch { /* IGDB fallback remains available. */ }

        // All five fields are present, so the IGDB round trip is skipped.
        if (details != null && !IsBlank(details.Genre) && !IsBlank(details.Developer) &&
            !IsBlank(details.Publisher) && !IsBlank(details.Description) && !IsBlank(details.GameModes))
            return details;

        // With no title there is nothing to search IGDB with, so Steam's result comes back as is,
        // which may be null.
        if (string.IsNullOrWhiteSpace(gameTitle)) return details;

        IgdbGameSearchClientMatch? match = null;
        try { match = await BestIgdbMatchAsync(gameTitle, ct).ConfigureAwait(false); }
        catch { /* best-effort */ }
        if (match == null) return details;

        // Steam found nothing, so an empty details object lets IGDB supply every field.
        details ??= new SteamMetadataHelper.SteamGameDetails();
        // Each field is filled only when Steam left it blank, so a Steam value always wins over
        // IGDB's.
        if (IsBlank(details.Genre) && !IsBlank(match.Genre)) details.Genre = match.Genre;
        if (IsBlank(details.Developer) && !IsBlank(match.Developer)) details.Developer = match.Developer;
        if (IsBlank(details.Publisher) && !IsBlank(match.Publisher)) details.Publisher = match.Publisher;
        if (IsBlank(details.Description) && !IsBlank(match.Description)) details.Description = match.Description;
        // IGDB mode names are folded into GameModeFacts, which produces both the display token and
        // the detail tokens; nothing is written if the facts stay empty.
        if (IsBlank(details.GameModes) && match.GameModes is { Count: > 0 })
        {
            var facts = new GameModeFacts();
            foreach (var modeName in match.GameModes) facts.ReadIgdbGameMode(modeName);
            if (!facts.IsEmpty)
            {
                details.GameMode = facts.ToDisplayToken();
                details.GameModes = facts.ToDetailTokens();
                // This only ever sets the flag to true and never clears a value Steam already set.
                if (facts.PlaysTogether) details.SupportsPlayingTogether = true;
            }
        }
        return details;
    }

    /// <summary>Fetches up to <see cref="IgdbCandidates"/> results, prefers an exact
    /// case-insensitive name match, then a prefix match, and falls back to the first one.
    /// IGDB's fuzzy match can return the wrong entry for an obscure title.</summary>
    private static async Task<IgdbGameSearchClientMatch?> BestIgdbMatchAsync(string gameTitle, CancellationToken ct)
    {
        var client = new IgdbGameSearchClient();
        var results = await client.SearchAsync(gameTitle, IgdbCandidates, ct).ConfigureAwait(false);
        if (results == null || results.Count == 0) return null;

        var wanted = Normalize(gameTitle);
        IgdbGameSearchClient.IgdbGame? chosen = null;

        // A title made only of punctuation normalizes to empty and goes straight to the
        // first-result fallback.
        if (wanted.Length > 0)
        {
            foreach (var r in results)
            {
                if (r == null) continue;
                if (Normalize(r.Name) == wanted) { chosen = r; break; }
            }
            if (chosen == null)
            {
                foreach (var r in results)
                {
                    if (r == null) continue;
                    var have = Normalize(r.Name);
                    // Example: for the title "Halo", a result "Halo: Reach" normalizes to
                    // "haloreach" and is taken as a prefix match, while a three-letter title never
                    // prefix-matches.
                    if (have.Length < 4 || wanted.Length < 4) continue;
                    // The check runs both ways, so a search title that extends a result's name
                    // also counts.
                    if (have.StartsWith(wanted, StringComparison.Ordinal)
                        || wanted.StartsWith(have, StringComparison.Ordinal))
                    { chosen = r; break; }
                }
            }
        }
        // With no exact or prefix match, the first non-null result in IGDB's own order is taken.
        if (chosen == null)
        {
            foreach (var r in results)
            {
                if (r != null) { chosen = r; break; }
            }
        }
        if (chosen == null) return null;

        // Null strings from IGDB become empty here, so later checks see "" rather than null.
        return new IgdbGameSearchClientMatch
        {
            Name = chosen.Name ?? "",
            Genre = chosen.Genre ?? "",
            Developer = chosen.Developer ?? "",
            Publisher = chosen.Publisher ?? "",
            Description = chosen.Description ?? "",
            GameModes = chosen.GameModes
        };
    }

    private sealed class IgdbGameSearchClientMatch
    {
        public string Name = "";
        public string Genre = "";
        public string Developer = "";
        public string Publisher = "";
        public string Description = "";
        public IReadOnlyList<string> GameModes = Array.Empty<string>();
    }

    private static bool IsBlank(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return true;
        var trimmed = value.Trim();
        return string.Equals(trimmed, "N/A", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(trimmed, "Unknown", StringComparison.OrdinalIgnoreCase);
    }

    private static string Normalize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;
        // Everything but letters and digits is dropped, so "Half-Life 2" becomes "halflife2".
        var sb = new System.Text.StringBuilder(value!.Length);
        foreach (var ch in value)
            if (char.IsLetterOrDigit(ch)) sb.Append(char.ToLowerInvariant(ch));
        return sb.ToString();
    }
}
