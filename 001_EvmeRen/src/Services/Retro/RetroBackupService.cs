using System.IO;
using System.IO.Compression;
using EvmeRen.Helpers.Retro;

namespace EvmeRen.Services.Retro;

/// <summary>
/// Backs the retro library up to a timestamped zip under the retro folder's Backups (the library
/// JSON of RetroLibraryMaintenance inside) and restores such a zip or a bare backup JSON. Restore
/// adds only games whose ROM is on this machine.
/// </summary>
public class RetroBackupService : IRetroBackupService
{
    private const string EntryName = "retro-library.json";
    private readonly IRomLibraryService _library;

    public RetroBackupService(IRomLibraryService library)
    {
        _library = library;
    }

    /// <summary>Returns the path of the zip written.</summary>
    public async Task<string> BackupAsync()
    {
        var now = DateTime.UtcNow;
        var dir = Path.Combine(RetroPaths.GetBasePath(), "Backups");
        Directory.CreateDirectory(dir);
        var zipPath = Path.Combine(dir, $"retro-library-{now:yyyyMMdd-HHmmss}.zip");
        var json = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".json");
        try
        {
            await RetroLibraryMaintenance.BackupAsync(_library, json, now).ConfigureAwait(false);
            using var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create);
            zip.CreateEntryFromFile(json, EntryName);
        }
        finally { try { File.Delete(json); } catch { } }
        return zipPath;
    }

    public async Task RestoreAsync(string exportPath)
    {
        var json = exportPath;
        string? temp = null;
        if (string.Equals(Path.GetExtension(exportPath), ".zip", StringComparison.OrdinalIgnoreCase))
        {
            using var zip = ZipFile.OpenRead(exportPath);
            var entry = zip.GetEntry(EntryName) ?? throw new InvalidDataException("Not a retro library backup: " + exportPath);
            json = temp = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".json");
            entry.ExtractToFile(temp);
        }
        try
        {
            var result = await RetroLibraryMaintenance.RestoreAsync(_library, json).ConfigureAwait(false);
            if (result.Failed) throw new InvalidDataException("Not a retro library backup: " + exportPath);
        }
        finally { if (temp != null) try { File.Delete(temp); } catch { } }
    }
}
