/*
 * Draws a background whose two accent shapes get radial gradient fills built from AccentColor, and
 * runs a storyboard from the control's resources. The storyboard is begun on Loaded and stopped on
 * Unloaded; in between it is only paused or resumed by UpdateAnimationState. That method is
 * reached from load, visibility changes, the host window's state, activation and deactivation
 * events, and PerformanceSettings.Changed. Window and settings subscriptions are attached on
 * Loaded and removed on Unloaded, and errors from the storyboard and event wiring are swallowed.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using EvmeRen.Helpers;

namespace EvmeRen.Controls
{
    public partial class AppAuroraBackground : UserControl
    {
        /// <summary>
        /// Setting the value, whether from XAML, a binding or code, goes through OnAccentChanged,
        /// which rebuilds both gradient brushes.
        /// </summary>
        public static readonly DependencyProperty AccentColorProperty =
            DependencyProperty.Register(nameof(AccentColor), typeof(Color), typeof(AppAuroraBackground),
                new PropertyMetadata(Color.FromRgb(0x00, 0xC8, 0x53), OnAccentChanged));

        public Color AccentColor
        {
            get => (Color)GetValue(AccentColorProperty);
            set => SetValue(AccentColorProperty, value);
        }

        /// <summary>
        /// Found in the control's resources on the first load and reused on later loads.
        /// </summary>
        private Storyboard? _drift;

        /// <summary>
        /// Holds the window whose events are subscribed, so UnhookHostWindow detaches from that
        /// same instance.
        /// </summary>
        private Window? _hostWindow;
        private bool _loaded;
        /// <summary>
        /// UpdateAnimationState does nothing while this is false, because Pause and Resume only act
        /// on a storyboard begun controllably on this control.
        /// </summary>
        private bool _started;

        public AppAuroraBackground()
        {
            InitializeComponent();
            // The change callback does not run for the default value, so the default is applied
            // here, after InitializeComponent has created Accent1 and Accent2.
            ApplyAccent(AccentColor);
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
            IsVisibleChanged += OnIsVisibleChanged;
        }

        private static void OnAccentChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is AppAuroraBackground bg) bg.ApplyAccent((Color)e.NewValue);
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            _loaded = true;
            try
            {
                if (_drift is null) _drift = Resources["DriftStoryboard"] as Storyboard;
                // Begun controllable on this control, so UpdateAnimationState can pause and
                // resume it; Unloaded stops it and the next load begins it again.
                if (_drift is not null && !_started) { _drift.Begin(this, true); _started = true; }
            }
            catch { }

            // Window.GetWindow only finds a window once the control is in a visual tree, so
            // hooking happens on load rather than in the constructor.
            HookHostWindow();
            // The event is static and would keep this control reachable after it leaves the tree,
            // so it is removed again in OnUnloaded.
            PerformanceSettings.Changed += OnPerformanceChanged;

            // Runs after Begin, so a storyboard started while hidden, minimized or with animations
            // disabled is paused at once.
            UpdateAnimationState();
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            _loaded = false;
            PerformanceSettings.Changed -= OnPerformanceChanged;
            UnhookHostWindow();

            try
            {
                if (_drift is not null && _started) { _drift.Stop(this); _started = false; }
            }
            catch { }
        }

        private void OnPerformanceChanged()
        {
            // BeginInvoke queues the check on the control's dispatcher, so it runs on the UI
            // thread whichever thread raises Changed.
            try { Dispatcher.BeginInvoke(UpdateAnimationState); } catch { }
        }

        private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
            => UpdateAnimationState();

        private void HookHostWindow()
        {
            try
            {
                var w = Window.GetWindow(this);
                // Loaded can fire again under the same window; returning here avoids subscribing
                // the handlers twice.
                if (ReferenceEquals(w, _hostWindow)) return;
                UnhookHostWindow();
                _hostWindow = w;
                if (_hostWindow is not null)
                {
                    _hostWindow.StateChanged += OnHostWindowChanged;
                    _hostWindow.Activated += OnHostWindowChanged;
                    _hostWindow.Deactivated += OnHostWindowChanged;
                }
            }
            catch { }
        }

        private void UnhookHostWindow()
        {
            if (_hostWindow is null) return;
            try
            {
                _hostWindow.StateChanged -= OnHostWindowChanged;
                _hostWindow.Activated -= OnHostWindowChanged;
                _hostWindow.Deactivated -= OnHostWindowChanged;
            }
            catch { }
            // Cleared even if detaching threw, so a later hook starts fresh.
            _hostWindow = null;
        }

        private void OnHostWindowChanged(object? sender, EventArgs e) => UpdateAnimationState();

        private void UpdateAnimationState()
        {
            try
            {
                if (_drift is null || !_started) return;

                // With no host window, focus is treated as satisfied and only load state,
                // visibility and the setting decide.
                bool hostFocused = _hostWindow is null
                    || (_hostWindow.WindowState != WindowState.Minimized && _hostWindow.IsActive);

                // Example: minimizing the window raises StateChanged, hostFocused becomes false
                // and the storyboard pauses; restoring and activating it raises events that resume
                // it.
                bool want = _loaded && IsVisible && hostFocused && !PerformanceSettings.DisableAnimations;

                if (want)
                {
                    _drift.Resume(this);
                }
                else
                {
                    _drift.Pause(this);
                }
            }
            catch { }
        }

        private void ApplyAccent(Color c)
        {
            // Skips while the named shapes do not exist yet, such as a change during
            // InitializeComponent; the constructor's later call applies the current value.
            if (Accent1 is null || Accent2 is null) return;

            // Only the accent's RGB channels are used and its own alpha is ignored: alpha 0x46 at
            // the centre, 0x18 at 45% and fully transparent at the edge.
            Accent1.Fill = Radial(
                Color.FromArgb(0x46, c.R, c.G, c.B),
                Color.FromArgb(0x18, c.R, c.G, c.B),
                Color.FromArgb(0x00, c.R, c.G, c.B));

            // The second shape starts weaker at 0x36 and fades straight to transparent.
            Accent2.Fill = Radial(
                Color.FromArgb(0x36, c.R, c.G, c.B),
                Color.FromArgb(0x00, c.R, c.G, c.B));
        }

        /// <summary>
        /// Centre and radius 0.5 are relative to the shape's bounding box, so the gradient ellipse
        /// touches its edges.
        /// </summary>
        private static RadialGradientBrush Radial(Color inner, Color mid, Color outer)
        {
            var b = new RadialGradientBrush
            {
                GradientOrigin = new Point(0.5, 0.5),
                Center = new Point(0.5, 0.5),
                RadiusX = 0.5,
                RadiusY = 0.5,
                GradientStops =
                {
                    new GradientStop(inner, 0.0),
                    new GradientStop(mid,   0.45),
                    new GradientStop(outer, 1.0),
                }
            };
            // A frozen brush is immutable, so WPF does not have to track it for changes.
            b.Freeze();
            return b;
        }

        private static RadialGradientBrush Radial(Color inner, Color outer)
        {
            var b = new RadialGradientBrush
            {
                GradientOrigin = new Point(0.5, 0.5),
                Center = new Point(0.5, 0.5),
                RadiusX = 0.5,
                RadiusY = 0.5,
                GradientStops =
                {
                    new GradientStop(inner, 0.0),
                    new GradientStop(outer, 1.0),
                }
            };
            b.Freeze();
            return b;
        }
    }
}
