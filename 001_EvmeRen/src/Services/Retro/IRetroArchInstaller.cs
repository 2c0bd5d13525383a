/*
 * Contract for install checks and downloads into caller-given directories. The long install and
 * core calls report integer progress and accept cancellation.
 */
namespace EvmeRen.Services.Retro;

public interface IRetroArchInstaller
{
    bool IsInstalled(string directory);
    Task InstallPortableAsync(string directory, IProgress<int> progress, CancellationToken ct);
    Task<bool> EnsureCoreAsync(string coreName, string coresDir, IProgress<int> progress, CancellationToken ct);
    Task UpdateAutoconfigProfilesAsync(string autoconfigDir, CancellationToken ct);
    Task EnsureCoreInfoPackAsync(string infoDir, CancellationToken ct);
}
