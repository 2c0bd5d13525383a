using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace EvmeRen.Controls.Speedrun
{
    /// <summary>
    /// Pure layout for the speedrun overlay panel. Holds no business logic - the header and the
    /// split list's row template are bound to whatever view model the host provides.
    ///
    /// The editor preview (<see cref="SpeedrunOverlayPreview"/>) hosts this same control, so the
    /// preview shows exactly what the real overlay shows.
    /// </summary>
    public partial class SpeedrunOverlayPanel : UserControl
    {
        /// <summary>
        /// Defaults to 300 device-independent pixels when the host never sets a value.
        /// </summary>
        public static readonly DependencyProperty SplitsMaxHeightProperty =
            DependencyProperty.Register(nameof(SplitsMaxHeight), typeof(double), typeof(SpeedrunOverlayPanel), new PropertyMetadata(300.0));

        /// <summary>
        /// Host-driven maximum height for the splits list scroller. Once content grows past it,
        /// the list scrolls instead of the panel getting taller.
        /// </summary>
        public double SplitsMaxHeight
        {
            get => (double)GetValue(SplitsMaxHeightProperty);
            set => SetValue(SplitsMaxHeightProperty, value);
        }

        // Stage-theme-driven colours (deltas, gold, live accent, timer, split name); resolved
        // from the shared StageThemeService when the panel is loaded.
        private Services.Speedrun.StageThemeService? _stageTheme;

        public SpeedrunOverlayPanel()
        {
            InitializeComponent();
            Loaded += OnPanelLoaded;
            Unloaded += OnPanelUnloaded;
        }

        private void OnPanelLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Resolved only once per panel instance. A panel that is unloaded and reloaded
                // reuses the same service and does not look it up again.
                if (_stageTheme == null) _stageTheme = App.Services?.GetService<Services.Speedrun.StageThemeService>();
                if (_stageTheme == null) return;
                // Loaded can fire more than once, for example when the panel is re-parented.
                // Removing the handler before adding it keeps exactly one subscription, so each
                // theme change is not applied twice.
                _stageTheme.ThemeChanged -= OnStageThemeChanged;
                _stageTheme.ThemeChanged += OnStageThemeChanged;
                // Applies the current theme at once, because ThemeChanged only reports later
                // changes.
                ApplyThemeBrushes(_stageTheme.Current);
            }
            catch { }
        }

        /// <summary>
        /// Detaches from the shared service so that a long-lived service does not keep an unloaded
        /// panel alive through its handler.
        /// </summary>
        private void OnPanelUnloaded(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_stageTheme != null) _stageTheme.ThemeChanged -= OnStageThemeChanged;
            }
            catch { }
        }

        /// <summary>
        /// ThemeChanged may be raised off the UI thread. Resources must be touched on the
        /// dispatcher thread, so the call is marshalled there.
        /// </summary>
        private void OnStageThemeChanged(object? sender, Models.Speedrun.StageLayoutTheme t)
        {
            var d = Dispatcher;
            if (d != null && !d.CheckAccess())
            {
                try { d.BeginInvoke(new Action(() => ApplyThemeBrushes(t))); } catch { }
                return;
            }
            ApplyThemeBrushes(t);
        }

        private void ApplyThemeBrushes(Models.Speedrun.StageLayoutTheme? t)
        {
            // A null theme leaves every brush as it is rather than clearing it.
            if (t == null) return;
            try
            {
                SetBrush("DeltaAheadGainBrush",   t.AheadGainColor);
                SetBrush("DeltaAheadLoseBrush",   t.AheadLossColor);
                SetBrush("DeltaBehindGainBrush",  t.BehindGainColor);
                SetBrush("DeltaBehindLoseBrush",  t.BehindLossColor);
                SetBrush("SpeedrunGoldBrush",     t.GoldColor);
                SetBrush("SpeedrunLiveBrush",     t.AccentColor);
                // Same accent colour with alpha forced to 38 of 255 (about 15% opacity), used as a
                // faint backing behind the live accent.
                SetBrush("SpeedrunLiveBackingBrush", t.AccentColor, overrideAlpha: 38);
                SetBrush("StageTimerBrush",       t.TimerColor);
                SetBrush("StageSplitNameBrush",   t.SplitNameColor);
            }
            catch { }
        }

        /// <summary>
        /// Writes into this panel's own Resources, so bindings that look the key up see the new
        /// brush while other panels keep theirs. An empty or unparsable colour leaves the existing
        /// brush in place.
        /// </summary>
        private void SetBrush(string key, string? hex, byte? overrideAlpha = null)
        {
            if (ParseBrush(hex, overrideAlpha) is Brush b) Resources[key] = b;
        }

        private static Brush? ParseBrush(string? hex, byte? overrideAlpha)
        {
            if (string.IsNullOrWhiteSpace(hex)) return null;
            try
            {
                // Accepts anything WPF's ColorConverter understands, such as #RRGGBB, #AARRGGBB or
                // named colours. Any other value yields null.
                if (ColorConverter.ConvertFromString(hex) is not Color c) return null;
                if (overrideAlpha.HasValue) c.A = overrideAlpha.Value;
                var brush = new SolidColorBrush(c);
                // A frozen brush cannot be changed afterwards and can be used from any thread.
                brush.Freeze();
                return brush;
            }
            catch { return null; }
        }

        /// <summary>Exposes the panel's own context menu so the host can show it from another
        /// window. Null until after initialisation.</summary>
        public ContextMenu OverlayMenu => OverlayContextMenu;

        /// <summary>
        /// Toggles the panel's own chrome between its normal themed background and fully
        /// transparent - used by the editor preview (<see cref="SpeedrunOverlayPreview"/>) to show
        /// what the panel looks like floating over an in-game scene.
        /// </summary>
        public void SetTransparentBackground(bool transparent)
        {
            // PanelRoot is the Border the theme's background binds onto.
            if (PanelRoot == null) return;
            // Assigning a local value replaces the theme binding. The else branch must rebind for
            // theme tracking to resume.
            if (transparent)
            {
                PanelRoot.Background = System.Windows.Media.Brushes.Transparent;
            }
            else
            {
                // Restore the theme-bound background so the panel tracks theme changes again.
                PanelRoot.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("StageBackgroundBrush"));
            }
        }

        /// <summary>
        /// Removes the effect (drop shadow) from the panel's content so a capture does not pick
        /// up the shadow's translucent halo.
        /// </summary>
        public void DisableShadowForCapture()
        {
            // Only the top-level content element loses its effect, and nothing here restores it.
            if (Content is System.Windows.UIElement shellPart) shellPart.Effect = null;
        }

        /// <summary>
        /// Keeps the selected split visible when the list is capped by SplitsMaxHeight and scrolls.
        /// </summary>
        private void SplitsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (SplitsList.SelectedItem != null)
            {
                SplitsList.ScrollIntoView(SplitsList.SelectedItem);
            }
        }
    }
}
