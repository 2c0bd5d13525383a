using System.Windows;

namespace EvmeRen.Helpers
{
    /// <summary>
    /// Tracks whether the WINDOW HOSTING a control is in the foreground, by subscribing directly to the host
    /// <see cref="Window"/>'s Activated/Deactivated/StateChanged events and reporting every edge to the caller.
    /// </summary>
    public sealed class HostWindowActivationWatcher
    {
        private readonly FrameworkElement _owner;
        private readonly System.Action<bool> _onActiveChanged;
        private Window? _window;

        /// <param name="owner">Any element in the host window's visual tree — the window is resolved via
        /// <see cref="Window.GetWindow"/>. Hooking starts immediately if <paramref name="owner"/> is already
        /// loaded, else on <see cref="FrameworkElement.Loaded"/>.</param>
        /// <param name="onActiveChanged">Invoked with the new active state on every Activated/Deactivated/StateChanged
        /// edge — the caller drives whatever visual refresh that page needs.</param>
        public HostWindowActivationWatcher(FrameworkElement owner, System.Action<bool> onActiveChanged)
        {
            _owner = owner ?? throw new System.ArgumentNullException(nameof(owner));
            _onActiveChanged = onActiveChanged ?? throw new System.ArgumentNullException(nameof(onActiveChanged));
            // Loaded/Unloaded stay subscribed for the watcher's life so the window can be rehooked
            // each time the owner is re-added to a tree.
            _owner.Loaded += OnOwnerLoaded;
            _owner.Unloaded += OnOwnerUnloaded;
            // An already-loaded owner never raises Loaded again, so hook now; no notification is
            // sent here, the caller reads IsActive itself.
            if (_owner.IsLoaded) { Hook(); }
        }

        /// <summary>Whether the host window is active: a minimized window forces false, and with no resolvable window
        /// yet this reads true.</summary>
        public bool IsActive => _window == null || (_window.WindowState != WindowState.Minimized && _window.IsActive);

        private void OnOwnerLoaded(object sender, RoutedEventArgs e)
        {
            Hook();
            // Reports the state after every load, since activation may have changed while the
            // owner was unloaded.
            Notify();
        }

        private void OnOwnerUnloaded(object sender, RoutedEventArgs e) => Unhook();

        private void Hook()
        {
            try
            {
                var window = Window.GetWindow(_owner);
                // Same window already hooked: return to avoid double-subscribing, which would fire
                // the callback twice per edge.
                if (ReferenceEquals(window, _window)) { return; }
                // A different window (owner reparented) drops the old handlers first so the old
                // window can't keep raising them.
                Unhook();
                _window = window;
                if (_window != null)
                {
                    _window.Activated += OnWindowChanged;
                    _window.Deactivated += OnWindowChanged;
                    _window.StateChanged += OnWindowChanged;
                }
            }
            catch { /* window unreachable this tick — retried on the next Loaded */ }
        }

        private void Unhook()
        {
            if (_window == null) { return; }
            try
            {
                _window.Activated -= OnWindowChanged;
                _window.Deactivated -= OnWindowChanged;
                _window.StateChanged -= OnWindowChanged;
            }
            catch { /* window already gone */ }
            _window = null;
        }

        private void OnWindowChanged(object? sender, System.EventArgs e) => Notify();

        private void Notify()
        {
            // Callback exceptions are swallowed so a failing page refresh can't break the window's
            // event dispatch.
            try { _onActiveChanged(IsActive); } catch { }
        }
    }
}
