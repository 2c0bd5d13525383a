using System;
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Win32;
using EvmeRen.Models.Playtime;
using EvmeRen.Services.Data;

namespace EvmeRen.Services.Core;

/// <summary>
/// Session-scoped orchestrator for GS Focus. Owns apply + restore + the
/// crash-guard sweep; subscribes to <see cref="GameSessionCoordinator"/> so
/// every "Playing" state in the app lifts the load together.
///
/// Invariants this file is responsible for:
///   1. Reversibility — every change is captured before it is made.
///   2. The game's process tree and our own process are untouchable.
///   3. Frozen PIDs are recorded before freezing; the next launch sweeps the
///      recorded list before doing anything, so a crash never leaves a
///      process frozen.
/// </summary>
public sealed class GsFocusService : IDisposable
{
    private readonly GameSessionCoordinator _coordinator;
    private readonly object _stateLock = new();
    /// <summary>
    /// Guarded by _stateLock. Restore reads and clears it under that lock, not only under _gate.
    /// </summary>
    private readonly System.Collections.Generic.HashSet<int> _frozenPids = new();
    private bool _initialized;
    private Guid? _capturedScheme;
    private GameDvrInterop.GameDvrState? _capturedDvr;
    /// <summary>
    /// _gate orders apply against restore. _stateLock protects only the captured fields. Lock order
    /// is always _gate then _stateLock, never the reverse.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Volatile because the coordinator's thread writes it and the thread-pool apply reads it.
    /// </summary>
    private volatile bool _sessionActive;
    /// <summary>
    /// Read and written only under _gate. Restore resets it to false so the next session can apply
    /// again.
    /// </summary>
    private bool _applied;

    /// <summary>Raised on the worker thread once a session's apply step has
    /// run, with the number of frozen apps and the memory released.</summary>
    public event Action<int /*frozen*/, long /*releasedMb*/>? Applied;
    public event Action? Restored;

    public GsFocusService(GameSessionCoordinator coordinator)
    {
        _coordinator = coordinator ?? throw new ArgumentNullException(nameof(coordinator));
    }

    public void Initialize()
    {
        // Makes a second call a no-op. Without it the handlers would be subscribed twice, and
        // apply and restore would run twice per session.
        if (_initialized) return;
        _initialized = true;

        // Harden the shipped defaults before anything reads a preference —
        // including this subscription's apply.
        try { GsFocusPreferences.HardenDestructiveDefaultsOnce(); } catch { }

        // Crash-guard sweep FIRST. If we exited uncleanly last time, the
        // last-known frozen PIDs are still frozen and would stay that way.
        SweepOrphansFromPreviousRun();

        // Subscribe only after the sweep, so a new session can't freeze processes while the
        // previous run's record is being read and cleared.
        _coordinator.SessionStarted += OnSessionStarted;
        _coordinator.SessionEnded += OnSessionEnded;
    }

    private void OnSessionStarted(GamePlaySession s)
    {
        if (s is null) return;
        // Set before apply is queued. ApplyCore re-checks it under the gate, so an end that lands
        // first wins.
        _sessionActive = true;
        // Fire-and-forget; ApplyAsync handles its own faults.
        _ = ApplyAsync(s.GameId);
    }

    private void OnSessionEnded(GamePlaySession s)
    {
        _sessionActive = false;
        // End ALWAYS restores regardless of whether apply finished; the
        // gate in ApplyCore/RestoreCore serialises the two so a late apply
        // can't persist a frozen process past the session.
        GsFocusToastGate.IsMuted = false;
        // Not awaited. RestoreAsync logs its own faults, and the gate orders it against any
        // pending apply.
        RestoreAsync();
    }

    public async Task ApplyAsync(string gameId)
    {
        // Defensive outer guard: this runs fire-and-forget, so a fault past
        // this point would otherwise be an unobserved exception.
        try
        {
            if (!GsFocusAccess.IsAvailable()) return;
            if (!GsFocusPreferences.Enabled) return; // kill switch — nothing touched

            // Runs on the thread pool because process enumeration and P/Invoke calls block.
            await Task.Run(() => ApplyCore(gameId)).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            try { CrashLogger.Breadcrumb("GsFocus ApplyAsync (suppressed): " + ex.Message); } catch { }
        }
    }

    private void ApplyCore(string gameId)
    {
        // One gate serialises apply↔restore. Re-check sessionActive the
        // instant we own the gate: if the session already ended, touch nothing.
        // _applied prevents apply running twice, and restore (which also takes
        // the gate) only ever sees fully-applied state.
        lock (_gate)
        {
            if (!_sessionActive) return;   // session already over — touch nothing
            if (_applied) return;          // apply already completed this cycle
            // Set before the work runs. If ApplyCoreLocked throws partway, a second apply still
            // won't re-run; restore undoes whatever was captured.
            _applied = true;
            ApplyCoreLocked(gameId);
        }
    }

