/*
 * Shows small topmost, non-activating toast windows: a launch toast that names a game and the
 * overlay shortcut, wrapped notices, and social alerts with an animated galaxy background. The
 * constructor sizes the card from the font scale and its measured content. Once the native window
 * exists it is made topmost, placed in a corner reserved through the corner service, animated in,
 * given a 5-second dismiss timer unless persistent, and checked once for occlusion after 350 ms.
 * An occluded toast closes at once and is re-created when the fullscreen watcher's exit callback
 * runs. Closing stops both timers, releases the corner and clears the static launch-toast slot if
 * this window holds it.
 */
using EvmeRen.Controls.Shared;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Win32;
using EvmeRen.Services.Core;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace EvmeRen.Views.Windows;

public partial class OverlayLaunchToastWindow : Window
{
    /// <summary>
    /// Every toast reserves and releases its corner under this one shared key.
    /// </summary>
    private const string OwnerKey = "toast";

    private DispatcherTimer? _dismissTimer;
    private DispatcherTimer? _occludeCheckTimer;
    /// <summary>
    /// Set by the first of AnimateOutAndClose or CloseImmediate, so later close requests do
    /// nothing.
    /// </summary>
    private bool _closing;

    private readonly string _title;
    private readonly string _hint;
    private readonly bool _isNotice;
    private readonly bool _persistent;
    /// <summary>
    /// True for a copy re-created after occlusion; such copies skip the occlusion check, so they do
    /// not start another close-and-recreate cycle.
    /// </summary>
    private readonly bool _isReshow;
    private bool _useGalaxy;
    private bool _isLaunchToast;

    /// <summary>
    /// The most recent launch toast; a new launch toast closes this one so launch toasts do not
    /// stack.
    /// </summary>
    private static OverlayLaunchToastWindow? _liveLaunchToast;

    /// <summary>
    /// A blank game name becomes "Now Playing"; the hint embeds the shortcut text.
    /// </summary>
    public OverlayLaunchToastWindow(string gameName, string shortcutText)
        : this(string.IsNullOrWhiteSpace(gameName) ? "Now Playing" : gameName,
               $"Press {shortcutText} for the EvmeRen overlay",
               isNotice: false, persistent: false, isReshow: false)
    {
        _isLaunchToast = true;
        // The previous toast is closed before this one takes the slot; errors are swallowed so a
        // stale window cannot block the new one.
        try { _liveLaunchToast?.CloseImmediate(); } catch { }
        _liveLaunchToast = this;
    }

    private OverlayLaunchToastWindow(string title, string hint, bool isNotice, bool persistent, bool isReshow)
    {
        InitializeComponent();
        _title = title;
        _hint = hint;
        _isNotice = isNotice;
        _persistent = persistent;
        _isReshow = isReshow;
        GameNameText.Text = title;
        HintText.Text = hint;

        // Worked example: at scale 1.1, textWidth = (112 - 64) * 1 = 48 and fallback = 112; a
        // notice at scale 2.2 gives (168 - 64) * 2 = 208 and fallback = 272.
        double contentWidth = 112;
        if (_isNotice)
        {
            this.Width = 456;
            contentWidth = 168;
            GameNameText.TextWrapping = TextWrapping.Wrap;
            GameNameText.TextTrimming = TextTrimming.None;
            HintText.TextWrapping = TextWrapping.Wrap;
            HintText.TextTrimming = TextTrimming.None;
            HintText.FontSize = FontScaleService.Scaled(12.5);
        }

        double fscale = FontScaleService.Instance.Scale;
        double textWidth = (contentWidth - 64) * (fscale / 1.1);
        double fallbackHeight = 64 + Math.Max(contentWidth - 64, textWidth);
        // MeasuredCardHeight reads Width, so the notice width has to be set before this line.
        this.Height = Math.Ceiling(Math.Max(fallbackHeight, MeasuredCardHeight()));

        SourceInitialized += OnSourceInitialized;
        Closed += OnClosed;
    }

