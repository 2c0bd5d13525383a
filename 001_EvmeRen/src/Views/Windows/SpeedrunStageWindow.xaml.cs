/*
 * Shows the speedrun panel as a strip docked to the rectangle a StageArrangement supplies, using
 * the same view model type as the floating overlay. Callers load a target and dock the strip, can
 * park it past the left edge of the virtual screen, and can restore the bounds it had on screen.
 * After the handle exists, a burst pushes the strip topmost every 120 ms for 16 ticks, while a 350
 * ms timer keeps it stacked against the game handle, or topmost when there is none. Both timers do
 * nothing while the panel menu is open.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using EvmeRen.Helpers.Win32;
using EvmeRen.Models.Speedrun;
using EvmeRen.Services.Speedrun;
using EvmeRen.ViewModels.Speedrun;

namespace EvmeRen.Views.Windows
{

    public partial class SpeedrunStageWindow : Window
    {
        private readonly SpeedrunOverlayViewModel _vm;
        private DispatcherTimer? _reassert;
        private DispatcherTimer? _surfaceBurst;

        /// <summary>
        /// Bounds saved on the last move off screen; they stay empty until then, so MoveOnscreen
        /// does nothing before a first MoveOffscreen.
        /// </summary>
        private Rect _onscreenBounds;

        public SpeedrunStageWindow()
        {
            InitializeComponent();
            var engine = App.Services.GetService<SpeedrunTimerEngine>()!;
            var store  = App.Services.GetService<SpeedrunOverlayStore>()!;
            _vm = new SpeedrunOverlayViewModel(engine, store);
            DataContext = _vm;
            StagePanel.DataContext = _vm;

            // The panel menu's Close closes the strip; the stage controller's Closed handler then
            // forgets the window and gives the game its own bounds back.
            _vm.CloseRequested += OnCloseRequested;
        }

        private void OnCloseRequested()
        {
            try { Close(); } catch { }
        }

        public async System.Threading.Tasks.Task LoadForStripAsync(
            SpeedrunTarget target, SpeedrunCategory category,
            StageArrangement arrangement)
        {
            await _vm.LoadForTargetAsync(target, category);
            DockTo(arrangement);
        }

        public void DockTo(StageArrangement arrangement)
        {
            // A null arrangement or a strip with no area leaves the window where it is.
            if (arrangement == null) return;
            var r = arrangement.StripRectDip;
            if (r.Width <= 0 || r.Height <= 0) return;
            Left = r.Left; Top = r.Top; Width = r.Width; Height = r.Height;

            if (StagePanel != null)
            {
                // The panel is 300 DIP wide and takes the strip's aspect ratio: a 400×1000 strip
                // gives a 300×750 panel, and the splits get Max(260, 330) = 330.
                double panelW = 300;
                double panelH = r.Height * panelW / r.Width;
                StagePanel.Width = panelW;
                StagePanel.Height = panelH;
                StagePanel.SplitsMaxHeight = Math.Max(260, panelH - 420);
            }
        }

        public void MoveOffscreen()
        {
            // Bounds are only recorded while the window is still on screen, so a second call does
            // not replace them with the parked position. With VirtualScreenLeft 0 and Width 300,
            // the window is parked at -500 and the test limit is -400.
            if (Left > SystemParameters.VirtualScreenLeft - Width - 100)
                _onscreenBounds = new Rect(Left, Top, Width, Height);
            Left = SystemParameters.VirtualScreenLeft - Width - 200;
        }

        public void MoveOnscreen()
        {
            // A default Rect has zero width, which marks that nothing was saved.
            if (_onscreenBounds.Width > 0 && _onscreenBounds.Height > 0)
            {
                Left = _onscreenBounds.Left; Top = _onscreenBounds.Top;
                Width = _onscreenBounds.Width; Height = _onscreenBounds.Height;
            }
        }

        private void Window_SourceInitialized(object? sender, EventArgs e)
        {
            OverlayWindowInterop.MakeTopmostNoActivate(this);
            // Repeatedly yank to the very front for ~2s right after the game
            // spawns, so the strip can't stay buried behind a borderless game
            // window.
            StartSurfaceBurst();
            _reassert = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
            _reassert.Tick += (_, _) =>
            {
                if (StagePanel?.OverlayMenu?.IsOpen == true) return;

                // Sit RIGHT ABOVE the GAME window (not above everything): real
                // screen display then z-slots us directly over the game, while
                // any always-on-top app (Discord, OBS) can still cover us.
                var game = OverlayWindow.CurrentHandle;
                if (game != IntPtr.Zero)
                    OverlayWindowInterop.ReassertBelow(this, game);
                else
                    OverlayWindowInterop.ReassertTopmost(this);
            };
            _reassert.Start();
        }

        private void StartSurfaceBurst()
        {
            try
            {
                // The tick count lives in the closure; 16 ticks of 120 ms last about 1.9 s. Ticks
                // skipped while the menu is open are not counted, so the burst can run longer.
                int ticks = 0;
                _surfaceBurst = new DispatcherTimer(TimeSpan.FromMilliseconds(120),
                    DispatcherPriority.Send, (_, _) =>
                    {
                        if (StagePanel?.OverlayMenu?.IsOpen == true) return;
                        try { OverlayWindowInterop.ReassertTopmost(this); } catch { }
                        if (++ticks >= 16) { try { _surfaceBurst?.Stop(); } catch { } }
                    }, Dispatcher);
                _surfaceBurst.Start();
            }
            catch { }
        }

        private void Window_Closed(object? sender, EventArgs e)
        {
            // Stops both timers and disposes the view model, each in its own try block.
            try { _reassert?.Stop(); } catch { }
            try { _surfaceBurst?.Stop(); } catch { }
            try { _vm.Dispose(); } catch { }
        }
    }
}
