/*
 * Contract pairing a backup that returns a path with a restore from one.
 */
namespace EvmeRen.Services.Retro;

public interface IRetroBackupService
{
    Task<string> BackupAsync();
    Task RestoreAsync(string exportPath);
}
