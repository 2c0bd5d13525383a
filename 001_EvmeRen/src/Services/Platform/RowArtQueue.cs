using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Threading;
using EvmeRen.Models;

namespace EvmeRen.Services.Platform;

/// <summary>
/// Defers art work for realized tiles: callers enqueue a game instead of processing it
/// synchronously, and the drain below runs on a Background-priority dispatcher op so it
/// runs after layout and rendering. Each game is processed at most once.
/// </summary>
public static class RowArtQueue
{
    // Games currently waiting in the queue, and games already processed (reference identity).
    static readonly HashSet<GameData> _queued = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Reference identity means two equal-looking GameData instances are tracked separately.
    /// </summary>
    static readonly HashSet<GameData> _done = new(ReferenceEqualityComparer.Instance);
    // Processing order: drained FIFO.
    static readonly Queue<GameData> _pending = new();

    // Dispatcher captured from the first Enqueue call and reused for every drain post.
    // `_drainScheduled` dedupes dispatcher posts; cleared before Drain runs so any enqueue on the
    // drain thread re-arms cleanly.
    static Dispatcher?   _dispatcher;
    /// <summary>
    /// Only touched on the dispatcher thread after the first post; Enqueue is expected to run there
    /// too, as the sets are not locked.
    /// </summary>
    static bool          _drainScheduled;

    // Per-tick work budget so a big queue can't monopolize the dispatcher.
    const int FrameBudgetMs = 6;

    /// <summary>
    /// Queues a game for processing. The first dispatcher passed in is kept for scheduling,
    /// already-processed or already-queued games are ignored, and any throw is swallowed.
    /// </summary>
    public static void Enqueue(GameData game, Dispatcher dispatcher)
    {
        if (game is null) return;
        try
        {
            // Later dispatchers are ignored once one is kept, so every drain runs on the first
            // caller's thread.
            if (_dispatcher is null) _dispatcher = dispatcher;
            if (_done.Contains(game)) return;
            // A game already waiting is not queued twice.
            if (!_queued.Add(game)) return;
            _pending.Enqueue(game);
            Schedule();
        }
        catch { }
    }

    /// <summary>
    /// Process a game immediately, bypassing the per-tick frame budget and the dispatcher queue.
    /// Runs <see cref="GeneratedGameArtService.EnsureRequiredArt"/> once per game.
    /// </summary>
    public static void ProcessNow(GameData game)
    {
        if (game is null) return;
        try
        {
            // Marking done before the art call means a game whose art call throws is never
            // retried.
            if (!_done.Add(game)) return;
            // A game processed directly may still sit in _pending; when it is later dequeued,
            // ProcessNow returns early because it is already in _done.
            _queued.Remove(game);
            try { GeneratedGameArtService.EnsureRequiredArt(game); } catch { }
        }
        catch { }
    }

    /// <summary>
    /// Coalesce a dispatcher post. Re-entrancy safe: the flag is cleared BEFORE Drain runs so
    /// an Enqueue that lands while we're already draining can re-arm a fresh Schedule on the
    /// next tick.
    /// </summary>
    static void Schedule()
    {
        try
        {
            // Collapses many enqueues into one pending dispatcher post.
            if (_drainScheduled) return;
            var disp = _dispatcher;
            if (disp is null) return;
            _drainScheduled = true;
            // Background priority so the drain never preempts layout or rendering.
            disp.BeginInvoke(DispatcherPriority.Background, (Action)Drain);
        }
        catch { _drainScheduled = false; }
    }

    /// <summary>
    /// Frame-budgeted bounded drain. Processes up to <see cref="FrameBudgetMs"/> worth of
    /// queue each tick; re-arms <see cref="Schedule"/> if anything remains so enqueues
    /// that land mid-drain still get worked. Wraps every tile call in try/catch.
    /// </summary>
    static void Drain()
    {
        // Cleared first so an enqueue during this drain posts a new one instead of being lost.
        _drainScheduled = false;
        try
        {
            try
            {
                var sw = Stopwatch.StartNew();
                // The budget is checked before each item, so one slow item can overrun the 6 ms,
                // but no new item starts after the budget is spent.
                while (_pending.Count > 0 && sw.ElapsedMilliseconds < FrameBudgetMs)
                {
                    var g = _pending.Dequeue();
                    _queued.Remove(g);
                    ProcessNow(g);
                }
            }
            catch { /* per-tick wrapper */ }
        }
        finally
        {
            // Re-arm whenever anything is still pending.
            if (_pending.Count > 0)
                Schedule();
        }
    }
}
