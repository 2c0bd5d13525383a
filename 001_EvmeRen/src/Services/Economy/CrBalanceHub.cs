using System;
using System.Windows;
using System.Windows.Threading;
using EvmeRen.Helpers;
using EvmeRen.Services.Server;

namespace EvmeRen.Services.Economy;

/// <summary>
/// Turns every L6DB2 balance snapshot into a delta and broadcasts it, so
/// any surface that shows a balance can flash the change without polling.
/// The FIRST snapshot becomes the BASELINE rather than being reported as a change.
/// </summary>
public sealed class CrBalanceHub : IDisposable
{
    public static CrBalanceHub Instance { get; private set; }
    /// <summary>Raised (once) when the instance is live.</summary>
    public static event Action Available;
    /// <summary>Installs the single instance.</summary>
    public static void Initialize(L6DB2Cache cache)
    {
        // Later calls are ignored, so the first cache passed in stays bound for the life of the
        // instance.
        if (Instance != null)
            return;
        if (cache == null)
            return;
        Instance = new CrBalanceHub(cache);
        // Subscriber exceptions are swallowed so that initialization always completes.
        try { Available?.Invoke(); } catch { }
    }
    private readonly L6DB2Cache _cache;
    private long _baseline;
    private bool _hasBaseline;
    /// <summary>UserId that earned the current baseline. A snapshot for a DIFFERENT user is a profile switch — a fresh baseline, NOT a delta.</summary>
    private long _baselineUserId;
    private bool _disposed;

    public CrBalanceHub(L6DB2Cache cache)
    {
        _cache = cache ?? throw new ArgumentNullException(nameof(cache));
        _cache.SnapshotChanged += OnSnapshotChanged;
        // The startup snapshot is adopted silently as the baseline, so opening the app never
        // flashes a delta.
        Adopt(_cache.Current, broadcast: false);
    }

    /// <summary>One movement of the balance. Delta is positive when gained, negative when spent.</summary>
    public readonly struct Change
    {
        public Change(long balance, long delta, bool ready)
        {
            Balance = balance;
            Delta = delta;
            Ready = ready;
        }
        public long Balance { get; }
        public long Delta { get; }
        public bool Ready { get; }
    }
    /// <summary>Fires on the UI thread for every adopted snapshot, zero deltas included.</summary>
    public event Action<Change> Changed;
    /// <summary>The current balance; reads 0 until a baseline exists — callers check <see cref="Ready"/>.</summary>
    public long Balance => _hasBaseline ? _baseline : 0L;
    /// <summary>True once a baseline exists and the cache holds a server snapshot.</summary>
    public bool Ready => _hasBaseline && _cache.HasServerSnapshot;
    private void OnSnapshotChanged(L6DB2Cache.Snapshot snap) => Adopt(snap, broadcast: true);
    private void Adopt(L6DB2Cache.Snapshot snap, bool broadcast)
    {
        if (_disposed) return;
        // Local-only snapshots are ignored. The baseline is set only from a server value.
        if (!_cache.HasServerSnapshot)
            return;
        long cr = snap?.Cr ?? 0L;
        long uid = snap?.UserId ?? 0L;
        // The user check runs before the delta check, so switching from a 500 CR profile to a 20
        // CR one reports 0, not -480.
        if (_hasBaseline && uid != _baselineUserId)
        {
            // Different user = account switch. Fresh baseline, no delta.
            _baseline = cr;
            _baselineUserId = uid;
            RaiseOnUi(new Change(cr, 0L, ready: true), broadcast);
            return;
        }
        if (!_hasBaseline)
        {
            _hasBaseline = true;
            _baseline = cr;
            _baselineUserId = uid;
            RaiseOnUi(new Change(cr, 0L, ready: true), broadcast);
            return;
        }
        // For example, baseline 300 and snapshot 250 give -50, and 250 becomes the new baseline.
        long delta = cr - _baseline;
        if (delta == 0L)
        {
            // Even an identical verdict is broadcast.
            RaiseOnUi(new Change(cr, 0L, ready: true), broadcast);
            return;
        }
        // The server's verdict is authoritative: adopt it as the new baseline.
        _baseline = cr;
        _baselineUserId = uid;
        RaiseOnUi(new Change(cr, delta, ready: true), broadcast);
    }
    private void RaiseOnUi(Change change, bool broadcast)
    {
        if (!broadcast)
            return;
        Action<Change> handler = Changed;
        if (handler == null)
            return;
        Dispatcher dispatcher = Application.Current?.Dispatcher;
        // Off the UI thread the handler is queued asynchronously. With no dispatcher, as during
        // shutdown, it runs inline on the caller's thread.
        if (dispatcher != null && !dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(new Action(() =>
            {
                // One failing subscriber cannot stop the hub. Its exception is dropped.
                try { handler(change); } catch { }
            }));
            return;
        }
        try { handler(change); } catch { }
    }
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        try { _cache.SnapshotChanged -= OnSnapshotChanged; } catch { }
        // The static Instance is cleared only if it points to this object, so disposing a stray
        // instance leaves the installed one alone.
        if (ReferenceEquals(Instance, this))
            Instance = null;
    }
}
