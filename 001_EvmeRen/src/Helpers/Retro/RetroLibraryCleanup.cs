using System.IO;
using EvmeRen.Models.Retro;
using EvmeRen.Services.Retro;

namespace EvmeRen.Helpers.Retro;

/// <summary>
/// Plans and applies library-level cleanup of continuation tracks
/// for disc-based systems. Pure where possible — <see cref="Plan"/> reads in-memory
/// state only and never touches disk or the library file, so it is unit-testable.
/// </summary>
/// <remarks>
/// Matching is file-name driven — every track shares the same base name as its
/// anchor and is distinguished only by a suffix. No CUE parsing is performed.
/// </remarks>
public static class RetroLibraryCleanup
{
    /// <summary>Outcome of one cleanup pass, suitable for a user-facing summary.</summary>
    public sealed class CleanupResult
    {
        public int TracksRemoved { get; set; }
        public int DuplicatesRemoved { get; set; }
        public int Relabeled { get; set; }
        public int TotalRemoved => TracksRemoved + DuplicatesRemoved;
        public bool AnyChanges => TotalRemoved > 0 || Relabeled > 0;
    }

    /// <summary>
    /// Compute the cleanup plan against the current library, without applying it.
    /// </summary>
    public static (List<string> RemoveIds, List<(RetroGame Game, string NewPlatformId)> Relabel, CleanupResult Result)
        Plan(IReadOnlyList<RetroGame> games)
    {
        var removeIds = new List<string>();
        var relabel = new List<(RetroGame, string)>();
        var result = new CleanupResult();
        // Returns empty lists rather than null, so callers can iterate without checks.
        if (games == null || games.Count == 0) return (removeIds, relabel, result);

        // ---- Pass A: continuation tracks next to a .cue/.m3u anchor ----
        // Only visible games participate. Tracks already marked Hidden don't
        // need cleanup again.
        var byDir = new Dictionary<string, List<RetroGame>>(System.StringComparer.OrdinalIgnoreCase);
        foreach (var g in games)
        {
            // Hidden rows are left out of every pass, so a hidden row is never removed,
            // deduplicated or relabelled.
            if (g == null || g.Hidden || string.IsNullOrWhiteSpace(g.RomPath)) continue;
            var dir = SafeDir(g.RomPath!);
            if (dir.Length == 0) continue;
            if (!byDir.TryGetValue(dir, out var list)) { list = new List<RetroGame>(); byDir[dir] = list; }
            list.Add(g);
        }

        var removeSet = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

        foreach (var kvp in byDir)
        {
            var anchors = kvp.Value
                .Where(g => RetroDiscHeuristics.IsAnchorPath(g.RomPath!))
                .Select(g => Path.GetFileNameWithoutExtension(g.RomPath!) ?? string.Empty)
                .Where(n => n.Length > 0)
                .ToList();
            if (anchors.Count == 0) continue;

            foreach (var g in kvp.Value)
            {
                if (!RetroDiscHeuristics.IsTrackPath(g.RomPath!)) continue;
                var baseName = Path.GetFileNameWithoutExtension(g.RomPath!) ?? string.Empty;
                // removeSet.Add guards against counting the same Id twice when two rows share an
                // Id.
                if (RetroDiscHeuristics.IsTrackName(baseName, anchors) && removeSet.Add(g.Id))
                {
                    removeIds.Add(g.Id);
                    result.TracksRemoved++;
                }
            }
        }

        // ---- Pass B: duplicate rows that reference the same physical file ----
        // Keep the best-scoring row; drop the rest.
        foreach (var group in games
                     .Where(g => g != null && !g.Hidden && !string.IsNullOrWhiteSpace(g.RomPath) && !removeSet.Contains(g.Id))
                     .GroupBy(g => g.RomPath!, System.StringComparer.OrdinalIgnoreCase))
        {
            var candidates = group.ToList();
            if (candidates.Count < 2) continue;

            // Winner: favorite > completed > most playtime > most metadata; ties keep
            // the earlier row.
            var winner = candidates
                .OrderByDescending(Score)
                .First();

            foreach (var g in candidates)
            {
                if (ReferenceEquals(g, winner)) continue;
                if (removeSet.Add(g.Id))
                {
                    removeIds.Add(g.Id);
                    result.DuplicatesRemoved++;
                }
            }
        }

        // ---- Pass C: relabel mislabelled disc platforms ----
        // Only anchors that survive the passes above; the folder-name hint decides.
        foreach (var g in games)
        {
            if (g == null || g.Hidden || removeSet.Contains(g.Id) || string.IsNullOrWhiteSpace(g.RomPath)) continue;
            if (!RetroDiscHeuristics.IsAnchorPath(g.RomPath)) continue;
            var discPid = RetroDiscHeuristics.DiscPlatformFromPath(g.RomPath);
            if (discPid == null) continue;
            // Only an actual difference is recorded, so rerunning cleanup on a tidy library
            // reports no relabels.
            if (!string.Equals(discPid, g.PlatformId, System.StringComparison.OrdinalIgnoreCase))
            {
                relabel.Add((g, discPid));
                result.Relabeled++;
            }
        }

        return (removeIds, relabel, result);
    }

    /// <summary>
    /// Plan against the library's current games and apply the result.
    /// </summary>
    public static async Task<CleanupResult> RunAsync(IRomLibraryService library)
    {
        if (library == null) return new CleanupResult();
        var (removeIds, relabel, result) = Plan(library.Games);
        await ApplyAsync(library, removeIds, relabel);
        return result;
    }

    /// <summary>Apply a previously computed plan to the library.</summary>
    public static async Task ApplyAsync(IRomLibraryService library,
                                        List<string> removeIds,
                                        List<(RetroGame, string)> relabel)
    {
        if (library == null) return;
        // The relabel is applied to the game objects before persisting. A failure in
        // AddOrUpdateRangeAsync leaves the in-memory games already changed.
        if (relabel != null && relabel.Count > 0)
        {
            foreach (var (game, newPlatformId) in relabel)
            {
                game.PlatformId = newPlatformId;
            }
            await library.AddOrUpdateRangeAsync(relabel.Select(r => r.Item1));
        }
        // Removal runs after the relabel save. Since Pass C skips removed ids, the two lists never
        // overlap.
        if (removeIds != null && removeIds.Count > 0) await library.RemoveGamesAsync(removeIds);
    }

    // ---- Internal helpers ----

    /// <summary>Ranking for duplicate resolution. Higher score wins.</summary>
    private static long Score(RetroGame g)
    {
        long s = 0;
        if (g.IsFavorite)    s += 1_000_000;
        if (g.Completed)     s += 500_000;
        // Playtime is capped at 400,000 so it can never outrank completed (500,000) or favourite
        // (1,000,000). For example, a favourite scores at least 1,000,000, while a non-favourite
        // tops out at 500,000 + 400,000 + 50,000 + 10,000 = 960,000.
        s += (long)Math.Min(400_000, g.TotalPlaytimeMinutes);
        if (!string.IsNullOrWhiteSpace(g.Description)) s += 50_000;
        if (g.PersonalRating > 0) s += 10_000;
        return s;
    }

    private static string SafeDir(string path)
    {
        try { return Path.GetDirectoryName(path) ?? string.Empty; }
        catch { return string.Empty; }
    }
}
