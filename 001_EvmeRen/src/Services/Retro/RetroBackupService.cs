using System.IO;
using EvmeRen.Helpers.Retro;

namespace EvmeRen.Services.Retro;

/// <summary>
/// Backs the retro library up to a timestamped JSON file under the retro folder's Backups and
/// restores such a file, through RetroLibraryMaintenance (restore adds only games whose ROM is on
/// this machine).
/// </summary>
public class RetroBackupService : IRetroBackupService
{
    private readonly IRomLibraryService _library;

    public RetroBackupService(IRomLibraryService library)
    {
        _library = library;
    }

    /// <summary>Returns the path of the backup written.</summary>
    public async Task<string> BackupAsync()
    {
        var now = DateTime.UtcNow;
        var dir = Path.Combine(RetroPaths.GetBasePath(), "Backups");
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, $"retro-library-{now:yyyyMMdd-HHmmss}.json");
        await RetroLibraryMaintenance.BackupAsync(_library, path, now).ConfigureAwait(false);
        return path;
    }

    public async Task RestoreAsync(string exportPath)
    {
        var result = await RetroLibraryMaintenance.RestoreAsync(_library, exportPath).ConfigureAwait(false);
        if (result.Failed) throw new InvalidDataException("Not a retro library backup: " + exportPath);
    }
}
