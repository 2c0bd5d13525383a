using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Controls;
using EvmeRen.Models.Career;
using EvmeRen.Services.Core;
using EvmeRen.Services.Security;

namespace EvmeRen.Services.Career;

/// <summary>A hunt ended in one server-confirmed drop (already announced).</summary>
public sealed class ArtifactFoundEventArgs : EventArgs
{
    public ArtifactFoundEventArgs(string key, string name, ArtifactTier tier, string story, long cr, long gs, long xp)
    {
        Key = key; Name = name; Tier = tier; Story = story; Cr = cr; Gs = gs; Xp = xp;
    }
    public string Key { get; }
    /// <summary>
    /// Bare key "DragonsBreath" gives the icon key "Trinket.DragonsBreath". This property is the
    /// only place the prefix is added.
    /// </summary>
    public string ArtKey => "Trinket." + Key;
    public string Name { get; }
    public ArtifactTier Tier { get; }
    public string Story { get; }
    public long Cr { get; }
    public long Gs { get; }
    public long Xp { get; }
    /// <summary>Set to <c>true</c> by the host if the toast was successfully queued for display.
    /// The service uses this to decide whether to enter the "announced" set. If false,
    /// the artifact stays eligible for a later announcement.</summary>
    public bool Displayed { get; set; }
}

/// <summary>A catch-up drained several artifacts at once; the host shows one summary.</summary>
public sealed class ArtifactBatchFoundEventArgs : EventArgs
{
    public ArtifactBatchFoundEventArgs(int count, long cr, long gs, long xp)
    {
        Count = count; Cr = cr; Gs = gs; Xp = xp;
    }
    public int Count { get; }
    public long Cr { get; }
    public long Gs { get; }
    public long Xp { get; }
    /// <summary>Set to <c>true</c> by the host if the summary was shown.</summary>
    public bool Displayed { get; set; }
}

/// <summary>
/// Account-wide trophy-room ownership. The canonical ledger lives on the server; this
/// service only MIRRORS it:
///   - explicit in-app buy -> <see cref="PurchaseAsync"/>
///   - <see cref="SyncAsync"/> pulls OWNED + PENDING, asks the server to evaluate, runs a
///     catch-up when one is due, and otherwise releases pending artifacts one by one
///   - <see cref="Start"/> runs that sync on a slow timer.
///
/// The owned bit-set is cached encrypted on disk as the offline fallback. Announced
/// artifacts are remembered in memory for the session so repeated syncs don't re-announce.
///
/// KEY FORMAT: cache + toast + icon all use the BARE form (e.g. "DragonsBreath"). The
/// "Trinket." icon prefix is added only in the ArtifactFoundEventArgs.ArtKey property -
/// never in any container key.
/// </summary>
public sealed class ArtifactOwnershipService
{
    private static readonly Lazy<ArtifactOwnershipService> _instance =
        new(() => new ArtifactOwnershipService());

    public static ArtifactOwnershipService Instance => _instance.Value;

    // A full sync runs every SyncInterval, the first one after FirstSyncDelay.
    private static readonly TimeSpan SyncInterval = TimeSpan.FromMinutes(3);
    /// <summary>
    /// The first sync waits 30 seconds, then syncs repeat every 3 minutes after each sync finishes.
    /// A slow sync therefore stretches the gap rather than overlapping the next one.
    /// </summary>
    private static readonly TimeSpan FirstSyncDelay = TimeSpan.FromSeconds(30);
    // A throttled release backs off once and retries.
    private static readonly TimeSpan ThrottleBackoff = TimeSpan.FromSeconds(6);
    // Encrypted Base64 of the owned bit-set.
    private const string CacheFileName = "X7RBM.sysdat";

    private readonly object _gate = new();
    /// <summary>
    /// Bit-set where ordinal n lives in byte n&gt;&gt;3 at bit n&amp;7. It starts empty, so every
    /// ordinal reads as unowned until the cache or server fills it.
    /// </summary>
    private byte[] _owned = Array.Empty<byte>();
    /// <summary>
    /// Kept in memory only, so a restart may announce the same artifact again.
    /// </summary>
    private readonly HashSet<int> _announcedOrdinals = new();
    private bool _loadedFromDisk;
    private int _pendingCount;
    private DateTime? _nextReleaseUtc;
    private bool _canReleaseNow;
    private CancellationTokenSource _loopCts;

    public event EventHandler OwnershipChanged;
    /// <summary>Raised once per newly-identified owned artifact. The host decides *how*
    /// to celebrate - the service does no UI dispatching. The service reads
    /// <see cref="ArtifactFoundEventArgs.Displayed"/> after raise to know whether to mark this
    /// artifact as "announced".</summary>
    public event EventHandler<ArtifactFoundEventArgs> ArtifactFound;
    /// <summary>Raised when a catch-up drained 2+ artifacts. The host renders one celebratory
    /// toast with aggregate totals instead of N stacked toasts.</summary>
    public event EventHandler<ArtifactBatchFoundEventArgs> ArtifactBatchFound;