    private void ApplyCoreLocked(string gameId)
    {
        int frozen = 0;
        long releasedMb = 0;

        // Snapshot taken once at apply time. Game children spawned later aren't in it.
        var gameTreePids = new System.Collections.Generic.HashSet<int>(_coordinator.LiveGamePids());

        // 1) Browsers first — closed as whole process trees; the released
        //    figure is the sum of the working sets of the processes ended.
        if (GsFocusPreferences.CloseBrowsers)
        {
            foreach (var bname in GsFocusBrowsers.All)
            {
                Process[] procs;
                try { procs = Process.GetProcessesByName(bname); }
                catch { continue; }
                foreach (var p in procs)
                {
                    try
                    {
                        int pid = p.Id;
                        // Checking our own PID matters because msedgewebview2 runs as its own
                        // process and must never be killed.
                        if (pid == Environment.ProcessId) continue;
                        // Never close a browser that is part of the game's own
                        // process tree, e.g. the player running a browser game.
                        if (gameTreePids.Contains(pid)) continue;
                        long wsMb = 0;
                        // Integer MB, truncating: 1,572,863 bytes counts as 1 MB. Sizes are read
                        // before Kill, while the process still exists.
                        try { wsMb = p.WorkingSet64 / (1024 * 1024); } catch { }
                        // Killing the whole tree also ends its child processes. Only the parent's
                        // working set is counted, so the released figure undercounts.
                        p.Kill(entireProcessTree: true);
                        releasedMb += wsMb;
                    }
                    catch { }
                    finally { try { p.Dispose(); } catch { } }
                }
            }
        }

        // 2) Freeze the player's effective apps for this game. Blocklisted,
        //    game-tree and own PIDs are skipped.
        if (GsFocusPreferences.FreezeApps)
        {
            foreach (var name in ResolveEffectiveSet(gameId))
            {
                Process[] procs;
                try { procs = Process.GetProcessesByName(name); }
                catch { continue; }
                foreach (var p in procs)
                {
                    try
                    {
                        int pid = p.Id;
                        // Blocklist is checked on the live ProcessName, so a custom name can never
                        // get past it.
                        if (GsFocusBlocklist.IsBlocked(p.ProcessName)) continue;
                        if (gameTreePids.Contains(pid)) continue;
                        if (pid == Environment.ProcessId) continue;
                        // A resolved app name can coincide with a browser; a
                        // browser is never frozen, only closed in step 1.
                        if (GsFocusBrowsers.IsBrowser(p.ProcessName)) continue;

                        long wsMb = 0;
                        try { wsMb = p.WorkingSet64 / (1024 * 1024); } catch { }

                        // Record BEFORE freezing so a crash at any point still
                        // leaves the PID for the next-launch sweep.
                        GsFocusPreferences.RecordFrozen(pid, p.ProcessName);

                        if (ProcessFreezeInterop.Freeze(pid))
                        {
                            lock (_stateLock)
                            {
                                _frozenPids.Add(pid);
                            }
                            frozen++;
                            // Memory is counted only for a successful freeze, so the recap never
                            // reports memory from a process that wasn't frozen.
                            releasedMb += wsMb;
                        }
                    }
                    catch { }
                    finally { try { p.Dispose(); } catch { } }
                }
            }
        }

        // 3) Power plan — capture the current scheme, then switch to
        //    High Performance.
        if (GsFocusPreferences.PowerPlan)
        {
            // When no scheme can be read, nothing is captured, nothing is switched, and restore
            // leaves the plan alone.
            Guid? cur = PowerPlanInterop.GetActiveScheme();
            if (cur is { } c)
            {
                lock (_stateLock) { _capturedScheme = c; }
                if (!PowerPlanInterop.SetActiveScheme(PowerPlanInterop.HighPerformance))
                {
                    // The plan may be hidden or missing; leave no dangling
                    // "captured but not actually changed" state behind.
                    lock (_stateLock) { _capturedScheme = null; }
                    // Breadcrumb only. Apply goes on to the toast and GameDVR steps.
                    try { CrashLogger.Breadcrumb("GsFocus: High Performance plan unavailable, power step skipped."); } catch { }
                }
            }
        }

        // 4) Toast policy.
        if (GsFocusPreferences.MuteToasts)
        {
            // Restore and session end both clear it, so a missed restore can't leave toasts muted
            // past the session.
            GsFocusToastGate.IsMuted = true;
        }

        // 5) GameDVR — capture then disable; restore puts it back.
        if (GsFocusPreferences.DisableGameDvr)
        {
            var dvrState = GameDvrInterop.Capture();
            // Disable only after a successful Capture, so restore always has a state to return to.
            if (dvrState is not null)
            {
                lock (_stateLock) { _capturedDvr = dvrState; }
                GameDvrInterop.Disable();
            }
        }

        // Raised even when nothing was frozen. The presenter decides whether to show a recap.
        try { Applied?.Invoke(frozen, releasedMb); } catch { }
    }

    public async Task RestoreAsync()
    {
        try { await Task.Run(RestoreCore).ConfigureAwait(false); }
        catch (Exception ex) { try { CrashLogger.Breadcrumb("GsFocus RestoreAsync (suppressed): " + ex.Message); } catch { } }
    }

