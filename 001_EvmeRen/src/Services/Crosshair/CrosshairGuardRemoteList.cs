using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using EvmeRen.Models.Crosshair;
using EvmeRen.Services.Server;

namespace EvmeRen.Services.Crosshair;

/// <summary>
/// Parses + merges the server-pushed guard list on top of the baked
/// <see cref="CrosshairGuardCatalog"/>. Pure data transform, so no separate
/// service lifecycle is required.
///
/// Merge is ADDITIVE and keyed by (case-insensitive) name only — exe names are
/// unioned, never clearing baked ones.
///
/// Cached keyed off the raw JSON the provider last saw → rebuilt only when the
/// pushed list actually changes (EffectiveTitles can be read once per second by
/// the guard service and on every detection evaluation).
/// </summary>
public static class CrosshairGuardRemoteList
{
    /// <summary>
    /// IRemoteConfigProvider key the server list is read from. Changes to the
    /// backing value are picked up by the raw-string cache below on the next
    /// evaluation.
    /// </summary>
    public const string ConfigKey = "crosshair.guard.titles";

    /// <summary>
    /// Guards _cachedRaw and _cache together so a reader never pairs one payload's string with
    /// another payload's merged list.
    /// </summary>
    private static readonly object _lock = new object();
    private static string _cachedRaw = string.Empty;
    private static IReadOnlyList<GuardedTitle> _cache;

    /// <summary>
    /// Baked-union-server effective list. Empty/absent/garbage server payload
    /// degrades to exactly <see cref="CrosshairGuardCatalog.Titles"/>.
    /// </summary>
    public static IReadOnlyList<GuardedTitle> EffectiveTitles
    {
        get
        {
            string raw;
            // Any failure reaching the provider is treated as "no server list", so the property
            // degrades to the baked catalog and never throws.
            try
            {
                var provider = App.Services?.GetService<IRemoteConfigProvider>();
                raw = provider?.GetString(ConfigKey, string.Empty) ?? string.Empty;
            }
            catch
            {
                raw = string.Empty;
            }

            lock (_lock)
            {
                // The check needs _cache non-null because _cachedRaw starts as string.Empty, which
                // is also what an absent payload reads as; without it the first read would return
                // null.
                if (_cache != null && string.Equals(raw, _cachedRaw, System.StringComparison.Ordinal))
                    return _cache;

                // Both fields are written under the same lock, so the pair always describes the
                // same payload.
                _cachedRaw = raw;
                _cache = Merge(raw);
                return _cache;
            }
        }
    }

    /// <summary>
    /// Force a rebuild before the next read. Not strictly required (the raw
    /// string comparison self-heals), but gives the guard service a clean way to
    /// re-evaluate right after a config fetch without waiting for the next read.
    /// </summary>
    public static void Invalidate()
    {
        // Clearing _cache is what forces the rebuild; resetting _cachedRaw just returns the pair
        // to its initial state.
        lock (_lock)
        {
            _cache = null;
            _cachedRaw = string.Empty;
        }
    }

    private static IReadOnlyList<GuardedTitle> Merge(string raw)
    {
        IReadOnlyList<GuardedTitle> baked = CrosshairGuardCatalog.Titles;
        // The baked list itself is returned, not a copy, so callers must not cast and mutate it.
        if (string.IsNullOrWhiteSpace(raw)) return baked;

        // Robust to garbage: anything that fails to parse or isn't an array
        // degrades to the baked list unchanged.
        List<GuardedTitle> server;
        try { server = Parse(raw); }
        catch { return baked; }
        // A non-array root (null) and an array with no usable rows both fall back to the baked
        // list.
        if (server == null || server.Count == 0) return baked;

        // Copying baked first keeps baked titles in their original positions, so Decide's
        // first-match Allowed pick stays stable.
        var merged = new List<GuardedTitle>(baked);
        foreach (GuardedTitle row in server)
        {
            // Only Name is matched, not exe names, so a server row with a new name but baked exe
            // names is added as a second title.
            int idx = merged.FindIndex(t =>
                string.Equals(t.Name, row.Name, System.StringComparison.OrdinalIgnoreCase));

            if (idx < 0)
            {
                // New title not in the baked list — appended so it is still
                // guarded once detected.
                merged.Add(row);
                // If the server repeats a name, the later row merges into the earlier merged one,
                // so its Tier wins and exe names keep accumulating.
                continue;
            }

            // Additive only: union exe names (baked first, keeps baked order).
            // Tier always comes from the server; anti-cheat and reason are
            // overridden only when the server actually supplied them.
            var baseRow = merged[idx];
            // Name takes the server spelling, so a casing change on the server shows up in the UI
            // and in the verdict's Title.Name comparison.
            merged[idx] = new GuardedTitle
            {
                Name = row.Name,
                ExeNames = UnionExes(baseRow.ExeNames, row.ExeNames),
                Tier = row.Tier,
                AntiCheat = string.IsNullOrWhiteSpace(row.AntiCheat) ? baseRow.AntiCheat : row.AntiCheat,
                Reason = string.IsNullOrWhiteSpace(row.Reason) ? baseRow.Reason : row.Reason
            };
        }
        return merged;
    }

