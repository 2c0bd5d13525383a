using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using EvmeRen.Helpers.Localization;
using EvmeRen.Helpers.Win32;
using EvmeRen.ViewModels.Overlay;

namespace EvmeRen.Views.Windows;

/// <summary>
/// Host window for the "Basic" in-game achievements overlay. Always-on-top,
/// click-through, sized to cover the game's window area.
/// </summary>
public partial class BasicOverlayWindow : Window
{
    /// <summary>
    /// Always-on-top overlay that never takes clicks. A 350 ms timer reasserts topmost and moves
    /// the window onto the game area, because other windows can cover it and the game can move.
    /// </summary>
    private readonly BasicOverlayViewModel _vm;
    private DispatcherTimer? _topmostTimer;
    /// <summary>
    /// This process id is passed to the window probe so the overlay's own window is not taken for
    /// the game.
    /// </summary>
    private readonly uint _ownPid = (uint)Process.GetCurrentProcess().Id;

    // Fixed inset of the pill from the chosen corner of the game area.
    private const double EdgeMargin = 14.0;

    /// <summary>
    /// Diagnostic: number of overlay rows currently added. Returns -1 when no
    /// items collection is available.
    /// </summary>
    public int ItemCount => _vm?.Items?.Count ?? -1;

    public BasicOverlayWindow(BasicOverlayViewModel vm)
    {
        _vm = vm;
        InitializeComponent();
        DataContext = _vm;
        _vm.PropertyChanged += OnVmPropertyChanged;

        // Corner and position are applied both here and in OnSourceInitialized. Each call is
        // idempotent, so running them twice is harmless.
        Loaded += (_, _) => { ApplyCorner(); Reposition(); };
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // Topmost, no-activate and click-through need the native window handle, which exists only
        // from OnSourceInitialized on.
        OverlayWindowInterop.MakeTopmostNoActivate(this);
        // Click-through so the user never accidentally lands on the overlay while
        // clicking the game.
        OverlayWindowInterop.SetClickThrough(this, true);

        // Keep-topmost re-assertion + game-bounds follow.
        _topmostTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
        _topmostTimer.Tick += (_, _) =>
        {
            OverlayWindowInterop.ReassertTopmost(this);
            Reposition();
        };
        _topmostTimer.Start();

        ApplyCorner();
        Reposition();
    }

    // ── Corner alignment ─────────────────────────────────────────────────────

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(BasicOverlayViewModel.Corner))
        {
            ApplyCorner();
            Reposition();
        }
    }

    /// <summary>
    /// Anchors the pill mount to the chosen screen corner via HorizontalAlignment /
    /// VerticalAlignment, with a small inward margin. The window itself spans the full
    /// game area; the pill alignment handles placement inside it. Idempotent.
    /// </summary>
    private void ApplyCorner()
    {
        if (Pill == null) return;
        // A null or unrecognised corner falls to the top-left, because only the four exact names
        // set the right or bottom side. The TopRight default applies only when the view model or
        // its Corner is null.
        string corner = _vm?.Corner ?? "TopRight";
        bool rightSide  = corner == "TopRight"    || corner == "BottomRight";
        bool bottomSide = corner == "BottomLeft"  || corner == "BottomRight";

        Pill.HorizontalAlignment = rightSide  ? System.Windows.HorizontalAlignment.Right  : System.Windows.HorizontalAlignment.Left;
        Pill.VerticalAlignment   = bottomSide ? System.Windows.VerticalAlignment.Bottom : System.Windows.VerticalAlignment.Top;
        Pill.Margin = new Thickness(EdgeMargin);
    }

    // ── Position/size follow ─────────────────────────────────────────────────

    private void Reposition()
    {
        try
        {
            var rect = ResolveGameAreaPx();
            // With no game area, or one under 50 px on a side, the window keeps its last position
            // rather than shrinking onto a bogus rectangle.
            if (rect == Rect.Empty || rect.Width < 50 || rect.Height < 50) return;

            // rect is physical px; WPF Left/Top/Width/Height are DIU. Convert so the
            // overlay maps onto the same pixels as the game window.
            Rect logicalRect = rect;
            var src = PresentationSource.FromVisual(this);
            if (src?.CompositionTarget is { } ct)
            {
                // At 150 % scaling, a game at physical (300, 150) to (2220, 1230) maps to DIU
                // (200, 100) to (1480, 820).
                var m = ct.TransformFromDevice;
                var tl = m.Transform(new System.Windows.Point(rect.Left,  rect.Top));
                var br = m.Transform(new System.Windows.Point(rect.Right, rect.Bottom));
                logicalRect = new Rect(tl, br);
            }

            // The 0.5 DIU tolerance skips rounding-level changes, so the timer does not trigger a
            // relayout every 350 ms when nothing has moved.
            if (Math.Abs(Left - logicalRect.Left) > 0.5)   Left   = logicalRect.Left;
            if (Math.Abs(Top - logicalRect.Top)   > 0.5)   Top    = logicalRect.Top;
            if (Math.Abs(Width - logicalRect.Width) > 0.5) Width  = Math.Max(1, logicalRect.Width);
            if (Math.Abs(Height - logicalRect.Height) > 0.5) Height = Math.Max(1, logicalRect.Height);
        }
        catch { /* best effort */ }
    }

    /// <summary>
    /// The speedrun container's game area takes priority. The foreground game window is the
    /// fallback. Any result under 50 px on a side is rejected, and Rect.Empty means no area was
    /// found.
    /// </summary>
    private System.Windows.Rect ResolveGameAreaPx()
    {
        try
        {
            var container = SpeedrunContainerWindow.Current;
            if (container != null
                && container.TryGetGameAreaScreenRectPx(out var containerRect)
                && containerRect.Width  >= 50
                && containerRect.Height >= 50)
                return containerRect;
        }
        catch { }

        try
        {
            var probeRect = GameWindowProbe.TryGetForegroundGameWindowRectPx(_ownPid);
            if (probeRect != System.Windows.Rect.Empty
                && probeRect.Width  >= 50
                && probeRect.Height >= 50)
                return probeRect;
        }
        catch { }

        return System.Windows.Rect.Empty;
    }

    protected override void OnClosed(EventArgs e)
    {
        // Stopping the timer and unhooking the view model lets the closed window be released, and
        // no further Tick can move it.
        try { _topmostTimer?.Stop(); _topmostTimer = null; } catch { }
        try { _vm.PropertyChanged -= OnVmPropertyChanged; } catch { }
        base.OnClosed(e);
    }
}
