using System;
using System.Collections.Generic;
using EvmeRen.Models;
using EvmeRen.Services.Core;

namespace EvmeRen.Services.Data
{
    /// <summary>
    /// One-time migration from pre-v3.6 saves that only knew about the boolean
    /// <c>BacklogCompleted</c>. v3.7 added an enum-style <c>BacklogStatus</c> with four values
    /// (WANT / NEXT / PLAYING / BEATEN), but legacy entries leave it null — without this pass
    /// every "completed" game would still show as WANT and the card colors / headline copy
    /// would all read empty.
    /// Mapping rules:
    ///   • BacklogCompleted == true  -> BEATEN
    ///   • installed (INSTALLED)     -> NEXT (they were on the saved list AND on disk)
    ///   • everything else           -> WANT
    /// PLAYING is intentionally never auto-assigned; it's a live signal from the launcher
    /// when QuickLauncher fires, so a saved game should be exactly one of the other three.
    /// `BacklogCompleted` is left in place so a downgrade to a pre-v3.7 build still respects
    /// "beaten" entries on the saved list.
    /// Idempotent via a single config flag. Cheap to call on every launch; bails after first.
    /// </summary>
    public static class BacklogStatusMigrator
    {
        private const string MigratedFlagKey = "BacklogStatusMigrated";

        /// <summary>
        /// Migrates backlog rows once, flips the config flag, and returns <c>true</c> when the migration ran.
        /// </summary>
        public static bool MigrateOnce(IEnumerable<GameData>? backlogGames)
        {
            // Once the flag is set, later calls return false without touching the games, even if
            // new unmigrated rows appear.
            if (ThemeSettings.GetBacklogConfigBool(MigratedFlagKey, false)) return false;

            if (backlogGames != null)
            {
                foreach (var g in backlogGames)
                {
                    // Only rows with a blank status are filled; rows already set keep their value.
                    if (g == null) continue;
                    // Don't clobber anything that's already explicitly set.
                    if (!string.IsNullOrWhiteSpace(g.BacklogStatus)) continue;

                    // Completion wins over install state, so a completed installed game becomes
                    // BEATEN, not NEXT.
                    if (g.BacklogCompleted)
                    {
                        g.BacklogStatus = "BEATEN";
                    }
                    else if (string.Equals(g.Status, "INSTALLED", StringComparison.OrdinalIgnoreCase))
                    {
                        g.BacklogStatus = "NEXT";
                    }
                    else
                    {
                        g.BacklogStatus = "WANT";
                    }
                }
            }

            // The flag is set even when backlogGames is null, so a call made before games load
            // skips migration for good; the changed rows are not saved here.
            ThemeSettings.SetBacklogConfigValue(MigratedFlagKey, true);
            return true;
        }
    }
}