    /// <summary>
    /// Wire → model. Schema:
    /// [{"name","exeNames":[...],"tier":"tier1|tier2|tier3|allowed",
    ///   "antiCheat","reason"}]. Missing/garbage fields degrade gracefully.
    /// Returns null when the root isn't an array so the caller can treat it as
    /// "garbage → baked".
    /// </summary>
    private static List<GuardedTitle> Parse(string raw)
    {
        using JsonDocument doc = JsonDocument.Parse(raw);
        // Invalid JSON throws here; Merge catches that and falls back to baked.
        if (doc.RootElement.ValueKind != JsonValueKind.Array) return null;

        var list = new List<GuardedTitle>();
        foreach (JsonElement el in doc.RootElement.EnumerateArray())
        {
            // Non-object items are skipped rather than failing the whole list.
            if (el.ValueKind != JsonValueKind.Object) continue;

            string name = Str(el, "name");
            if (string.IsNullOrWhiteSpace(name)) continue;

            var exes = new List<string>();
            if (el.TryGetProperty("exeNames", out JsonElement exesEl) &&
                exesEl.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement e in exesEl.EnumerateArray())
                    if (e.ValueKind == JsonValueKind.String)
                    {
                        string v = e.GetString() ?? string.Empty;
                        // Names are stored without ".exe" because they are matched against
                        // Process.ProcessName, which has no extension; e.g. "game.exe" becomes
                        // "game".
                        if (!string.IsNullOrWhiteSpace(v)) exes.Add(StripExe(v));
                    }
            }
            // An entry with no exe names is useless to the guard (nothing to
            // match against) — skip it rather than shipping a dead row.
            if (exes.Count == 0) continue;

            list.Add(new GuardedTitle
            {
                Name = name,
                ExeNames = exes,
                Tier = ParseTier(Str(el, "tier")),
                AntiCheat = Str(el, "antiCheat"),
                Reason = Str(el, "reason")
            });
        }
        return list;
    }

    /// <summary>
    /// Additive union: baked exe order preserved, server-only names appended,
    /// case-insensitive dedupe.
    /// </summary>
    private static IReadOnlyList<string> UnionExes(IReadOnlyList<string> baked, IReadOnlyList<string> server)
    {
        var seen = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        var result = new List<string>();
        foreach (var source in new[] { baked, server })
        {
            if (source == null) continue;
            foreach (string s in source)
            {
                if (string.IsNullOrWhiteSpace(s)) continue;
                if (seen.Add(s)) result.Add(s);
            }
        }
        return result;
    }

    private static string Str(JsonElement el, string prop)
        => el.TryGetProperty(prop, out JsonElement v) && v.ValueKind == JsonValueKind.String
            ? (v.GetString() ?? string.Empty)
            : string.Empty;

    /// <summary>
    /// A null or empty tier also maps to Tier1, so a row with no tier is treated as guarded.
    /// </summary>
    private static GuardTier ParseTier(string s) => s?.Trim().ToLowerInvariant() switch
    {
        "allowed" => GuardTier.Allowed,
        "tier3"   => GuardTier.Tier3,
        "tier2"   => GuardTier.Tier2,
        "tier1"   => GuardTier.Tier1,
        // Unknown/missing → Tier1.
        _         => GuardTier.Tier1
    };

    /// <summary>
    /// The check ignores case, so "GAME.EXE" is trimmed too; only one trailing ".exe" is removed.
    /// </summary>
    private static string StripExe(string v)
        => v.EndsWith(".exe", System.StringComparison.OrdinalIgnoreCase)
            ? v.Substring(0, v.Length - 4) : v;
}