    /// <summary>Pending artifacts awaiting a slot; the drain meter shows this on the trophy button.</summary>
    public int PendingCount { get { lock (_gate) return _pendingCount; } }
    /// <summary>When the next artifact releases (null = dormant: inactive streak or nothing pending).</summary>
    public DateTime? NextReleaseUtc { get { lock (_gate) return _nextReleaseUtc; } }
    /// <summary>True while a release fires within seconds - freezes the meter for the drama beat.</summary>
    public bool CanReleaseNow { get { lock (_gate) return _canReleaseNow; } }

    private ArtifactOwnershipService() { }

    /// <summary>Local cabinet headcount from the cached bit-set (0..60), without a server round trip.</summary>
    public int ArmoryOwnedCount
    {
        get
        {
            lock (_gate)
            {
                EnsureLoaded();
                var c = 0;
                // Only ordinals 0 to 59 are counted, so any bits past the first 60 never change
                // the headcount.
                for (var o = 0; o < 60; o++) if (Bit(_owned, o)) c++;
                return c;
            }
        }
    }

    /// <summary>Bare-key membership check against the cached bit-set, no network.</summary>
    public bool IsOwned(string artifactKey)
    {
        var o = ArtifactOrdinals.Of(artifactKey);
        // An unknown key has a negative ordinal and is reported as not owned.
        if (o < 0) return false;
        lock (_gate)
        {
            EnsureLoaded();
            return Bit(_owned, o);
        }
    }

    /// <summary>Begin the sync loop. The loop runs until <see cref="Stop"/>. Re-entrant start is a no-op.</summary>
    public void Start()
    {
        lock (_gate)
        {
            // A second Start while the loop is running returns here and does not start another
            // loop.
            if (_loopCts != null) return;
            _loopCts = new CancellationTokenSource();
        }
        // Launched outside the lock. The token is captured from the source created just above.
        _ = RunLoopAsync(_loopCts.Token);
    }

    /// <summary>Stop the sync loop.</summary>
    public void Stop()
    {
        CancellationTokenSource toCancel;
        lock (_gate) { toCancel = _loopCts; _loopCts = null; }
        // Cancel interrupts the current delay inside RunLoopAsync, which then exits.
        try { toCancel?.Cancel(); toCancel?.Dispose(); } catch { }
    }

    private async Task RunLoopAsync(CancellationToken ct)
    {
        // Cancelling during the first delay ends the loop before any sync has run.
        try { await Task.Delay(FirstSyncDelay, ct); } catch { return; }
        while (!ct.IsCancellationRequested)
        {
            // A failing sync is logged and the loop carries on, so one network error does not stop
            // the periodic sync.
            try { await SyncAsync(ct); }
            catch (Exception ex) { Debug.WriteLine($"[Artifacts] sync failed: {ex.Message}"); }
            try { await Task.Delay(SyncInterval, ct); }
            catch { break; }
        }
    }

    /// <summary>
    /// One reconcile: pull the canonical state, and while anything is pending, ask the
    /// server to release. Announces each new grant as it lands.
    /// </summary>
    public async Task SyncAsync(CancellationToken ct = default)
    {
        var client = App.Services?.GetService<ArtifactServerClient>();
        if (client == null) return;

        var state = await client.GetStateAsync(ct);
        // An all-empty reply is treated as signed out or unreachable, and the cached mask is kept
        // as it is rather than cleared.
        if (state.OwnedMask.Length == 0 && state.OwnedCount == 0 && state.CatalogFingerprint.Length == 0)
            return; // not signed in / server unreachable - stay quiet, retry next tick
        WarnOnCatalogMismatch(state.CatalogFingerprint);

        ApplyState(state.OwnedMask, state.PendingCount, state.NextReleaseUtc, state.CanReleaseNow);

        // Ask the server to evaluate; it returns the pending count.
        var pending = await client.EvaluateAsync(ct);
        // Only the pending count is updated here. The mask and release timing keep the values from
        // the GetStateAsync call above.
        lock (_gate) { _pendingCount = pending; }

        // Catch-up: if the server has one due, drain it in one CatchUpAsync call and show one
        // summary instead of releasing one by one.
        if (await TryCatchUpAsync(client, ct))
            return;

        if (pending <= 0) return;

        // Release one at a time until nothing is pending, retrying once after a throttle.
        for (var i = 0; i < ArtifactOrdinals.Count; i++)
        {
            if (ct.IsCancellationRequested) return;
            var grant = await client.ReleaseAsync(ct);
            // The retry happens once only. A second refusal ends the loop until the next sync.
            if (!grant.Granted && string.Equals(grant.Reason, "throttled", StringComparison.Ordinal))
            {
                try { await Task.Delay(ThrottleBackoff, ct); } catch { break; }
                grant = await client.ReleaseAsync(ct);
            }
            if (!grant.Granted) break;
            // Re-read state after the grant.
            var after = await client.GetStateAsync(ct);
            // An empty mask in the follow-up state is ignored, so a failed re-read cannot wipe
            // ownership.
            if (after.OwnedMask.Length != 0)
                ApplyState(after.OwnedMask, after.PendingCount, after.NextReleaseUtc, after.CanReleaseNow);
            // State is applied before the announcement, so badges already show the new ownership
            // when the toast appears.
            RaiseFound(grant);
            if (after.PendingCount <= 0) break; // nothing left - settle up
        }
    }

