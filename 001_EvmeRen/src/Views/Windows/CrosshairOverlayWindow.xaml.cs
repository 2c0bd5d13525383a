using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using EvmeRen.Helpers.Win32;
using EvmeRen.Models.Crosshair;
using EvmeRen.Services.Crosshair;

namespace EvmeRen.Views.Windows;

/// <summary>
/// The in-game crosshair overlay: a borderless, click-through, topmost window covering
/// the focused game's window. Same Win32 layering as <see cref="OverlayWindow"/>
/// so it never steals focus or blocks the mouse.
/// </summary>
public partial class CrosshairOverlayWindow : Window
{
    /// <summary>
    /// Re-asserts z-order and refits to the game window every 350 ms for the window's whole
    /// lifetime.
    /// </summary>
    private DispatcherTimer? _topmostTimer;
    private DispatcherTimer? _burstTimer;
    /// <summary>
    /// Counts burst ticks; the burst stops at BurstMaxTicks.
    /// </summary>
    private int _burstTicks;

    public CrosshairOverlayWindow()
    {
        InitializeComponent();
        Loaded += OnLoaded;
    }

    /// <summary>
    /// Apply a crosshair spec and redraw the reticle now.
    /// </summary>
    public void ApplySpec(CrosshairSpec spec)
    {
        try
        {
            if (Reticle is null || spec is null) return;

            // Dynamic reticles (spread crosshairs) ease their spread between rest and max
            // on a timer. Other reticles take the one-shot render path below.
            if (TrySetupExpansion(spec))
            {
                // The dynamic path renders the private clone, whose Gap the expansion timer
                // mutates. The caller's spec is never changed.
                Reticle.Spec = _dynSpec!;
                Reticle.Refresh();
            }
            else
            {
                // A non-dynamic reticle stops the spread timer and drops the clone, so any late
                // tick returns early.
                StopExpansion();
                Reticle.Spec = spec;
                Reticle.Refresh();
            }
        }
        catch { /* best effort */ }
    }

    // ---- dynamic spread --------------------------------------------------------------------
    /// <summary>
    /// If the spec names a dynamic reticle, capture the rest/max gap bounds from it, clone the
    /// spec (so we can mutate Gap without touching the caller's spec), and start the smoothing
    /// timer. Returns false if the reticle is normal — caller should fall back to the static
    /// render path.
    /// </summary>
    private bool TrySetupExpansion(CrosshairSpec spec)
    {
        try
        {
            var def = ReticleCatalog.ById(spec.ReticleId);
            if (def is null || def.Primitive != ReticlePrimitive.DynamicCross) return false;

            var p = def.Params;
            // The rest gap falls back from RestGap to CentreGap to the spec's Gap, and max
            // defaults to rest + 10. Only their difference is kept, re-anchored on the user's Gap.
            // Example: RestGap 4, MaxGap 14 and user Gap 6 give range 10, so the gap eases between
            // 6 and 16.
            double rest = p.RestGap ?? p.CentreGap ?? spec.Gap;
            double max = p.MaxGap ?? (rest + 10);
            // Clamped so a MaxGap below the rest gap gives no expansion rather than a shrink.
            double range = Math.Max(0, max - rest);

            _dynRestGap = Math.Max(0, spec.Gap);
            _dynMaxGap = _dynRestGap + range; // anchor the cap relative to the user's Gap
            // The time constant is at least 30 ms and 90 ms by default.
            _dynTauMs = Math.Max(30, p.ExpandRateMs ?? 90);
            _dynSpec = CrosshairLibraryService.CloneSpec(spec);
            _dynCurrentGap = _dynRestGap;
            _dynSpec.Gap = _dynCurrentGap;
            // Forget the last cursor position so the first tick only seeds it and never counts a
            // stale jump as movement.
            _dynHaveCursor = false;

            _expandTimer ??= new DispatcherTimer(DispatcherPriority.Render)
            { Interval = TimeSpan.FromMilliseconds(ExpandTickMs) };
            // The timer is reused across ApplySpec calls; removing before adding keeps exactly one
            // Tick handler.
            _expandTimer.Tick -= OnExpandTick;
            _expandTimer.Tick += OnExpandTick;
            _expandTimer.Start();
            return true;
        }
        catch { return false; }
    }

    private void StopExpansion()
    {
        try { _expandTimer?.Stop(); } catch { }
        _dynSpec = null;
    }

