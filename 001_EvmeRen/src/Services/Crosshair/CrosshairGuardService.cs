using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using EvmeRen.Models.Crosshair;

namespace EvmeRen.Services.Crosshair
{
    /// <summary>
    /// Polls the running process set every ~1s and emits a single deterministic
    /// verdict (Tier 1–3 vs Allowed) for the customizer guard.
    ///
    /// Uses a DispatcherTimer on the UI thread rather than a background thread,
    /// so verdict updates land where the panel's bindings expect them.
    ///
    /// ANTI-FLUTTER: only emits VerdictChanged when the verdict changes
    /// (tier OR matched title), never on a no-op tick. A title that's running
    /// with zero change between ticks produces exactly zero events.
    ///
    /// THE TIER 3 RULE: an overlay may never draw over a Tier 3 title by
    /// default. The only way through is the explicit, user-initiated opt-in
    /// override — SetTier3Override, and IsOverrideAllowed which must be
    /// consulted before disabling suppression. The override is stored per-title.
    /// </summary>
    public sealed partial class CrosshairGuardService
    {
        private const int PollMs = 1000;

        private DispatcherTimer _timer;
        /// <summary>
        /// volatile because Current can be read from other threads while Evaluate writes on the
        /// dispatcher thread.
        /// </summary>
        private volatile GuardVerdict _current;
        private bool _started;
        private volatile bool _forceEmit;

        public event Action<GuardVerdict> VerdictChanged;

        /// <summary>Current verdict snapshot (never null).</summary>
        public GuardVerdict Current => _current;

        public CrosshairGuardService()
        {
            // The start state is Tier1 (guarded) with no title, so nothing can draw before the
            // first evaluation.
            _current = new GuardVerdict { Tier = GuardTier.Tier1, Title = null };
        }

        /// <summary>
        /// Idempotent. Evaluates once immediately, then polls.
        /// </summary>
        public void Start()
        {
            if (_started) return;

            // Dispatcher.CurrentDispatcher binds the timer to the calling thread when there is no
            // Application, and that thread must pump messages for ticks to fire.
            var disp = Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;
            var timer = new DispatcherTimer(TimeSpan.FromMilliseconds(PollMs), DispatcherPriority.Background, (s, e) => Evaluate(), disp);
            // The first verdict comes synchronously, so Current is real before Start returns.
            Evaluate();
            timer.Start();
            _timer = timer;
            _started = true;
        }

        /// <summary>Stop polling. Idempotent; safe to call without Start.</summary>
        public void Stop()
        {
            // Calling Start after Stop makes a new timer; the old one is already stopped.
            _started = false;
            try { _timer?.Stop(); } catch { }
        }

        /// <summary>
        /// Force an immediate UI-thread pass (e.g. right after the override
        /// toggle) so the change-only emitter re-emits with the new override
        /// state instead of waiting up to one poll interval.
        /// </summary>
        public void ReevaluateNow()
        {
            _forceEmit = true;
            var app = Application.Current;
            if (app is null) { Evaluate(); return; }
            // Evaluate touches _current and raises VerdictChanged, so it runs only on the UI
            // thread when there is an Application.
            if (app.Dispatcher.CheckAccess()) Evaluate();
            else app.Dispatcher.BeginInvoke(new Action(Evaluate));
        }

        /// <summary>
        /// True when the verdict is a Tier 3 title AND the user has explicitly
        /// opted that title into overlay use. The suppression controller must
        /// consult this before disabling its guard — default is FALSE (guarded).
        /// </summary>
        public static bool IsOverrideAllowed(GuardVerdict verdict)
        {
            if (verdict?.Title is not { } title) return false;
            // Overrides count only while the verdict tier is Tier3; stored overrides for other
            // tiers are ignored.
            if (verdict.Tier != GuardTier.Tier3) return false;
            // A preference read failure counts as "no override", keeping the overlay suppressed.
            try { return Helpers.CrosshairPreferences.HasTier3Override(title.Key); }
            catch { return false; }
        }

