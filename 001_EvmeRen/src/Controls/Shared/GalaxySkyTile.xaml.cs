/*
 * Controls one tile's twinkle storyboard for its host: start, pause, resume and stop. A _running
 * flag makes each call idempotent, and pause and resume only act between a successful start and a
 * stop. Failures are logged as breadcrumbs and swallowed.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace EvmeRen.Controls.Shared
{
    /// <summary>
    /// One tile of star art with fourteen stars, twinkled by the <c>TwinkleClock</c> storyboard resource.
    /// <see cref="GalaxyHoverSky"/> owns the drift timeline and places the side tiles.
    /// </summary>
    public partial class GalaxySkyTile : UserControl
    {
        /// <summary>
        /// The host uses TileWidth to place side tiles one width to the left and right, and TileTop
        /// as their shared top offset.
        /// </summary>
        public const double TileWidth = 420;
        public const double TileTop = -60;

                private Storyboard? _twinkle;
        /// <summary>
        /// Set only after Begin succeeds and cleared by StopTwinkles; pausing leaves it set, so
        /// ResumeTwinkles still works after PauseTwinkles.
        /// </summary>
        private bool _running;

                public GalaxySkyTile() => InitializeComponent();

                public void StartTwinkles()
        {
            if (_running) return;
            try
            {
                // Looked up once and cached, so a restart after StopTwinkles reuses the same
                // storyboard.
                _twinkle ??= FindResource("TwinkleClock") as Storyboard;
                if (_twinkle == null) return;
                // Beginning as controllable with this tile lets Pause, Resume and Stop act on this
                // tile's clocks.
                _twinkle.Begin(this, true);
                _running = true;
            }
            catch (Exception ex) { try { Helpers.CrashLogger.Breadcrumb("GalaxySkyTile.StartTwinkles (suppressed): " + ex.Message); } catch { } }
        }

        public void PauseTwinkles()
        {
            if (!_running) return;
            try { _twinkle?.Pause(this); }
            catch (Exception ex) { try { Helpers.CrashLogger.Breadcrumb("GalaxySkyTile.PauseTwinkles (suppressed): " + ex.Message); } catch { } }
        }

        public void ResumeTwinkles()
        {
            if (!_running) return;
            try { _twinkle?.Resume(this); }
            catch (Exception ex) { try { Helpers.CrashLogger.Breadcrumb("GalaxySkyTile.ResumeTwinkles (suppressed): " + ex.Message); } catch { } }
        }

        public void StopTwinkles()
        {
            if (!_running) return;
            // Cleared before Stop, so a stop that throws still allows a fresh StartTwinkles.
            _running = false;
            try { _twinkle?.Stop(this); }
            catch (Exception ex) { try { Helpers.CrashLogger.Breadcrumb("GalaxySkyTile.StopTwinkles (suppressed): " + ex.Message); } catch { } }
        }
    }
}
