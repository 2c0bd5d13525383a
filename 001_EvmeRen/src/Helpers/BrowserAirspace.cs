using System;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace EvmeRen.Helpers
{
    /// <summary>
    /// Process-wide marker raised around short, modal dialogs that must sit on top of the in-app
    /// browser, and while the main window is minimized. Keep scopes narrowly wrapped around the
    /// dialogs that need them.
    /// </summary>
    public static class BrowserAirspace
    {
        private static int _depth;
        private static int _offScreen;   // 1 while the attached window is minimized
        private static Window? _window;

        /// <summary>
        /// True while the attached window is minimized, i.e. OFF SCREEN. Raises the same
        /// <see cref="Changed"/> event as the modal scopes.
        /// </summary>
        public static bool IsWindowOffScreen => Volatile.Read(ref _offScreen) != 0;

        /// <summary>Attach the app main window so minimize/restore can drive suppression.</summary>
        public static void AttachWindow(Window window)
        {
            // Re-attaching the same window does nothing, so its StateChanged handler is never
            // added twice.
            if (window is null || ReferenceEquals(window, _window)) return;
            if (_window is not null)
            {
                // The previous window is detached first, so only the latest attached window drives
                // the off-screen flag.
                try { _window.StateChanged -= OnWindowStateChanged; } catch { /* noop */ }
            }
            _window = window;
            try { window.StateChanged += OnWindowStateChanged; } catch { /* noop */ }
            // Applied immediately so a window attached while already minimized is flagged without
            // waiting for a state change.
            ApplyWindowState();
        }

        private static void OnWindowStateChanged(object? sender, EventArgs e) => ApplyWindowState();

        private static void ApplyWindowState()
        {
            var window = _window;
            if (window is null) return;

            bool minimized;
            try { minimized = window.WindowState == WindowState.Minimized; }
            catch { return; }

            if (minimized)
            {
                // The exchange makes only the transition from 0 to 1 raise Changed; repeated
                // minimized notifications stay silent.
                if (Interlocked.Exchange(ref _offScreen, 1) == 0) Raise();
                return;
            }

            // Nothing to clear when the flag is already off, which avoids queuing a dispatcher
            // callback on every restore.
            if (Volatile.Read(ref _offScreen) == 0) return;

            // Restored — clear the flag once the dispatcher is idle, so the window has
            // repainted first. A window minimized again in the meantime keeps the flag.
            try
            {
                window.Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        var current = _window;
                        // Re-checked at idle time because the window may have been minimized
                        // again, or another window attached, since the restore.
                        if (current is null || current.WindowState == WindowState.Minimized) return;
                        if (Interlocked.Exchange(ref _offScreen, 0) == 1) Raise();
                    }
                    catch { /* noop */ }
                }), DispatcherPriority.ApplicationIdle);
            }
            catch
            {
                // If the dispatcher cannot queue the callback, the flag is cleared at once so
                // suppression does not stay on.
                if (Interlocked.Exchange(ref _offScreen, 0) == 1) Raise();
            }
        }

        /// <summary>True while a modal scope is open or the window is minimized.</summary>
        public static bool IsSuppressed => Volatile.Read(ref _depth) > 0 || IsWindowOffScreen;

        /// <summary>Raised when suppression may have started or ended.</summary>
        public static event EventHandler? Changed;

        public static IDisposable Suppress() => new Scope();

        private static void Enter()
        {
            // Only the first open scope raises Changed; nested scopes just deepen the count.
            if (Interlocked.Increment(ref _depth) == 1) Raise();
        }

        private static void Exit()
        {
            int remaining = Interlocked.Decrement(ref _depth);
            // Extra exits clamp the depth back to 0, so one stray Exit cannot leave it negative
            // and mask a later Enter.
            if (remaining < 0) { Interlocked.Exchange(ref _depth, 0); remaining = 0; }
            if (remaining == 0) Raise();
        }

        private static void Raise()
        {
            try { Changed?.Invoke(null, EventArgs.Empty); }
            catch { /* never let a subscriber break the caller */ }
        }

        private sealed class Scope : IDisposable
        {
            private int _disposed;

            public Scope() => Enter();

            public void Dispose()
            {
                // Disposing a scope twice decrements the depth only once.
                if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
                Exit();
            }
        }
    }
}