        /// <summary>
        /// The user's explicit, persisted, per-title Tier 3 overlay opt-in.
        /// Only meaningful for Tier 3 titles; no-op (returns false) otherwise.
        /// </summary>
        public static bool SetTier3Override(GuardedTitle title, bool on)
        {
            if (title == null || title.Tier != GuardTier.Tier3) return false;
            try
            {
                Helpers.CrosshairPreferences.SetTier3Override(title.Key, on);
                return true;
            }
            catch { return false; }
        }

        private void Evaluate()
        {
            GuardVerdict next;
            try
            {
                var running = SnapshotProcessNames();
                next = Decide(running);
            }
            catch
            {
                // A failed snapshot or decision falls back to Tier1, the most conservative
                // verdict.
                next = new GuardVerdict { Tier = GuardTier.Tier1, Title = null };
            }

            // Titles are compared by Name, ordinally; a change only in the override state counts
            // only on a pass requested through ReevaluateNow.
            var force = _forceEmit;
            _forceEmit = false;
            if (!force && next.Tier == _current.Tier &&
                string.Equals(next.Title?.Name, _current.Title?.Name, StringComparison.Ordinal))
                return;

            _current = next;
            // A throwing subscriber must not stop the timer tick; listeners after it are skipped
            // for this change.
            try { VerdictChanged?.Invoke(next); } catch { }
        }

        /// <summary>One-shot snapshot of the running process set — process
        /// names, case-insensitive.</summary>
        private static HashSet<string> SnapshotProcessNames()
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Each Process holds a handle; the finally block disposes them all even if name
            // reading fails.
            var procs = Process.GetProcesses();
            try
            {
                foreach (var p in procs)
                {
                    // A process can exit or deny access between listing and reading its name;
                    // those entries are just left out.
                    try { set.Add(p.ProcessName); } catch { /* exited / access denied */ }
                }
            }
            finally
            {
                foreach (var p in procs)
                {
                    try { p.Dispose(); } catch { }
                }
            }
            return set;
        }

        /// <summary>
        /// Deterministic resolution:
        ///   1. Highest non-Allowed tier that is running wins (Tier3 &gt; Tier2 &gt; Tier1).
        ///   2. Else Allowed, with the first running Allowed title if any
        ///      (no title when nothing guarded is running).
        /// </summary>
        private static GuardVerdict Decide(HashSet<string> running)
        {
            var titles = CrosshairGuardRemoteList.EffectiveTitles;

            GuardedTitle worstGuarded = null;
            GuardedTitle allowedSoftSpot = null;

            foreach (var t in titles)
            {
                // Tie rule: among equal tiers the first title in list order wins, because the test
                // below is strict ">".
                if (!IsRunning(t, running)) continue;

                if (t.Tier == GuardTier.Allowed)
                {
                    if (allowedSoftSpot == null) allowedSoftSpot = t;
                    continue;
                }

                // Highest enforced tier wins (Tier3 > Tier2 > Tier1).
                if (worstGuarded == null || t.Tier > worstGuarded.Tier)
                    worstGuarded = t;
            }

            if (worstGuarded != null)
                return new GuardVerdict { Tier = worstGuarded.Tier, Title = worstGuarded };

            // Allowed is the verdict only when no guarded title is running; Title is null if
            // nothing listed runs at all.
            return new GuardVerdict { Tier = GuardTier.Allowed, Title = allowedSoftSpot };
        }

        private static bool IsRunning(GuardedTitle title, HashSet<string> running)
        {
            if (title?.ExeNames == null) return false;
            foreach (var exe in title.ExeNames)
            {
                if (string.IsNullOrWhiteSpace(exe)) continue;
                if (running.Contains(exe)) return true;
            }
            return IsRunningFromLibrary(title, running);
        }
    }
}
