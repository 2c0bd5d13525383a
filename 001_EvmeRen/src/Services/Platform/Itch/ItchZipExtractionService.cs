using System.IO;
using System.IO.Compression;
using EvmeRen.Helpers;
using EvmeRen.Models;
using EvmeRen.Services.Platform.Executables;

namespace EvmeRen.Services.Platform.Itch;

/// <summary>
/// On-demand itch game preparation: some itch games live on disk as an
/// archive with no launchable executable until extracted. This service unpacks
/// the archive lazily and then scans for the executable.
/// </summary>
public static class ItchZipExtractionService
{
    /// <summary>
    /// True when the game is an installed itch game whose archive is present
    /// but no launchable executable is found under its install folder.
    /// Uses <see cref="ExecutableScanHeuristics.EnumerateCandidates"/>, the
    /// shared executable scan.
    /// </summary>
    public static bool NeedsExtraction(GameData game)
    {
        if (game == null) return false;
        // Only installed itch games qualify; the check ignores case for both platform and status.
        if (!string.Equals(game.Platform, "itch", StringComparison.OrdinalIgnoreCase)) return false;
        if (!string.Equals(game.Status, "INSTALLED", StringComparison.OrdinalIgnoreCase)) return false;

        // An exe is already recorded and exists.
        if (!string.IsNullOrWhiteSpace(game.PrimaryExecutablePath) && File.Exists(game.PrimaryExecutablePath))
        {
            return false;
        }

        var dir = game.Path;
        // "N/A" is treated as no path, the same as empty.
        if (string.IsNullOrWhiteSpace(dir) || dir == "N/A" || !Directory.Exists(dir)) return false;

        // Already has a launchable exe deeper in the tree -> nothing to do.
        if (HasLaunchableExe(dir)) return false;

        // Needs extraction only if there's an archive to extract.
        return HasZip(dir);
    }

    /// <summary>
    /// Unzips the game's archive and resolves the game's main executable.
    /// Returns the absolute exe path, or <c>null</c> when extraction fails or
    /// no candidate exe is found.
    /// </summary>
    public static Task<string?> ExtractAndResolveExeAsync(GameData game) =>
        Task.Run(() => ExtractAndResolveExe(game));

    private static string? ExtractAndResolveExe(GameData game)
    {
        try
        {
            var dir = game.Path;
            if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir)) return null;

            // If the archive was already unpacked in a previous visit, take the
            // exe straight away instead of re-extracting.
            string? found = ResolveExe(dir, game.Name);
            if (found != null)
            {
                Persist(game, found);
                return found;
            }

            var zipPath = FindFirstZip(dir);
            if (zipPath == null)
            {
                return null;
            }

            // Reuse the archive name (sans extension) as the target subfolder.
            // Skip extraction if that folder already exists.
            var stem = Path.GetFileNameWithoutExtension(zipPath);
            if (string.IsNullOrWhiteSpace(stem)) stem = "extracted";
            var target = Path.Combine(dir, "_gs_" + stem);

            if (!Directory.Exists(target))
            {
                Directory.CreateDirectory(target);
                // overwriteFiles guards against files left in a target that was created by hand or
                // partly cleaned.
                try
                {
                    ZipFile.ExtractToDirectory(zipPath, target, overwriteFiles: true);
                }
                catch
                {
                    try { Directory.Delete(target, recursive: true); } catch { }
                    throw;
                }
            }

            // Exe may live in the extraction target or under the install dir.
            var exe = ResolveExe(target, game.Name) ?? ResolveExe(dir, game.Name);
            if (exe != null)
            {
                Persist(game, exe);
                return exe;
            }

            return null;
        }
        catch (Exception ex)
        {
            // Exceptions from extraction or scanning end up here and are logged; callers only ever
            // see null.
            Log($"'{game?.Name}': extract FAILED ({ex.GetType().Name}: {ex.Message})");
            return null;
        }
    }

    /// <summary>
    /// Mutates the passed GameData in place; saving it is left to the caller. The path list is
    /// deduplicated ignoring case, matching Windows paths.
    /// </summary>
    private static void Persist(GameData game, string exePath)
    {
        game.PrimaryExecutablePath = exePath;
        game.ExeConfirmed = true;

        game.ExecutablePaths ??= new List<string>();
        if (!game.ExecutablePaths.Contains(exePath, StringComparer.OrdinalIgnoreCase))
        {
            game.ExecutablePaths.Add(exePath);
        }
    }

    /// <summary>
    /// Pick the best exe candidate under <paramref name="dir"/> via the shared
    /// scanner. Null when the folder has no obvious game binary.
    /// </summary>
    private static string? ResolveExe(string dir, string? gameName)
    {
        // A candidate is accepted only if it still exists on disk, which guards against a scanner
        // returning stale paths.
        var candidates = ExecutableScanHeuristics.EnumerateCandidates(dir);
        if (candidates.Count == 0) return null;

        var picked = ExecutableScanHeuristics.PickBest(candidates, gameName ?? string.Empty);
        return !string.IsNullOrEmpty(picked) && File.Exists(picked) ? picked : null;
    }

    private static bool HasLaunchableExe(string dir)
    {
        try
        {
            return ExecutableScanHeuristics.EnumerateCandidates(dir).Count > 0;
        }
        catch { return false; }
    }

    private static bool HasZip(string dir)
    {
        try { return FindFirstZip(dir) != null; }
        catch { return false; }
    }

    /// <summary>
    /// Prefers a top-level game.zip, then any top-level zip, then the first zip found anywhere
    /// below. The order of the "first" archive depends on file enumeration order and is not sorted.
    /// </summary>
    private static string? FindFirstZip(string dir)
    {
        try
        {
            var zips = Directory
                .EnumerateFiles(dir, "*.zip", SearchOption.TopDirectoryOnly)
                .ToList();
            var preferred = zips.FirstOrDefault(z =>
                string.Equals(Path.GetFileName(z), "game.zip", StringComparison.OrdinalIgnoreCase));
            if (preferred != null) return preferred;
            if (zips.Count > 0) return zips[0];
            // Also honor an archive sitting deeper in the tree.
            return Directory.EnumerateFiles(dir, "*.zip", SearchOption.AllDirectories).FirstOrDefault();
        }
        catch { return null; }
    }

    /// <summary>
    /// Diagnostics appended via DebugLog.WriteToDebugFiles.
    /// </summary>
    private static void Log(string message)
    {
        try
        {
            EvmeRen.Helpers.DebugLog.WriteToDebugFiles(
                "itch-zip-extract.txt",
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {message}{Environment.NewLine}");
        }
        catch { }
    }
}
