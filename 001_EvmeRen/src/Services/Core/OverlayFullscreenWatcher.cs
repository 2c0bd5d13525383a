using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Threading;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Win32;

namespace EvmeRen.Services.Core
{
    /// <summary>
    /// Holds back overlay cards that cannot be drawn while a game owns the screen in exclusive
    /// fullscreen: <see cref="RunOnExit"/> queues the action, and a once-a-second check runs the
    /// queue on the UI thread as soon as no exclusive-fullscreen game is up.
    /// </summary>
    public sealed class OverlayFullscreenWatcher
    {
        private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(1);

        private readonly object _lock = new();
        private readonly List<Action> _pending = new();
        private DispatcherTimer? _timer;

        public void Start()
        {
            if (_timer != null) return;
            _timer = UiTimer.Create(PollInterval, (_, _) => Check());
            _timer.Start();
        }

        public void Stop()
        {
            try { _timer?.Stop(); } catch { }
            _timer = null;
        }

        /// <summary>Run <paramref name="action"/> once exclusive fullscreen has ended.</summary>
        public void RunOnExit(Action action)
        {
            if (action == null) return;
            lock (_lock) _pending.Add(action);
        }

        private void Check()
        {
            List<Action> due;
            lock (_lock)
            {
                if (_pending.Count == 0) return;
                bool fullscreen;
                try { fullscreen = GameWindowProbe.IsD3dExclusiveFullscreenActive(); }
                catch { fullscreen = false; }
                if (fullscreen) return;
                due = new List<Action>(_pending);
                _pending.Clear();
            }
            foreach (var action in due)
            {
                try { action(); }
                catch (Exception ex) { CrashLogger.Breadcrumb($"OverlayFullscreenWatcher action failed: {ex.Message}"); }
            }
        }
    }
}
