using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace EvmeRen.Services.Server;

/// <summary>
/// Owns the lifecycle of the server-sync stack: cache → fetcher,
/// action queue, SSE. Start once at app launch; Stop on shutdown.
/// </summary>
public sealed class ServerSyncStartupService
{
    private readonly L6DB2Cache _cache;
    private readonly ServerAuthBridge _auth;
    private readonly ServerMeFetcher _me;
    private readonly ActionQueue _queue;
    private readonly SseClient _sse;
    private CancellationTokenSource? _cts;
    private PsnTrophySyncClient? _psnTrophies;
    private DateTime _lastFocusFetchUtc = DateTime.MinValue;
    private static readonly TimeSpan FocusRefreshThrottle = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Backoff schedule for retrying /me until a server snapshot is loaded.
    /// Once the schedule is exhausted the last entry is used as the wait.
    /// </summary>
    private static readonly int[] RetryDelaysSeconds = new[] { 3, 6, 12, 24, 45, 60 };

    public ServerSyncStartupService(L6DB2Cache cache, ServerAuthBridge auth, ServerMeFetcher me, ActionQueue queue, SseClient sse)
    {
        _cache = cache;
        _auth = auth;
        _me = me;
        _queue = queue;
        _sse = sse;
        // Every time the main window comes to the front, refresh /me.
        try { App.MainWindowActivated += OnMainWindowActivated; } catch { }
    }

    /// <summary>
    /// Refresh /me when the user returns to the window. Throttled to one
    /// request per 30 s so rapid focus changes don't each hit the server.
    /// </summary>
    private void OnMainWindowActivated()
    {
        try
        {
            if (!_auth.IsSignedIn) return;
            DateTime now = DateTime.UtcNow;
            // With DateTime.MinValue as the start value, the first activation always passes this
            // check.
            if (now - _lastFocusFetchUtc < FocusRefreshThrottle) return;
            _lastFocusFetchUtc = now;
            _ = _me.FetchAsync(default);
        }
        catch { }
    }

    public L6DB2Cache.Snapshot CachedSnapshot => _cache.Current;

    /// <summary>
    /// Kick off startup routine (fetch /me, drain queue, pin SSE).
    /// A repeated call cancels the previous routine and starts a new one.
    /// </summary>
    public void StartAsync()
    {
        try { _cache.LoadFromDisk(); } catch { }
        // The previous routine is cancelled before the source is replaced, so the old retry loop
        // sees cancellation and stops instead of running beside the new one.
        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;

        // The cache is loaded before this check, so a signed-out launch still shows cached state
        // while no network work starts.
        if (!_auth.IsSignedIn) return;
        _ = Task.Run(() => StartupRoutineAsync(ct), ct);
    }

    private async Task StartupRoutineAsync(CancellationToken ct)
    {
        try
        {
            var meTask = _me.FetchAsync(ct);
            var drainTask = _queue.DrainAsync(ct);

            // Pin SSE early so an out-of-band edit while we're booting
            // doesn't get lost between fetch and live-stream setup.
            try { _sse.Start(); } catch { }

            // Both tasks are started before the SSE pin, so the fetch, the drain and the stream
            // connect all run at the same time.
            await Task.WhenAll(meTask, drainTask);

            // Retry /me with backoff if the first pass failed (no
            // server snapshot loaded), so the snapshot is picked up as soon
            // as the server responds again.
            if (!_cache.HasServerSnapshot)
            {
                // The retry loop is not awaited, so the optional uploads below go ahead while /me
                // is still failing.
                _ = Task.Run(() => RetryMeUntilConfirmedAsync(ct), ct);
            }

            // First-launch wallet migration: carries the local wallet state
            // over to the server account once.
            try
            {
                var migration = App.Services?.GetService<WalletMigrationClient>();
                if (migration != null && !migration.AlreadyMigrated)
                    await migration.MigrateOnceAsync(ct);
            }
            catch { /* migration is best-effort; never blocks startup */ }

            // System specs upload.
            try
            {
                var specs = App.Services?.GetService<SystemSpecsClient>();
                if (specs != null) await specs.UploadAsync(ct);
            }
            catch { /* spec upload is best-effort */ }

            // Retro Library report.
            try
            {
                var retroLib = App.Services?.GetService<RetroLibraryReportClient>();
                if (retroLib != null) await retroLib.ReportNowAsync(ct);
            }
            catch { /* retro-library report is best-effort */ }

            // PSN trophy titles sweep — best-effort; never blocks startup,
            // runs on its own cadence.
            try
            {
                // Created lazily and shared with RequestPsnTrophySweepNow, so whichever runs first
                // builds the single instance.
                _psnTrophies ??= new PsnTrophySyncClient(_auth);
                _psnTrophies.Start();
            }
            catch { /* PSN sweep is best-effort */ }

            // Report gate — fetch the current report/block state from the server.
            try
            {
                // Not awaited, so a slow report-gate refresh never holds up the routine.
                _ = EvmeRen.Services.Social.ReportGate.Instance.RefreshAsync(ct);
            }
            catch { /* reports are best-effort at startup */ }
        }
        catch { /* startup failures are non-fatal; SseClient + per-call HTTP retry */ }
    }

    /// <summary>
    /// Backoff loop that keeps calling /me until either:
    ///   - the snapshot is loaded (<c>_cache.HasServerSnapshot</c> true)
    ///   - the user signs out
    ///   - cancellation is triggered by Stop() or a new StartAsync()
    /// Past the end of the schedule it keeps retrying every 60 s.
    /// </summary>
    private async Task RetryMeUntilConfirmedAsync(CancellationToken ct)
    {
        int attempt = 0;
        while (!ct.IsCancellationRequested)
        {
            if (_cache.HasServerSnapshot) return;
            if (!_auth.IsSignedIn) return;
            // Index clamps to the last slot, so attempt 0 waits 3 s, attempt 5 waits 60 s, and
            // every later attempt also waits 60 s.
            int wait = RetryDelaysSeconds[Math.Min(attempt, RetryDelaysSeconds.Length - 1)];
            try { await Task.Delay(TimeSpan.FromSeconds(wait), ct); }
            catch (OperationCanceledException) { break; }
            // Conditions are checked again after the wait, because sign-out, a fetch from
            // elsewhere or cancellation may have happened during the delay.
            if (ct.IsCancellationRequested || _cache.HasServerSnapshot || !_auth.IsSignedIn) return;
            // A failed fetch only advances the schedule; the loop itself ends only on
            // cancellation, a loaded snapshot or sign-out.
            try { await _me.FetchAsync(ct); } catch { }
            attempt++;
        }
    }

    /// <summary>
    /// Manually trigger a PSN trophy sweep. No-op when not signed in.
    /// </summary>
    public void RequestPsnTrophySweepNow()
    {
        try
        {
            if (!_auth.IsSignedIn) return;
            _psnTrophies ??= new PsnTrophySyncClient(_auth);
            // Fire-and-forget so the caller's thread stays free.
            var client = _psnTrophies;
            _ = Task.Run(async () =>
            {
                try { await client.SyncAsync(default).ConfigureAwait(false); }
                catch { }
            });
        }
        catch { }
    }

    public void Stop()
    {
        // Each step has its own try, so a failure in one does not stop the SSE or PSN shutdown.
        try { _cts?.Cancel(); } catch { }
        try { _sse.Stop(); } catch { }
        try { _psnTrophies?.Stop(); } catch { }
    }
}
