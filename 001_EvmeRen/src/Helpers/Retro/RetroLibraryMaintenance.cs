using System.IO;
using System.Text.Json;
using EvmeRen.Models.Retro;
using EvmeRen.Services.Core;
using EvmeRen.Services.Retro;

namespace EvmeRen.Helpers.Retro;

/// <summary>
/// Library-wide maintenance for the Settings hub: wipe everything retro, and back up / restore
/// the library roster. These touch far more than a normal in-session change, so they live here
/// rather than on the library service.
/// </summary>
/// <remarks>
/// Restore is deliberately additive. The backup carries each game's <c>RomPath</c>, which holds
/// the machine's full path (including its username), so blindly re-adding a roster recorded on
/// another machine would import paths that may not exist here and present that machine's roster
/// as our own. Only games whose ROM file is actually present are restored.
/// </remarks>
public static class RetroLibraryMaintenance
{
    private static string RetroBasePath => RetroPaths.GetBasePath();

    /// <summary>
    /// Persisted state files in the data folder that are deleted as part of a wipe.
    /// </summary>
    private static readonly string[] WipeStateFiles =
    {
        "ZR3MK.sysdat",
        "MQ8TJ.sysdat",
        "BL7QX.sysdat",
        "WF7KD.sysdat",
    };

    /// <summary>
    /// Remove every game, delete the persisted state files, and delete the on-disk
    /// ROM archive (<c>Retro/ROMS</c>) and scraped media (<c>Retro/Images</c>). Returns the number
    /// of games that were in the library so the caller can report a concrete figure.
    /// </summary>
    public static async Task<int> WipeAsync(IRomLibraryService? library)
    {
        // The count is captured before clearing, because ClearLibraryAsync empties Games.
        int gameCount = library?.Games?.Count ?? 0;

        // 1. Library first — the file holds the record of what the archive dirs point at.
        if (library != null) await library.ClearLibraryAsync();

        // 2. The on-disk archive and scraped media. Recreated empty so a rescan has somewhere to
        //    write, and so nothing still assumes the directories exist.
        DeleteAndRecreate(Path.Combine(RetroBasePath, "ROMS"));
        // Each directory is handled independently. A failure deleting ROMS still lets Images be
        // wiped.
        DeleteAndRecreate(Path.Combine(RetroBasePath, "Images"));

        // 3. Persisted state derived from the library.
        try
        {
            string data = SettingsService.GetDataFolderPath();
            foreach (var name in WipeStateFiles) TryDeleteFile(Path.Combine(data, name));
        }
        catch { /* best-effort */ }

        return gameCount;
    }

    /// <summary>
    /// Write the current library to <paramref name="destPath"/> as JSON, together with the
    /// console-row order. Returns the number of games backed up.
    /// </summary>
    public static async Task<int> BackupAsync(IRomLibraryService? library, string destPath, DateTime nowUtc)
    {
        var backup = new RetroLibraryBackup
        {
            Version = 1,
            CreatedUtc = nowUtc,
            Games = library?.Games?.ToList() ?? new List<RetroGame>(),
            ConsoleOrder = RetroConsoleOrderStore.Load().ToList(),
        };
        string json = JsonSerializer.Serialize(backup, new JsonSerializerOptions { WriteIndented = true });
        // The file is overwritten if it exists. The backup holds full ROM paths.
        await File.WriteAllTextAsync(destPath, json).ConfigureAwait(false);
        return backup.Games.Count;
    }

    /// <summary>
    /// Read a backup from <paramref name="srcPath"/> and fold its games into the library, but only
    /// those whose ROM file is present on this machine (see the remarks on the type).
    /// </summary>
    public static async Task<RetroRestoreResult> RestoreAsync(IRomLibraryService? library, string srcPath)
    {
        var result = new RetroRestoreResult();

        RetroLibraryBackup? backup;
        try
        {
            string json = await File.ReadAllTextAsync(srcPath).ConfigureAwait(false);
            backup = JsonSerializer.Deserialize<RetroLibraryBackup>(json);
        }
        catch
        {
            result.Failed = true;
            return result;
        }
        if (backup?.Games == null) { result.Failed = true; return result; }

        var restorable = new List<RetroGame>();
        foreach (var g in backup.Games)
        {
            if (g == null) continue;
            // A game is restored when any of its files exists. A missing primary with one present
            // additional path still counts as present.
            if (RomFileExists(g))
            {
                restorable.Add(g);
            }
            else
            {
                result.Missing.Add(string.IsNullOrEmpty(g.RomPath)
                    ? g.Title
                    : g.Title + "  —  " + g.RomPath);
            }
        }

        if (restorable.Count > 0 && library != null)
        {
            // Restore adds or updates by game and never removes, so library entries absent from
            // the backup stay.
            await library.AddOrUpdateRangeAsync(restorable);
            result.Restored = restorable.Count;
        }

        // The console order is restored whenever the backup carries one.
        if (backup.ConsoleOrder != null && backup.ConsoleOrder.Count > 0)
            RetroConsoleOrderStore.Save(backup.ConsoleOrder);

        return result;
    }

    private static bool RomFileExists(RetroGame g)
    {
        try
        {
            if (!string.IsNullOrEmpty(g.RomPath) && File.Exists(g.RomPath)) return true;
            if (g.AdditionalRomPaths != null)
                foreach (var p in g.AdditionalRomPaths)
                    if (!string.IsNullOrEmpty(p) && File.Exists(p)) return true;
        }
        catch { }
        return false;
    }

    private static void DeleteAndRecreate(string dir)
    {
        // Deletion is recursive and removes everything under the folder, including ROM files
        // placed there by the user.
        try { if (Directory.Exists(dir)) Directory.Delete(dir, true); }
        catch { /* file still in use — the next write will overwrite what it can */ }
        try { Directory.CreateDirectory(dir); }
        catch { }
    }

    private static void TryDeleteFile(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch { }
    }
}
