/*
 * Tracks live play sessions per game id and turns them into playtime, launch, economy and
 * achievement records. Three sources feed sessions: a session monitor and a process watcher attach
 * and detach process ids, and a retro launcher opens and closes emulator runs. A one-second timer
 * accrues wall time and active time for each session, picks a spotlight game, feeds whole-minute
 * deltas to EconomyHooks and ends sessions whose windows are gone. Every 60 s the time not yet
 * committed goes to the playtime and ROM services, and every 15 s the live counters are written to
 * a snapshot file. After a restart, a snapshot is either resumed by a matching process or recorded
 * as finished. All session state is shared under _lock; events and service calls run outside it,
 * and nothing ticks until Start is called.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Win32;
using EvmeRen.Models;
using EvmeRen.Models.Platform;
using EvmeRen.Models.Playtime;
using EvmeRen.Services.Career;
using EvmeRen.Services.Retro;
using EvmeRen.Services.Core;
using EvmeRen.Services.Economy;
using EvmeRen.Services.Platform;

namespace EvmeRen.Services.Data
{
    /// <summary>
    /// Public members may be called from any thread. Tick runs on a thread-pool thread raised by
    /// System.Timers.Timer, so every read or write of the session maps goes through _lock.
    /// </summary>
    public class GameSessionCoordinator
    {
        /// <summary>
        /// When both keyboard/mouse idle and controller idle reach 300 s, every session is marked
        /// idle and stops gaining active and challenge seconds.
        /// </summary>
        private const int IdleThresholdSeconds = 300;
        /// <summary>
        /// Cap on whole minutes fed to economy when a session ends. For example, 9 h of active time
        /// gives 540 minutes, clamped to 480.
        /// </summary>
        private const double MaxSessionMinutes = 8 * 60;
        /// <summary>
        /// Minimum gap between unforced commits of live deltas to the playtime and ROM services.
        /// </summary>
        private const int CommitThrottleSeconds = 60;
        /// <summary>
        /// An overlay focus claim counts as foreground for active-time tracking only during the
        /// first 10 minutes after it was set for a game.
        /// </summary>
        private const int OverlayForegroundMaxMinutes = 10;
        /// <summary>
        /// Number of consecutive ticks (about one second each) a closable session may show no
        /// visible top-level window before TickCore ends it.
        /// </summary>
        private const int ClosedWindowGraceTicks = 8;

        public const long MinMeaningfulSessionSeconds = 120L;

        /// <summary>
        /// How long TryGetTrackedActiveSeconds keeps answering for a game after its session was
        /// finalized.
        /// </summary>
        private static readonly TimeSpan LastFinalizedActiveTtl = TimeSpan.FromMinutes(5);

        /// <summary>
        /// Captured once when the type is initialized. ProcessStartedBeforeApp compares process
        /// start times against it.
        /// </summary>
        private static readonly DateTime _appStartUtc = ReadAppStartUtc();

        /// <summary>
        /// Fires about every second and drives Tick. It is started in Start and stopped in Stop.
        /// </summary>
        private readonly System.Timers.Timer _timer;

        private readonly object _lock = new();
        /// <summary>
        /// One ActiveSession per game id, compared case-insensitively. Several process ids attached
        /// under the same id share one session.
        /// </summary>
        private readonly Dictionary<string, ActiveSession> _sessions = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Holds at most one pid. It counts as having a visible window in the reaping check, and it
        /// is included in LiveGamePids.
        /// </summary>
        private readonly HashSet<int> _containerHostedPids = new();

        /// <summary>
        /// Replaced as a whole map by RefreshGameInfo under _lock, so readers see either the old
        /// map or the new one.
        /// </summary>
        private Dictionary<string, GameInfo> _gameInfo = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Game id of the session presented as now playing, or empty when no session is presented.
        /// </summary>
        private string _spotlightGameId = string.Empty;
        private string _overlayForegroundGameId = string.Empty;
        /// <summary>
        /// Time the overlay claim started for the current game. It is MinValue when no claim is
        /// held.
        /// </summary>
        private DateTime _overlayForegroundSinceUtc = DateTime.MinValue;

        /// <summary>
        /// Resolved from App.Services in Start. Each may be null, and the null! initialisers only
        /// quiet the compiler until then.
        /// </summary>
        private ModernGameSessionMonitor _monitor = null!;
        private ProcessWatcherService _watcher = null!;
        private IRetroLaunchService _retro = null!;
        private GamePlaytimeService _playtimeService = null!;
        private Func<IEnumerable<GameData>>? _gamesProvider;

        private bool _started;

        /// <summary>
        /// Set to 1 while a tick runs, so a timer callback that overlaps a running tick is dropped
        /// rather than queued.
        /// </summary>
        private int _tickGuard;

        /// <summary>
        /// Starts at MinValue so the first tick commits at once.
        /// </summary>
        private DateTime _lastCommitUtc = DateTime.MinValue;

        /// <summary>
        /// Active seconds and end time of the last finalized session per game, read by
        /// TryGetTrackedActiveSeconds within the TTL.
        /// </summary>
        private readonly Dictionary<string, (long activeSeconds, DateTime utc)> _lastFinalizedActive = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Starts at MinValue so the first tick writes a checkpoint.
        /// </summary>
        private DateTime _lastCheckpointUtc = DateTime.MinValue;
        private const int CheckpointThrottleSeconds = 15;

        /// <summary>
        /// Delay after startup before any snapshot that no process has resumed is recorded as a
        /// finished session.
        /// </summary>
        private const int SweepGraceSeconds = 90;

        /// <summary>
        /// A snapshot saved more than this many minutes ago can no longer be resumed and is swept
        /// instead.
        /// </summary>
        private const int ResumeMaxStaleMinutes = 10;

        /// <summary>
        /// Snapshots loaded from disk, keyed by game id. An entry leaves the map when it is resumed
        /// into a new session or swept.
        /// </summary>
        private readonly Dictionary<string, SessionSnapshot> _pendingResume = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// One-shot timer that runs SweepUnresumedSnapshots once the grace period has passed.
        /// </summary>
        private System.Threading.Timer? _sweepTimer;

        public string SpotlightGameId
        {
            get { lock (_lock) return _spotlightGameId; }
        }

        /// <summary>
        /// Moves a live session to a new key and keeps its counters. It does nothing when the old
        /// id is not tracked or the new id already has a session, so two sessions are never merged.
        /// The spotlight follows the move. _pendingResume and _lastFinalizedActive keep their old
        /// keys.
        /// </summary>
        public void ReKeyLiveSession(string oldId, string newId)
        {
            if (string.IsNullOrEmpty(oldId) || string.IsNullOrEmpty(newId)
                || string.Equals(oldId, newId, StringComparison.OrdinalIgnoreCase))
                return;
            try
            {
                lock (_lock)
                {
                    if (!_sessions.TryGetValue(oldId, out var session) || session is null) return;
                    if (_sessions.ContainsKey(newId)) return;
                    // GameId is updated before the re-insert so later snapshots, commits and
                    // Finalize use the new id.
                    session.GameId = newId;
                    _sessions[newId] = session;
                    _sessions.Remove(oldId);
                    if (string.Equals(_spotlightGameId, oldId, StringComparison.OrdinalIgnoreCase))
                        _spotlightGameId = newId;
                }
            }
            catch (Exception ex) { Helpers.CrashLogger.Breadcrumb($"GameSessionCoordinator.ReKeyLiveSession (suppressed): {ex.Message}"); }
        }

        /// <summary>
        /// Counts sessions that are not held pending foreground. The caller must hold _lock.
        /// </summary>
        private int PresentedSessionCount()
        {
            int n = 0;
            foreach (var s in _sessions.Values)
                if (!s.PendingForegroundStart) n++;
            return n;
        }

        public int RunningCount
        {
            get { lock (_lock) return PresentedSessionCount(); }
        }

        /// <summary>
        /// Builds the status text. For example, with three presented sessions and spotlight "A" the
        /// result is "A  +2 more". If the spotlight is missing or pending, the first presented
        /// session in dictionary order gives the name.
        /// </summary>
        public string SpotlightSummary
        {
            get
            {
                lock (_lock)
                {
                    int count = PresentedSessionCount();
                    if (count == 0) return string.Empty;
                    string name;
                    if (_sessions.TryGetValue(_spotlightGameId, out var spot) && !spot.PendingForegroundStart)
                        name = spot.DisplayName;
                    else
                    {
                        name = string.Empty;
                        foreach (var s in _sessions.Values)
                            if (!s.PendingForegroundStart) { name = s.DisplayName; break; }
                    }
                    int others = count - 1;
                    return others > 0 ? $"{name}  +{others} more" : name;
                }
            }
        }

        /// <summary>
        /// Raised outside _lock with a snapshot whose counters are zero, either from the thread
        /// that delivered the source event or from the timer thread for promoted sessions.
        /// </summary>
        public event Action<GamePlaySession>? SessionStarted;
        /// <summary>
        /// Raised outside _lock from Finalize with the final totals of the ended session.
        /// </summary>
        public event Action<GamePlaySession>? SessionEnded;

        /// <summary>
        /// Arguments are the game id and the new idle flag. It is raised only when a session's idle
        /// flag changes.
        /// </summary>
        public event Action<string, bool>? IdleStateChanged;

        /// <summary>
        /// Raised on every tick while any session exists, and also on starts, ends and drops.
        /// </summary>
        public event Action? NowPlayingChanged;

        public GameSessionCoordinator()
        {
            // Created stopped. Start begins ticking.
            _timer = new System.Timers.Timer(1000) { AutoReset = true };
            _timer.Elapsed += (_, _) => Tick();
        }

        /// <summary>
        /// The provider is enumerated at once and again on each attach to refresh library info.
        /// </summary>
        public void SetGamesProvider(Func<IEnumerable<GameData>> provider)
        {
            _gamesProvider = provider;
            RefreshGameInfo();
        }

        /// <summary>
        /// Guarded by _started so that a second call does nothing. Handlers are wired only for
        /// services that resolved.
        /// </summary>
        public void Start()
        {
            if (_started) return;
            _started = true;

            _monitor = App.Services.GetService<ModernGameSessionMonitor>()!;
            _watcher = App.Services.GetService<ProcessWatcherService>()!;
            _retro = App.Services.GetService<IRetroLaunchService>()!;
            _playtimeService = App.Services.GetService<GamePlaytimeService>()!;

            if (_monitor != null)
            {
                // The monitor's direct economy feeding is switched off. This class feeds
                // EconomyHooks itself from TickCore and Finalize.
                _monitor.FeedEconomyDirectly = false;
                _monitor.SessionStarted += OnMonitorStarted;
                _monitor.SessionEnded += OnMonitorEnded;
            }
            if (_watcher != null)
            {
                _watcher.ProcessStarted += OnWatcherStarted;
                _watcher.ProcessStopped += OnWatcherStopped;
            }
            if (_retro != null)
            {
                _retro.Launched += OnRetroLaunched;
                _retro.Exited += OnRetroExited;
            }

            RefreshGameInfo();
            // Loading runs in the background. A session attached before loading completes finds
            // _pendingResume empty and starts with fresh counters.
            InitPersistence();
            try { _timer.Start(); } catch { }

            WriteDiag($"coordinator started monitor={_monitor != null} watcher={_watcher != null} retro={_retro != null}");
        }

        /// <summary>
        /// _started is cleared first so a tick arriving later returns at once. Live sessions are
        /// not finalized: the forced commit and then the forced checkpoint leave their committed
        /// counters on disk for a later run to resume or sweep.
        /// </summary>
        public void Stop()
        {
            _started = false;
            try { CommitLiveSessions(force: true); } catch { }
            try { CheckpointSessions(force: true); } catch { }
            StopPersistence();
            try { _timer.Stop(); } catch { }

            if (_monitor != null)
            {
                _monitor.SessionStarted -= OnMonitorStarted;
                _monitor.SessionEnded -= OnMonitorEnded;
            }
            if (_watcher != null)
            {
                _watcher.ProcessStarted -= OnWatcherStarted;
                _watcher.ProcessStopped -= OnWatcherStopped;
            }
            if (_retro != null)
            {
                _retro.Launched -= OnRetroLaunched;
                _retro.Exited -= OnRetroExited;
            }
        }

        /// <summary>
        /// Whole seconds of wall time for a live session, or 0 if the game is not tracked.
        /// </summary>
        public long GetTotalSeconds(string gameId)
        {
            lock (_lock)
                return _sessions.TryGetValue(gameId, out var s) ? (long)s.TotalSeconds : 0;
        }

        public long GetActiveSeconds(string gameId)
        {
            lock (_lock)
                return _sessions.TryGetValue(gameId, out var s) ? (long)s.ActiveSeconds : 0;
        }

        /// <summary>
        /// Prefers the live session. It falls back to the last finalized value while that value is
        /// within the TTL. For example, a session that ended 3 minutes ago still answers, and one
        /// that ended 6 minutes ago returns false.
        /// </summary>
        public bool TryGetTrackedActiveSeconds(string gameId, out long activeSeconds)
        {
            activeSeconds = 0;
            if (string.IsNullOrEmpty(gameId)) return false;
            lock (_lock)
            {
                if (_sessions.TryGetValue(gameId, out var s)) { activeSeconds = (long)s.ActiveSeconds; return true; }
                if (_lastFinalizedActive.TryGetValue(gameId, out var fin) && (DateTime.UtcNow - fin.utc) <= LastFinalizedActiveTtl)
                { activeSeconds = fin.activeSeconds; return true; }
            }
            return false;
        }

        /// <summary>
        /// Seconds accrued since the last commit, clamped at zero. For example, total 130.7 and
        /// committed 60.2 give 130 − 60 = 70.
        /// </summary>
        public long GetUncommittedSeconds(string gameId)
        {
            lock (_lock)
            {
                if (_sessions.TryGetValue(gameId, out var s))
                {
                    var d = (long)s.TotalSeconds - (long)s.CommittedSeconds;
                    return d > 0 ? d : 0;
                }
                return 0;
            }
        }

        /// <summary>
        /// With an id, returns that session's total. With null or empty, sums every session,
        /// including those pending foreground, which gain no time while pending.
        /// </summary>
        public long GetLiveTotalSeconds(string? gameId)
        {
            lock (_lock)
            {
                if (!string.IsNullOrEmpty(gameId))
                    return _sessions.TryGetValue(gameId!, out var s) ? (long)s.TotalSeconds : 0;

                long total = 0;
                foreach (var s in _sessions.Values) total += (long)s.TotalSeconds;
                return total;
            }
        }

        public bool IsIdle(string gameId)
        {
            lock (_lock)
                return _sessions.TryGetValue(gameId, out var s) && s.IsIdle;
        }

        /// <summary>
        /// Only positive amounts are added. Earnings for an untracked game are dropped but still
        /// logged. The totals survive restarts through the checkpoint snapshot.
        /// </summary>
        public void AddSessionEarnings(string gameId, long cr, long gs, long xp)
        {
            if (string.IsNullOrEmpty(gameId)) return;
            bool found = false; long t1 = 0, t2 = 0, t3 = 0;
            lock (_lock)
            {
                if (_sessions.TryGetValue(gameId, out var s))
                {
                    if (cr > 0) s.EarnedCr += cr;
                    if (gs > 0) s.EarnedGs += gs;
                    if (xp > 0) s.EarnedXp += xp;
                    found = true; t1 = s.EarnedCr; t2 = s.EarnedGs; t3 = s.EarnedXp;
                }
            }
            WriteDiag($"add-earnings game={gameId} +cr={cr} +gs={gs} +xp={xp} found={found} total=cr{t1}/gs{t2}/xp{t3}");
        }

        public (long cr, long gs, long xp) GetSessionEarnings(string gameId)
        {
            lock (_lock)
                return _sessions.TryGetValue(gameId, out var s)
                    ? (s.EarnedCr, s.EarnedGs, s.EarnedXp)
                    : (0, 0, 0);
        }

        /// <summary>
        /// Takes the foreground context outside the lock. Foreground windows of this process are
        /// ignored. Pending sessions are not skipped here.
        /// </summary>
        public bool IsGameWindowForeground(out string gameId, out bool isRetro)
        {
            gameId = string.Empty;
            isRetro = false;

            var fg = ForegroundWindowMonitor.GetForegroundContext();

            int selfPid = 0;
            try { selfPid = Environment.ProcessId; } catch { }

            lock (_lock)
            {
                if (fg.Pid != 0 && fg.Pid != selfPid)
                {
                    foreach (var session in _sessions.Values)
                    {
                        if (fg.Matches(session.Pids, session.ExePath))
                        {
                            gameId = session.GameId;
                            isRetro = session.IsRetro;
                            return true;
                        }
                    }
                }

                // A retro spotlight session whose launcher run is still open counts as foreground
                // even when no window matches.
                if (!string.IsNullOrEmpty(_spotlightGameId)
                    && _sessions.TryGetValue(_spotlightGameId, out var spot)
                    && spot.IsRetro && spot.RetroOpen)
                {
                    gameId = spot.GameId;
                    isRetro = true;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Uses the IsForeground flag computed on the last tick rather than a fresh foreground
        /// query. Pending sessions never count.
        /// </summary>
        public bool IsAnyGameWindowForeground
        {
            get
            {
                lock (_lock)
                {
                    foreach (var s in _sessions.Values)
                    {
                        if (s.PendingForegroundStart) continue;
                        if (s.IsForeground) return true;
                    }
                    if (!string.IsNullOrEmpty(_spotlightGameId)
                        && _sessions.TryGetValue(_spotlightGameId, out var spot)
                        && spot.IsRetro && spot.RetroOpen)
                        return true;
                }
                return false;
            }
        }

        /// <summary>
        /// The same check as IsAnyGameWindowForeground, limited to sessions whose Platform equals
        /// the literal below, compared case-insensitively. Any exception yields false.
        /// </summary>
        public bool IsAnyRiotGameForeground
        {
            get
            {
                try
                {
                    lock (_lock)
                    {
                        foreach (var s in _sessions.Values)
                        {
                            if (s.PendingForegroundStart) continue;
                            if (!s.IsForeground) continue;
                            if (string.Equals(s.Platform, "Riot", StringComparison.OrdinalIgnoreCase))
                                return true;
                        }
                    }
                }
                catch { }
                return false;
            }
        }

        /// <summary>
        /// The start time is reset only when the claimed game changes. Repeated focus calls for the
        /// same game therefore do not extend the window: a claim made at t=0 and repeated at t=5
        /// min stops counting after t=10 min.
        /// </summary>
        public void SetOverlayForeground(string gameId, bool focused)
        {
            lock (_lock)
            {
                if (focused && !string.IsNullOrEmpty(gameId))
                {
                    if (!string.Equals(_overlayForegroundGameId, gameId, StringComparison.OrdinalIgnoreCase))
                    {
                        _overlayForegroundGameId = gameId;
                        _overlayForegroundSinceUtc = DateTime.UtcNow;
                    }
                }
                else
                {
                    _overlayForegroundGameId = string.Empty;
                    _overlayForegroundSinceUtc = DateTime.MinValue;
                }
            }
        }

        /// <summary>
        /// Deduplicated union of all session pids, including pending sessions, plus the
        /// container-hosted pid. It is returned as a new array.
        /// </summary>
        public int[] LiveGamePids()
        {
            lock (_lock)
            {
                var set = new HashSet<int>();
                foreach (var s in _sessions.Values)
                    foreach (var p in s.Pids)
                        set.Add(p);

                foreach (var p in _containerHostedPids)
                    set.Add(p);

                var arr = new int[set.Count];
                set.CopyTo(arr);
                return arr;
            }
        }

        /// <summary>
        /// Returns false for pending sessions and sessions without pids. The pid array is a copy.
        /// </summary>
        public bool TryGetLiveSession(string gameId, out int[] pids, out string displayName)
        {
            pids = Array.Empty<int>();
            displayName = string.Empty;
            if (string.IsNullOrEmpty(gameId)) return false;
            lock (_lock)
            {
                if (!_sessions.TryGetValue(gameId, out var s) || s == null) return false;
                if (s.PendingForegroundStart) return false;
                if (s.Pids.Count == 0) return false;
                var arr = new int[s.Pids.Count];
                s.Pids.CopyTo(arr);
                pids = arr;
                displayName = s.DisplayName ?? string.Empty;
                return true;
            }
        }

        /// <summary>
        /// Uses the same criteria as TryGetLiveSession: tracked, not pending, and at least one pid.
        /// </summary>
        public bool IsGameRunning(string gameId)
        {
            if (string.IsNullOrEmpty(gameId)) return false;
            lock (_lock)
            {
                return _sessions.TryGetValue(gameId, out var s)
                    && s != null
                    && !s.PendingForegroundStart
                    && s.Pids.Count > 0;
            }
        }

        /// <summary>
        /// Replaces any earlier pid, so only one container-hosted process is tracked at a time.
        /// Non-positive pids are ignored.
        /// </summary>
        public void SetContainerHostedGame(int pid)
        {
            if (pid <= 0) return;
            lock (_lock)
            {
                _containerHostedPids.Clear();
                _containerHostedPids.Add(pid);
            }
        }

        public void ClearContainerHostedGame()
        {
            lock (_lock)
            {
                _containerHostedPids.Clear();
            }
        }

        /// <summary>
        /// The monitor supplies a display name but no exe path. The watcher below supplies the exe
        /// path instead.
        /// </summary>
        private void OnMonitorStarted(string gameId, int pid, string name)
            => AttachPid(gameId, pid, name, string.Empty, isRetro: false);

        private void OnMonitorEnded(string gameId, int pid)
            => DetachPid(gameId, pid);

        private void OnWatcherStarted(ProcessWatchInfo info)
            => AttachPid(info.GameId, info.Pid, string.Empty, info.ExePath, isRetro: false);

        private void OnWatcherStopped(ProcessWatchInfo info)
            => DetachPid(info.GameId, info.Pid);

        /// <summary>
        /// The session key is "retro:" plus GameId, or plus the title when GameId is blank, so the
        /// exit handler must build the same key. For example, a blank GameId with title "X" gives
        /// "retro:X".
        /// </summary>
        private void OnRetroLaunched(object? sender, RetroLaunchEventArgs e)
        {
            var gameId = $"retro:{(string.IsNullOrWhiteSpace(e.GameId) ? e.GameTitle : e.GameId)}";
            AttachRetro(gameId, e.GameTitle, e.PlatformId, e.Pid, e.ExecutablePath);
        }

        private void OnRetroExited(object? sender, RetroExitEventArgs e)
        {
            var gameId = $"retro:{(string.IsNullOrWhiteSpace(e.GameId) ? e.GameTitle : e.GameId)}";
            DetachRetro(gameId);
        }

        /// <summary>
        /// Library info and the predates-app check are computed before taking the lock because both
        /// can be slow. A new packaged session is held pending until its window reaches the
        /// foreground. Any other new session starts at once. A later pid for an existing session is
        /// only added to its set.
        /// </summary>
        private void AttachPid(string gameId, int pid, string name, string exePath, bool isRetro)
        {
            if (string.IsNullOrEmpty(gameId)) return;

            RefreshGameInfo();
            bool predatesApp = !isRetro && ProcessStartedBeforeApp(pid);

            GamePlaySession start = null!;
            lock (_lock)
            {
                if (!_sessions.TryGetValue(gameId, out var s))
                {
                    s = NewSession(gameId, name, exePath, isRetro, pid);

                    s.WasAlreadyRunningAtAttach = predatesApp;

                    _sessions[gameId] = s;

                    string procPfn = string.Empty;
                    // Looking up the process package family may throw. That case is treated as
                    // having no family.
                    try { if (pid > 0) procPfn = ProcessPackageFamily.Get(pid); } catch { }
                    // System component families are discarded so that a helper process does not
                    // make an ordinary game count as packaged.
                    if (!string.IsNullOrEmpty(procPfn) && XboxRelatedPackages.IsSystemComponentPackageFamily(procPfn)) procPfn = string.Empty;
                    bool packaged = IsPackagedGameId(gameId) || !string.IsNullOrEmpty(procPfn);

                    // The family taken from the process is preferred. Otherwise it is parsed from
                    // a packaged game id, or left empty.
                    s.PackageFamilyName = !string.IsNullOrEmpty(procPfn) ? procPfn : PackagedPfnOf(gameId);

                    if (packaged)
                    {
                        s.PendingForegroundStart = true;
                        WriteDiag($"packaged-pending game={gameId} pid={pid} procPfn='{procPfn}' (held until foreground)");
                    }
                    else
                    {
                        start = StartSnapshot(s);
                    }
                }
                // Pids is a set, so attaching the same pid twice changes nothing.
                s.Pids.Add(pid);
                // An exe path is filled in only while the session has none.
                if (string.IsNullOrEmpty(s.ExePath) && !string.IsNullOrEmpty(exePath)) s.ExePath = exePath;
            }

            if (start != null) RaiseStart(start);
        }

        /// <summary>
        /// The session ends when its last pid leaves and no retro run holds it open. Finalize runs
        /// outside the lock after the session is removed. Removing an unknown pid does nothing.
        /// </summary>
        private void DetachPid(string gameId, int pid)
        {
            if (string.IsNullOrEmpty(gameId)) return;

            ActiveSession? ended = null;
            lock (_lock)
            {
                if (!_sessions.TryGetValue(gameId, out var s)) return;
                s.Pids.Remove(pid);
                if (s.Pids.Count == 0 && !s.RetroOpen)
                {
                    _sessions.Remove(gameId);
                    ended = s;
                    ClearOrRepointSpotlight(gameId);
                }
            }
            if (ended != null) Finalize(ended);
        }

        /// <summary>
        /// Retro sessions are never held pending. RetroOpen keeps them alive even with no pids, and
        /// passing pid 0 to NewSession lets any fresh retro snapshot resume.
        /// </summary>
        private void AttachRetro(string gameId, string name, string platform, int emulatorPid = 0, string emulatorExePath = "")
        {
            if (string.IsNullOrEmpty(gameId)) return;

            RefreshGameInfo();

            GamePlaySession start = null!;
            lock (_lock)
            {
                if (!_sessions.TryGetValue(gameId, out var s))
                {
                    s = NewSession(gameId, name, emulatorExePath, isRetro: true, triggeringPid: 0);
                    // Replaces the "Retro" default that NewSession sets for retro sessions.
                    s.Platform = string.IsNullOrEmpty(platform) ? "Retro" : platform;
                    _sessions[gameId] = s;
                    start = StartSnapshot(s);
                }
                s.RetroOpen = true;

                if (string.IsNullOrEmpty(s.ExePath) && !string.IsNullOrEmpty(emulatorExePath)) s.ExePath = emulatorExePath;
                if (emulatorPid > 0)
                {
                    s.Pids.Add(emulatorPid);
                    // Remembered so that DetachRetro removes only the emulator's pid and keeps
                    // others.
                    s.RetroEmulatorPid = emulatorPid;
                }
            }

            if (start != null) RaiseStart(start);
        }

        /// <summary>
        /// Clears RetroOpen and drops the emulator pid. The session ends only when no other pid
        /// remains attached.
        /// </summary>
        private void DetachRetro(string gameId)
        {
            if (string.IsNullOrEmpty(gameId)) return;

            ActiveSession? ended = null;
            lock (_lock)
            {
                if (!_sessions.TryGetValue(gameId, out var s)) return;
                s.RetroOpen = false;
                if (s.RetroEmulatorPid > 0)
                {
                    s.Pids.Remove(s.RetroEmulatorPid);
                    s.RetroEmulatorPid = 0;
                }
                if (s.Pids.Count == 0)
                {
                    _sessions.Remove(gameId);
                    ended = s;
                    ClearOrRepointSpotlight(gameId);
                }
            }
            if (ended != null) Finalize(ended);
        }

        /// <summary>
        /// Acts only when the removed id was the spotlight, then moves it to the first presented
        /// session, or to empty. The caller holds _lock.
        /// </summary>
        private void ClearOrRepointSpotlight(string removedGameId)
        {
            if (!string.Equals(_spotlightGameId, removedGameId, StringComparison.OrdinalIgnoreCase)) return;
            _spotlightGameId = string.Empty;
            foreach (var s in _sessions.Values)
                if (!s.PendingForegroundStart) { _spotlightGameId = s.GameId; break; }
        }

        /// <summary>
        /// When the id is not in the library map, info is a default struct with null strings, which
        /// the ?? fallbacks cover. An explicit name or exe path wins over library info. The caller
        /// must hold _lock because resuming edits _pendingResume.
        /// </summary>
        private ActiveSession NewSession(string gameId, string name, string exePath, bool isRetro, int triggeringPid)
        {
            _gameInfo.TryGetValue(gameId, out var info);
            var now = DateTime.UtcNow;
            var session = new ActiveSession
            {
                Id = Guid.NewGuid().ToString(),
                GameId = gameId,
                DisplayName = string.IsNullOrEmpty(name) ? (info.Name ?? string.Empty) : name,
                LibraryId = info.LibraryId ?? string.Empty,
                ExePath = string.IsNullOrEmpty(exePath) ? (info.ExePath ?? string.Empty) : exePath,
                Platform = isRetro ? "Retro" : (info.Platform ?? string.Empty),
                IsRetro = isRetro,
                StartedUtc = now,
                LastTickUtc = now
            };

            // May overwrite the counters and StartedUtc from a matching snapshot.
            TryResumeInto(session, gameId, triggeringPid);
            return session;
        }

        /// <summary>
        /// Ticks before Start or after Stop do nothing. Exceptions from TickCore are swallowed so
        /// the timer keeps firing, and the guard is always released in finally.
        /// </summary>
        private void Tick()
        {
            if (!_started) return;

            if (Interlocked.Exchange(ref _tickGuard, 1) == 1) return;
            try
            {
                try { TickCore(); }
                catch { }
            }
            finally { Interlocked.Exchange(ref _tickGuard, 0); }
        }

        /// <summary>
        /// Sensors and the foreground context are read outside the lock. The main pass then accrues
        /// time under the lock, and events and service calls run after the lock is released.
        /// </summary>
        private void TickCore()
        {
            lock (_lock) { if (_sessions.Count == 0) return; }

            int hid = InputIdleMonitor.GetIdleSeconds();
            int xi = ControllerActivityMonitor.GetIdleSeconds();
            // Activity on either input kind resets idleness. For example, 400 s of keyboard idle
            // and 20 s of controller idle give 20, which is not idle.
            int globalIdle = Math.Min(hid, xi);

            var fg = ForegroundWindowMonitor.GetForegroundContext();
            bool globalIsIdle = globalIdle >= IdleThresholdSeconds;

            var toggled = new List<(string gameId, bool isIdle)>();
            var overCount = new List<(string gameId, string name, int delta)>();
            var challengeOverCount = new List<(string gameId, int delta)>();
            int runningAfter;
            bool spotlightChanged;
            var gated = new List<GamePlaySession>();
            var windowReaped = new List<ActiveSession>();
            HashSet<int>? topWindowPids = null;

            lock (_lock)
            {
                var now = DateTime.UtcNow;
                string newSpotlight = string.Empty;

                foreach (var s in _sessions.Values)
                {
                    // Elapsed time comes from the wall clock since the last tick, clamped at zero
                    // if the clock steps back. A stalled timer yields one large step rather than
                    // losing time.
                    double elapsed = (now - s.LastTickUtc).TotalSeconds;
                    if (elapsed < 0) elapsed = 0;
                    s.LastTickUtc = now;

                    s.IsForeground = fg.Matches(s.Pids, s.ExePath);

                    // A pending session is promoted only when the foreground window's package
                    // family is in the expected family's group and the foreground also matches the
                    // session's pids or exe path.
                    if (s.PendingForegroundStart)
                    {
                        string expectedPfn = !string.IsNullOrEmpty(s.PackageFamilyName)
                            ? s.PackageFamilyName
                            : PackagedPfnOf(s.GameId);
                        string foregroundPfn = fg.ForegroundWindowPfn;

                        bool pfnMatch = !string.IsNullOrEmpty(expectedPfn)
                            && !string.IsNullOrEmpty(foregroundPfn)
                            && !XboxRelatedPackages.IsSystemComponentPackageFamily(expectedPfn)
                            && XboxRelatedPackages.GetGroup(expectedPfn).Any(p =>
                                   string.Equals(p, foregroundPfn, StringComparison.OrdinalIgnoreCase));
                        bool pidMatch = fg.Matches(s.Pids, s.ExePath);
                        bool windowOk = pfnMatch && pidMatch;

                        s.IsForeground = windowOk;

                        if (windowOk)
                        {
                            s.PendingForegroundStart = false;

                            // A session that brought time from a snapshot keeps its StartedUtc.
                            // Otherwise the start becomes the promotion moment.
                            if (s.TotalSeconds <= 0) s.StartedUtc = now;
                            s.LastElapsed = 0;
                            s.IsIdle = globalIsIdle;
                            newSpotlight = s.GameId;

                            gated.Add(StartSnapshot(s));
                            WriteDiag($"packaged-promoted game={s.GameId} (foreground -> now playing) fgWindowPfn='{foregroundPfn}' pidMatch={pidMatch}");
                            // A promoted session gains no time on its promotion tick and skips the
                            // window check until the next tick.
                            continue;
                        }

                        // While pending, LastElapsed stays 0, so the second pass below adds no
                        // active or challenge time.
                        s.LastElapsed = 0;
                        if (!string.IsNullOrEmpty(fg.ForegroundWindowPfn))
                            WriteDiag($"packaged-held game={s.GameId} expectedPfn='{expectedPfn}' fgWindowPfn='{fg.ForegroundWindowPfn}' pfnMatch={pfnMatch} pidMatch={pidMatch} (dormant)");
                        continue;
                    }

                    s.LastElapsed = elapsed;
                    s.TotalSeconds += elapsed;
                    // If several sessions are foreground, the last one in dictionary order becomes
                    // the spotlight.
                    if (s.IsForeground) newSpotlight = s.GameId;

                    // Idleness is global, so all sessions toggle together.
                    bool nowIdle = globalIsIdle;
                    if (nowIdle != s.IsIdle)
                    {
                        s.IsIdle = nowIdle;
                        toggled.Add((s.GameId, nowIdle));
                    }

                    // The visible-window pid set is fetched at most once per tick, and only when
                    // some session reaches this check.
                    if (topWindowPids == null)
                        topWindowPids = ForegroundWindowMonitor.GetPidsWithVisibleTopLevelWindow();
                    bool hasOwnWindow = false;
                    foreach (var pid in s.Pids)
                        if (topWindowPids.Contains(pid) || _containerHostedPids.Contains(pid))
                        {
                            hasOwnWindow = true;
                            break;
                        }

                    if (hasOwnWindow)
                    {
                        s.WindowlessTicks = 0;
                        s.HasHadWindow = true;
                    }
                    else
                    {

                        // Only sessions that have shown a window, were resumed or predate this app
                        // can be reaped. A session that never had a window keeps running until its
                        // pids detach. For example, after 8 windowless ticks in a row the session
                        // ends.
                        bool closable = s.HasHadWindow || s.Resumed || s.WasAlreadyRunningAtAttach;
                        if (closable)
                        {
                            s.WindowlessTicks++;
                            if (s.WindowlessTicks >= ClosedWindowGraceTicks)
                                windowReaped.Add(s);
                        }

                    }
                }

                // Removal happens after the loop because the dictionary cannot change while it is
                // being enumerated.
                foreach (var r in windowReaped)
                {
                    _sessions.Remove(r.GameId);
                    WriteDiag($"window-closed game={r.GameId} (game window gone {r.WindowlessTicks}s; background process still alive) -> ending now-playing");
                }

                // With no foreground game, the previous spotlight stays if it is still presented.
                // Otherwise the first presented session is chosen.
                if (string.IsNullOrEmpty(newSpotlight))
                {

                    if (!string.IsNullOrEmpty(_spotlightGameId)
                        && _sessions.TryGetValue(_spotlightGameId, out var prevSpot)
                        && !prevSpot.PendingForegroundStart)
                        newSpotlight = _spotlightGameId;
                    else
                        foreach (var s in _sessions.Values)
                            if (!s.PendingForegroundStart) { newSpotlight = s.GameId; break; }
                }

                // This second pass uses the spotlight decided this tick, so challenge time goes
                // only to that game.
                foreach (var s in _sessions.Values)
                {

                    bool overlayOwns = !string.IsNullOrEmpty(_overlayForegroundGameId)
                        && string.Equals(s.GameId, _overlayForegroundGameId, StringComparison.OrdinalIgnoreCase)
                        && (now - _overlayForegroundSinceUtc).TotalMinutes <= OverlayForegroundMaxMinutes;
                    bool foregroundForTracking = s.IsForeground || overlayOwns;

                    // Active time needs no global idleness plus either window foreground or a
                    // fresh overlay claim. It uses LastElapsed, which is 0 for pending and
                    // just-promoted sessions.
                    if (!globalIsIdle && foregroundForTracking)
                        s.ActiveSeconds += s.LastElapsed;

                    // Whole minutes are fed once. For example, 185 active seconds give 3 minutes;
                    // if 2 were already fed, a delta of 1 is queued and the fed count becomes 3.
                    // Fed counts are saved in snapshots, so a resumed session does not feed them
                    // again.
                    int activeMin = (int)(s.ActiveSeconds / 60.0);
                    if (activeMin > s.FedActiveMinutes)
                    {
                        overCount.Add((s.GameId, s.DisplayName ?? string.Empty, activeMin - s.FedActiveMinutes));
                        s.FedActiveMinutes = activeMin;
                    }

                    // Challenge time accrues for the spotlight game whenever input is not idle,
                    // even without window focus.
                    if (!globalIsIdle && string.Equals(s.GameId, newSpotlight, StringComparison.OrdinalIgnoreCase))
                        s.ChallengeSeconds += s.LastElapsed;

                    int chalMin = (int)(s.ChallengeSeconds / 60.0);
                    if (chalMin > s.FedChallengeMinutes)
                    {
                        challengeOverCount.Add((s.GameId, chalMin - s.FedChallengeMinutes));
                        s.FedChallengeMinutes = chalMin;
                    }
                }

                spotlightChanged = !string.Equals(newSpotlight, _spotlightGameId, StringComparison.OrdinalIgnoreCase);
                _spotlightGameId = newSpotlight;
                // Counts every session, including pending ones, so NowPlayingChanged keeps firing
                // while any session exists.
                runningAfter = _sessions.Count;
            }

            // Economy, idle and start notifications run after the lock is released, in this order,
            // and before reaped sessions are finalized.
            foreach (var (gid, name, delta) in overCount)
                EconomyHooks.AccumulateActivePlaytimeMinutes(gid, delta, name);
            foreach (var (gid, delta) in challengeOverCount)
                EconomyHooks.AccumulateChallengePlaytimeMinutes(gid, delta);

            foreach (var (gid, idle) in toggled)
                IdleStateChanged?.Invoke(gid, idle);

            foreach (var start in gated)
                RaiseStart(start);

            foreach (var r in windowReaped)
                Finalize(r);

            // Pids of reaped non-retro sessions are passed to the watcher. Errors from that call
            // are ignored.
            if (windowReaped.Count > 0 && _watcher != null)
            {
                var pidsToStopWatching = new List<int>();
                foreach (var r in windowReaped)
                {
                    if (r.IsRetro) continue;
                    pidsToStopWatching.AddRange(r.Pids);
                }
                if (pidsToStopWatching.Count > 0)
                {
                    try { _watcher.NotifyCoordinatorReaped(pidsToStopWatching); } catch { }
                }
            }

            if (runningAfter > 0 || spotlightChanged || toggled.Count > 0 || gated.Count > 0 || windowReaped.Count > 0)
                NowPlayingChanged?.Invoke();

            // Both calls are throttled internally, so most ticks return from them without work.
            CommitLiveSessions();

            CheckpointSessions();
        }

        /// <summary>
        /// Called outside _lock after the session has left _sessions. A session still pending is
        /// dropped with no record. Otherwise the record goes to the ROM service for retro games or
        /// to the playtime service for others. Economy then gets full active minutes plus any
        /// active minutes the ticks have not yet fed. A forced checkpoint finally removes the
        /// session from the snapshot file.
        /// </summary>
        private void Finalize(ActiveSession session)
        {
            if (session.PendingForegroundStart)
            {

                WriteDiag($"packaged-dropped game={session.GameId} (background process ended, never foregrounded)");
                try { NowPlayingChanged?.Invoke(); } catch { }
                return;
            }

            var play = new GamePlaySession
            {
                Id = session.Id,
                GameId = session.GameId,
                StartedUtc = session.StartedUtc,
                EndedUtc = DateTime.UtcNow,
                TotalSeconds = (long)session.TotalSeconds,
                ActiveSeconds = (long)session.ActiveSeconds,
                ExePath = session.ExePath,
                Platform = session.Platform
            };

            // Lets TryGetTrackedActiveSeconds answer for this game for a few minutes after it
            // ends.
            lock (_lock) _lastFinalizedActive[session.GameId] = ((long)session.ActiveSeconds, DateTime.UtcNow);

            if (session.IsRetro)
            {
                FinalizeRetro(session);
            }
            else
            {

                // Only the part not yet committed by CommitLiveSessions is passed on. For example,
                // total 3725 and committed 3660 give a tail of 65 s.
                long aggregateTailTotal = (long)session.TotalSeconds - (long)session.CommittedSeconds;
                long aggregateTailActive = (long)session.ActiveSeconds - (long)session.CommittedActiveSeconds;
                var playtime = _playtimeService;
                // Runs without being awaited. Its exceptions are swallowed inside the helper.
                if (playtime != null)
                    _ = PersistAndCheckAchievementsAsync(playtime, play, session, aggregateTailTotal, aggregateTailActive);
            }

            if (!session.IsRetro)
            {
                int wholeMinutes = (int)(play.ActiveSeconds / 60);
                // Integer minutes are compared against the double cap. For example, 540 minutes is
                // clamped to 480.
                if (wholeMinutes > MaxSessionMinutes) wholeMinutes = (int)MaxSessionMinutes;
                if (wholeMinutes >= 1)
                    EconomyHooks.AccumulatePlaytimeMinutes(session.GameId, wholeMinutes, session.DisplayName);

                int totalActiveMinutes = (int)(play.ActiveSeconds / 60);
                if (totalActiveMinutes > MaxSessionMinutes) totalActiveMinutes = (int)MaxSessionMinutes;
                // For example, 7260 active seconds give 121 minutes; with 120 already fed by
                // ticks, 1 is added.
                int activeRemainder = totalActiveMinutes - session.FedActiveMinutes;
                if (activeRemainder >= 1)
                    EconomyHooks.AccumulateActivePlaytimeMinutes(session.GameId, activeRemainder, session.DisplayName);
            }

            WriteDiag($"SessionEnded game={session.GameId} total={play.TotalSeconds}s active={play.ActiveSeconds}s retro={session.IsRetro} platform={session.Platform}");
            SessionEnded?.Invoke(play);
            NowPlayingChanged?.Invoke();

            CheckpointSessions(force: true);
        }

        /// <summary>
        /// Appends the completed session first so the record read afterwards includes it. Lifetime
        /// minutes come from the record, or from this session when there is no record, using
        /// integer division: 7199 s gives 119 minutes. Any failure is swallowed because no caller
        /// awaits this task.
        /// </summary>
        private static async Task PersistAndCheckAchievementsAsync(
            GamePlaytimeService ps, GamePlaySession play, ActiveSession session,
            long aggregateTailTotal, long aggregateTailActive)
        {
            try
            {
                await ps.AppendCompletedSessionAsync(play, aggregateTailTotal, aggregateTailActive);

                var engine = App.Services?.GetService<AchievementEngine>();
                if (engine is not null)
                {
                    var rec = ps.GetRecord(session.GameId);
                    long lifetimeMin = (rec?.TotalSeconds ?? play.TotalSeconds) / 60L;
                    int launchCount = rec?.LaunchCount ?? 0;
                    await engine.CheckPlaytimeAchievementsAsync(
                        session.GameId, lifetimeMin, launchCount, play.ActiveSeconds,
                        session.StartedUtc.ToLocalTime());
                }
            }
            catch { }
        }

        /// <summary>
        /// Passes the ROM service the minutes not yet committed live, clamped at zero, plus the
        /// whole session length. The returned task is not awaited. An id without a ROM part ends
        /// with no record.
        /// </summary>
        private void FinalizeRetro(ActiveSession session)
        {
            try
            {
                var romId = StripRetroPrefix(session.GameId);
                if (string.IsNullOrEmpty(romId)) return;

                double tailMinutes = (session.TotalSeconds - session.CommittedSeconds) / 60.0;
                if (tailMinutes < 0) tailMinutes = 0;
                double sessionMinutes = session.TotalSeconds / 60.0;

                var rom = App.Services?.GetService<EvmeRen.Services.Retro.IRomLibraryService>();
                if (rom != null)
                    rom.RecordPlayAsync(romId, tailMinutes, DateTime.UtcNow, sessionMinutes);

                WriteDiag($"retro-finalize rom={romId} tailMin={tailMinutes:F2} sessionMin={sessionMinutes:F2} (PlayCount+1)");
            }
            catch { }
        }

        /// <summary>
        /// Falls back to the current time when the start time cannot be read.
        /// </summary>
        private static DateTime ReadAppStartUtc()
        {
            try { return Process.GetCurrentProcess().StartTime.ToUniversalTime(); }
            catch { return DateTime.UtcNow; }
        }

        /// <summary>
        /// Returns false for non-positive pids and whenever the process cannot be opened or its
        /// start time read, so such processes count as started after this app.
        /// </summary>
        private static bool ProcessStartedBeforeApp(int pid)
        {
            if (pid <= 0) return false;
            try
            {
                using var p = Process.GetProcessById(pid);
                return p.StartTime.ToUniversalTime() < _appStartUtc;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A packaged game is recognised only by this id prefix, compared case-insensitively.
        /// </summary>
        private static bool IsPackagedGameId(string? gameId)
            => !string.IsNullOrEmpty(gameId) && gameId.StartsWith("xbox:", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Returns the trimmed text after the packaged-id prefix, or empty for other ids.
        /// </summary>
        private static string PackagedPfnOf(string? gameId)
            => !string.IsNullOrEmpty(gameId) && gameId.StartsWith("xbox:", StringComparison.OrdinalIgnoreCase)
                ? gameId.Substring("xbox:".Length).Trim()
                : string.Empty;

        /// <summary>
        /// Ids without the retro prefix come back unchanged.
        /// </summary>
        private static string StripRetroPrefix(string? gameId)
            => string.IsNullOrEmpty(gameId) ? string.Empty
               : gameId!.StartsWith("retro:", StringComparison.OrdinalIgnoreCase) ? gameId["retro:".Length..]
               : gameId!;

        /// <summary>
        /// The prior launch count is read before this launch is recorded, so it excludes the
        /// current start. A start resumed from a snapshot is not counted as a new launch.
        /// </summary>
        private void RaiseStart(GamePlaySession start)
        {
            start.PriorLaunchCount = ReadPriorLaunchCount(start.GameId);

            WriteDiag($"SessionStarted game={start.GameId} platform={start.Platform} exe={start.ExePath}");
            SessionStarted?.Invoke(start);
            NowPlayingChanged?.Invoke();

            if (!start.ResumedStart)
                RecordLaunchForStart(start);
        }

        /// <summary>
        /// Retro games read the ROM play count through the resolver. Other games read the playtime
        /// record. A missing record or an error yields 0.
        /// </summary>
        private int ReadPriorLaunchCount(string gameId)
        {
            if (string.IsNullOrEmpty(gameId)) return 0;
            try
            {
                if (IsRetroGameId(gameId))
                {
                    var rom = SessionDisplayResolver.ResolveRetroGame(gameId);
                    return rom?.PlayCount ?? 0;
                }
                return _playtimeService?.GetRecord(gameId)?.LaunchCount ?? 0;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Counts the launch in the source-specific store, then in the career recorder. The library
        /// id and display name fall back to the game id. Errors are swallowed.
        /// </summary>
        private void RecordLaunchForStart(GamePlaySession start)
        {
            try
            {

                bool isRetro = IsRetroGameId(start.GameId);
                if (isRetro)
                {
                    var romId = StripRetroPrefix(start.GameId);
                    if (!string.IsNullOrEmpty(romId))
                    {
                        var rom = App.Services?.GetService<EvmeRen.Services.Retro.IRomLibraryService>();
                        if (rom != null) rom.RecordLaunchAsync(romId);
                    }
                }
                else
                {
                    var playtime = _playtimeService;
                    if (playtime != null)
                        playtime.RecordLaunchAsync(start.GameId, start.StartedUtc);
                }

                string libraryId = !string.IsNullOrEmpty(start.LibraryId) ? start.LibraryId : start.GameId;
                string gameName = !string.IsNullOrEmpty(start.DisplayName) ? start.DisplayName : start.GameId;
                // The final argument is true only for non-retro games.
                EvmeRen.Services.Career.GameLaunchRecorder.RecordLaunch(libraryId, gameName, start.Platform, !isRetro);
                WriteDiag($"launch-counted game={start.GameId} libraryId={libraryId} retro={isRetro} prior={start.PriorLaunchCount}");
            }
            catch { }
        }

        private static bool IsRetroGameId(string? gameId)
            => !string.IsNullOrEmpty(gameId) && gameId.StartsWith("retro:", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Start snapshots always carry zero counters. ResumedStart marks sessions rebuilt from a
        /// snapshot so RaiseStart skips launch counting.
        /// </summary>
        private static GamePlaySession StartSnapshot(ActiveSession s) => new()
        {
            Id = s.Id,
            GameId = s.GameId,
            StartedUtc = s.StartedUtc,
            TotalSeconds = 0,
            ActiveSeconds = 0,
            ExePath = s.ExePath,
            Platform = s.Platform,
            ResumedStart = s.Resumed,

            LibraryId = s.LibraryId,
            DisplayName = s.DisplayName
        };

        /// <summary>
        /// The provider is enumerated outside the lock into a new map keyed by internal id. A later
        /// game with the same id overwrites an earlier one, and games without an id are skipped. If
        /// the provider throws, the previous map stays.
        /// </summary>
        private void RefreshGameInfo()
        {
            if (_gamesProvider == null) return;
            List<GameData> games;
            try { games = _gamesProvider().ToList(); }
            catch { return; }

            var map = new Dictionary<string, GameInfo>(StringComparer.OrdinalIgnoreCase);
            foreach (var g in games)
            {
                if (g == null) continue;
                var internalId = InternalIdHelper.ComputeInternalId(g);
                if (string.IsNullOrEmpty(internalId)) continue;
                map[internalId] = new GameInfo
                {
                    Name = g.Name ?? string.Empty,
                    ExePath = g.PrimaryExecutablePath ?? string.Empty,
                    Platform = g.Platform ?? string.Empty,
                    LibraryId = g.ID ?? string.Empty
                };
            }

            lock (_lock) _gameInfo = map;
        }

        /// <summary>
        /// Each line is stamped with local time.
        /// </summary>
        private static void WriteDiag(string line)
        {
            DebugLog.WriteToDebugFiles(
                "session-coordinator.txt",
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {line}{Environment.NewLine}");
        }

        /// <summary>
        /// Snapshot file in the app data folder, shared by checkpointing, loading and sweeping.
        /// </summary>
        private static string SnapshotPath
            => Path.Combine(SettingsService.GetDataFolderPath(), "SC4TX.sysdat");

        /// <summary>
        /// Runs on the thread pool. Loading happens first, then stale snapshots are swept at once,
        /// and then the grace timer for the rest is armed. Failures are ignored.
        /// </summary>
        private void InitPersistence()
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    await LoadPersistedSnapshotsAsync();

                    SweepStaleSnapshotsNow();
                    ArmSweepTimer();
                }
                catch { }
            });
        }

        /// <summary>
        /// Replaces the pending map with the stored sessions; entries with null or empty ids are
        /// skipped and later duplicates win. A read failure leaves the map as it was.
        /// </summary>
        private async Task LoadPersistedSnapshotsAsync()
        {
            try
            {
                var svc = App.Services?.GetService<SecureFileService>();
                if (svc is null) return;
                var data = await svc.ReadSecure<SessionSnapshotData>(SnapshotPath);
                lock (_lock)
                {
                    _pendingResume.Clear();
                    if (data?.Sessions is not null)
                        foreach (var s in data.Sessions)
                            if (s is not null && !string.IsNullOrEmpty(s.GameId))
                                _pendingResume[s.GameId] = s;
                }
            }
            catch { }
        }

        /// <summary>
        /// Disposes any earlier timer and fires once, after the grace period, with no repeat.
        /// </summary>
        private void ArmSweepTimer()
        {
            try
            {
                _sweepTimer?.Dispose();
                _sweepTimer = new System.Threading.Timer(_ =>
                {
                    try { SweepUnresumedSnapshots(); } catch { }
                }, null, SweepGraceSeconds * 1000, System.Threading.Timeout.Infinite);
            }
            catch { }
        }

        /// <summary>
        /// The caller holds _lock. A snapshot resumes only if it was saved within 10 minutes and
        /// the triggering pid was among its saved pids; retro sessions need no pid match. For
        /// example, a snapshot saved 4 minutes ago listing pid 1234 resumes when pid 1234 attaches,
        /// while a 12-minute-old one is left for the sweep. LastTickUtc stays at now, so the gap
        /// between saving and resuming is not counted.
        /// </summary>
        private void TryResumeInto(ActiveSession session, string gameId, int triggeringPid)
        {
            if (!_pendingResume.TryGetValue(gameId, out var snap) || snap == null) return;

            bool fresh = (DateTime.UtcNow - snap.SavedUtc).TotalMinutes <= ResumeMaxStaleMinutes;
            bool pidMatches = session.IsRetro || (triggeringPid != 0 && snap.Pids != null && snap.Pids.Contains(triggeringPid));
            if (!fresh || !pidMatches) return;

            // The snapshot is consumed so a second attach of the same game cannot resume it again.
            _pendingResume.Remove(gameId);
            session.Resumed = true;
            session.TotalSeconds = snap.TotalSeconds;
            session.ActiveSeconds = snap.ActiveSeconds;
            session.CommittedSeconds = snap.CommittedSeconds;
            session.CommittedActiveSeconds = snap.CommittedActiveSeconds;
            session.FedActiveMinutes = snap.FedActiveMinutes;
            session.ChallengeSeconds = snap.ChallengeSeconds;
            session.FedChallengeMinutes = snap.FedChallengeMinutes;
            session.EarnedCr = snap.EarnedCr;
            session.EarnedGs = snap.EarnedGs;
            session.EarnedXp = snap.EarnedXp;

            // A default StartedUtc in the snapshot keeps the new session's start.
            if (snap.StartedUtc != default) session.StartedUtc = snap.StartedUtc;
            WriteDiag($"resumed game={gameId} pid={triggeringPid} total={snap.TotalSeconds:F0}s active={snap.ActiveSeconds:F0}s fedActiveMin={snap.FedActiveMinutes} earnedCr={snap.EarnedCr} earnedGs={snap.EarnedGs}");

        }

        /// <summary>
        /// Snapshots older than the resume window are removed under the lock and recorded outside
        /// it. A forced checkpoint then rewrites the file without them.
        /// </summary>
        private void SweepStaleSnapshotsNow()
        {
            var swept = new List<SessionSnapshot>();
            lock (_lock)
            {
                if (_pendingResume.Count == 0) return;
                var now = DateTime.UtcNow;
                foreach (var kv in _pendingResume.ToList())
                {
                    var snap = kv.Value;
                    if (snap != null && (now - snap.SavedUtc).TotalMinutes > ResumeMaxStaleMinutes)
                    {
                        swept.Add(snap);
                        _pendingResume.Remove(kv.Key);
                    }
                }
            }

            foreach (var snap in swept)
            {
                try { RecordSnapshotAsFinished(snap); }
                catch { }
            }
            if (swept.Count > 0) CheckpointSessions(force: true);
        }

        /// <summary>
        /// Runs once at the end of the grace period. Every snapshot still unclaimed is recorded as
        /// finished, whatever its age, and the file is rewritten.
        /// </summary>
        private void SweepUnresumedSnapshots()
        {

            List<SessionSnapshot> leftover;
            lock (_lock)
            {
                if (_pendingResume.Count == 0) return;
                leftover = _pendingResume.Values.ToList();
                _pendingResume.Clear();
            }
            foreach (var snap in leftover)
            {
                try { RecordSnapshotAsFinished(snap); }
                catch { }
            }
            CheckpointSessions(force: true);
        }

        /// <summary>
        /// Snapshots with less than 1 s of total time are ignored. The session end is the last save
        /// time, since that is when the game was last seen.
        /// </summary>
        private void RecordSnapshotAsFinished(SessionSnapshot snap)
        {
            if (snap == null || snap.TotalSeconds < 1) return;

            // Retro snapshots go to the ROM service with the uncommitted minutes and the whole
            // session length, stamped with the save time or now.
            if (snap.IsRetro)
            {
                var romId = StripRetroPrefix(snap.GameId);
                if (string.IsNullOrEmpty(romId)) return;
                double tailMinutes = (snap.TotalSeconds - snap.CommittedSeconds) / 60.0;
                if (tailMinutes < 0) tailMinutes = 0;
                double sessionMinutes = snap.TotalSeconds / 60.0;
                var rom = App.Services?.GetService<IRomLibraryService>();
                if (rom != null)
                    rom.RecordPlayAsync(romId, tailMinutes,
                        snap.SavedUtc == default ? DateTime.UtcNow : snap.SavedUtc,
                        sessionMinutes);
                WriteDiag($"sweep-recorded RETRO rom={romId} total={snap.TotalSeconds:F0}s tailMin={tailMinutes:F2} sessionMin={sessionMinutes:F2} (game no longer running)");
                return;
            }

            // A new record id is generated. The start falls back to the save time, and the end
            // falls back to now when the save time is missing.
            var play = new GamePlaySession
            {
                Id = Guid.NewGuid().ToString(),
                GameId = snap.GameId,
                StartedUtc = snap.StartedUtc == default ? snap.SavedUtc : snap.StartedUtc,
                EndedUtc = snap.SavedUtc == default ? DateTime.UtcNow : snap.SavedUtc,
                TotalSeconds = (long)snap.TotalSeconds,
                ActiveSeconds = (long)snap.ActiveSeconds,
                ExePath = snap.ExePath,
                Platform = snap.Platform
            };

            // Only the part past the last live commit is appended, clamped at zero so earlier
            // commits are never subtracted.
            long tailTotal = (long)snap.TotalSeconds - (long)snap.CommittedSeconds;
            long tailActive = (long)snap.ActiveSeconds - (long)snap.CommittedActiveSeconds;
            if (tailTotal < 0) tailTotal = 0;
            if (tailActive < 0) tailActive = 0;

            var playtime = _playtimeService
                ?? App.Services?.GetService<GamePlaytimeService>();
            if (playtime != null)
                _ = playtime.AppendCompletedSessionAsync(play, tailTotal, tailActive);

            // For example, 1530 active seconds give 25 minutes, capped at 480.
            int wholeMinutes = (int)(snap.ActiveSeconds / 60.0);
            if (wholeMinutes > MaxSessionMinutes) wholeMinutes = (int)MaxSessionMinutes;
            if (wholeMinutes >= 1)
                EconomyHooks.AccumulatePlaytimeMinutes(snap.GameId, wholeMinutes, snap.DisplayName);

            WriteDiag($"sweep-recorded game={snap.GameId} total={snap.TotalSeconds:F0}s tail={tailTotal}s active={snap.ActiveSeconds:F0}s hourTickMin={wholeMinutes} (game no longer running)");
        }

        /// <summary>
        /// Throttled to once a minute unless forced. The timestamp is updated before the work, so a
        /// failure still waits a full period. Deltas are collected and marked committed under the
        /// lock, and the service calls happen outside it. Pending sessions are skipped.
        /// </summary>
        private void CommitLiveSessions(bool force = false)
        {
            try
            {
                var utcNow = DateTime.UtcNow;
                if (!force && (utcNow - _lastCommitUtc).TotalSeconds < CommitThrottleSeconds) return;
                _lastCommitUtc = utcNow;

                var toCommit = new List<(string gameId, long totalDelta, long activeDelta, DateTime startedUtc, string exePath, string platform)>();
                var retroCommits = new List<(string romId, double tailMinutes)>();
                lock (_lock)
                {
                    foreach (var s in _sessions.Values)
                    {
                        if (s.PendingForegroundStart) continue;
                        if (s.IsRetro)
                        {
                            // For retro sessions, a tail of at least 1 s is converted to minutes.
                            // The committed mark moves only when the id has a ROM part.
                            double tail = s.TotalSeconds - s.CommittedSeconds;
                            if (tail >= 1)
                            {
                                var romId = StripRetroPrefix(s.GameId);
                                if (!string.IsNullOrEmpty(romId))
                                {
                                    retroCommits.Add((romId, tail / 60.0));
                                    s.CommittedSeconds = s.TotalSeconds;
                                }
                            }
                            continue;
                        }
                        // Deltas use truncated whole seconds while the mark keeps the exact
                        // double. For example, total 125.9 and committed 60.4 give 125 − 60 = 65,
                        // and the mark becomes 125.9.
                        long totalDelta = (long)s.TotalSeconds - (long)s.CommittedSeconds;
                        long activeDelta = (long)s.ActiveSeconds - (long)s.CommittedActiveSeconds;
                        // Under one new whole second, nothing is sent and the mark stays, so the
                        // time adds to the next delta.
                        if (totalDelta < 1) continue;
                        toCommit.Add((s.GameId, totalDelta, activeDelta, s.StartedUtc, s.ExePath, s.Platform));
                        s.CommittedSeconds = s.TotalSeconds;
                        s.CommittedActiveSeconds = s.ActiveSeconds;
                    }
                }

                if (toCommit.Count > 0)
                {
                    var playtime = _playtimeService
                        ?? App.Services?.GetService<GamePlaytimeService>();
                    foreach (var item in toCommit)
                    {
                        // The accrual task is not awaited, and a missing playtime service only
                        // skips the call.
                        if (playtime != null)
                            playtime.AccrueLiveDeltaAsync(item.gameId, item.totalDelta, item.activeDelta,
                                item.startedUtc, item.exePath, item.platform);
                        WriteDiag($"commit game={item.gameId} +{item.totalDelta}s active+{item.activeDelta}s");
                    }
                }

                if (retroCommits.Count > 0)
                {
                    var rom = App.Services?.GetService<IRomLibraryService>();
                    foreach (var rc in retroCommits)
                    {
                        if (rom != null) rom.AccrueLiveMinutesAsync(rc.romId, rc.tailMinutes);
                        WriteDiag($"commit-retro rom={rc.romId} +{rc.tailMinutes:F2}min");
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Throttled to once every 15 s unless forced. Every presented session is saved with
        /// SavedUtc set to now. Snapshots still waiting for resume are copied through unless a live
        /// session has the same id, so they survive the rewrite until resumed or swept. Nothing is
        /// written when SecureFileService cannot be resolved.
        /// </summary>
        private void CheckpointSessions(bool force = false)
        {
            try
            {
                var utc = DateTime.UtcNow;
                if (!force && (utc - _lastCheckpointUtc).TotalSeconds < CheckpointThrottleSeconds) return;
                _lastCheckpointUtc = utc;

                var snapshot = new SessionSnapshotData();
                lock (_lock)
                {

                    var liveIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var s in _sessions.Values)
                    {
                        if (s.PendingForegroundStart) continue;
                        if (!string.IsNullOrEmpty(s.GameId)) liveIds.Add(s.GameId);
                        snapshot.Sessions.Add(new SessionSnapshot
                        {
                            GameId = s.GameId,
                            DisplayName = s.DisplayName,
                            ExePath = s.ExePath,
                            Platform = s.Platform,
                            IsRetro = s.IsRetro,
                            Pids = s.Pids.ToList(),
                            StartedUtc = s.StartedUtc,
                            TotalSeconds = s.TotalSeconds,
                            ActiveSeconds = s.ActiveSeconds,
                            CommittedSeconds = s.CommittedSeconds,
                            CommittedActiveSeconds = s.CommittedActiveSeconds,
                            FedActiveMinutes = s.FedActiveMinutes,
                            ChallengeSeconds = s.ChallengeSeconds,
                            FedChallengeMinutes = s.FedChallengeMinutes,
                            EarnedCr = s.EarnedCr,
                            EarnedGs = s.EarnedGs,
                            EarnedXp = s.EarnedXp,
                            SavedUtc = utc
                        });
                    }

                    foreach (var p in _pendingResume.Values)
                    {
                        if (p == null || string.IsNullOrEmpty(p.GameId) || liveIds.Contains(p.GameId))
                            continue;
                        snapshot.Sessions.Add(p);
                    }
                }

                var svc = App.Services?.GetService<SecureFileService>();
                if (svc is null) return;
                svc.WriteSecure(SnapshotPath, snapshot);

                // Logging failures are swallowed separately so they cannot hide a successful
                // write.
                try
                {
                    var parts = new List<string>();
                    foreach (var s in snapshot.Sessions)
                        parts.Add($"{s.GameId}:cr{s.EarnedCr}/gs{s.EarnedGs}/xp{s.EarnedXp}");
                    WriteDiag($"checkpoint force={force} sessions=[{string.Join(", ", parts)}]");
                }
                catch { }
            }
            catch { }
        }

        /// <summary>
        /// Only the sweep timer is released here. The tick timer is stopped in Stop.
        /// </summary>
        private void StopPersistence()
        {
            try { _sweepTimer?.Dispose(); _sweepTimer = null; } catch { }
        }

        /// <summary>
        /// Mutable state for one live game, read and written only under _lock.
        /// </summary>
        private class ActiveSession
        {
            public string Id { get; set; } = string.Empty;
            public string GameId { get; set; } = string.Empty;
            public string DisplayName { get; set; } = string.Empty;
            public string LibraryId { get; set; } = string.Empty;
            public string ExePath { get; set; } = string.Empty;
            public string Platform { get; set; } = string.Empty;
            public bool IsRetro { get; set; }
            /// <summary>
            /// True while a retro launcher run is open. It keeps the session alive even when no pid
            /// is attached.
            /// </summary>
            public bool RetroOpen { get; set; }
            /// <summary>
            /// Set when counters were restored from a snapshot. It allows window reaping and
            /// suppresses launch counting.
            /// </summary>
            public bool Resumed { get; set; }
            public int RetroEmulatorPid { get; set; }
            public HashSet<int> Pids { get; } = new();
            public DateTime StartedUtc { get; set; }
            public DateTime LastTickUtc { get; set; }
            /// <summary>
            /// Wall seconds while presented, not counting pending time.
            /// </summary>
            public double TotalSeconds { get; set; }
            public double ActiveSeconds { get; set; }
            /// <summary>
            /// Total seconds already sent by CommitLiveSessions. Finalize and the sweep send only
            /// what lies beyond this.
            /// </summary>
            public double CommittedSeconds { get; set; }
            public double CommittedActiveSeconds { get; set; }
            /// <summary>
            /// Seconds added on the current tick, and 0 while pending or on the promotion tick.
            /// </summary>
            public double LastElapsed { get; set; }
            public bool IsForeground { get; set; }

            /// <summary>
            /// Set for packaged games until their window reaches the foreground. While set, the
            /// session gains no time and is hidden from counts, summaries, commits and checkpoints.
            /// </summary>
            public bool PendingForegroundStart { get; set; }

            public string PackageFamilyName { get; set; } = string.Empty;

            /// <summary>
            /// Consecutive ticks without a visible top-level window. It resets to 0 as soon as one
            /// appears.
            /// </summary>
            public int WindowlessTicks { get; set; }

            public bool HasHadWindow { get; set; }

            /// <summary>
            /// True when the first attached process started before this app, which lets a session
            /// that never had a window be reaped.
            /// </summary>
            public bool WasAlreadyRunningAtAttach { get; set; }
            /// <summary>
            /// Whole active minutes already fed to EconomyHooks by ticks, used to avoid feeding
            /// them twice.
            /// </summary>
            public int FedActiveMinutes { get; set; }
            public double ChallengeSeconds { get; set; }
            /// <summary>
            /// Whole challenge minutes already fed, working like FedActiveMinutes for
            /// ChallengeSeconds.
            /// </summary>
            public int FedChallengeMinutes { get; set; }
            public bool IsIdle { get; set; }

            public long EarnedCr { get; set; }
            public long EarnedGs { get; set; }
            public long EarnedXp { get; set; }
        }

        /// <summary>
        /// Library details per internal game id, used as defaults when a session is created.
        /// </summary>
        private struct GameInfo
        {
            public string Name;
            public string ExePath;
            public string Platform;
            public string LibraryId;
        }
    }
}
