namespace EvmeRen.Services.Downloads;

/// <summary>
/// Pauses or cancels every download at once: PauseAll and CancelAll are raised with the service
/// locator, and the download manager it holds acts on them.
/// </summary>
public sealed class DownloadCoordinator
{
    public static DownloadCoordinator Instance { get; } = new();

    public event Action<EvmeRen.Services.Core.ServiceLocator>? PauseAll;
    public event Action<EvmeRen.Services.Core.ServiceLocator>? CancelAll;

    public void RequestPauseAll(EvmeRen.Services.Core.ServiceLocator services) => PauseAll?.Invoke(services);

    public void RequestCancelAll(EvmeRen.Services.Core.ServiceLocator services) => CancelAll?.Invoke(services);
}