    /// <summary>Drain everything the server queued for a catch-up in one round trip, then show a
    /// single summary. Returns true when the catch-up was performed; false means the caller should
    /// use the normal release path (host not ready, or nothing to catch up).</summary>
    private async Task<bool> TryCatchUpAsync(ArtifactServerClient client, CancellationToken ct)
    {
        // Defer until the toast host is ready, so a catch-up isn't consumed while nothing can
        // display it; the next tick retries.
        if (!AchievementToast.IsToastHostReady()) return false;

        var result = await client.CatchUpAsync(ct);
        // An empty catch-up falls back to the normal per-item release path.
        if (!result.Performed || result.Items.Count == 0) return false;

        // Re-read state to surface the final OWNED mask.
        var after = await client.GetStateAsync(ct);
        if (after.OwnedMask.Length != 0)
            ApplyState(after.OwnedMask, after.PendingCount, after.NextReleaseUtc, after.CanReleaseNow);

        bool displayed;
        if (result.Items.Count == 1)
        {
            // A single-item catch-up is shown as a normal drop rather than a batch summary.
            var only = result.Items[0];
            // The grant is rebuilt from the catch-up item so it goes through the same dedupe and
            // display checks as a normal release.
            displayed = RaiseFound(new ArtifactServerClient.ArtifactGrant(
                Granted: true,
                Reason: string.Empty,
                Key: only.Key,
                Tier: only.Tier,
                Cr: only.Cr,
                Gs: only.Gs,
                Xp: only.Xp,
                PendingRemaining: after.PendingCount));
        }
        else
        {
            var args = new ArtifactBatchFoundEventArgs(result.Items.Count, result.Cr, result.Gs, result.Xp);
            ArtifactBatchFound?.Invoke(this, args);
            displayed = args.Displayed;
        }

        // Only acknowledge the catch-up if it was actually displayed; otherwise it stays due.
        if (displayed)
            await client.AcknowledgeCatchUpAsync(ct);

        return true;
    }

    /// <summary>Read-only refresh of OWNED + progression. Does NOT release anything.</summary>
    public async Task RefreshAsync(CancellationToken ct = default)
    {
        var client = App.Services?.GetService<ArtifactServerClient>();
        if (client == null) return;
        var state = await client.GetStateAsync(ct);
        // Unlike SyncAsync, the pending count plays no part in deciding whether the reply is
        // empty.
        if (state.OwnedMask.Length == 0 && state.CatalogFingerprint.Length == 0) return;
        WarnOnCatalogMismatch(state.CatalogFingerprint);
        ApplyState(state.OwnedMask, state.PendingCount, state.NextReleaseUtc, state.CanReleaseNow);
    }

    /// <summary>Explicit in-app card buy. On a grant the state is refreshed and the drop announced.</summary>
    public async Task<ArtifactServerClient.ArtifactGrant> PurchaseAsync(
        string artifactKey, CancellationToken ct = default)
    {
        var client = App.Services?.GetService<ArtifactServerClient>();
        if (client == null)
            return new ArtifactServerClient.ArtifactGrant(
                Granted: false, Reason: "unavailable", Key: "", Tier: 0, Cr: 0, Gs: 0, Xp: 0, PendingRemaining: 0);

        var grant = await client.PurchaseAsync(artifactKey, ct);
        if (grant.Granted)
        {
            // The state is refreshed before the announcement so the bought item already shows as
            // owned.
            await RefreshAsync(ct);
            RaiseFound(grant);
        }
        return grant;
    }