    /// <summary>
    /// Each tick: if firing or cursor moved → target = MaxGap; else → target = RestGap, then
    /// ease current toward target with an exponential filter (τ = p.ExpandRateMs).
    /// </summary>
    private void OnExpandTick(object? sender, EventArgs e)
    {
        try
        {
            if (_dynSpec is null || Reticle is null) return;
            bool firing = FiringNow();
            // The cursor is not sampled while a button is held, so after release the first
            // comparison uses the position from before firing.
            bool cursorMoved = !firing && CursorMovedSinceLastTick();
            double target = (firing || cursorMoved) ? _dynMaxGap : _dynRestGap;

            double dt = ExpandTickMs;
            // With 16 ms ticks and τ = 90 ms, a = 1 − e^(−16/90) ≈ 0.163, so each tick closes
            // about 16% of the remaining distance. Easing from 6 toward 16, the first step lands
            // near 7.63.
            double a = 1.0 - Math.Exp(-dt / _dynTauMs);
            double next = _dynCurrentGap + (target - _dynCurrentGap) * a;

            // Once a step is under 0.05 the gap snaps to target. If it was already there, the tick
            // returns without a redraw, so an idle reticle causes no rendering.
            if (Math.Abs(next - _dynCurrentGap) < 0.05)
            {
                next = target;
                // Settled — no need to redraw if we're already at target.
                if (Math.Abs(_dynCurrentGap - target) < 0.05) return;
            }

            _dynCurrentGap = next;
            _dynSpec.Gap = _dynCurrentGap;
            Reticle.Refresh();
        }
        catch { /* never crash the timer */ }
    }

    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, ExactSpelling = true)]
    private static extern short GetAsyncKeyState(int vKey);

    private const int VK_LBUTTON = 0x01;
    private const int VK_RBUTTON = 0x02;
    private const int VK_MBUTTON = 0x04;
    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, ExactSpelling = true)]
    private static extern bool GetCursorPos(out System.Drawing.Point lpPoint);

    /// <summary>
    /// The 0x8000 bit is set while the button is down. GetAsyncKeyState reads global state, so this
    /// works although the overlay never has focus.
    /// </summary>
    private static bool FiringNow()
    {
        // Left, right or middle button currently held.
        return ((GetAsyncKeyState(VK_LBUTTON) & 0x8000) != 0)
               || ((GetAsyncKeyState(VK_RBUTTON) & 0x8000) != 0)
               || ((GetAsyncKeyState(VK_MBUTTON) & 0x8000) != 0);
    }

    /// <summary>
    /// Has the cursor moved by more than a couple of pixels since the last expansion tick?
    /// Used to widen the crosshair during mouse motion only.
    /// </summary>
    private bool CursorMovedSinceLastTick()
    {
        try
        {
            if (!GetCursorPos(out var pt)) return false;
            var current = new System.Windows.Point(pt.X, pt.Y);
            if (!_dynHaveCursor) { _dynLastCursor = current; _dynHaveCursor = true; return false; }
            // The check is more than 2 px by squared distance. Example: a move of (2, 1) gives 5 >
            // 4 and counts; a move of (1, 1) gives 2 and does not.
            double dx = current.X - _dynLastCursor.X;
            double dy = current.Y - _dynLastCursor.Y;
            _dynLastCursor = current;
            // 2-px deadband filters resting jitter from cursor-pos noise.
            return dx * dx + dy * dy > 4.0;
        }
        catch { return false; }
    }

    // Expansion timer interval (the spread eases in ~16 ms steps).
    private const int ExpandTickMs = 16;

    private const int BurstIntervalMs = 120;
    private const int BurstMaxTicks = 16;
    private const int SteadyIntervalMs = 350;

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // These calls need the HWND, which first exists here, so they cannot run in the
        // constructor.
        OverlayWindowInterop.MakeTopmostNoActivate(this);
        // The crosshair is purely decorative — never let it intercept the mouse.
        OverlayWindowInterop.SetClickThrough(this, true);

        // Re-assert topmost every 350ms and reposition, so the overlay keeps following the
        // game window's bounds as they change.
        _topmostTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
        _topmostTimer.Tick += (_, _) => { ReassertZOrder(); Reposition(); };
        _topmostTimer.Start();

        // Fit once now rather than waiting for the first 350 ms tick.
        Reposition();
    }

    private void OnLoaded(object? sender, RoutedEventArgs e)
    {
        // Fit again once loaded, then start the fast z-order burst.
        Reposition();
        StartSurfaceBurst();
    }

    /// <summary>
    /// Right after load, fire a short, fast burst of z-order re-asserts so a game window that
    /// comes up just after the overlay does not stay above it until the next 350 ms tick.
    /// </summary>
    private void StartSurfaceBurst()
    {
        try
        {
            _burstTicks = 0;
            // Stop any earlier burst so a repeated load never leaves two burst timers running.
            _burstTimer?.Stop();
            // 16 ticks at 120 ms cover about 1.9 s. Send is the highest dispatcher priority, so
            // these ticks run ahead of queued rendering and input.
            _burstTimer = new DispatcherTimer(DispatcherPriority.Send)
            { Interval = TimeSpan.FromMilliseconds(120) };
            _burstTimer.Tick += (_, _) =>
            {
                ReassertZOrder();
                // Reposition() is deliberately not run here.
                _burstTicks++;
                if (_burstTicks >= BurstMaxTicks)
                {
                    try { _burstTimer?.Stop(); } catch { }
                    _burstTimer = null;
                }
            };
            _burstTimer.Start();
        }
        catch { /* best effort */ }
    }

    /// <summary>
    /// Re-assert this overlay's z-order slot: while the HUD overlay's HWND is known
    /// (<see cref="OverlayWindow.CurrentHandle"/>), insert directly below it via
    /// <see cref="OverlayWindowInterop.ReassertBelow"/>; otherwise fall back to a plain
    /// topmost re-assert.
    /// </summary>
    private void ReassertZOrder()
    {
        try
        {
            IntPtr hud = OverlayWindow.CurrentHandle;
            if (hud != IntPtr.Zero) OverlayWindowInterop.ReassertBelow(this, hud);
            else OverlayWindowInterop.ReassertTopmost(this);
        }
        catch { /* best effort */ }
    }

    /// <summary>Active spread animator state, when the spec names a dynamic reticle.</summary>
    private CrosshairSpec? _dynSpec;
    private DispatcherTimer? _expandTimer;
    private double _dynRestGap;
    private double _dynMaxGap;
    private double _dynCurrentGap;
    private double _dynTauMs = 90;
    private Point _dynLastCursor;
    private bool _dynHaveCursor;

    /// <summary>
    /// Resolves the target game's window rect in device pixels for Reposition(). Tried first;
    /// the Win32 foreground probe and the primary-monitor fallback stay below it.
    /// </summary>
    public Func<Rect>? TargetResolverPx { get; set; }

    private Rect ResolveTargetAreaPx()
    {
        // Delegate first, then the Win32 foreground probe, then the primary-monitor fallback.
        try
        {
            if (TargetResolverPx is not null)
            {
                var r = TargetResolverPx();
                // A rect under 50 px in either dimension is rejected, and the next source is
                // tried.
                if (r.Width >= 50 && r.Height >= 50) return r;
            }
        }
        catch { /* best effort — fall through */ }
        try
        {
            uint launcherPid = (uint)Process.GetCurrentProcess().Id;
            var probed = GameWindowProbe.TryGetForegroundGameWindowRectPx(launcherPid);
            if (probed.Width >= 50 && probed.Height >= 50) return probed;
        }
        catch { /* best effort */ }
        var screen = new Rect(0, 0, SystemParameters.PrimaryScreenWidth, SystemParameters.PrimaryScreenHeight);
        var toDevice = PresentationSource.FromVisual(this)?.CompositionTarget?.TransformToDevice;
        return toDevice is null ? screen : Rect.Transform(screen, toDevice.Value);
    }

    private void Reposition()
    {
        // Target area comes from the focused game's window bounds — see ResolveTargetAreaPx.
        try
        {
            Rect targetAreaPx = ResolveTargetAreaPx();

            if (targetAreaPx == Rect.Empty || targetAreaPx.Width < 50 || targetAreaPx.Height < 50) return;

            // Translate device pixels to this window's DIPs.
            var src = PresentationSource.FromVisual(this);
            Rect target = targetAreaPx;
            // Without a composition target, device pixels are used unscaled. Example: at 150%
            // scaling, TransformFromDevice maps a 1920×1080 px window to 1280×720 DIPs.
            if (src?.CompositionTarget != null)
            {
                var inv = src.CompositionTarget.TransformFromDevice; // device px → WPF DIPs
                var tl  = inv.Transform(new Point(targetAreaPx.Left,  targetAreaPx.Top));
                var br  = inv.Transform(new Point(targetAreaPx.Right, targetAreaPx.Bottom));
                target = new Rect(tl, br);
            }

            // Only write window properties when the value actually changes. The crosshair
            // re-fits on the 350 ms topmost timer; writing identical values every beat is
            // needless work.
            if (Math.Abs(Left - target.Left) > 0.5) Left = target.Left;
            if (Math.Abs(Top - target.Top) > 0.5) Top = target.Top;
            // Width and Height never drop below 1.
            if (Math.Abs(Width - target.Width) > 0.5) Width = Math.Max(1, target.Width);
            if (Math.Abs(Height - target.Height) > 0.5) Height = Math.Max(1, target.Height);
        }
        catch { /* ignore */ }
    }

    /// <summary>
    /// Stop every timer. The dispatcher keeps a running DispatcherTimer alive, and its ticks would
    /// keep acting on the closed window.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        try
        {
            if (_topmostTimer != null)
            {
                _topmostTimer.Stop();
                _topmostTimer = null;
            }
        }
        catch { }

        try
        {
            if (_burstTimer != null) { _burstTimer.Stop(); _burstTimer = null; }
        }
        catch { }

        try
        {
            if (_expandTimer != null) { _expandTimer.Stop(); _expandTimer = null; }
        }
        catch { }

        base.OnClosed(e);
    }
}
