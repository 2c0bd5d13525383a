using EvmeRen.Models;
using EvmeRen.Services.Platform.Psn;

namespace EvmeRen.Services.Data
{
    /// <summary>
    /// v0.7.1 — Pass over PSN GameData rows. Populates a blank
    /// PlatformEdition (PS4 / PS5 / Multi-Gen / etc.) and refreshes
    /// TotalAchievements / UnlockedAchievements from a PSN GetTitles
    /// response. Only writes when a value is missing or differs, so
    /// re-running it is cheap.
    /// </summary>
    public static class PsnEditionBackfill
    {
        public static int Apply(
            System.Collections.Generic.IReadOnlyList<PsnLibraryClient.PsnTitle> titles,
            System.Collections.Generic.IEnumerable<GameData> games,
            System.Collections.Generic.IEnumerable<GameData> historicalGames)
        {
            // Returns the number of field writes, not rows; one row can count twice when both
            // edition and trophies change.
            if (titles == null || titles.Count == 0) return 0;

            var titleById = new System.Collections.Generic.Dictionary<string, PsnLibraryClient.PsnTitle>(
                System.StringComparer.OrdinalIgnoreCase);
            foreach (var t in titles)
            {
                if (t == null || string.IsNullOrWhiteSpace(t.TitleId)) continue;
                // Ids are trimmed and compared case-insensitively; a duplicate TitleId keeps the
                // last entry in the list.
                titleById[t.TitleId.Trim()] = t;
            }
            if (titleById.Count == 0) return 0;

            int writes = 0;
            // Both collections get the same lookup, and a failure in one does not stop the other.
            writes += StampAll(games, titleById);
            writes += StampAll(historicalGames, titleById);
            return writes;
        }

        private static int StampAll(
            System.Collections.Generic.IEnumerable<GameData> rows,
            System.Collections.Generic.Dictionary<string, PsnLibraryClient.PsnTitle> titleById)
        {
            if (rows == null) return 0;
            int writes = 0;
            try
            {
                foreach (var g in rows)
                {
                    if (g == null) continue;
                    if (!string.Equals(g.Platform, "PSN", System.StringComparison.OrdinalIgnoreCase)) continue;
                    string id = (g.AppId ?? string.Empty).Trim();
                    if (id.Length == 0) continue;
                    // Matching is only by trimmed AppId against TitleId, and only for rows whose
                    // platform is PSN.
                    if (!titleById.TryGetValue(id, out var title) || title == null) continue;

                    // Edition tag — only filled when the row has none yet.
                    if (string.IsNullOrWhiteSpace(g.PlatformEdition))
                    {
                        // An existing edition is never overwritten; a blank result leaves the row
                        // untouched so a later pass can retry.
                        string? edition = PsnEditionLabel.ResolveAlways(title.Category, title.TitleId);
                        if (!string.IsNullOrWhiteSpace(edition))
                        {
                            g.PlatformEdition = edition;
                            writes++;
                        }
                    }

                    // Trophy totals — the catalog response carries the
                    // defined and earned trophy counts; take them whenever
                    // the defined total is known and the row differs.
                    if (title.DefinedTrophyTotal > 0)
                    {
                        int newTotal = title.DefinedTrophyTotal;
                        // Earned is clamped to the defined total, e.g. 52 earned of 50 defined is
                        // stored as 50.
                        int newUnlocked = System.Math.Min(title.EarnedTrophyTotal, newTotal);
                        // Writing only on a difference keeps repeat runs from reporting writes.
                        if (g.TotalAchievements != newTotal || g.UnlockedAchievements != newUnlocked)
                        {
                            g.TotalAchievements = newTotal;
                            g.UnlockedAchievements = newUnlocked;
                            writes++;
                        }
                    }
                }
            }
            catch { /* swallow — bounded backfill is best effort */ }
            return writes;
        }
    }
}
