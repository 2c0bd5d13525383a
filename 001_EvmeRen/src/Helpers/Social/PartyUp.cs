using System;
using EvmeRen.Models;

namespace EvmeRen.Helpers.Social;

/// <summary>
/// Party Up eligibility and mute state. <see cref="LooksPlayableTogether(GameData)"/>
/// decides from stored metadata whether a game is playable together.
/// </summary>
public static class PartyUp
{
    /// <summary>
    /// Matched as ordinal substrings of the lower-cased text, so "online" also hits words that
    /// merely contain it.
    /// </summary>
    private static readonly string[] TogetherWords =
    {
        "multi-player", "multiplayer", "multi player",
        "co-op", "coop", "co op",
        "pvp", "pve", "online",
        "split screen", "splitscreen", "shared screen",
    };

    public static bool IsAvailable(GameData game)
    {
        if (game is null) return false;
        // Only the mute is checked; the playable-together heuristics play no part here.
        return !IsMuted(game);
    }

    /// <summary>True when stored metadata already says the game is playable together.</summary>
    public static bool LooksPlayableTogether(GameData? game)
    {
        if (game is null) return false;
        if (game.SupportsPlayingTogether) return true;
        // Mode and genre are each scanned independently; either one matching is enough.
        return LooksPlayableTogether(game.GameMode) || LooksPlayableTogether(game.Genre);
    }

    public static bool IsMuted(GameData? game)
    {
        var until = game?.PartyUpMutedUntilUtc;
        // An expired timestamp counts as unmuted without being cleared.
        return until.HasValue && DateTime.UtcNow < until.Value;
    }

    /// <summary>True when the current mute sentinel is the permanent “Never” option.</summary>
    public static bool IsMutedIndefinitely(GameData? game)
        => IsMuted(game) && game!.PartyUpMutedUntilUtc!.Value > DateTime.UtcNow.AddYears(100);

    /// <summary>
    /// Input is lower-cased first, so the word list must stay lower-case to match.
    /// </summary>
    public static bool LooksPlayableTogether(string? gameMode)
    {
        if (string.IsNullOrWhiteSpace(gameMode)) return false;
        var hay = gameMode.ToLowerInvariant();
        foreach (var t in TogetherWords)
        {
            if (hay.Contains(t, StringComparison.Ordinal))
                return true;
        }

        // "lan" only counts as a whole word.
        return ContainsWord(hay, "lan");
    }

    /// <summary>
    /// Every occurrence is tried, so "plan lan" still matches on the second hit after rejecting
    /// "plan".
    /// </summary>
    private static bool ContainsWord(string haystack, string word)
    {
        var idx = 0;
        while ((idx = haystack.IndexOf(word, idx, StringComparison.Ordinal)) >= 0)
        {
            var beforeOk = idx == 0 || !char.IsLetterOrDigit(haystack[idx - 1]);
            var end = idx + word.Length;
            var afterOk = end >= haystack.Length || !char.IsLetterOrDigit(haystack[end]);
            if (beforeOk && afterOk) return true;
            // Skips past the rejected hit; the word cannot overlap itself usefully here.
            idx = end;
        }
        return false;
    }

    /// <summary>
    /// Dismiss Party Up notices. <paramref name="duration"/> null means until turned on again.
    /// </summary>
    public static bool Mute(GameData? game, TimeSpan? duration)
    {
        if (game is null) return false;
        var until = duration.HasValue
            ? DateTime.UtcNow + duration.Value
            : Forever;
        // Returns false when nothing changed, so callers can skip a save; two timed mutes almost
        // never compare equal.
        if (game.PartyUpMutedUntilUtc == until) return false;
        game.PartyUpMutedUntilUtc = until;
        return true;
    }

    /// <summary>Clears dismissal / mute so Party Up can be sent again.</summary>
    public static bool Unmute(GameData? game)
    {
        if (game is null || game.PartyUpMutedUntilUtc is null) return false;
        game.PartyUpMutedUntilUtc = null;
        return true;
    }

    /// <summary>Enables the flag unless the game is muted. Returns true when the flag was off.</summary>
    public static bool EnableFromInvite(GameData? game)
    {
        if (game is null || IsMuted(game) || game.PartyUpEnabled) return false;
        game.PartyUpEnabled = true;
        return true;
    }

    /// <summary>
    /// DateTime.MaxValue lies past UtcNow plus 100 years, which is what IsMutedIndefinitely tests
    /// for.
    /// </summary>
    private static readonly DateTime Forever = DateTime.MaxValue;
}
