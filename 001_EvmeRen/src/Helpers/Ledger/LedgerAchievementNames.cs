using System;
using System.Collections.Generic;
using System.Linq;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models;
using EvmeRen.Services.Career;

namespace EvmeRen.Helpers.Ledger;

/// <summary>
/// Turns an Achievement_Unlocked ledger <c>detail</c> key into a nice display name:
///   1. builds an id→Name map from the live catalogue (AchievementEngine.GetCatalog()),
///      cached once;
///   2. returns the localized Name when the key matches a catalogue id;
///   3. otherwise localizes the key as-is, unless it looks like an upper-case internal
///      code ("FIVE_EIGHT"), which is humanized ("Five Eight").
/// </summary>
public static class LedgerAchievementNames
{
    // The catalogue id → Name map, built lazily once the engine is available.
    private static Dictionary<string, string>? _cache;
    /// <summary>
    /// This object is used only for locking, to build the map once.
    /// </summary>
    private static readonly object _gate = new();

    /// <summary>
    /// Resolve an Achievement_Unlocked detail into a display name.
    /// Never throws — falls back to the humanized key.
    /// </summary>
    public static string Resolve(string? key)
    {
        // Null or blank input gives the generic label and skips the map lookup.
        if (string.IsNullOrWhiteSpace(key)) return "Achievement";
        var k = key.Trim();

        var map = GetMap();
        // A catalogue hit with a blank name falls through to the rules below instead of returning
        // an empty label.
        if (map != null && map.TryGetValue(k, out var name) && !string.IsNullOrWhiteSpace(name))
            return LocalizationManager.Tr(name);

        // No catalogue hit. Anything that isn't an internal code is passed to the
        // localizer as a whole title; an internal code is humanized.
        if (!LooksLikeInternalCode(k)) return LocalizationManager.Tr(k);

        return HumanizeKey(k);
    }

    /// <summary>
    /// id → Name map built once from AchievementEngine.GetCatalog(). Returns null when
    /// the engine or its catalogue isn't available yet — callers fall back, and a later
    /// call retries.
    /// </summary>
    private static Dictionary<string, string>? GetMap()
    {
        // This unlocked read is a fast path. Null means not built yet, and the lock below
        // rebuilds.
        if (_cache != null) return _cache;

        lock (_gate)
        {
            if (_cache != null) return _cache;

            try
            {
                var engine = App.Services?.GetService<AchievementEngine>();
                var catalog = engine?.GetCatalog();
                // Null is not cached, so the next Resolve call tries again once the engine has a
                // catalogue.
                if (catalog == null || catalog.Count == 0) return null;

                var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var a in catalog)
                {
                    // Entries with a null item, a blank Id or a blank Name are skipped. For a
                    // duplicate Id, the last one wins.
                    if (a == null || string.IsNullOrWhiteSpace(a.Id)) continue;
                    if (string.IsNullOrWhiteSpace(a.Name)) continue;
                    map[a.Id] = a.Name;
                }

                _cache = map;
                return _cache;
            }
            catch
            {
                // Any failure while reading the catalogue is treated as "not available yet" and
                // retried on a later call.
                return null;
            }
        }
    }

    /// <summary>
    /// True when <paramref name="s"/> consists only of upper-case letters, digits and
    /// underscores, with at least one of each of upper-case and underscore
    /// (e.g. "FIVE_EIGHT"). Any lowercase letter, whitespace or punctuation marks a title.
    /// </summary>
    private static bool LooksLikeInternalCode(string s)
    {
        // Digits are accepted anywhere, but an underscore and an upper-case letter are both
        // required. "ABC" and "A1" do not count as codes, while "LEVEL_10" does.
        bool sawUnderscore = false, sawUpper = false;
        foreach (var ch in s)
        {
            if (ch == '_') sawUnderscore = true;
            else if (char.IsUpper(ch)) sawUpper = true;
            else if (!char.IsDigit(ch)) return false; // whitespace, lowercase or punctuation → a real title
        }
        // Upper-case with underscores — an internal code.
        return sawUnderscore && sawUpper;
    }

    /// <summary>
    /// Split a key on '_', '-' and '.' into Title Case words:
    /// "FIVE_EIGHT" → "Five Eight", "five_eight" → "Five Eight", "axe_rpg" → "Axe Rpg".
    /// Single-character and digit-led parts are upper-cased.
    /// </summary>
    private static string HumanizeKey(string key)
    {
        // Empty pieces are dropped, so "__" gives no parts and falls back to "Achievement".
        var parts = key.Split(new[] { '_', '-', '.' }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return "Achievement";

        // For example, "TOP_3_X" becomes "Top 3 X". A part starting with a digit, such as "3RD",
        // is upper-cased whole.
        var pretty = parts.Select(p => p.Length == 1 || char.IsDigit(p[0])
            ? p.ToUpperInvariant()
            : char.ToUpperInvariant(p[0]) + p.Substring(1).ToLowerInvariant());
        return string.Join(" ", pretty);
    }
}
