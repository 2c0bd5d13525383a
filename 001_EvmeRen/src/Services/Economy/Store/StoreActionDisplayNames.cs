/*
 * Turns a store item id, a server catalogue key, or both into a label for the UI. Resolve checks
 * the shared case-insensitive table with the item id first, then with the server name, then falls
 * back to the raw server name and finally to Humanize on the item id. The last step coalesces
 * null, so callers always get a non-null string.
 */
using System;
using System.Collections.Generic;

namespace EvmeRen.Services.Economy.Store
{
    /// <summary>
    /// Display names for store actions. Known item ids and server keys map
    /// to fixed names; otherwise the server name is used, or the item id is
    /// humanised (separators become spaces, each word capitalised).
    /// </summary>
    public static class StoreActionDisplayNames
    {
        /// <summary>
        /// Precedence example: Resolve("foo", "Bar Thing") returns "Bar Thing" because a raw server
        /// name beats humanising, Resolve("foo", null) returns "Foo", and Resolve(null, null)
        /// returns an empty string.
        /// </summary>
        public static string Resolve(string? itemId, string? serverName)
        {
            // Map compares OrdinalIgnoreCase, so "BOOST_XP_24H" matches "boost_xp_24h" and gives
            // "24-Hour XP Boost".
            if (!string.IsNullOrEmpty(itemId) && Map.TryGetValue(itemId, out var byItemId))
                return byItemId;
            // Map also holds server-side keys such as "boost.xp_7d", so a known server name
            // resolves even when the item id is unknown or missing.
            if (!string.IsNullOrEmpty(serverName) && Map.TryGetValue(serverName, out var byServerName))
                return byServerName;
            if (!string.IsNullOrEmpty(serverName)) return serverName;
            // Humanize returns null for blank or separator-only ids, and that null becomes an
            // empty string here.
            return Humanize(itemId) ?? string.Empty;
        }

        private static string? Humanize(string? id)
        {
            // Whitespace-only input is rejected before any splitting, so "   " yields null.
            if (string.IsNullOrWhiteSpace(id)) return null;
            // Dots, hyphens and underscores all become spaces, and empty entries are dropped, so
            // "fee..sticky-create" splits into exactly three words.
            var parts = id.Replace('.', ' ').Replace('-', ' ').Replace('_', ' ')
                          .Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // An id made only of separators, such as "_-.", leaves no parts.
            if (parts.Length == 0) return null;
            // Only the first character of each word is upper-cased and the rest keeps its case, so
            // "xp_24h" becomes "Xp 24h" and "boost.XP" becomes "Boost XP".
            for (int i = 0; i < parts.Length; i++)
                parts[i] = char.ToUpperInvariant(parts[i][0]) + (parts[i].Length > 1 ? parts[i][1..] : "");
            // Words are rejoined with single spaces, whatever separators stood between them.
            return string.Join(" ", parts);
        }

        /// <summary>
        /// Each action appears under both its local item id and its server key with the same label,
        /// so either argument of Resolve can find it. Static initialisation finishes before Resolve
        /// first runs, so its place below the methods does not matter.
        /// </summary>
        private static readonly Dictionary<string, string> Map = new(StringComparer.OrdinalIgnoreCase)
        {
            // Fees (16).
            ["create_journal_entry"]    = "New Journal Entry",
            ["fee.create_journal_entry"] = "New Journal Entry",
            ["duplicate_journal_entry"]    = "Duplicate Journal Entry",
            ["fee.duplicate_journal_entry"] = "Duplicate Journal Entry",
            ["add_image_journal"]    = "Add Image to Journal Entry",
            ["fee.add_image_journal"] = "Add Image to Journal Entry",
            ["spine_color_change"]    = "Change Journal Spine Color",
            ["fee.spine_color_change"] = "Change Journal Spine Color",
            // Fetch New Description.
            ["fetch_new_description"]    = "Refresh Game Description",
            ["fee.fetch_new_description"] = "Refresh Game Description",
            ["sticky_create"]    = "New Sticky Note",
            ["fee.sticky_create"] = "New Sticky Note",
            ["sticky_color_change"]    = "Change Sticky Note Color",
            ["fee.sticky_color_change"] = "Change Sticky Note Color",
            ["sticky_popout"]    = "Pop Out Sticky Note",
            ["fee.sticky_popout"] = "Pop Out Sticky Note",
            ["backlog_add"]    = "Add Game to Backlog",
            ["fee.backlog_add"] = "Add Game to Backlog",
            ["backlog_pick_random"]    = "Pick a Random Backlog Game",
            ["fee.backlog_pick_random"] = "Pick a Random Backlog Game",
            ["backlog_export"]    = "Export Backlog",
            ["fee.backlog_export"] = "Export Backlog",
            ["edit_cover_art"]    = "Edit Game Cover Art",
            ["fee.edit_cover_art"] = "Edit Game Cover Art",
            ["edit_logo"]    = "Edit Game Logo",
            ["fee.edit_logo"] = "Edit Game Logo",
            ["edit_game_title"]    = "Edit Game Title",
            ["fee.edit_game_title"] = "Edit Game Title",
            ["delete_game"]    = "Delete Game From Library",
            ["fee.delete_game"] = "Delete Game From Library",
            ["retro_import"]    = "Import Retro Game",
            ["fee.retro_import"] = "Import Retro Game",
            // Completion actions.
            ["mark_complete_fee"]    = "Mark Game as Complete",
            ["search_add_to_completed_fee"] = "Mark Game as Complete",
            ["boost.mark_complete"] = "Mark Game as Complete",
            ["edit_completion"]    = "Edit Game Completion",
            ["boost.edit_completion"] = "Edit Game Completion",
            ["remove_completion"]    = "Remove Game Completion",
            ["boost.remove_completion"] = "Remove Game Completion",
            ["undo_completion"]    = "Undo Game Completion",
            ["boost.undo_completion"] = "Undo Game Completion",
            // Boosts.
            ["boost_xp_24h"] = "24-Hour XP Boost",
            ["boost.xp_24h"] = "24-Hour XP Boost",
            ["boost_xp_7d"] = "7-Day XP Boost",
            ["boost.xp_7d"] = "7-Day XP Boost",
            ["reroll_daily_challenge"] = "Reroll Daily Challenge",
            ["boost.reroll_daily"] = "Reroll Daily Challenge",
        };
    }
}
