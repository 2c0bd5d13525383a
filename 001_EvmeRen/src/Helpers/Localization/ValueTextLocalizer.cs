namespace EvmeRen.Helpers.Localization;

using System;
using System.Linq;

/// <summary>Localizes single display values (e.g. a stat name) by direct dictionary lookup.</summary>
public static class ValueTextLocalizer
{
    public static string Localize(string value)
    {
        // Blank input is returned unchanged, and only null is turned into empty.
        if (string.IsNullOrWhiteSpace(value)) return value ?? string.Empty;
        var dict = LocalizationManager.Instance;
        var trimmed = value.Trim();
        // The dictionary indexer returns the key itself on a miss. The equality test below relies
        // on that to detect a miss.
        var direct = dict[trimmed];
        // Exact lookup wins (covers compound keys first).
        if (!string.Equals(direct, trimmed, StringComparison.Ordinal)) return direct;
        // No exact key: if it's a comma-separated list, localize each item and rejoin
        // with ", ". A comma-free miss keeps the raw fallback for data-driven unknowns.
        if (trimmed.IndexOf(',') < 0) return direct;
        // An empty item such as "a,,b" is dropped. For example, "x, y" becomes Tr(x) + ", " +
        // Tr(y).
        var parts = trimmed.Split(',').Select(p => p.Trim()).Where(p => p.Length > 0).Select(p => dict[p]).ToArray();
        return parts.Length == 0 ? direct : string.Join(", ", parts);
    }
}
