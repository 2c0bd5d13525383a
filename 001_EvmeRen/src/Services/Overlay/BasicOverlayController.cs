using System;
using System.Windows;
using EvmeRen.Helpers;
using EvmeRen.ViewModels.Overlay;
using EvmeRen.Views.Windows;

namespace EvmeRen.Services.Overlay
{
    /// <summary>
    /// Shows and hides the Basic overlay (the small always-on-top panel of live machine metrics)
    /// to match <see cref="BasicOverlayPreferences.Enabled"/>. The hotkey flips the preference;
    /// the metrics source only runs while the panel is up.
    /// </summary>
    public sealed class BasicOverlayController
    {
        private readonly IBasicMetricsSource _source;
        private BasicOverlayWindow? _window;
        private BasicOverlayViewModel? _vm;

        public BasicOverlayController(IBasicMetricsSource source)
        {
            _source = source ?? throw new ArgumentNullException(nameof(source));
            BasicOverlayPreferences.Changed += OnPreferencesChanged;
        }

        public bool IsShowing => _window != null;

        /// <summary>The hotkey: switch the Basic overlay on or off (persisted).</summary>
        public void Toggle()
        {
            BasicOverlayPreferences.Enabled = !BasicOverlayPreferences.Enabled;
            ApplyState();
        }

        /// <summary>Open or close the panel to match the saved preference.</summary>
        public void ApplyState()
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher != null && !dispatcher.CheckAccess()) { dispatcher.BeginInvoke(new Action(ApplyState)); return; }
            try
            {
                if (BasicOverlayPreferences.Enabled) Show();
                else Hide();
            }
            catch (Exception ex) { CrashLogger.Breadcrumb($"BasicOverlayController.ApplyState (suppressed): {ex.Message}"); }
        }

        private void OnPreferencesChanged() => ApplyState();

        private void Show()
        {
            if (_window != null) return;
            _source.Start();
            _vm = new BasicOverlayViewModel(_source);
            _window = new BasicOverlayWindow(_vm);
            _window.Closed += OnWindowClosed;
            _window.Show();
        }

        private void Hide()
        {
            if (_window == null) return;
            try { _window.Close(); } catch { }
        }

        private void OnWindowClosed(object? sender, EventArgs e)
        {
            if (sender is BasicOverlayWindow w) w.Closed -= OnWindowClosed;
            _window = null;
            try { _vm?.Dispose(); } catch { }
            _vm = null;
            try { _source.Stop(); } catch { }
        }
    }
}