    private void RestoreCore()
    {
        // _applied is reset only after restore finishes under the gate, so an apply can't slip in
        // halfway through.
        lock (_gate) { RestoreCoreLocked(); _applied = false; }
    }

    private void RestoreCoreLocked()
    {
        // Toast gate comes down first, no matter what happens below.
        GsFocusToastGate.IsMuted = false;

        var toThaw = new System.Collections.Generic.HashSet<int>();
        Guid? scheme;
        GameDvrInterop.GameDvrState? dvrState;

        // 1) Thaw everything we froze, plus anything the interop layer still
        //    tracks as frozen.
        lock (_stateLock)
        {
            foreach (int pid in _frozenPids) toThaw.Add(pid);
        }
        try
        {
            // Union with the interop's own list covers PIDs frozen but never added here, for
            // example when Freeze reported failure.
            foreach (int pid in ProcessFreezeInterop.FrozenPids()) toThaw.Add(pid);
        }
        catch { }
        foreach (int pid in toThaw)
        {
            try { ProcessFreezeInterop.Thaw(pid); } catch { }
        }
        // Cleared even if some thaws failed; the interop list is the second chance on the next
        // restore.
        lock (_stateLock) { _frozenPids.Clear(); }

        // 2) Power plan back to the captured scheme, if one was captured.
        lock (_stateLock) { scheme = _capturedScheme; _capturedScheme = null; }
        if (scheme is { } back)
        {
            try { PowerPlanInterop.SetActiveScheme(back); } catch { }
        }

        // 3) GameDVR back.
        lock (_stateLock) { dvrState = _capturedDvr; _capturedDvr = null; }
        if (dvrState is not null)
        {
            try { GameDvrInterop.Restore(dvrState); } catch { }
        }

        // 4) Crash-guard record cleared last.
        try { GsFocusPreferences.ClearFrozenRecord(); } catch { }

        try { Restored?.Invoke(); } catch { }
    }

    private void SweepOrphansFromPreviousRun()
    {
        try
        {
            var orphans = GsFocusPreferences.ReadFrozenRecord();
            // An empty record returns before clearing and logging, so a clean last run leaves no
            // breadcrumb.
            if (orphans.Length == 0) return;
            foreach (var (pid, name) in orphans)
            {
                try
                {
                    // Thaw only PIDs that still belong to a process with the
                    // same name we froze — the PID may have been reused.
                    string currentName;
                    using (var p = System.Diagnostics.Process.GetProcessById(pid))
                        currentName = p.ProcessName;
                    // Case-insensitive match on the name recorded at freeze time. A reused PID
                    // under another name is left alone but still dropped from the record.
                    if (!string.Equals(currentName, name, StringComparison.OrdinalIgnoreCase)) continue;
                    ProcessFreezeInterop.Thaw(pid);
                }
                catch { /* exited already, or access denied — nothing to do */ }
            }
            // Cleared even when some thaws threw. One failing PID doesn't keep the whole record
            // forever.
            GsFocusPreferences.ClearFrozenRecord();
            try { CrashLogger.Breadcrumb($"GsFocus: swept {orphans.Length} orphaned frozen process(es) from a previous run."); } catch { }
        }
        catch (Exception ex) { try { CrashLogger.Breadcrumb("GsFocus sweep (suppressed): " + ex.Message); } catch { } }
    }

    public void Dispose()
    {
        try
        {
            // Unsubscribe before restoring, so a session event can't start a new apply after the
            // final restore.
            _coordinator.SessionStarted -= OnSessionStarted;
            _coordinator.SessionEnded -= OnSessionEnded;
        }
        catch { }

        // Always restore on dispose, synchronously — never fire-and-forget
        // from Dispose. The crash-guard backstops the rest.
        try { RestoreCore(); } catch { }
    }

    // ---------------------------------------------------------------
    // Effective-set resolution
    // ---------------------------------------------------------------
    private static System.Collections.Generic.IEnumerable<string> ResolveEffectiveSet(string gameId)
    {
        // Catalog first — each catalog entry carries its own DefaultOn bit,
        // which the player can override per game.
        foreach (var entry in GsFocusCatalog.All)
        {
            // The catalog's DefaultOn is the base value; a per-game setting overrides it.
            if (GsFocusPreferences.IsAppEnabledForGame(gameId, entry.ProcessName, entry.DefaultOn))
                yield return entry.ProcessName;
        }
        // Custom apps the player added themselves default to enabled.
        foreach (var custom in GsFocusPreferences.CustomApps)
        {
            // Don't emit a process already covered by the catalog — keeping
            // the stream unique avoids counting a PID twice and reporting an
            // inflated freed-MB figure.
            if (GsFocusCatalog.Find(custom) is not null) continue;
            // Catalog names are skipped above, so a catalog app can't be frozen under the custom
            // default.
            if (GsFocusPreferences.IsAppEnabledForGame(gameId, custom, defaultOn: true))
                yield return custom;
        }
    }
}
