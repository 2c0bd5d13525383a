using System.IO;

namespace EvmeRen.Helpers.Retro;

/// <summary>
/// Pure helpers for recognising disc-based ROM naming patterns. No I/O, no service
/// dependencies — just path arithmetic so callers can unit-test the rules in isolation.
/// </summary>
public static class RetroDiscHeuristics
{
    // ---- Disc image patterns ----

    /// <summary>
    /// Anchor formats that carry the transcript. When a folder contains one of these,
    /// sibling files sharing its base name are almost certainly continuation tracks.
    /// </summary>
    public static readonly string[] AnchorExtensions = { ".cue", ".m3u" };

    /// <summary>
    /// Raw formats that are only meaningful alongside a <see cref="AnchorExtensions"/> file.
    /// </summary>
    /// <remarks>
    /// .chd is intentionally excluded: a CHD can be a complete single-file disc image,
    /// so treating it as a continuation pattern produces false positives.
    /// </remarks>
    public static readonly string[] TrackExtensions = { ".bin", ".img" };

    /// <summary>
    /// True when <paramref name="path"/> looks like an anchor disc image (.cue or .m3u).
    /// </summary>
    public static bool IsAnchorPath(string path) => HasExt(path, AnchorExtensions);

    /// <summary>
    /// True when <paramref name="path"/> looks like a continuation track (.bin or .img).
    /// .chd is excluded from this list by design — see <see cref="TrackExtensions"/>.
    /// </summary>
    public static bool IsTrackPath(string path) => HasExt(path, TrackExtensions);

