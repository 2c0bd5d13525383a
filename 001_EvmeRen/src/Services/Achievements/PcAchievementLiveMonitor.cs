/*
 * Watches running PC games for newly earned achievements by polling the achievement service for
 * the length of each play session. The session coordinator's start event creates one poll loop per
 * session id, but only for ids without the "retro:" prefix whose game resolves to a supported
 * GameData. The first successful poll records the achievements already earned as a baseline. Each
 * later poll raises AchievementUnlocked for ids not seen before, and polls run every 8 s while
 * that game's window is in the foreground and every 30 s otherwise. The end event removes the
 * session, runs one last poll, then cancels its token; Start must be called before any of this
 * happens.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Models;
using EvmeRen.Models.Playtime;
using EvmeRen.Services.Core;
using EvmeRen.Services.Data;

namespace EvmeRen.Services.Achievements;

/// <summary>
/// Detects achievement unlocks while a PC game is running, by polling the
/// existing GameAchievementService while the game has an open session.
/// </summary>
public sealed class PcAchievementLiveMonitor
{
    /// <summary>
    /// Per-session state. Gate serialises updates to EarnedSeen, BaselineDone and LastNewName,
    /// because the final reconcile poll can run while a loop poll is still in flight. Ids are
    /// compared ignoring case.
    /// </summary>
    private sealed class MonitorSession
    {
        public GameData Game { get; }
        public CancellationTokenSource Cts { get; }
        public readonly HashSet<string> EarnedSeen = new(StringComparer.OrdinalIgnoreCase);
        public bool BaselineDone;
        public string LastNewName = string.Empty;
        public readonly object Gate = new();
        public MonitorSession(GameData game, CancellationTokenSource cts) { Game = game; Cts = cts; }
    }
    private const int FastPollSeconds = 8;
    private const int SlowPollSeconds = 30;

    /// <summary>
    /// Keyed by session GameId. An entry's presence is also what keeps its poll loop running, so
    /// removing it stops the loop after its current wait.
    /// </summary>
    private readonly ConcurrentDictionary<string, MonitorSession> _sessions = new();
    private GameSessionCoordinator? _coordinator;
    private GameAchievementService? _gach;
    private OverlayWindowController? _overlayController;
    private bool _started;

    public event EventHandler<PcAchievementUnlockedEventArgs>? AchievementUnlocked;

    /// <summary>
    /// If the coordinator or the achievement service cannot be resolved, this returns without
    /// setting _started, so a later call tries again. Once started, further calls do nothing.
    /// </summary>
    public void Start()
    {
        if (_started) return;
        _coordinator = App.Services?.GetService<GameSessionCoordinator>();
        _gach = App.Services?.GetService<GameAchievementService>();
        _overlayController = App.Services?.GetService<OverlayWindowController>();
        if (_coordinator == null || _gach == null) return;

        _coordinator.SessionStarted += OnSessionStarted;
        _coordinator.SessionEnded += OnSessionEnded;
        _started = true;
    }

    /// <summary>
    /// Unsubscribes, then cancels and disposes every session token. Loops blocked in Task.Delay
    /// exit through the cancellation. Resetting _started lets a later Start resolve the services
    /// and subscribe again.
    /// </summary>
    public void Stop()
    {
        try
        {
            if (_coordinator != null)
            {
                _coordinator.SessionStarted -= OnSessionStarted;
                _coordinator.SessionEnded -= OnSessionEnded;
            }
        }
        catch
        {
        }

        foreach (var kvp in _sessions)
        {
            try { kvp.Value.Cts.Cancel(); kvp.Value.Cts.Dispose(); }
            catch
            {
            }
        }
        _sessions.Clear();
        _started = false;
    }

    private void OnSessionStarted(GamePlaySession session)
    {
        try
        {
            if (session == null || string.IsNullOrEmpty(session.GameId)) return;
            if (session.GameId.StartsWith("retro:", StringComparison.OrdinalIgnoreCase)) return;

            OverlayWindowController? overlay = _overlayController
                                               ?? App.Services?.GetService<OverlayWindowController>();
            // The game must resolve through the overlay controller to a GameData. Otherwise the
            // session is not monitored at all.
            if (overlay == null ||
                !overlay.TryResolveLibraryGame(session.GameId, out object? libObj) ||
                libObj is not GameData game)
                return;

            if (_gach == null || !_gach.IsSupported(game)) return;

            var cts = new CancellationTokenSource();
            var ms = new MonitorSession(game, cts);
            // A session key can only run one monitor at once: if a stale entry
            // is still registered, cancel it before overwriting, so the
            // orphaned poll loop doesn't leak until process exit.
            if (_sessions.TryRemove(session.GameId, out var stale))
            {
                try { stale.Cts.Cancel(); stale.Cts.Dispose(); }
                catch
                {
                }
            }
            _sessions[session.GameId] = ms;
            // Started without awaiting; all failures are swallowed inside RunSessionAsync.
            _ = RunSessionAsync(session.GameId, ms, cts.Token);
        }
        catch
        {
        }
    }

    private void OnSessionEnded(GamePlaySession session)
    {
        try
        {
            if (session == null || string.IsNullOrEmpty(session.GameId)) return;
            // Removing the entry first means the running loop's ContainsKey check fails, so only
            // FinalReconcileAsync polls from here on.
            if (!_sessions.TryRemove(session.GameId, out var ms)) return;
            _ = FinalReconcileAsync(ms);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Polls once with CancellationToken.None so unlocks earned just before the game closed are
    /// still reported. Only after that is the session token cancelled, which ends any delay still
    /// pending in the loop.
    /// </summary>
    private async Task FinalReconcileAsync(MonitorSession ms)
    {
        try { await PollAsync(ms, CancellationToken.None).ConfigureAwait(false); }
        catch
        {
        }
        try { ms.Cts.Cancel(); ms.Cts.Dispose(); }
        catch
        {
        }
    }

    private async Task RunSessionAsync(string sessionKey, MonitorSession ms, CancellationToken ct)
    {
        try
        {
            // Tracking starts immediately; the first poll is the baseline ("old achievements").
            await PollAsync(ms, ct).ConfigureAwait(false);

            // A loop replaced by a newer session under the same key still passes the ContainsKey
            // check. It stops only because its own token was cancelled.
            while (!ct.IsCancellationRequested && _sessions.ContainsKey(sessionKey))
            {
                // Foreground state is re-read before every wait, so switching windows changes the
                // interval from the next cycle on.
                int seconds = IsSessionForeground(sessionKey) ? FastPollSeconds : SlowPollSeconds;
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(seconds), ct).ConfigureAwait(false);
                }
                catch (TaskCanceledException)
                {
                    break;
                }

                // Cancellation can arrive just as the delay completes normally. This check skips a
                // poll against a session that is already being torn down.
                if (ct.IsCancellationRequested) break;
                await PollAsync(ms, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
        }
    }

    private bool IsSessionForeground(string sessionKey)
    {
        try
        {
            if (_coordinator != null &&
                _coordinator.IsGameWindowForeground(out string? src, out _))
                return string.Equals(src, sessionKey, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
        }
        return false;
    }

    /// <summary>
    /// Sets that are missing, not Ok, have no entries or have a total of zero are ignored, and they
    /// do not count as the baseline. Counts go to PcAchievementWatcher on every usable poll,
    /// including the baseline one.
    /// </summary>
    private async Task PollAsync(MonitorSession ms, CancellationToken ct)
    {
        if (_gach == null) return;

        GameAchievementSet set;
        try
        {
            set = await _gach.GetAsync(ms.Game, ct).ConfigureAwait(false);
        }
        catch
        {
            return;
        }

        if (set == null || set.Status != GameAchievementStatus.Ok || set.Entries == null || set.TotalCount <= 0)
            return;
        App.Services?.GetService<PcAchievementWatcher>()?.Report(ms.Game, set.EarnedCount, set.TotalCount);

        int newlyCount = 0;
        lock (ms.Gate)
        {
            foreach (var e in set.Entries)
            {
                if (e == null || !e.IsEarned) continue;
                // Entries without an Id are tracked by Name, and entries with neither are skipped.
                string id = !string.IsNullOrWhiteSpace(e.Id) ? e.Id : e.Name;
                if (string.IsNullOrWhiteSpace(id)) continue;

                // The baseline is the first usable poll, not the first call. If the opening poll
                // fails, the next good one becomes the baseline, and unlocks made in between are
                // absorbed silently.
                if (!ms.BaselineDone)
                {
                    ms.EarnedSeen.Add(id);
                    continue;
                }

                // For example, a baseline of 5 earned ids followed by a poll with 7 earned gives
                // newlyCount 2. LastNewName is then the second of those two in Entries order.
                if (ms.EarnedSeen.Add(id))
                {
                    newlyCount++;
                    ms.LastNewName = e.Name;
                }
            }

            // Set even when no entry is earned, so an empty baseline still counts as taken.
            ms.BaselineDone = true;
        }

        if (newlyCount <= 0) return;

        try
        {
            // Raised outside the lock, on a thread-pool thread. Exceptions thrown by handlers are
            // swallowed.
            AchievementUnlocked?.Invoke(this, new PcAchievementUnlockedEventArgs
            {
                Game = ms.Game,
                NewlyEarnedCount = newlyCount,
                EarnedCount = set.EarnedCount,
                TotalCount = set.TotalCount,
                LatestAchievementName = ms.LastNewName,
                Source = new PcAchievementSource(set.Platform)
            });
        }
        catch
        {
        }
    }
}

public class PcAchievementUnlockedEventArgs : EventArgs
{
    public GameData Game { get; init; } = null!;
    public int NewlyEarnedCount { get; init; }
    public int EarnedCount { get; init; }
    public int TotalCount { get; init; }
    public string LatestAchievementName { get; init; } = string.Empty;
    /// <summary>The library id of the game.</summary>
    public string AppId => Game?.ID ?? string.Empty;
    /// <summary>Where the achievement set came from; null when not known.</summary>
    public PcAchievementSource? Source { get; init; }
    /// <summary>
    /// Alias of LatestAchievementName.
    /// </summary>
    public string AchievementName => LatestAchievementName;
}

/// <summary>The kind of source (the platform) an achievement set was read from.</summary>
public sealed record PcAchievementSource(string SourceKind);
