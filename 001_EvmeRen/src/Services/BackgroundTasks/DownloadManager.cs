namespace EvmeRen.Services.BackgroundTasks;

/// <summary>
/// The running downloads: each registers a cancellation source while it runs; PauseAllDownloadsNow
/// and CancelAllDownloadsNow stop them all (a paused download starts again from its saved part when
/// asked).
/// </summary>
public sealed class DownloadManager
{
    private readonly object _lock = new();
    private readonly Dictionary<string, CancellationTokenSource> _running = new();

    public bool IsPaused { get; private set; }

    public CancellationToken Track(string id)
    {
        lock (_lock)
        {
            var cts = new CancellationTokenSource();
            _running[id] = cts;
            IsPaused = false;
            return cts.Token;
        }
    }

    public void Complete(string id)
    {
        lock (_lock) { _running.Remove(id); }
    }

    public void PauseAllDownloadsNow()
    {
        lock (_lock) { IsPaused = true; }
        StopAll();
    }

    public void CancelAllDownloadsNow() => StopAll();

    private void StopAll()
    {
        List<CancellationTokenSource> all;
        lock (_lock) { all = _running.Values.ToList(); _running.Clear(); }
        foreach (var cts in all) { try { cts.Cancel(); } catch { } }
    }
}
