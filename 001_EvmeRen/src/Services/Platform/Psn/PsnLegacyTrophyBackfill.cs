using System;
using System.Collections.Generic;
using EvmeRen.Models;

namespace EvmeRen.Services.Platform.Psn;

/// <summary>
/// Re-applies trophy counts cached in <see cref="PsnTrophySetIndex"/> onto the
/// legacy console rows of the library, so a stale row restored from disk can't
/// keep a lower or zero total. This always writes the cached counts over
/// whatever is there, rather than only filling in zeroes.
/// </summary>
public static class PsnLegacyTrophyBackfill
{
    /// <summary>
    /// Legacy console rows are keyed by their NP communication id, which
    /// starts with this prefix.
    /// </summary>
    private const string LegacyIdPrefix = "NPWR";

    /// <summary>
    /// True for a library row keyed by an NP communication id - the legacy
    /// console rows <see cref="PsnLegacyConsoleClient"/> adds.
    /// </summary>
    public static bool IsLegacyConsoleRow(string? appId)
        => !string.IsNullOrWhiteSpace(appId)
           && appId.Trim().StartsWith(LegacyIdPrefix, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns how many games' cached counts were applied. Only PSN legacy
    /// console rows are touched. Entries with no cached set, or with an all-zero
    /// tally, are skipped - so this never erases real counts with an empty read.
    /// </summary>
    public static int Apply(IEnumerable<GameData?>? games)
    {
        // A null sequence applies nothing and returns 0.
        if (games == null) { return 0; }

        var applied = 0;
        foreach (var game in games)
        {
            try
            {
                if (game == null) { continue; }
                // Only PSN rows are considered. A row on another platform whose id happens to
                // start with the prefix is left alone.
                if (!string.Equals(game.Platform, "PSN", StringComparison.OrdinalIgnoreCase)) { continue; }
                if (!IsLegacyConsoleRow(game.AppId)) { continue; }

                // The id is trimmed so it matches the key that IsLegacyConsoleRow accepted.
                var refs = PsnTrophySetIndex.TryGet(game.AppId?.Trim());
                if (refs == null || !refs.HasCounts) { continue; }

                // A set with no defined trophies would wipe the row's total to zero, so it is
                // skipped.
                var definedTotal = refs.DefinedBronze + refs.DefinedSilver + refs.DefinedGold + refs.DefinedPlatinum;
                if (definedTotal <= 0) { continue; }

                var unlocked = refs.EarnedBronze + refs.EarnedSilver + refs.EarnedGold + refs.EarnedPlatinum;
                if (unlocked < 0) { unlocked = 0; }
                // The earned count is clamped into the range 0 to the defined total. For example,
                // 12 earned against 10 defined is stored as 10 of 10.
                if (unlocked > definedTotal) { unlocked = definedTotal; }

                // A row that already matches is not counted and keeps its previous fetch time.
                if (game.TotalAchievements == definedTotal && game.UnlockedAchievements == unlocked) { continue; }

                game.TotalAchievements = definedTotal;
                game.UnlockedAchievements = unlocked;
                // The stamp is set only when the counts actually change.
                game.AchievementsFetchedUtc = DateTime.UtcNow;
                applied++;
            }
            catch
            {
                // Never let one malformed game row abort the whole backfill pass.
            }
        }

        return applied;
    }
}
