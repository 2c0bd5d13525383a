/*
 * Turns store item keys of the form "prefix.slug" into readable names. A curated table is checked
 * first, then fee and boost keys go through StoreActionDisplayNames. Any other key's slug is
 * title-cased, with a suffix chosen by its prefix. Blank input, or a slug with no words, gives
 * "Store item".
 */
using System;
using System.Collections.Generic;

namespace EvmeRen.Helpers.Ledger;

public static class LedgerStoreItemNames
{
    private static readonly Dictionary<string, string> Curated = new(StringComparer.OrdinalIgnoreCase)
    {
        ["page.backlog"] = "Backlog Page",
        ["page.completed"] = "Completed Page",
        ["page.history"] = "History Page",
        ["page.journal"] = "Journal Page",
        ["page.retro"] = "Retro Page",
        ["page.spotlight"] = "Spotlight Page",
        ["page.speedrun"] = "Speedrun Page",
        ["utility.advanced_filters"] = "Advanced Filters",
        ["utility.custom_startup"] = "Custom Startup Page",
        ["cosmetic.theme_upgrade"] = "Theme Upgrade",
        ["bg.bundle_premium"] = "Premium Background Bundle",
    };

    /// <summary>
    /// An empty suffix means the title is shown alone; prefixes not listed here also get no suffix.
    /// </summary>
    private static readonly Dictionary<string, string> PrefixSuffix = new(StringComparer.OrdinalIgnoreCase)
    {
        ["bg"] = "Background",
        ["page"] = "Page",
        ["launcher"] = "Launcher",
        ["emblem"] = "Emblem",
        ["frame"] = "Profile Frame",
        ["badge"] = "Badge",
        ["theme"] = "Theme",
        ["crosshair"] = "Crosshair",
        ["cosmetic"] = "",
        ["utility"] = "",
        ["fee"] = "",
        ["boost"] = "",
    };

    public static string Resolve(string itemKey)
    {
        if (string.IsNullOrWhiteSpace(itemKey)) return "Store item";
        var key = itemKey.Trim();

        if (Curated.TryGetValue(key, out var hit)) return hit;

        // The external name is used only if it is non-blank and differs from the key itself.
        // Exceptions, or an echoed key, fall through to the generic naming.
        if (key.StartsWith("fee.", StringComparison.OrdinalIgnoreCase) ||
            key.StartsWith("boost.", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                var display = EvmeRen.Services.Economy.Store.StoreActionDisplayNames.Resolve(key, null);
                if (!string.IsNullOrWhiteSpace(display)
                    && !string.Equals(display, key, StringComparison.OrdinalIgnoreCase))
                    return display;
            }
            catch { }
        }

        // A dot at index 0 does not count as a prefix separator. For example, "frame.gold_trim"
        // gives "Gold Trim Profile Frame", "cosmetic.neon" gives "Neon", and "foo.bar" gives
        // "Bar".
        var dot = key.IndexOf('.');
        var prefix = dot > 0 ? key[..dot] : "";
        var slug = dot > 0 ? key[(dot + 1)..] : key;

        var title = TitleCase(slug);
        if (string.IsNullOrEmpty(title)) return "Store item";

        if (!string.IsNullOrEmpty(prefix) &&
            PrefixSuffix.TryGetValue(prefix, out var suffix))
        {
            return string.IsNullOrEmpty(suffix) ? title : $"{title} {suffix}";
        }

        return title;
    }

    /// <summary>
    /// Splits on '_', '-' and '.' and drops empty pieces. Only the first letter of each word is
    /// upper-cased and the rest is kept as is, so "my-cool.item" gives "My Cool Item" and "__"
    /// gives an empty string.
    /// </summary>
    private static string TitleCase(string slug)
    {
        var parts = slug.Split(new[] { '_', '-', '.' }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return string.Empty;
        for (var i = 0; i < parts.Length; i++)
        {
            var p = parts[i];
            parts[i] = char.ToUpperInvariant(p[0]) + (p.Length > 1 ? p[1..] : "");
        }
        return string.Join(" ", parts);
    }
}
