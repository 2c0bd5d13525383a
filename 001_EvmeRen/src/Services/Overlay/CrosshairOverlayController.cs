using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Win32;
using EvmeRen.Models.Crosshair;
using EvmeRen.Services.Crosshair;
using EvmeRen.Views.Windows;

namespace EvmeRen.Services.Overlay
{
    /// <summary>
    /// Owns the on-screen crosshair: one <see cref="CrosshairOverlayWindow"/> per display it
    /// shows on, drawing the active saved crosshair (or the spec the Crosshair page is editing).
    ///
    /// <para>The crosshair shows only while all of these hold: it is switched on
    /// (<see cref="CrosshairPreferences.Enabled"/>), the add-on is owned and not switched off by
    /// the server (<see cref="CrosshairAccess.IsAvailable"/>), the guard allows it (no guarded
    /// title running, or a Tier 3 title the user opted in), and, with "game only" on, one of the
    /// user's games is running.</para>
    ///
    /// <para>Placement follows the preferences: every display, the display under the cursor, or
    /// the chosen display. On a display that holds the foreground game's window, the crosshair
    /// centres on that window.</para>
    /// </summary>
    public sealed class CrosshairOverlayController
    {
        private const int PlacementPollMs = 500;

        private readonly List<CrosshairOverlayWindow> _windows = new();
        private CrosshairLibraryService? _library;
        private CrosshairGuardService? _guard;
        private DispatcherTimer? _placementTimer;
        private CrosshairSpec? _liveSpec;
        private string _placementKey = string.Empty;
        private bool _started;

        /// <summary>
        /// The guard's latest verdict; guarded (Tier 1, no title) until the guard has run, so
        /// nothing draws before the first evaluation.
        /// </summary>
        public GuardVerdict LastGuardVerdict { get; private set; } = new GuardVerdict { Tier = GuardTier.Tier1 };

        /// <summary>Raised on the UI thread whenever the guard's verdict changes.</summary>
        public event Action<GuardVerdict>? GuardVerdictChanged;

        public bool IsShowing => _windows.Count > 0;

        [StructLayout(LayoutKind.Sequential)]
        private struct POINT { public int X, Y; }
        [DllImport("user32.dll")] private static extern bool GetCursorPos(out POINT point);

        public void Start(CrosshairLibraryService library, CrosshairGuardService guard)
        {
            if (_started) return;
            _started = true;
            _library = library ?? throw new ArgumentNullException(nameof(library));
            _guard = guard ?? throw new ArgumentNullException(nameof(guard));

            _library.Changed += OnLibraryChanged;
            _guard.VerdictChanged += OnVerdictChanged;
            CrosshairPreferences.Changed += OnPreferencesChanged;

            _guard.Start();
            LastGuardVerdict = _guard.Current;

            var dispatcher = Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;
            _placementTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(PlacementPollMs), DispatcherPriority.Background,
                (_, _) => Refresh(), dispatcher);
            Refresh();
        }

        public void Stop()
        {
            if (!_started) return;
            _started = false;
            try { _placementTimer?.Stop(); } catch { }
            if (_library != null) _library.Changed -= OnLibraryChanged;
            if (_guard != null) _guard.VerdictChanged -= OnVerdictChanged;
            CrosshairPreferences.Changed -= OnPreferencesChanged;
            OnUi(CloseAll);
        }

        /// <summary>
        /// The hotkey: switch the crosshair on or off. Does nothing unless the add-on is owned and
        /// enabled.
        /// </summary>
        public void Toggle()
        {
            if (!CrosshairAccess.IsAvailable()) return;
            CrosshairPreferences.Enabled = !CrosshairPreferences.Enabled;
        }

        /// <summary>
        /// Draw <paramref name="spec"/> now (the Crosshair page's live edit). The next library
        /// change (a save or another pick) returns to the active saved crosshair.
        /// </summary>
        public void ApplySpec(CrosshairSpec spec)
        {
            if (spec == null) return;
            _liveSpec = spec;
            OnUi(() => { foreach (var w in _windows) w.ApplySpec(spec); });
        }

        private CrosshairSpec CurrentSpec => _liveSpec ?? _library?.Active?.Spec ?? new CrosshairSpec();

