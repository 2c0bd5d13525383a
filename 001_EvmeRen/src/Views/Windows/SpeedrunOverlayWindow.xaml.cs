/*
 * Shows a floating speedrun timer panel whose view model is built from the app's timer engine and
 * overlay store; the window starts at the bounds held in the loaded config, and each move or
 * resize is saved after a pause and a snap to the work-area edges. Once the native handle exists,
 * a 350 ms timer keeps the window stacked relative to the game handle, or topmost when there is
 * none. In HUD mode, a 200 ms poll looks for a foreground game window and stretches this window
 * over it as a click-through layer with the panel pinned top-left. If no game window turns up, the
 * poll falls back to the monitor work area after 25 ticks. Saving is blocked during load, and in
 * HUD mode it is never re-enabled, so the stretched bounds are not written back.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using EvmeRen.Helpers.Win32;
using EvmeRen.Models.Speedrun;
using EvmeRen.Services;
using EvmeRen.Services.Speedrun;
using EvmeRen.ViewModels.Speedrun;

namespace EvmeRen.Views.Windows
{
    public partial class SpeedrunOverlayWindow : Window
    {
        private readonly SpeedrunOverlayViewModel _vm;
        private DispatcherTimer? _reassert;
        private DispatcherTimer? _saveDebounce;
        /// <summary>
        /// While true, QueueSave does nothing; it is set during load so that applying the config
        /// bounds does not schedule a save.
        /// </summary>
        private bool _suppressSave;

        /// <summary>
        /// Makes the window click-through whatever the ghost state is, and starts the anchor poll
        /// in SourceInitialized, so it must be set before the handle is created.
        /// </summary>
        private bool _hudMode;
        private DispatcherTimer? _anchorPoll;
        private int _anchorTicks;
        /// <summary>
        /// Width the panel keeps once the window is stretched over the game.
        /// </summary>
        private double _hudPanelWidth = 300.0;

        public SpeedrunOverlayWindow()
        {
            InitializeComponent();

            var engine = App.Services.GetService<SpeedrunTimerEngine>()!;
            var store  = App.Services.GetService<SpeedrunOverlayStore>()!;
            _vm = new SpeedrunOverlayViewModel(engine, store);
            DataContext = _vm;
            OverlayPanel.DataContext = _vm;

            _vm.GhostChanged += OnGhostChanged;
            _vm.CloseRequested += OnCloseRequested;

            // Every move or resize restarts the 600 ms debounce, so a drag produces one save at
            // the end.
            LocationChanged += (_, _) => QueueSave();
            SizeChanged += (_, _) => QueueSave();
        }

        public async System.Threading.Tasks.Task LoadForTargetAsync(
            SpeedrunTarget target, SpeedrunCategory category, bool anchorTopLeftToGame = false)
        {

            _suppressSave = true;
            await _vm.LoadForTargetAsync(target, category);

            var cfg = _vm.Config;
            // These assignments raise LocationChanged and SizeChanged, which are ignored because
            // saving is still suppressed.
            Left = cfg.X; Top = cfg.Y;
            Width = cfg.Width; Height = cfg.Height;

            _hudMode = anchorTopLeftToGame;

            // A config width of 0 or less falls back to 300.
            _hudPanelWidth = cfg.Width > 0 ? cfg.Width : 300.0;

            // Only the normal mode turns saving back on.
            if (!anchorTopLeftToGame)

                _suppressSave = false;
        }

        private void Window_SourceInitialized(object? sender, EventArgs e)
        {

            // Interop needs the native handle, which first exists at SourceInitialized.
            OverlayWindowInterop.MakeTopmostNoActivate(this);
            // Applies the current click-through state once, because later changes arrive only
            // through GhostChanged.
            OnGhostChanged(_vm.IsGhost);

            _reassert = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
            _reassert.Tick += (_, _) =>
            {
                // No z-order change is made while the panel menu is open; if reading the menu
                // throws, the reassert still runs.
                try { if (OverlayPanel.OverlayMenu?.IsOpen == true) return; } catch { }
                var game = OverlayWindow.CurrentHandle;
                if (game != IntPtr.Zero)
                    OverlayWindowInterop.ReassertBelow(this, game);
                else
                    OverlayWindowInterop.ReassertTopmost(this);
            };
            _reassert.Start();

            if (_hudMode) StartGameAnchorPoll();
        }

        private void StartGameAnchorPoll()
        {
            try
            {
                // The process id of this app is passed to the probe on every tick.
                uint ownPid = (uint)Process.GetCurrentProcess().Id;
                _anchorTicks = 0;
                _anchorPoll = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
                _anchorPoll.Tick += (_, _) =>
                {
                    _anchorTicks++;

                    // Rect.Empty means no game window was found on this tick.
                    var g = EvmeRen.Helpers.Win32.GameWindowProbe.TryGetForegroundGameWindowRectPx(ownPid);
                    if (g != System.Windows.Rect.Empty)
                    {
                        EnterHudOver(g);
                        StopAnchorPoll();
                        return;
                    }

                    // After 25 ticks of 200 ms, about 5 s, the poll uses the foreground monitor's
                    // work area; if that area has no width, the poll stops and the layout is left
                    // as it was.
                    if (_anchorTicks >= 25)
                    {
                        var wa = EvmeRen.Helpers.Win32.GameWindowProbe.GetForegroundMonitorWorkArea();
                        if (wa.Width > 0) EnterHudOver(wa);
                        StopAnchorPoll();
                    }
                };
                _anchorPoll.Start();
            }
            catch { StopAnchorPoll(); }
        }

        private void StopAnchorPoll()
        {
            try { _anchorPoll?.Stop(); } catch { }
            _anchorPoll = null;
        }

        private void EnterHudOver(System.Windows.Rect rectPx)
        {
            try
            {

                // The rectangle is in device pixels and is converted to DIPs; at 150% scaling, a
                // 1920 px width becomes 1280 DIP. Without a composition target, the pixel values
                // are used unchanged.
                var topLeft = new System.Windows.Point(rectPx.Left, rectPx.Top);
                var bottomRight = new System.Windows.Point(rectPx.Right, rectPx.Bottom);
                var src = System.Windows.PresentationSource.FromVisual(this);
                if (src?.CompositionTarget != null)
                {
                    var dipMatrix = src.CompositionTarget.TransformFromDevice;
                    topLeft     = dipMatrix.Transform(topLeft);
                    bottomRight = dipMatrix.Transform(bottomRight);
                }
                Left   = topLeft.X;
                Top    = topLeft.Y;
                // Width and height are clamped so they never fall below MinWidth and MinHeight.
                Width  = System.Math.Max(MinWidth,  bottomRight.X - topLeft.X);
                Height = System.Math.Max(MinHeight, bottomRight.Y - topLeft.Y);

                // The panel is pinned 18 DIP from the top-left corner at the stored width, and a
                // NaN height lets it size itself.
                if (PanelViewbox != null)
                {
                    PanelViewbox.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                    PanelViewbox.VerticalAlignment = System.Windows.VerticalAlignment.Top;
                    PanelViewbox.Width = _hudPanelWidth;
                    PanelViewbox.Height = double.NaN;
                    PanelViewbox.Margin = new System.Windows.Thickness(18, 18, 0, 0);
                }
                if (ResizeGrip != null) ResizeGrip.Visibility = System.Windows.Visibility.Collapsed;

                // In HUD mode the whole stretched window passes mouse input through to the game.
                OverlayWindowInterop.SetClickThrough(this, true);
            }
            catch { }
        }

        private void Root_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try { DragMove(); } catch { }
        }

        private void ResizeGrip_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
        {
            // Each axis is checked on its own, so a drag below the minimum on one axis still
            // resizes the other.
            double w = Width + e.HorizontalChange;
            double h = Height + e.VerticalChange;
            if (w >= MinWidth)  Width = w;
            if (h >= MinHeight) Height = h;
        }

        /// <summary>
        /// The window passes clicks through when either HUD mode or ghost mode is on.
        /// </summary>
        private void OnGhostChanged(bool ghost) =>
            OverlayWindowInterop.SetClickThrough(this, _hudMode || ghost);

        private void OnCloseRequested()
        {
            try { Close(); } catch { }
        }

        private void QueueSave()
        {
            if (_suppressSave) return;
            // The timer is created once; Stop then Start restarts its 600 ms interval.
            _saveDebounce ??= NewDebounce();
            _saveDebounce.Stop();
            _saveDebounce.Start();
        }
        private DispatcherTimer NewDebounce()
        {
            var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(600) };
            // The timer stops itself, so each burst of changes leads to a single save.
            t.Tick += (_, _) => { t.Stop(); SnapAndSave(); };
            return t;
        }

        private void SnapAndSave()
        {
            // Snapping can move the window, which raises LocationChanged and queues one more
            // debounced save.
            SnapToEdges();
            _vm.UpdateBounds(Left, Top, Width, Height);
        }

        private void SnapToEdges()
        {
            // SystemParameters.WorkArea is the primary display's work area, so snapping only uses
            // that screen's edges.
            var wa = SystemParameters.WorkArea;

            // The threshold is 14 DIP: with Left at 8 and the work area's left edge at 0, Left
            // becomes 0.
            if (Math.Abs(Left - wa.Left) < 14) Left = wa.Left;

            if (Math.Abs(Top - wa.Top) < 14) Top = wa.Top;

            // The right and bottom checks run after the left and top checks, so a window nearly as
            // large as the work area ends up aligned to the right and bottom.
            if (Math.Abs((Left + Width) - wa.Right) < 14) Left = wa.Right - Width;

            if (Math.Abs((Top + Height) - wa.Bottom) < 14) Top = wa.Bottom - Height;
        }

        private void Window_Closed(object? sender, EventArgs e)
        {
            // Each timer and the view model are stopped or disposed on its own, so one failure
            // does not skip the rest.
            try { _reassert?.Stop(); } catch { }
            try { _anchorPoll?.Stop(); } catch { }
            try { _saveDebounce?.Stop(); } catch { }
            try { _vm.Dispose(); } catch { }
        }
    }
}
