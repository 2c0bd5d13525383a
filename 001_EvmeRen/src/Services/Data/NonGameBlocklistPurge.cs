/*
 * Splits a game list into the rows to keep and the titles of rows dropped as non-games, returning
 * a new list and leaving the input untouched. Each row is tested in order: by store id, then by
 * exe signature when it has no store id, then by name against the local store. The first match
 * removes it, and a row whose checks throw is kept.
 */
using System.Collections.Generic;
using EvmeRen.Helpers;
using EvmeRen.Models;
using EvmeRen.Models.Platform;

namespace EvmeRen.Services.Data
{
    /// <summary>
    /// Removes utilities/launchers/redists (and related rows) whose store id is on the block-list
    /// — or whose exe identity matches a block-list signature.
    /// </summary>
    public static class NonGameBlocklistPurge
    {
        public static List<GameData> Apply(List<GameData>? games, out List<string> removedTitles)
        {
            removedTitles = new List<string>();
            var kept = new List<GameData>();
            if (games == null) return kept;

            // With an empty server block-list every row, null ones included, is copied through and
            // no title is reported; the name check is skipped too.
            if (ProcessIgnoreList.BlocklistCount == 0)
            {
                kept.AddRange(games);
                return kept;
            }

            foreach (var g in games)
            {
                // In the main loop null rows are dropped without a title.
                if (g == null)
                    continue;
                try
                {
                    if (!string.IsNullOrWhiteSpace(g.AppId)
                        && ProcessIgnoreList.IsNonGameByStoreId(g.Platform, g.AppId))
                    {
                        removedTitles.Add(ProcessIgnoreList.ServerBlocklistTitle(g.Platform, g.AppId, null, null, g.Name));
                        continue;
                    }

                    // Only rows without a store id fall back to the exe signature.
                    if (string.IsNullOrWhiteSpace(g.AppId))
                    {
                        var id = ExeIdentitySignature.Capture(g);
                        if (id.HasSignature
                            && ProcessIgnoreList.IsNonGameBySignature(id.NormalizedProduct, id.NormalizedCompany))
                        {
                            removedTitles.Add(ProcessIgnoreList.ServerBlocklistTitle(null, null, id.NormalizedProduct, id.NormalizedCompany, g.Name));
                            continue;
                        }
                    }

                    if (LocalNonGameStore.IsBlockedByName(g.Platform, g.Name))
                    {
                        var title = LocalNonGameStore.MatchedTitle(g.Platform, g.AppId, null, null, g.Name);
                        // Falls back to the row name, or an empty string, when no matched title is
                        // found.
                        removedTitles.Add(string.IsNullOrWhiteSpace(title) ? (g.Name ?? string.Empty) : title);
                        continue;
                    }
                }
                catch
                {
                    /* conservative: never strip a row we cannot positively identify */
                }

                kept.Add(g);
            }

            return kept;
        }
    }
}
