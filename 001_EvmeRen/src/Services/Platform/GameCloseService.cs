/*
 * Closes a running game in stages. TryBeginClose records an Operation and starts RunAsync on the
 * thread pool. RunAsync resolves the session's processes, posts close messages to their windows,
 * then polls every 250 ms. Each poll compares I/O and CPU against the previous poll to tell a game
 * still saving from an idle one, publishes the state through Progress, and then finishes,
 * force-kills or gives up after 600 seconds. _ops and each Operation's State, ForceRequested and
 * LastSecondsRemaining are shared with callers under _lock.
 */
using EvmeRen.Helpers;
using EvmeRen.Helpers.Win32;
using EvmeRen.Models.Platform;
using EvmeRen.Services.Data;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using Process = System.Diagnostics.Process;

namespace EvmeRen.Services.Platform
{
    public sealed class GameCloseService
    {
        private const int PollIntervalMs = 250;
        private const int GraceSeconds = 12;
        private const int IdleConfirmSeconds = 5;

        /// <summary>
        /// Used in place of IdleConfirmSeconds once any poll has shown disk activity, so a game
        /// that was saving must stay quiet three times as long before it counts as idle.
        /// </summary>
        private const int IdleConfirmSecondsAfterDiskWrite = 15;

        private const int HardCeilingSeconds = 600;

        private const long BusyIoBytesPerPoll = 32 * 1024;

        private const long BusyCpuTicksPerPoll = 50_000;

        private readonly GameSessionCoordinator _coordinator;

        private readonly object _lock = new();
        /// <summary>
        /// Holds one entry per game being closed, keyed by game id without regard to case. An
        /// entry's presence is what blocks a second close of the same game.
        /// </summary>
        private readonly Dictionary<string, Operation> _ops =
            new(StringComparer.OrdinalIgnoreCase);

        public event Action<GameCloseProgress>?                               Progress;
        public event Action<string, GameCloseOutcome, string?>?               Completed;

        public GameCloseService(GameSessionCoordinator coordinator)
        {
            _coordinator = coordinator ?? throw new ArgumentNullException(nameof(coordinator));
        }

        public GameCloseState GetState(string gameId)
        {
            if (string.IsNullOrEmpty(gameId)) return GameCloseState.NotClosing;
            lock (_lock) { return _ops.TryGetValue(gameId, out var op) ? op.State : GameCloseState.NotClosing; }
        }

        /// <summary>
        /// Returns false for an empty id, for a game with no live session, or for one already
        /// closing. The operation is registered under the lock before the first Progress event and
        /// before RunAsync starts, so a concurrent call for the same game fails.
        /// </summary>
        public bool TryBeginClose(string gameId, bool allowAutoForce)
        {
            if (string.IsNullOrEmpty(gameId)) return false;

            if (!_coordinator.TryGetLiveSession(gameId, out var sessionPids, out var displayName))
                return false;

            Operation op;
            lock (_lock)
            {
                if (_ops.ContainsKey(gameId)) return false;   
                op = new Operation
                {
                    GameId        = gameId,
                    DisplayName   = displayName,
                    SessionPids   = sessionPids,
                    AllowAutoForce = allowAutoForce,
                    State         = GameCloseState.Closing,
                    StartedUtc    = DateTime.UtcNow
                };
                _ops[gameId] = op;
            }

            // The first report carries the default countdown of GraceSeconds, 12.
            RaiseProgress(op);   

            _ = Task.Run(() => RunAsync(op));
            return true;
        }

        /// <summary>
        /// A manual force is accepted only while the operation is in NeedsForce. RunAsync picks up
        /// the flag on its next poll.
        /// </summary>
        public bool RequestForce(string gameId)
        {
            if (string.IsNullOrEmpty(gameId)) return false;
            lock (_lock)
            {
                if (!_ops.TryGetValue(gameId, out var op)) return false;
                if (op.State != GameCloseState.NeedsForce) return false;
                op.ForceRequested = true;
                return true;
            }
        }

