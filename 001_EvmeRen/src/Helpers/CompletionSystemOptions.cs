using System;
using System.Collections.Generic;
using System.Linq;
using EvmeRen.Helpers.Retro;
using EvmeRen.Models;
using EvmeRen.Services.Retro;
using EvmeRen.ViewModels;

namespace EvmeRen.Helpers;

/// <summary>
/// The ordered system/platform choices offered when logging a manual completion: PC first, then
/// the retro consoles from the <see cref="RetroPlatformCatalog"/>, then couch co-op. Catalog
/// platforms are handhelds or home consoles for recap purposes; local co-op is its own
/// <see cref="CompletionCategory.CouchCoOp"/> category.
/// </summary>
public static class CompletionSystemOptions
{
    public const string PcSystem = "PC";
    public const string CouchCoOpSystem = "Couch Co-Op";

    /// <summary>
    /// Catalog ids in this set count as Handheld. Every other catalog id counts as HomeConsole.
    /// </summary>
    private static readonly HashSet<string> HandheldIds = new(StringComparer.OrdinalIgnoreCase)
    {
        "gb", "gbc", "gba", "vb", "nds", "3ds", "psp", "gg", "ngp", "lynx", "ws"
    };

    /// <summary>Combobox items: PC, then the catalog's consoles, then Couch Co-Op.</summary>
    public static List<object> Build()
    {
        // SystemSeparator items are header rows placed among the plain string choices. The
        // combobox has to tell the two apart by type.
        var items = new List<object> { new SystemSeparator(PcSystem), PcSystem, new SystemSeparator("Retro") };
        foreach (var name in ConsoleNames()) items.Add(name);
        items.Add(new SystemSeparator("Other"));
        items.Add(CouchCoOpSystem);
        return items;
    }

    /// <summary>Display names of every catalog platform, sorted by the catalog's SortOrder.</summary>
    public static IReadOnlyList<string> ConsoleNames()
    {
        var cat = ResolveCatalog();
        // With no catalog, or when enumerating it fails, the Retro section is simply left empty.
        if (cat == null) return Array.Empty<string>();
        try
        {
            return cat.Platforms
                .OrderBy(p => p.SortOrder)
                .Select(p => RetroPlatformDisplayName.BrandCase(p.Name))
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .ToList();
        }
        catch { return Array.Empty<string>(); }
    }

    /// <summary>The recap category for a system string, looked up dynamically from the catalog.</summary>
    public static CompletionCategory CategoryFor(string? system)
    {
        // A blank system string falls back to the PcConsole category.
        if (string.IsNullOrWhiteSpace(system)) return CompletionCategory.PcConsole;
        var name = system.Trim();
        if (string.Equals(name, CouchCoOpSystem, StringComparison.OrdinalIgnoreCase))
            return CompletionCategory.CouchCoOp;

        var map = NameToId();
        // The lookup is by the brand-cased display name, the same text ConsoleNames produces, so a
        // picked combobox string maps straight back to its catalog id.
        if (map.TryGetValue(name, out var id))
            return HandheldIds.Contains(id) ? CompletionCategory.Handheld : CompletionCategory.HomeConsole;

        // Anything not in the catalog (PC, Steam, Epic…) counts as PC/console.
        return CompletionCategory.PcConsole;
    }

    private static Dictionary<string, string>? _nameToId;
    private static readonly object _lock = new();

    /// <summary>Lazily mapped display name → catalog id, cached once the catalog yields entries.</summary>
    private static Dictionary<string, string> NameToId()
    {
        lock (_lock)
        {
            // The lock makes sure only one thread builds the map.
            if (_nameToId != null) return _nameToId;
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var cat = ResolveCatalog();
            if (cat != null)
            {
                try
                {
                    foreach (var p in cat.Platforms)
                    {
                        var name = RetroPlatformDisplayName.BrandCase(p.Name);
                        // When two platforms share a display name, the first one in catalog order
                        // keeps the name.
                        if (!string.IsNullOrWhiteSpace(name) && !map.ContainsKey(name))
                            map[name] = p.Id ?? string.Empty;
                    }
                }
                catch { /* best-effort */ }
            }
            // An empty map is not cached, so a catalog that was unavailable or empty on this call
            // is tried again next time.
            if (map.Count > 0) _nameToId = map;
            return map;
        }
    }

    private static RetroPlatformCatalog? ResolveCatalog()
    {
        try
        {
            var cat = App.Services?.GetService<RetroPlatformCatalog>();
            if (cat != null) return cat;
        }
        catch { /* DI not composed yet */ }
        // When DI is not composed yet, or returns nothing, a new catalog is built directly. Null
        // means even that failed.
        try { return new RetroPlatformCatalog(); } catch { return null; }
    }
}