        /// <summary>
        /// Allowed titles draw; a Tier 3 title draws only with the user's per-title opt-in; every
        /// other guarded verdict hides the crosshair.
        /// </summary>
        public static bool GuardAllows(GuardVerdict? verdict)
            => verdict != null
               && (verdict.Tier == GuardTier.Allowed
                   || (verdict.Tier == GuardTier.Tier3 && CrosshairGuardService.IsOverrideAllowed(verdict)));

        private bool ShouldShow()
        {
            if (!CrosshairPreferences.Enabled) return false;
            if (!CrosshairAccess.IsAvailable()) return false;
            if (!GuardAllows(LastGuardVerdict)) return false;
            return !CrosshairPreferences.GameOnly || AnyGameRunning();
        }

        private static bool AnyGameRunning()
        {
            try { return (App.Services?.GetService<Data.GameSessionCoordinator>()?.RunningCount ?? 0) > 0; }
            catch { return false; }
        }

        private void OnLibraryChanged()
        {
            _liveSpec = null;
            OnUi(() => { var spec = CurrentSpec; foreach (var w in _windows) w.ApplySpec(spec); });
        }

        private void OnVerdictChanged(GuardVerdict verdict)
        {
            LastGuardVerdict = verdict;
            OnUi(() =>
            {
                Refresh();
                try { GuardVerdictChanged?.Invoke(verdict); } catch { }
            });
        }

        private void OnPreferencesChanged() => OnUi(Refresh);

        /// <summary>Open, move or close the windows to match the current state.</summary>
        private void Refresh()
        {
            try
            {
                if (!ShouldShow()) { CloseAll(); return; }

                var targets = TargetMonitors();
                var key = string.Join(";", targets.Select(m => m?.Bounds.ToString() ?? "primary"));
                if (key == _placementKey && _windows.Count > 0) return;

                CloseAll();
                _placementKey = key;
                var spec = CurrentSpec;
                foreach (var monitor in targets)
                {
                    var w = new CrosshairOverlayWindow();
                    if (monitor != null) w.TargetResolverPx = () => TargetArea(monitor);
                    w.ApplySpec(spec);
                    w.Show();
                    _windows.Add(w);
                }
            }
            catch (Exception ex) { CrashLogger.Breadcrumb($"CrosshairOverlayController.Refresh (suppressed): {ex.Message}"); }
        }

        /// <summary>
        /// The displays to draw on; a single null entry means "no display list", and the window
        /// falls back to the foreground game or the primary screen.
        /// </summary>
        private static List<GameWindowProbe.MonitorInfo?> TargetMonitors()
        {
            var all = GameWindowProbe.GetAllMonitors();
            if (all.Count == 0) return new List<GameWindowProbe.MonitorInfo?> { null };
            if (CrosshairPreferences.ShowOnAllMonitors) return all.Cast<GameWindowProbe.MonitorInfo?>().ToList();
            if (CrosshairPreferences.FollowCursorMonitor && GetCursorPos(out var p))
            {
                var under = all.FirstOrDefault(m => m.Bounds.Contains(new Point(p.X, p.Y)));
                if (under != null) return new List<GameWindowProbe.MonitorInfo?> { under };
            }
            int chosen = Math.Clamp(CrosshairPreferences.ChosenMonitorIndex, 0, all.Count - 1);
            return new List<GameWindowProbe.MonitorInfo?> { all[chosen] };
        }

        /// <summary>The foreground game's window when it sits on this display, else the display.</summary>
        private static Rect TargetArea(GameWindowProbe.MonitorInfo monitor)
        {
            try
            {
                var game = GameWindowProbe.TryGetForegroundGameWindowRectPx((uint)Environment.ProcessId);
                if (game.Width >= 50 && game.Height >= 50
                    && monitor.Bounds.Contains(new Point(game.X + game.Width / 2, game.Y + game.Height / 2)))
                    return game;
            }
            catch { }
            return monitor.Bounds;
        }

        private void CloseAll()
        {
            foreach (var w in _windows.ToList())
            {
                try { w.Close(); } catch { }
            }
            _windows.Clear();
            _placementKey = string.Empty;
        }

        private static void OnUi(Action action)
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher != null && !dispatcher.CheckAccess()) dispatcher.BeginInvoke(action);
            else action();
        }
    }
}
