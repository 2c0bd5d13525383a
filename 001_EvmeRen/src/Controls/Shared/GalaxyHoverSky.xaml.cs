/*
 * Runs a drifting, twinkling star backdrop as a three-state machine (stopped, moving, paused) held
 * in _begun and _moving. Changes to visibility and to IsStill both go through Sync, which picks
 * Halt, Freeze or Run, while unloading calls Halt directly. On the first start after a stop, Run
 * adds the side tiles and begins the drift storyboard; later starts resume it instead. Every
 * transition forwards the same action to the middle tile and both side tiles, and any exception is
 * logged as a breadcrumb and swallowed.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace EvmeRen.Controls.Shared
{
    /// <summary>
    /// Drifting star sky made of <see cref="GalaxySkyTile"/>s on the <c>SkyField</c> canvas, moved by
    /// the <c>SkyDrift</c> storyboard resource.
    ///
    /// <c>IsVisible</c> and <see cref="IsStill"/> gate the animation: a hidden or unloaded control stops
    /// the clock and the twinkles, a visible still control pauses them, and a visible moving control
    /// starts or resumes them.
    /// </summary>
    public partial class GalaxyHoverSky : UserControl
    {
        private Storyboard? _clock;
        private GalaxySkyTile? _tileLeft;
        private GalaxySkyTile? _tileRight;
        /// <summary>
        /// True from a successful Begin until Halt; Run uses it to choose between Begin and Resume.
        /// </summary>
        private bool _begun;
        /// <summary>
        /// True while the drift is running and not paused; it makes repeated Run or Freeze calls
        /// no-ops.
        /// </summary>
        private bool _moving;

        public GalaxyHoverSky()
        {
            InitializeComponent();
            IsVisibleChanged += OnIsVisibleChanged;
            Unloaded += OnUnloaded;
        }

        public static readonly DependencyProperty IsStillProperty = DependencyProperty.Register(nameof(IsStill), typeof(bool), typeof(GalaxyHoverSky), new PropertyMetadata(false, OnIsStillChanged));
        public bool IsStill { get => (bool)GetValue(IsStillProperty); set => SetValue(IsStillProperty, value); }

        private static void OnIsStillChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) => (d as GalaxyHoverSky)?.Sync();

        private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e) => Sync();
        private void OnUnloaded(object sender, RoutedEventArgs e) => Halt();

        private void Sync()
        {
            // Visibility takes priority: a hidden control halts even when IsStill is false.
            if (!IsVisible) Halt();
            else if (IsStill) Freeze();
            else Run();
        }

        /// <summary>Creates the left and right neighbour tiles on the first run. No-op thereafter.</summary>
        private void EnsureSideTiles()
        {
            // The side tiles are kept across Halt, so a restart reuses them and does not add more
            // children to SkyField.
            if (_tileLeft != null) return;
            _tileLeft = new GalaxySkyTile();
            // With TileWidth 420, the left tile sits at x = -420 and the right at x = 420, so they
            // flank the middle tile; both share the top offset of -60.
            Canvas.SetLeft(_tileLeft, -GalaxySkyTile.TileWidth);
            Canvas.SetTop(_tileLeft, GalaxySkyTile.TileTop);
            _tileRight = new GalaxySkyTile();
            Canvas.SetLeft(_tileRight, GalaxySkyTile.TileWidth);
            Canvas.SetTop(_tileRight, GalaxySkyTile.TileTop);
            SkyField.Children.Add(_tileLeft);
            SkyField.Children.Add(_tileRight);
        }

        private void Run()
        {
            if (_moving) return;
            try
            {
                if (!_begun)
                {
                    EnsureSideTiles();
                    // A missing resource makes FindResource throw, which is caught below; a
                    // resource that is not a Storyboard leaves _clock null and returns with both
                    // flags false, so the next Sync tries again.
                    _clock ??= FindResource("SkyDrift") as Storyboard;
                    if (_clock == null) return;
                    // Beginning as controllable is what lets the later Pause, Resume and Stop
                    // calls with this control take effect.
                    _clock.Begin(this, true);
                    TileMid.StartTwinkles();
                    _tileLeft?.StartTwinkles();
                    _tileRight?.StartTwinkles();
                    _begun = true;
                }
                else
                {
                    _clock?.Resume(this);
                    TileMid.ResumeTwinkles();
                    _tileLeft?.ResumeTwinkles();
                    _tileRight?.ResumeTwinkles();
                }
                // Only reached when nothing above threw; after an exception _moving stays false,
                // so the next Sync retries Run.
                _moving = true;
            }
            catch (Exception ex) { try { Helpers.CrashLogger.Breadcrumb("GalaxyHoverSky.Run (suppressed): " + ex.Message); } catch { } }
        }

        private void Freeze()
        {
            if (!_moving) return;
            // The flag is cleared before pausing, so the state reads as paused even if a pause
            // call throws.
            _moving = false;
            try { _clock?.Pause(this); TileMid.PauseTwinkles(); _tileLeft?.PauseTwinkles(); _tileRight?.PauseTwinkles(); }
            catch (Exception ex) { try { Helpers.CrashLogger.Breadcrumb("GalaxyHoverSky.Freeze (suppressed): " + ex.Message); } catch { } }
        }

        private void Halt()
        {
            // With nothing begun there is nothing to stop; only the moving flag is reset.
            if (!_begun) { _moving = false; return; }
            // Flags are reset before stopping, so the next Run begins afresh even if stopping
            // throws.
            _begun = false;
            _moving = false;
            try
            {
                _clock?.Stop(this);
                TileMid.StopTwinkles();
                _tileLeft?.StopTwinkles();
                _tileRight?.StopTwinkles();
            }
            catch (Exception ex) { try { Helpers.CrashLogger.Breadcrumb("GalaxyHoverSky.Halt (suppressed): " + ex.Message); } catch { } }
        }
    }
}