    private void ApplyState(byte[] mask, int pending, DateTime? nextReleaseUtc, bool canReleaseNow)
    {
        bool changed, meterChanged;
        lock (_gate)
        {
            // changed -> save the cache; meterChanged -> raise OwnershipChanged so owned badges
            // and the drain meter refresh.
            changed = !SameBytes(_owned, mask);
            meterChanged = changed || _pendingCount != pending ||
                           _nextReleaseUtc != nextReleaseUtc || _canReleaseNow != canReleaseNow;
            // The server's array is adopted as it arrives, with no copy made.
            _owned = mask;
            _pendingCount = pending;
            _nextReleaseUtc = nextReleaseUtc;
            _canReleaseNow = canReleaseNow;
            // Setting this flag stops a later EnsureLoaded from overwriting server state with the
            // disk cache.
            _loadedFromDisk = true; // the server is canonical; never resurrect a stale cache
        }
        // Both the save and the event happen outside the lock, so handlers can call back into the
        // service without deadlocking.
        if (changed) SaveCache(mask);
        if (meterChanged) OwnershipChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Announce a server-confirmed grant. Returns true when the artifact has been (or
    /// is being) announced to the player, false when the host couldn't/didn't display it, so the
    /// caller can leave it eligible for a later announcement.</summary>
    private bool RaiseFound(ArtifactServerClient.ArtifactGrant grant)
    {
        if (string.IsNullOrWhiteSpace(grant.Key)) return false;
        // Keys outside the open room are never announced, and they also do not count as displayed.
        if (!TrophyRoomAvailability.IsInOpenRoom(grant.Key)) return false;
        // Dedupe: if we've already announced this artifact this session, skip - sync
        // callers can run more than once per session.
        var ord = ArtifactOrdinals.Of(grant.Key);
        if (ord >= 0)
        {
            lock (_gate)
            {
                // An artifact already announced this session returns true, so a catch-up
                // containing it gets acknowledged.
                if (_announcedOrdinals.Contains(ord)) return true; // already announced = counts as displayed
            }
        }
        var args = new ArtifactFoundEventArgs(
            grant.Key,
            ArmoryArtifactNames.For(grant.Key),
            (ArtifactTier)Math.Clamp(grant.Tier, 0, 4),
            ArmoryArtifactLore.For(grant.Key),
            grant.Cr,
            grant.Gs,
            grant.Xp);
        ArtifactFound?.Invoke(this, args);
        // Host sets Displayed=true if it actually showed the drop. Only mark as announced on
        // success, so a failed display doesn't swallow the award.
        if (ord >= 0 && args.Displayed)
        {
            lock (_gate)
            {
                _announcedOrdinals.Add(ord);
            }
        }
        return args.Displayed;
    }

    /// <summary>Log when the server's catalog fingerprint disagrees with ours. Bit masks are
    /// positional, so a mismatched order would show ownership under the wrong badge.</summary>
    private static void WarnOnCatalogMismatch(string serverFingerprint)
    {
        if (string.IsNullOrEmpty(serverFingerprint)) return;
        var mine = ArtifactOrdinals.Fingerprint();
        // The comparison ignores case. A mismatch is only logged and does not block applying the
        // state.
        if (string.Equals(mine, serverFingerprint, StringComparison.OrdinalIgnoreCase)) return;
        Debug.WriteLine($"[Artifacts] CATALOG ORDER MISMATCH -- client {mine} vs server {serverFingerprint}");
    }

    private static bool Bit(byte[] mask, int ordinal)
    {
        if (ordinal < 0) return false;
        // Example: ordinal 13 reads byte 1, bit 5 (mask 0x20). An ordinal beyond the mask's length
        // reads as unowned.
        int o = ordinal >> 3;
        return o < mask.Length && (mask[o] & (1 << (ordinal & 7))) != 0;
    }

    private static bool SameBytes(byte[] a, byte[] b)
    {
        // Arrays of different lengths count as different even if the extra bytes are zero, which
        // triggers a cache save.
        if (a.Length != b.Length) return false;
        for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
        return true;
    }

    private void EnsureLoaded()
    {
        // Called under _gate. Loading happens once, and the flag is set first so a failed load is
        // not retried.
        if (_loadedFromDisk) return;
        _loadedFromDisk = true;
        try
        {
            var path = CachePath;
            if (!File.Exists(path)) return;
            var enc = File.ReadAllText(path);
            if (string.IsNullOrWhiteSpace(enc)) return;
            var data = EncryptionService.DecryptString(enc);
            if (string.IsNullOrWhiteSpace(data)) return;
            // Data that is not valid Base64 throws, which falls through to an empty mask.
            _owned = Convert.FromBase64String(data);
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[Artifacts] cache load failed: {ex.Message}");
            _owned = Array.Empty<byte>();
        }
    }

    private static void SaveCache(byte[] mask)
    {
        try
        {
            var enc = EncryptionService.EncryptString(Convert.ToBase64String(mask));
            // This is a plain overwrite with no atomic write step, unlike the report store.
            File.WriteAllText(CachePath, enc);
        }
        catch (Exception ex) { Debug.WriteLine($"[Artifacts] cache save failed: {ex.Message}"); }
    }

    private static string CachePath =>
        Path.Combine(SettingsService.GetDataFolderPath(), CacheFileName);
}
