/*
 * Serializes popups on the UI thread so only one holds the floor at a time. Callers queue turns
 * with RequestTurn. Pump gives the floor to the first eligible turn once the screen is clear, and
 * the popup hands it back with ReleaseTurn. The screen is clear when the main window is in front,
 * no modal loop runs, and no other visible window is outside the non-blocking list. No registered
 * blocker or onboarding lock may be active either. A 600 ms background timer re-runs Pump while
 * anything waits and reclaims the floor from a holder that never shows. Turns can be persisted and
 * replayed by kind on a later run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using EvmeRen.Helpers;

namespace EvmeRen.Services.Core
{
    public static class PopupTrafficController
    {
        /// <summary>
        /// Show displays the popup; IsShowing, when supplied, lets the timer check that it really
        /// appeared; PersistId links the turn to a stored pending entry.
        /// </summary>
        private sealed class Turn
        {
            public required string Id { init; get; }
            public required Action Show { init; get; }
            public Func<bool>? IsShowing { init; get; }
            public bool RequiresSettledUi { init; get; }
            public string? PersistId { init; get; }
        }

        /// <summary>
        /// Kept in request order; Pump takes the first eligible entry, so a turn waiting for
        /// settled UI does not hold back later turns that don't need it.
        /// </summary>
        private static readonly List<Turn> _queue = new();
        private static readonly List<(string Name, Func<bool> IsShowing)> _blockers = new();
        private static readonly List<Action> _deferred = new();
        /// <summary>
        /// Windows whose type name is listed here may be visible without stopping a turn, so
        /// overlays, toasts and sticky notes don't hold popups back.
        /// </summary>
        private static readonly HashSet<string> NonBlockingWindows = new(StringComparer.Ordinal)
        {
            "OverlayWindow",
            "BasicOverlayWindow",
            "SpeedrunOverlayWindow",
            "SpeedrunStageWindow",
            "SpeedrunContainerWindow",
            "CrosshairOverlayWindow",
            "RecIndicatorWindow",
            "OverGameAchievementToastWindow",
            "OverlayLaunchToastWindow",
            "FloatingStickyNoteWindow",
        };
        /// <summary>
        /// Maps a kind, case-insensitively, to a callback that receives the stored payload and
        /// entry id.
        /// </summary>
        private static readonly Dictionary<string, Action<string, string>> _replayers
            = new(StringComparer.OrdinalIgnoreCase);

        private static Turn? _holder;
        /// <summary>
        /// Counts consecutive timer ticks in which the holder's IsShowing probe returned false.
        /// </summary>
        private static int _holderMissingTicks;
        private static DispatcherTimer? _timer;
        /// <summary>
        /// Re-entrancy guard: a Show callback may call RequestTurn or ReleaseTurn, which run Pump
        /// synchronously on the UI thread. The nested call returns at once instead of picking a
        /// second holder.
        /// </summary>
        private static bool _pumping;
        private static bool _onboardingHookArmed;
        private static bool IsEligible(Turn t) => !t.RequiresSettledUi || UiSettleGate.IsSettled;

        private static bool IsOnboardingLocked()
        {
            try
            {
                var svc = App.Services?.GetService<OnboardingLockService>();
                if (svc is null) return false;
                // Armed lazily on the first lock check, at most once, so that unlocking re-runs
                // Pump right away instead of waiting for a tick.
                ArmOnboardingUnlockHook(svc);
                return svc.IsLocked;
            }
            catch { return false; }
        }

        private static void ArmOnboardingUnlockHook(OnboardingLockService svc)
        {
            if (_onboardingHookArmed) return;
            _onboardingHookArmed = true;
            svc.LockStateChanged += (_, _) =>
            {
                if (!svc.IsLocked) OnUi(Pump);
            };
        }

        public static bool IsHoldingFloor => _holder is not null;

        /// <summary>
        /// A queued turn counts only if it is eligible now, so turns waiting for settled UI don't
        /// make the controller look busy.
        /// </summary>
        public static bool IsBusy => _holder is not null
            || _queue.Any(IsEligible)
            || IsOnboardingLocked();

        public static bool IsBlockerShowing
        {
            get
            {
                if (IsOnboardingLocked()) return true;
                foreach (var (_, probe) in _blockers)
                {
                    try { if (probe()) return true; }
                    catch { }
                }
                return false;
            }
        }

        public static void RegisterBlocker(string? name, Func<bool> isShowing)
        {
            if (string.IsNullOrWhiteSpace(name) || isShowing is null) return;
            OnUi(() =>
            {
                // Registering again under the same name replaces the earlier probe.
                _blockers.RemoveAll(b => string.Equals(b.Name, name, StringComparison.Ordinal));
                _blockers.Add((name, isShowing));
            });
        }

        public static string? RequestTurn(
            string? id, Action? show, Func<bool>? isShowing = null,
            bool requiresSettledUi = false, string? persistKind = null,
            string? persistPayload = null, string? persistId = null)
        {
            if (string.IsNullOrWhiteSpace(id) || show is null) return null;
            // An explicit persistId reuses an existing stored entry, as a replayer would pass.
            // Otherwise a new entry is stored when persistKind is given. The store write happens
            // on the calling thread, before the turn is queued.
            string? recordId = persistId;
            if (string.IsNullOrEmpty(recordId) && !string.IsNullOrWhiteSpace(persistKind))
                recordId = PendingModalStore.Add(persistKind, persistPayload ?? string.Empty);
            OnUi(() =>
            {
                _queue.Add(new Turn
                {
                    Id = id!,
                    Show = show!,
                    IsShowing = isShowing,
                    RequiresSettledUi = requiresSettledUi,
                    PersistId = recordId
                });
                // Arms the settle gate so that IsSettled can later become true for this turn.
                if (requiresSettledUi) UiSettleGate.Arm();
                Pump();
            });
            return recordId;
        }

        public static void MarkSeen(string? persistId)
        {
            // Removes both the stored entry and its image folder; the floor is not released here.
            PendingModalStore.MarkSeen(persistId);
            PendingModalImageStore.Discard(persistId);
        }

        public static void RegisterReplayer(string? kind, Action<string, string>? replay)
        {
            if (string.IsNullOrWhiteSpace(kind) || replay is null) return;
            OnUi(() => { _replayers[kind.Trim()] = replay; });
        }

        public static void ReplayPending()
        {
            OnUi(() =>
            {
                try
                {
                    var pending = PendingModalStore.HasPending
                        ? PendingModalStore.All()
                        : new List<PendingModalStore.Entry>();
                    // Image folders belonging to entries All did not return, such as ones pruned
                    // after 30 days, are deleted before replay starts.
                    try { PendingModalImageStore.SweepOrphans(pending.Select(e => e?.Id ?? string.Empty)); }
                    catch { }
                    foreach (var entry in pending)
                    {
                        if (entry is null) continue;
                        // Entries whose kind has no registered replayer stay stored and are tried
                        // again on the next replay.
                        if (!_replayers.TryGetValue(entry.Kind, out var replay) || replay is null) continue;
                        try { replay(entry.Payload ?? string.Empty, entry.Id); }
                        catch (Exception ex)
                        { CrashLogger.Breadcrumb("PopupTrafficController replay '" + entry.Kind + "' (suppressed): " + ex.Message); }
                    }
                }
                catch (Exception ex)
                { CrashLogger.Breadcrumb("PopupTrafficController.ReplayPending (suppressed): " + ex.Message); }
            });
        }

        public static void ReleaseTurn(string? id)
        {
            if (string.IsNullOrWhiteSpace(id)) return;
            OnUi(() =>
            {
                // Only the current holder's id frees the floor; any other id still triggers a
                // Pump.
                if (_holder is not null && string.Equals(_holder.Id, id, StringComparison.Ordinal))
                {
                    _holder = null;
                    _holderMissingTicks = 0;
                }
                Pump();
            });
        }

        public static void RunWhenClear(Action? action)
        {
            if (action is null) return;
            OnUi(() =>
            {
                if (!IsBusy && !IsBlockerShowing) Invoke(action);
                else { _deferred.Add(action); EnsureTimer(); }
            });
        }

        private static void Pump()
        {
            if (_pumping) return;
            _pumping = true;
            try
            {
                // While a turn holds the floor, the timer keeps running so Tick can notice that
                // its popup never appeared.
                if (_holder is not null) { EnsureTimer(); return; }

                int pick = _queue.FindIndex(IsEligible);
                if (pick < 0)
                {
                    // Deferred actions run only when no eligible turn waits and no blocker shows;
                    // ineligible turns left in the queue keep the timer alive.
                    if (!IsBlockerShowing) FlushDeferred();
                    if (_deferred.Count == 0 && _queue.Count == 0) StopTimer();
                    else EnsureTimer();
                    return;
                }

                // An eligible turn waits but something else is on screen, so it is retried on a
                // later tick.
                if (!IsScreenClear()) { EnsureTimer(); return; }

                var next = _queue[pick];
                _queue.RemoveAt(pick);
                _holder = next;
                _holderMissingTicks = 0;
                // The timer starts before Show so that a popup that never appears can be
                // reclaimed.
                EnsureTimer();
                try { next.Show(); }
                catch (Exception ex)
                {
                    CrashLogger.Breadcrumb("PopupTrafficController show '" + next.Id + "' (suppressed): " + ex.Message);
                    // A Show that throws gives the floor back, and the next tick moves on to
                    // another turn.
                    _holder = null;
                }
            }
            finally { _pumping = false; }
        }

        private static bool IsScreenClear()
        {
            try
            {
                var app = Application.Current;
                if (app is null) return false;
                if (IsOnboardingLocked()) return false;
                if (!ForegroundPopupGuard.IsForeground(app.MainWindow)) return false;
                // True while a modal dialog loop runs on this thread.
                if (ComponentDispatcher.IsThreadModal) return false;
                foreach (Window window in app.Windows)
                {
                    if (window is null || window == app.MainWindow) continue;
                    if (!window.IsVisible) continue;
                    if (NonBlockingWindows.Contains(window.GetType().Name)) continue;
                    return false;
                }
                foreach (var (_, probe) in _blockers)
                {
                    try { if (probe()) return false; }
                    catch { }
                }
                return true;
            }
            catch { return false; }
        }

        private static void FlushDeferred()
        {
            if (_deferred.Count == 0) return;
            // The list is copied and cleared first, so an action that calls RunWhenClear again is
            // deferred anew rather than changing the list being iterated.
            var batch = _deferred.ToList();
            _deferred.Clear();
            foreach (var a in batch) Invoke(a);
        }

        private static void EnsureTimer()
        {
            if (_timer is not null) return;
            var app = Application.Current;
            if (app is null) return;
            _timer = new DispatcherTimer(TimeSpan.FromMilliseconds(600), DispatcherPriority.Background, Tick, app.Dispatcher);
            _timer.Start();
        }

        private static void StopTimer()
        {
            _timer?.Stop();
            _timer = null;
        }

        private static void Tick(object? sender, EventArgs e)
        {
            try
            {
                if (_holder is not null)
                {
                    // A holder without an IsShowing probe is never reclaimed by the timer; only
                    // ReleaseTurn frees the floor.
                    if (_holder.IsShowing is null) return;
                    bool up;
                    try { up = _holder.IsShowing(); } catch { return; }
                    if (up) { _holderMissingTicks = 0; return; }
                    // With 600 ms ticks, the fifth consecutive false probe, about three seconds,
                    // reclaims the floor; any true reading resets the count to zero.
                    if (++_holderMissingTicks < 5) return;
                    CrashLogger.Breadcrumb("PopupTrafficController: reclaiming floor from '" + _holder.Id + "' (never appeared).");
                    _holder = null;
                    _holderMissingTicks = 0;
                }
                if (_queue.Count == 0 && _deferred.Count == 0) { StopTimer(); return; }
                Pump();
            }
            catch (Exception ex) { CrashLogger.Breadcrumb("PopupTrafficController tick (suppressed): " + ex.Message); }
        }

        private static void OnUi(Action action)
        {
            var app = Application.Current;
            if (app is null) return;
            // Work runs inline on the UI thread, so the static lists are only touched there; from
            // other threads it is queued, and it is dropped when no Application exists.
            if (app.Dispatcher.CheckAccess()) Invoke(action);
            else app.Dispatcher.BeginInvoke(action);
        }

        private static void Invoke(Action action)
        {
            try { action(); }
            catch (Exception ex)
            { CrashLogger.Breadcrumb("PopupTrafficController (suppressed): " + ex.Message); }
        }
    }
}