        private async Task RunAsync(Operation op)
        {
            var outcome = GameCloseOutcome.Failed;
            try
            {
                // The baseline fixes the target set once. Later polls only check which of these
                // targets remain, so processes started after this point are never added.
                var baseline = ProcessLiveSet.Take();
                if (!baseline.Ok) { outcome = GameCloseOutcome.Failed; return; }

                op.Targets = GameCloseTargets.Resolve(baseline, op.SessionPids);
                if (op.Targets.Count == 0)
                {
                    outcome = GameCloseOutcome.NotRunning;   
                    return;
                }

                // Windows may not exist yet. The loop posts again as soon as any appear, as long
                // as nothing has been posted.
                TryPostClose(op);

                var previousAlive      = AlivePids(op, baseline);
                var previousAliveCount = previousAlive.Count;
                var prevActivity       = ProcessActivityProbe.Sample(previousAlive);
                int idlePolls = 0;
                bool sawDiskWrite = false;

                while (true)
                {
                    await Task.Delay(PollIntervalMs).ConfigureAwait(false);

                    var snapshot = ProcessLiveSet.Take();
                    // A failed snapshot skips the poll and restarts the idle count, since nothing
                    // was measured.
                    if (!snapshot.Ok) { idlePolls = 0; continue; }

                    var alive = AlivePids(op, snapshot);

                    if (alive.Count == 0) { outcome = GameCloseOutcome.ClosedGracefully; return; }

                    // If the coordinator no longer reports the game as running, the close also
                    // ends as graceful.
                    if (!_coordinator.IsGameRunning(op.GameId))
                    {
                        outcome = GameCloseOutcome.ClosedGracefully;
                        return;
                    }

                    var windows = GameWindowCloser.FindGameWindows(alive);
                    if (!op.Posted && windows.Count > 0) TryPostClose(op, windows);

                    var current    = ProcessActivityProbe.Sample(alive);
                    // Deltas are trusted only when the same number of targets was alive in both
                    // polls and both samples were complete. Otherwise the poll is neither busy nor
                    // idle, and the idle count restarts.
                    var comparable = alive.Count == previousAliveCount;
                    previousAliveCount = alive.Count;

                    var measurable = comparable && current.Complete && prevActivity.Complete;
                    var ioDelta    = current.IoBytes - prevActivity.IoBytes;
                    var cpuDelta   = current.CpuTicks - prevActivity.CpuTicks;

                    var diskMoved = measurable && ioDelta  > BusyIoBytesPerPoll;
                    var cpuMoved  = measurable && cpuDelta > BusyCpuTicksPerPoll;

                    var workingThisPoll = diskMoved || cpuMoved;
                    prevActivity = current;

                    if (diskMoved) sawDiskWrite = true;

                    idlePolls = measurable && !workingThisPoll ? idlePolls + 1 : 0;

                    // With 250 ms polls this needs 5000/250 = 20 quiet polls normally, or
                    // 15000/250 = 60 after any disk activity.
                    int idlePollsNeeded = (sawDiskWrite ? IdleConfirmSecondsAfterDiskWrite : IdleConfirmSeconds) * 1000 / PollIntervalMs;

                    var elapsed      = (DateTime.UtcNow - op.StartedUtc).TotalSeconds;
                    var graceElapsed = elapsed >= GraceSeconds;
                    var windowGone   = windows.Count == 0;

                    bool forceRequested;
                    lock (_lock) { forceRequested = op.ForceRequested; }

                    var idle       = idlePolls >= idlePollsNeeded;
                    // Inert means idle for the required run of polls, with either no windows left
                    // or every window hung.
                    var inert      = idle && (windowGone || GameWindowCloser.AllHung(windows));
                    var autoForce  = op.AllowAutoForce && graceElapsed && inert;

                    // A manual request forces at once. Auto-force also needs the platform to allow
                    // it, the grace period to have passed and the game to be inert.
                    if (forceRequested || autoForce)
                    {
                        SetState(op, GameCloseState.Forcing);
                        ForceKill(op);
                        outcome = GameCloseOutcome.ForceClosed;
                        return;
                    }

                    GameCloseState next;
                    // The order matters. A windowless game that is still busy shows ShuttingDown
                    // even after the grace period, so it is not offered for forcing while it may
                    // still be writing.
                    if (windowGone && workingThisPoll)  
                        next = GameCloseState.ShuttingDown;
                    else if (graceElapsed)
                        next = GameCloseState.NeedsForce;
                    else if (windowGone)
                        next = GameCloseState.ShuttingDown;
                    else
                        next = GameCloseState.Closing;

                    // This is the whole seconds left in the grace period, rounded up. At 3.2 s
                    // elapsed it is ceil(8.8) = 9.
                    int remaining = graceElapsed ? 0 : (int)Math.Ceiling(GraceSeconds - elapsed);

                    SetState(op, next, remaining);

                    // After 600 seconds without a close or a force, watching stops and the outcome
                    // is GaveUp. Nothing is killed.
                    if (elapsed >= HardCeilingSeconds) { outcome = GameCloseOutcome.GaveUp; return; }
                }
            }
            catch (Exception ex)
            {
                outcome = GameCloseOutcome.Failed;
                Log(op, "aborted on exception (suppressed): " + ex.Message);
                CrashLogger.Breadcrumb("GameCloseService.RunAsync (suppressed): " + ex.Message);
            }
            finally
            {
                // The entry is removed before the events fire, so a Completed handler can begin a
                // new close for the same game.
                lock (_lock) { _ops.Remove(op.GameId); }

                // A final NotClosing report clears any shown state. Handler exceptions are
                // swallowed so that both events are always attempted.
                try { Progress?.Invoke(new GameCloseProgress { GameId = op.GameId, State = GameCloseState.NotClosing, SecondsRemaining = 0 }); }
                catch { }

                try { Completed?.Invoke(op.GameId, outcome, op.DisplayName); }
                catch { }
            }
        }

