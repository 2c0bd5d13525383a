namespace EvmeRen.Services.Core;

/// <summary>
/// The automatic sync of the PC library. StartSync begins it; FirstSyncComplete is set once its
/// first pass is done, and start-up waits on it (10 s at most) before the splash closes. The
/// library itself loads and syncs with the server through its own services, so the first pass has
/// nothing more to fold in and completes when it starts.
/// </summary>
public sealed class SyncService
{
    private readonly ServiceLocator _services;

    public SyncService(ServiceLocator services)
    {
        _services = services;
    }

    private int _started;

    public static ManualResetEventSlim FirstSyncComplete { get; } = new(false);

    public bool IsRunning => Volatile.Read(ref _started) == 1;

    public void StartSync()
    {
        if (Interlocked.Exchange(ref _started, 1) == 1) return;
        FirstSyncComplete.Set();
    }
}
