using System;
using System.Collections.Generic;

namespace EvmeRen.Helpers.Help;

/// <summary>
/// The single source of truth for Help F1-from-page context. Maps a page's current
/// PageKey to a help-article id. A pure lookup with no WPF dependency.
///
/// Unmapped or null page key → <see cref="DefaultArticleId"/> (never a blank window).
/// </summary>
public static class HelpPageMap
{
    /// <summary>Always-resolves fallback — the Getting Started intro article.</summary>
    public const string DefaultArticleId = "getting-started.intro";

    /// <summary>
    /// PageKey → article id (case-insensitive).
    /// </summary>
    static readonly Dictionary<string, string> _map = new(StringComparer.OrdinalIgnoreCase)
    {
        ["HOME"]           = "page.home",
        ["PCGAMES"]        = "page.pcgames",
        ["History"]        = "page.history",
        ["Career"]         = "page.career",
        // The profile block maps to the career hub, where the user's own profile lives,
        // instead of the fallback intro.
        ["CareerProfile"]  = "page.career",
        ["PublicProfile"]  = "feature.public-profile",
        ["Store"]          = "page.store",
        ["Backlog"]        = "page.backlog",
        ["Retro"]          = "page.retro",
        ["Journal"]        = "page.journal",
        ["Rankings"]       = "page.rankings",
        ["Friends"]        = "feature.friends",
        ["Completed"]      = "page.completed",
        ["Spotlight"]      = "page.spotlight",
        ["Pulse"]          = "page.pulse",
        ["Speedrun"]       = "feature.speedrun",
        ["Stream"]         = "feature.stream",
    };

    /// <summary>
    /// Resolve a page key to an article id. Never throws, never returns null/empty.
    /// </summary>
    public static string Resolve(string? activePageKey)
    {
        // Null, empty or whitespace-only keys go straight to the intro article without a lookup.
        if (string.IsNullOrWhiteSpace(activePageKey)) return DefaultArticleId;
        // Trimmed and compared ignoring case, so " home " and "Home" both resolve to "page.home".
        return _map.TryGetValue(activePageKey.Trim(), out var articleId) ? articleId : DefaultArticleId;
    }

    /// <summary>Count of explicit PageKey mappings.</summary>
    public static int MappedKeyCount => _map.Count;
}