    public static void ShowSocialAlert(string title, string hint)
    {
        try
        {
            var w = new OverlayLaunchToastWindow(
                string.IsNullOrWhiteSpace(title) ? "EvmeRen" : title,
                hint ?? string.Empty, isNotice: false, persistent: false, isReshow: false);
            // The galaxy is enabled before Show so that BeginIn sees _useGalaxy and skips the
            // sheen animation.
            w.EnableGalaxyBackground();
            w.Show();
        }
        catch { }
    }

    internal void EnableGalaxyBackground()
    {
        try
        {
            _useGalaxy = true;
            AnimatedSheen.Visibility = Visibility.Collapsed;
            GalaxyHoverSky sky = new GalaxyHoverSky();
            // Clearing first leaves only one sky even if this is called again.
            GalaxyHost.Children.Clear();
            GalaxyHost.Children.Add(sky);
            GalaxyHost.Visibility = Visibility.Visible;
        }
        catch { }
    }

    public static void ShowNotice(string title, string message) => ShowNotice(title, message, false);

    public static void ShowNotice(string title, string message, bool persistent)
    {
        try
        {
            var w = new OverlayLaunchToastWindow(title, message, isNotice: true, persistent: persistent, isReshow: false);
            w.Show();
        }
        catch { }
    }

    private void OnSourceInitialized(object? sender, EventArgs e)
    {
        try
        {
            EvmeRen.Helpers.VerifyInstanceWindowCloak.ApplyIfVerifyInstance(this);
            OverlayWindowInterop.MakeTopmostNoActivate(this);
            // Positioning runs here because it needs the PresentationSource, which exists only
            // after the native window is created.
            PositionToFreeCorner();
            BeginIn();
            // Persistent toasts have no timer and close only on a click or after an occlusion
            // close.
            if (!_persistent) StartDismissTimer(TimeSpan.FromSeconds(5));
            StartOcclusionCheck();
        }
        catch { }
    }

    private void StartOcclusionCheck()
    {
        if (_isReshow) return;
        _occludeCheckTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
        _occludeCheckTimer.Tick += (s, e) =>
        {
            // The timer stops on its first tick, so the occlusion check runs only once.
            try { _occludeCheckTimer?.Stop(); } catch { }
            try
            {
                IntPtr h = new WindowInteropHelper(this).Handle;
                if (!EvmeRen.Helpers.Win32.GameWindowProbe.IsWindowOccluded(h)) return;

                // Fields are copied into locals so the deferred callback can rebuild the toast
                // after this window has closed.
                string title = _title;
                string hint = _hint;
                bool notice = _isNotice;
                bool persistent = _persistent;
                bool galaxy = _useGalaxy;
                bool launchToast = _isLaunchToast;

                // The watcher is fetched before closing; without a watcher the toast is closed and
                // never re-shown.
                var watcher = App.Services?.GetService<EvmeRen.Services.Core.OverlayFullscreenWatcher>();
                // Closing skips the out-animation, and OnClosed releases the corner so the
                // replacement can reserve it.
                CloseImmediate();

                watcher?.RunOnExit(() =>
                {
                    try
                    {
                        var replacement = new OverlayLaunchToastWindow(
                            title, hint, notice, persistent, isReshow: true);
                        if (galaxy) replacement.EnableGalaxyBackground();
                        if (launchToast)
                        {
                            replacement._isLaunchToast = true;
                            // Any launch toast that became live in the meantime is closed before
                            // the replacement takes the slot.
                            try { _liveLaunchToast?.CloseImmediate(); } catch { }
                            _liveLaunchToast = replacement;
                        }
                        replacement.Show();
                    }
                    catch { }
                });
            }
            catch { }
        };
        _occludeCheckTimer.Start();
    }

    private double MeasuredCardHeight()
    {
        try
        {
            if (Content is FrameworkElement fe)
            {
                // Measures at the current width with unbounded height; a failure returns 0, so the
                // caller falls back to the formula height.
                fe.Measure(new Size(Width, double.PositiveInfinity));
                double h = fe.DesiredSize.Height;
                if (!double.IsNaN(h) && !double.IsInfinity(h) && h > 0)
                    return Math.Ceiling(h);
            }
        }
        catch { }
        return 0;
    }

