using System;
using System.Collections.Generic;

namespace EvmeRen.Helpers.Help
{
    /// <summary>
    /// Maps an article <c>image_id</c> (the DiagramId field on HelpArticle)
    /// to a pack-relative image path.
    ///
    /// Unlike the inline registry (<see cref="HelpDiagramRegistry"/>) — which
    /// supplies WPF vector <c>factory</c> functions — this sibling tier
    /// carries only a <c>string → string</c> map, so it has no
    /// PresentationFramework dependency.
    /// </summary>
    public static class HelpBundledImageRegistry
    {
        // Seed entries for the GS Launcher article figures.
        private static readonly Dictionary<string, string> _map =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["feature.gs-launcher/overview"] = "img/GSlauncher.jpg",
                ["feature.gs-launcher/button"] = "img/help_gs_launcher.jpg",
            };

        /// <summary>True iff the seed dictionary carries an image_id key.
        /// Mirrors HelpDiagramRegistry.HasDiagram so a future caller can
        /// check either registry without branching on tier.</summary>
        public static bool Has(string diagramId) => Resolve(diagramId) != null;

        /// <summary>
        /// Returns the pack-relative image key for a given image_id, or
        /// null when no bundled entry exists. Lookup trims the id and is
        /// case-insensitive, so image_id case isn't load-bearing.
        /// </summary>
        public static string? Resolve(string? diagramId)
        {
            // Null, empty or whitespace ids never match an entry.
            if (string.IsNullOrWhiteSpace(diagramId)) return null;
            // Ids are trimmed, and the map compares case-insensitively, so "
            // Feature.GS-Launcher/Overview" still resolves.
            return _map.TryGetValue(diagramId.Trim(), out var rel) ? rel : null;
        }
    }
}
