namespace EvmeRen.Services.Platform.Psn;

/// <summary>
/// Turns a product_container category (or NP title-id prefix) into a short
/// "PS3" / "PS4" / "PS5" / "PS Vita" label for display next to a PSN game, so
/// the user can tell which console's edition they're looking at when the same
/// game exists on more than one.
/// </summary>
public static class PsnEditionLabel
{
    /// <summary>
    /// Best-effort label from a container category: "ps3_game" -> "PS3",
    /// "ps4_game" -> "PS4", "psvita_game" -> "PS Vita". Returns empty when the
    /// category isn't one of those - Resolve tries FromTitleId next in that case.
    /// </summary>
    public static string FromCategory(string? category)
    {
        if (string.IsNullOrWhiteSpace(category))
            return string.Empty;

        // The value is trimmed so that " ps4_game " resolves the same as "ps4_game".
        var value = category.Trim();

        // "psvita..." - Vita has its own container type, checked first so it
        // can never be miscounted as a numbered prefix.
        if (value.StartsWith("psvita", System.StringComparison.OrdinalIgnoreCase))
            return "PS Vita";

        // "ps" + digits at the start, followed by the end, '_' or '-'.
        if (value.Length > 2 && (value[0] == 'p' || value[0] == 'P') && (value[1] == 's' || value[1] == 'S'))
        {
            // This scans the digits after "ps". For "ps4_game" it stops at i=3 and returns "PS4".
            // "ps_game" leaves i=2 and is rejected, and so is "ps4x", because the digits must be
            // followed by the end, '_' or '-'.
            var i = 2;
            while (i < value.Length && char.IsDigit(value[i])) i++;
            if (i > 2 && (i == value.Length || value[i] == '_' || value[i] == '-'))
                return $"PS{value.Substring(2, i - 2)}";
        }

        return string.Empty;
    }

    /// <summary>
    /// Fallback when there's no usable container category: most platforms
    /// namespace their titles with a 4-char
    /// prefix, which is enough to tell the common cases apart.
    /// </summary>
    public static string FromTitleId(string? titleId)
    {
        if (string.IsNullOrWhiteSpace(titleId))
            return string.Empty;

        var value = titleId.Trim();
        // Each prefix check returns immediately, so the first match wins. All of them ignore case
        // after trimming.
        if (value.StartsWith("PPSA", System.StringComparison.OrdinalIgnoreCase)) return "PS5";
        if (value.StartsWith("CUSA", System.StringComparison.OrdinalIgnoreCase)) return "PS4";

        // Vita title prefixes. Checked before the PS3 block so the two can't collide.
        if (value.StartsWith("PCSA", System.StringComparison.OrdinalIgnoreCase) ||
            value.StartsWith("PCSB", System.StringComparison.OrdinalIgnoreCase) ||
            value.StartsWith("PCSE", System.StringComparison.OrdinalIgnoreCase) ||
            value.StartsWith("PCSF", System.StringComparison.OrdinalIgnoreCase) ||
            value.StartsWith("PCSG", System.StringComparison.OrdinalIgnoreCase) ||
            value.StartsWith("PCSH", System.StringComparison.OrdinalIgnoreCase) ||
            value.StartsWith("VCAS", System.StringComparison.OrdinalIgnoreCase))
            return "PS Vita";

        // PS3 retail and digital title prefixes by region.
        if (value.StartsWith("BLUS", System.StringComparison.OrdinalIgnoreCase) ||
            value.StartsWith("BLES", System.StringComparison.OrdinalIgnoreCase) ||
            value.StartsWith("BLJM", System.StringComparison.OrdinalIgnoreCase) ||
            value.StartsWith("BCUS", System.StringComparison.OrdinalIgnoreCase) ||
            value.StartsWith("BCES", System.StringComparison.OrdinalIgnoreCase) ||
            value.StartsWith("NPUB", System.StringComparison.OrdinalIgnoreCase) ||
            value.StartsWith("NPEB", System.StringComparison.OrdinalIgnoreCase) ||
            value.StartsWith("NPJB", System.StringComparison.OrdinalIgnoreCase))
            return "PS3";

        // An unlisted prefix returns empty, and ResolveAlways then turns that into "PS4".
        return string.Empty;
    }

    /// <summary>Container category first (authoritative), title-id prefix second (a cheap fallback).</summary>
    public static string Resolve(string? category, string? titleId)
    {
        var fromCategory = FromCategory(category);
        // The title id is consulted only when the category gives no label at all, so a recognised
        // category always wins over a conflicting id.
        return fromCategory.Length > 0 ? fromCategory : FromTitleId(titleId);
    }

    /// <summary>
    /// Like <see cref="Resolve"/>, but never empty: a title whose console
    /// can't be told falls back to "PS4".
    /// </summary>
    public static string ResolveAlways(string? category, string? titleId)
    {
        var resolved = Resolve(category, titleId);
        // Both an unknown category and an unknown id land here. A Vita or PS3 game with neither
        // recognised would therefore be labelled "PS4".
        return resolved.Length > 0 ? resolved : "PS4";
    }
}
