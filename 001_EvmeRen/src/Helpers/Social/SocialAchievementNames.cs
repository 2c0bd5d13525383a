using EvmeRen.Helpers.Localization;
using EvmeRen.Services.Career;
using System;
using System.Collections.Generic;

namespace EvmeRen.Helpers.Social;

/// <summary>
/// Resolves a raw achievement key to its localized, user-facing label via the
/// local <see cref="AchievementEngine"/> catalog, so the UI renders the catalog
/// Name and never a raw key.
///
/// Keys starting with <c>EGG_</c> (Easter eggs) are never resolved, so their
/// titles are not spoiled; they, like any key not in the catalog, resolve to null.
/// </summary>
public static class SocialAchievementNames
{
    // Indexes the catalog once:
    //  • _byKey     →  id → Name
    //  • _iconByKey →  id → Icon
    private static readonly object Gate = new();
    /// <summary>
    /// Published without a lock on read; a non-null _byKey means _iconByKey is already set.
    /// </summary>
    private static Dictionary<string, string>? _byKey;
    private static Dictionary<string, string>? _iconByKey;

    /// <summary>
    /// Catalog Icon value. Returns null when the key is hidden, unknown, or the
    /// catalog holds no usable icon, so callers fall back to their own default.
    /// </summary>
    public static string? ResolveIcon(string? achievementKey)
    {
        if (string.IsNullOrWhiteSpace(achievementKey)) return null;
        var k = achievementKey!.Trim();
        // Easter-egg keys are refused before the catalog is read, so hidden titles never appear.
        if (k.StartsWith("EGG_", StringComparison.OrdinalIgnoreCase)) return null;
        // Called only for its side effect; _iconByKey stays null until a name map builds
        // successfully.
        Map();
        if (_iconByKey is null) return null;
        // Any '/', '\\' or '.' rejects the value, so "cup.png" returns null.
        return _iconByKey.TryGetValue(k, out var icon)
               && !string.IsNullOrWhiteSpace(icon)
               // Icons are labels, not file paths.
               && !icon.Contains('/') && !icon.Contains('\\') && !icon.Contains('.')
             ? icon
             : null;
    }

    /// <summary>
    /// Returns the localized display name for <paramref name="achievementKey"/>, or
    /// null when the key is hidden, unknown, or the catalog could not be indexed.
    /// </summary>
    public static string? Resolve(string? achievementKey)
    {
        if (string.IsNullOrWhiteSpace(achievementKey)) return null;
        var k = achievementKey!.Trim();
        // Easter eggs match in any case, same as catalog lookups.
        if (k.StartsWith("EGG_", StringComparison.OrdinalIgnoreCase)) return null;

        var map = Map();
        if (map is null) return null;
        if (!map.TryGetValue(k, out var key) || string.IsNullOrWhiteSpace(key)) return null;

        // The catalog Name is a localization key, so the result is already translated.
        return LocalizationManager.Tr(key);
    }

    private static Dictionary<string, string>? Map()
    {
        var m = _byKey;
        if (m is not null) return m;

        lock (Gate)
        {
            // Checked again under the lock so concurrent first calls build the maps only once.
            if (_byKey is not null) return _byKey;
            try
            {
                var engine = App.Services?.GetService<AchievementEngine>();
                var catalog = engine?.GetCatalog();
                // An empty or missing catalog is not cached, so later calls retry.
                if (catalog is null || catalog.Count == 0) return null;

                var nameMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                var iconMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var a in catalog)
                {
                    if (!string.IsNullOrWhiteSpace(a.Id) && !string.IsNullOrWhiteSpace(a.Name))
                        nameMap[a.Id] = a.Name;
                    if (!string.IsNullOrWhiteSpace(a.Id) && !string.IsNullOrWhiteSpace(a.Icon))
                        iconMap[a.Id] = a.Icon;
                }
                // A catalog with no names is not cached either, even if it has icons.
                if (nameMap.Count == 0) return null;

                // Icons are assigned before names because readers treat a non-null _byKey as
                // ready.
                _iconByKey = iconMap;
                _byKey = nameMap;
                return _byKey;
            }
            catch { return null; /* indexing failed — callers fall back to a benign generic */ }
        }
    }
}