    private void PositionToFreeCorner()
    {
        try
        {
            var corners = App.Services?.GetService<OverlayCornerService>();
            // The work area is in device pixels; it is converted through TransformFromDevice into
            // the WPF units that Left and Top use, and it is kept raw if no composition target
            // exists.
            Rect fgWork = GameWindowProbe.GetForegroundMonitorWorkArea();
            Rect physicalWork = fgWork;
            var src = PresentationSource.FromVisual(this);
            if (src?.CompositionTarget != null)
            {
                var fromDevice = src.CompositionTarget.TransformFromDevice;
                Point topLeft = fromDevice.Transform(new Point(fgWork.Left, fgWork.Top));
                Point bottomRight = fromDevice.Transform(new Point(fgWork.Right, fgWork.Bottom));
                physicalWork = new Rect(topLeft, bottomRight);
            }

            if (corners != null)
            {
                OverlayCorner corner = corners.ReserveCorner(OwnerKey, Width, Height);
                Point tl = corners.GetCornerTopLeft(corner, Width, Height, physicalWork);
                Left = tl.X;
                Top = tl.Y;
            }
            else
            {
                // Without the corner service, the toast sits 24 units inside the top-left of the
                // work area.
                Left = physicalWork.Left + 24;
                Top = physicalWork.Top + 24;
            }
        }
        catch { }
    }

    private void BeginIn()
    {
        // ToastIn always runs; SheenDrift runs as controllable only when there is no galaxy and
        // animations are not disabled.
        try { ((Storyboard)Resources["ToastIn"]).Begin(this); } catch { }
        try
        {
            if (!_useGalaxy && !EvmeRen.Helpers.PerformanceSettings.DisableAnimationsUserChoice)
                ((Storyboard)Resources["SheenDrift"]).Begin(this, true);
        }
        catch { }
    }

    private void StartDismissTimer(TimeSpan interval)
    {
        _dismissTimer = new DispatcherTimer { Interval = interval };
        // Further ticks are harmless because AnimateOutAndClose stops this timer and checks
        // _closing.
        _dismissTimer.Tick += (s, e) => AnimateOutAndClose();
        _dismissTimer.Start();
    }

    private void Card_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Clicking a non-notice toast toggles the overlay window; any click dismisses the toast.
        if (!_isNotice)
        {
            try { App.Services?.GetService<EvmeRen.Services.Core.OverlayWindowController>()?.Toggle(); } catch { }
        }
        AnimateOutAndClose();
    }

    private void AnimateOutAndClose()
    {
        if (_closing) return;
        _closing = true;
        try { _dismissTimer?.Stop(); } catch { }
        try { _occludeCheckTimer?.Stop(); } catch { }

        try
        {
            var sb = (Storyboard)Resources["ToastOut"];
            // The window closes when ToastOut completes; if the storyboard is missing or fails,
            // the catch closes it at once.
            sb.Completed += (s, e) =>
            {
                try { Close(); } catch { }
            };
            sb.Begin(this);
        }
        catch
        {
            try { Close(); } catch { }
        }
    }

    private void CloseImmediate()
    {
        if (_closing) return;
        _closing = true;
        try { _dismissTimer?.Stop(); } catch { }
        try { _occludeCheckTimer?.Stop(); } catch { }
        try { Close(); } catch { }
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        // The timers are stopped again here to cover closes that bypass AnimateOutAndClose and
        // CloseImmediate.
        try { _dismissTimer?.Stop(); } catch { }
        try { _occludeCheckTimer?.Stop(); } catch { }

        try
        {
            App.Services?.GetService<OverlayCornerService>()?.ReleaseCorner(OwnerKey);
        }
        catch { }

        try
        {
            // The slot is cleared only if it still points to this window, so a newer launch toast
            // keeps its place.
            if (_isLaunchToast && ReferenceEquals(_liveLaunchToast, this)) _liveLaunchToast = null;
        }
        catch { }
    }
}