    /// <summary>
    /// True when <paramref name="trackBaseName"/> should be treated as a continuation
    /// of one of the supplied anchor basenames.
    /// </summary>
    /// <remarks>
    /// A "(track" marker anywhere in the name always counts as a continuation; otherwise
    /// the name must start with one of the non-empty anchor basenames.
    /// </remarks>
    public static bool IsTrackName(string trackBaseName, System.Collections.Generic.IReadOnlyCollection<string> anchorBaseNames)
    {
        if (string.IsNullOrEmpty(trackBaseName)) return false;

        // Unconditional: this marker only ever appears on multi-track discs.
        if (trackBaseName.IndexOf("(track", System.StringComparison.OrdinalIgnoreCase) >= 0) return true;

        // A null collection is allowed and simply means only the "(track" marker can match.
        if (anchorBaseNames != null)
        {
            foreach (var anchor in anchorBaseNames)
            {
                // Empty anchors are skipped because every name starts with the empty string, which
                // would turn every track into a continuation.
                if (anchor.Length == 0) continue;
                // This is a prefix match, not an equality match, so "Game (Disc 1).bin" counts
                // under anchor "Game". It also counts under the shorter anchor "Gam", so a short
                // anchor name can claim unrelated tracks.
                if (!trackBaseName.StartsWith(anchor, System.StringComparison.OrdinalIgnoreCase)) continue;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Given a set of file paths, return the subset that should be treated as
    /// CD-track continuations (hidden in the library view).
    /// </summary>
    public static System.Collections.Generic.HashSet<string> FindCdTrackPaths(
        System.Collections.Generic.IEnumerable<string> filePaths)
    {
        // The set is case-insensitive, so the same path given twice with different casing yields
        // one entry.
        var tracks = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        if (filePaths == null) return tracks;

        // Bucket by parent directory so all disc patterns are scoped to a single folder.
        var buckets = new System.Collections.Generic.Dictionary<string,
            (System.Collections.Generic.List<string> anchors,
             System.Collections.Generic.List<string> trackCandidates)>(System.StringComparer.OrdinalIgnoreCase);

        foreach (var path in filePaths)
        {
            if (string.IsNullOrWhiteSpace(path)) continue;
            var dir = SafeDir(path);
            // Root paths and malformed paths have no parent directory, so they can't be grouped
            // and are never reported as tracks.
            if (dir.Length == 0) continue;

            if (!buckets.TryGetValue(dir, out var bucket))
            {
                bucket = (new System.Collections.Generic.List<string>(),
                          new System.Collections.Generic.List<string>());
                buckets[dir] = bucket;
            }

            // A file is either an anchor or a track candidate, never both. Files with any other
            // extension (.chd, .iso) are ignored entirely.
            if (IsAnchorPath(path))
            {
                var baseName = SafeBaseName(path);
                if (baseName.Length > 0) bucket.anchors.Add(baseName);
            }
            else if (IsTrackPath(path))
            {
                bucket.trackCandidates.Add(path);
            }
        }

        foreach (var kvp in buckets)
        {
            var (anchors, candidates) = kvp.Value;
            // A .bin with no .cue or .m3u in its own folder stays visible, even if it carries a
            // "(track" marker.
            if (anchors.Count == 0) continue; // no .cue/.m3u → nothing to group under

            foreach (var candidate in candidates)
            {
                var baseName = SafeBaseName(candidate);
                if (IsTrackName(baseName, anchors))
                    tracks.Add(candidate);
            }
        }

        return tracks;
    }

    // ---- Console / platform inference from folder hints ----

    /// <summary>
    /// Maps path substrings to platform ids.
    /// Checked in order, so earlier entries win.
    /// </summary>
    public static readonly (string Hint, string PlatformId)[] DiscFolderHints =
    {
        ("playstation 2", "ps2"), ("ps2", "ps2"),
        ("playstation portable", "psp"), ("psp", "psp"),
        ("playstation 1", "psx"), ("playstation", "psx"), ("psx", "psx"), ("ps one", "psx"), ("ps1", "psx"),
        ("saturn", "saturn"),
        ("dreamcast", "dreamcast"),
        ("mega-cd", "segacd"), ("mega cd", "segacd"), ("sega cd", "segacd"), ("segacd", "segacd"),
        ("pc engine cd", "tgcd"), ("pc-engine cd", "tgcd"), ("turbografx-cd", "tgcd"), ("turbografx cd", "tgcd"), ("pcecd", "tgcd"), ("tgcd", "tgcd"),
        ("pc-fx", "pcfx"), ("pcfx", "pcfx"),
        ("neo geo cd", "neogeocd"), ("neogeo cd", "neogeocd"),
        ("3do", "3do"),
    };

    /// <summary>
    /// Best-effort platform id for a disc path, from the first matching hint in the
    /// lower-cased path. Returns null if unsure — callers should leave the existing
    /// <c>PlatformId</c> alone rather than guess.
    /// </summary>
    public static string? DiscPlatformFromPath(string path)
    {
        if (string.IsNullOrEmpty(path)) return null;
        // Matching is plain substring containment on the whole path. So "ps2" also matches a
        // folder such as "myps2backup", and a hint found in any ancestor directory counts.
        var folder = path.ToLowerInvariant();
        foreach (var (hint, pid) in DiscFolderHints)
        {
            // Order matters here: "playstation 2" must come before "playstation", or PS2 discs
            // would resolve to "psx".
            if (folder.Contains(hint)) return pid;
        }
        return null;
    }

    // ---- Internal helpers ----

    private static bool HasExt(string path, string[] exts)
    {
        if (string.IsNullOrEmpty(path)) return false;
        foreach (var ext in exts)
            if (path.EndsWith(ext, System.StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    private static string SafeBaseName(string path)
    {
        // Path APIs can throw on invalid characters on older frameworks. An empty result makes the
        // caller skip the entry instead of aborting the whole scan.
        try { return Path.GetFileNameWithoutExtension(path) ?? string.Empty; }
        catch { return string.Empty; }
    }

    private static string SafeDir(string path)
    {
        try { return Path.GetDirectoryName(path) ?? string.Empty; }
        catch { return string.Empty; }
    }
}