        /// <summary>
        /// Passing in windows the loop already found avoids a second search. Posted is set only
        /// when at least one message was posted.
        /// </summary>
        private void TryPostClose(Operation op, List<nint>? known = null)
        {
            try
            {
                var windows = known ?? GameWindowCloser.FindGameWindows(op.Targets.Keys);
                if (windows.Count == 0) return;
                int posted = GameWindowCloser.PostClose(windows);
                if (posted > 0) op.Posted = true;
            }
            catch (Exception ex) { Log(op, "post failed (suppressed): " + ex.Message); }
        }

        private void ForceKill(Operation op)
        {
            try
            {
                // A fresh snapshot is taken so that a PID is killed only while it still matches
                // the process recorded by Resolve, rather than whatever now holds that number.
                var snapshot = ProcessLiveSet.Take();
                if (!snapshot.Ok) return;   

                foreach (var t in op.Targets)
                {
                    var pid             = t.Key;
                    var expectedProcess = t.Value;
                    if (!snapshot.IsSameProcess(pid, expectedProcess)) continue;   

                    try
                    {
                        using var p = Process.GetProcessById(pid);   
                        // The whole process tree is killed, children included. A process that
                        // exited in the meantime throws and is skipped.
                        p.Kill(entireProcessTree: true);
                    }
                    catch   
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                Log(op, "force failed (suppressed): " + ex.Message);   
            }
        }

        private static List<int> AlivePids(Operation op, ProcessLiveSet.Snapshot snapshot)
        {
            var alive = new List<int>();
            foreach (var t in op.Targets)
                if (snapshot.IsSameProcess(t.Key, t.Value)) alive.Add(t.Key);
            return alive;
        }

        /// <summary>
        /// Progress fires only when the state or the countdown changed. LastSecondsRemaining starts
        /// at -1, so the first call always reports.
        /// </summary>
        private void SetState(Operation op, GameCloseState state, int secondsRemaining = 0)
        {
            bool changed;
            lock (_lock)
            {
                changed = op.State != state || op.LastSecondsRemaining != secondsRemaining;
                op.State = state;
                op.LastSecondsRemaining = secondsRemaining;
            }
            if (changed) RaiseProgress(op, secondsRemaining);
        }

        private void RaiseProgress(Operation op, int secondsRemaining = GraceSeconds)
        {
            try
            {
                Progress?.Invoke(new GameCloseProgress
                {
                    GameId           = op.GameId,
                    State            = op.State,
                    SecondsRemaining = secondsRemaining
                });
            }
            catch { }
        }

        private static void Log(Operation op, string line)
            => DebugLog.WriteToDebugFiles(
                "game-close.txt",
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{op.DisplayName}|{op.GameId}] {line}{Environment.NewLine}");

        /// <summary>
        /// Per-close record. RunAsync alone fills Targets and Posted. State, LastSecondsRemaining
        /// and ForceRequested are also reached by callers, so they are guarded by _lock.
        /// </summary>
        private sealed class Operation
        {
            public string GameId = string.Empty;
            public string DisplayName = string.Empty;
            public int[] SessionPids = Array.Empty<int>();
            public bool AllowAutoForce;
            public GameCloseState State = GameCloseState.NotClosing;
            public DateTime StartedUtc;
            public bool Posted;
            public bool ForceRequested;
            public int LastSecondsRemaining = -1;
            /// <summary>
            /// Maps each PID to the process name captured by GameCloseTargets.Resolve, later used
            /// to recognise the same process.
            /// </summary>
            public Dictionary<int, string> Targets = new();
        }
    }
}
