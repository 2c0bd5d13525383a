/*
 * Keeps a window's content scaled to a fixed 2176x1224 DIP design canvas. On each size change it
 * takes the smaller of the two axis fit ratios, caps that at the user's desired scale, raises it
 * to the floor from AppShellScrollService, and writes it into a ScaleTransform and
 * CurrentScaleFactor. A monitor change, detected by device name or a DPI change, starts a timed
 * two-phase handshake. After 300 ms the window is hidden, moved to 85% of the new work area and
 * rescaled. 250 ms later the same geometry is applied again and the window is shown. Size-driven
 * scaling is suppressed while the handshake runs.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace EvmeRen.Services.Core;

public static class ResolutionScalingService
{
    /// <summary>
    /// Last factor written by ApplyScalingSized or ForceApplyScaling. It starts at 1.0, so
    /// ScaleChildWindow, which exits at 0.99 or above, leaves child windows alone until a scaling
    /// pass has shrunk the main window.
    /// </summary>
    public static double CurrentScaleFactor { get; private set; } = 1.0;

    /// <summary>
    /// A scale of 1.0 maps the window to exactly this size; window dimensions are divided by these
    /// to get the fit ratios, e.g. a 1632x918 window gives 0.75 on both axes.
    /// </summary>
    public const double BaseDesignWidth = 2176.0;
    public const double BaseDesignHeight = 1224.0;

    /// <summary>
    /// Created once on first detection and restarted on every new detection, so several monitor
    /// changes in quick succession lead to a single resize 300 ms after the last one.
    /// </summary>
    private static DispatcherTimer? _monitorChangeTimer;
    /// <summary>
    /// Second phase, started by the first. While it is enabled the window sits at opacity 0, which
    /// RebaselineMonitorTracking checks before it cancels the handshake.
    /// </summary>
    private static DispatcherTimer? _finalizeTimer;
    /// <summary>
    /// Empty means no monitor is known yet, so the next CheckMonitorChange treats whatever screen
    /// the window is on as a change.
    /// </summary>
    private static string _lastMonitorDeviceName = "";
    /// <summary>
    /// True from detection in CheckMonitorChange until FinalizeTimer_Tick or
    /// RebaselineMonitorTracking clears it; ApplyScaling and ApplyScalingForSize return early
    /// meanwhile so they don't rescale from intermediate sizes.
    /// </summary>
    private static bool _suppressSizeChangedScaling = false;
    /// <summary>
    /// Target geometry is written at detection and read by both timer phases; a newer detection
    /// overwrites it before a pending tick uses it.
    /// </summary>
    private static double _targetWidth;
    private static double _targetHeight;
    private static double _targetLeft;
    private static double _targetTop;
    /// <summary>
    /// Captured at detection time; both ticks act on these fields rather than on their event
    /// arguments and do nothing while either is null.
    /// </summary>
    private static Window? _trackedWindow;
    private static ScaleTransform? _trackedTransform;

    /// <summary>
    /// When set, ApplyScalingSized only syncs the canvas height, and
    /// EnsureWindowSupportsDesiredScale, CheckMonitorChange and ScaleChildWindow return
    /// immediately.
    /// </summary>
    public static bool CompactSuppress { get; set; }

    private static void WriteDebug(string message)
    {
    }
    /// <summary>Desired scale, capped so the visible part still fits the screen. Never stored.</summary>
    private static double ResolveScale(double fitScale)
    {
        try
        {
            // Any exception from UiScaleService falls back to the plain fit scale. Example:
            // desired 1.2 with fit 0.9 gives 0.9; desired 0.8 with fit 0.9 gives 0.8.
            var d = UiScaleService.Instance.DesiredScale;
            if (d.HasValue) return Math.Min(d.Value, fitScale);
        }
        catch { }
        return fitScale;
    }
    /// <summary>
    /// Smaller axis ratio, so the whole canvas fits: a 1920x1040 area gives min(0.882, 0.850) =
    /// 0.850.
    /// </summary>
    public static double MaxSafeScaleForWindowSize(double widthDips, double heightDips)
        => Math.Min(widthDips / BaseDesignWidth, heightDips / BaseDesignHeight);
    /// <summary>Highest 5% step whose content still fits a screen this size, between 70% and 250%. Combo cap.</summary>
    public static int MaxSafePercentForScreen(Window window)
    {
        try
        {
            // Example: a 1920x1040 DIP work area gives raw 84.97, which is floored to the 5% step
            // 80 and then clamped into 70..250. Non-positive sizes or an exception give 100.
            var (_, _, w, h) = GetScreenWorkAreaRectDips(window);
            if (w > 0 && h > 0)
            {
                double raw = MaxSafeScaleForWindowSize(w, h) * 100.0;
                int steps = (int)(Math.Floor(raw / 5.0) * 5.0);
                return Math.Max(70, Math.Min(250, steps));
            }
        }
        catch { }
        return 100;
    }
    /// <summary>
    /// Grows a normal window so the desired scale fits, never beyond the screen's work area,
    /// and keeps the window inside that work area.
    /// </summary>
    public static void EnsureWindowSupportsDesiredScale(Window window)
    {
        try
        {
            // Maximized and minimized windows, and compact mode, are never resized here.
            if (window == null) return;
            if (CompactSuppress) return;
            if (window.WindowState != WindowState.Normal) return;

            var ds = UiScaleService.Instance.DesiredScale;
            if (!ds.HasValue) return;
            double desiredScale = ds.Value;

            var (waX, waY, waW, waH) = GetScreenWorkAreaRectDips(window);
            if (waW <= 0 || waH <= 0) return;

            // ActualWidth is 0 before the first layout, so the requested Width stands in; if that
            // is NaN because no size was set, the call ends.
            double curW = window.ActualWidth > 0 ? window.ActualWidth : window.Width;
            double curH = window.ActualHeight > 0 ? window.ActualHeight : window.Height;
            if (double.IsNaN(curW) || double.IsNaN(curH)) return;

            // Grow-only: each axis takes the larger of its current size and the design size at the
            // desired scale, then is capped by the work area. Example: desired 1.0 on a 1920x1040
            // area with a 1600x900 window gives 1920x1040.
            double newW = Math.Min(Math.Max(curW, BaseDesignWidth * desiredScale), waW);
            double newH = Math.Min(Math.Max(curH, BaseDesignHeight * desiredScale), waH);
            // The half-DIP tolerance avoids resizing over rounding differences.
            if (newW <= curW + 0.5 && newH <= curH + 0.5) return;

            window.Width = newW;
            window.Height = newH;
            // Right and bottom overflow is pulled back first, then left and top are clamped. A
            // window that is as large as the work area therefore ends flush with the work area's
            // top-left corner.
            if (window.Left + newW > waX + waW) window.Left = waX + waW - newW;
            if (window.Top + newH > waY + waH) window.Top = waY + waH - newH;
            if (window.Left < waX) window.Left = waX;
            if (window.Top < waY) window.Top = waY;
        }
        catch (System.Exception ex)
        {
            WriteDebug("EnsureWindowSupportsDesiredScale ERROR: " + ex.Message);
        }
    }

    /// <summary>
    /// Used for size-change driven passes; it does nothing while a monitor-change handshake is
    /// pending, unlike ApplyScalingNow.
    /// </summary>
    public static void ApplyScaling(Window window, ScaleTransform scaleTransform)
    {
        if (_suppressSizeChangedScaling) return;
        ApplyScalingCore(window, scaleTransform);
    }

    public static void ApplyScalingNow(Window window, ScaleTransform scaleTransform)
    {
        ApplyScalingCore(window, scaleTransform);
    }

    /// <summary>
    /// Same suppression as ApplyScaling, but the caller supplies the size instead of it being read
    /// from the window.
    /// </summary>
    public static void ApplyScalingForSize(Window window, ScaleTransform scaleTransform, double widthDips, double heightDips)
    {
        if (_suppressSizeChangedScaling) return;
        ApplyScalingSized(window, scaleTransform, widthDips, heightDips);
    }

    private static void ApplyScalingCore(Window window, ScaleTransform scaleTransform)
    {
        if (window == null) return;
        // Before the first layout ActualWidth is 0, so the requested Width is used; a NaN there is
        // rejected by ApplyScalingSized.
        double w = window.ActualWidth > 0 ? window.ActualWidth : window.Width;
        double h = window.ActualHeight > 0 ? window.ActualHeight : window.Height;
        ApplyScalingSized(window, scaleTransform, w, h);
    }

    private static void ApplyScalingSized(Window window, ScaleTransform scaleTransform, double w, double h)
    {
        if (scaleTransform == null) return;
        // A window with no usable size keeps the previous factor and transform untouched.
        if (w <= 0 || h <= 0 || double.IsNaN(w) || double.IsNaN(h)) return;

        // The canvas is the full design size; sizing it to the window adds a child only empty space
        // to the right and below. Just update state and keep the scroll height in step.
        if (CompactSuppress)
        {
            AppShellScrollService.SetCanvasHeight(h);
            return;
        }

        // Example: a 1600x1000 window gives 0.735 wide and 0.817 high; the smaller, 0.735, goes to
        // ResolveScale, so the canvas fits horizontally with spare height.
        double designScaleW = w / BaseDesignWidth;
        double designScaleH = h / BaseDesignHeight;
        double newScale = ResolveScale(Math.Min(designScaleW, designScaleH));

        // Never apply a scale smaller than the window can show: below the floor everything
        // collapses into an unreadable blank. Only at the minimum size where the floor itself
        // no longer fits does the content run into the scroll area.
        double floorScale = AppShellScrollService.FloorScale(window, designScaleW);
        // Whatever FloorScale derives from the width ratio overrides a smaller result, including
        // one capped by the user's desired scale.
        if (floorScale > newScale) newScale = floorScale;

        double oldScale = CurrentScaleFactor;
        CurrentScaleFactor = newScale;
        scaleTransform.ScaleX = newScale;
        scaleTransform.ScaleY = newScale;
        // Called on every pass, even when the factor is unchanged, because the height passed in
        // may still differ.
        AppShellScrollService.SyncCanvasHeight(h, newScale);
        // Only changes above 0.001 are logged, so repeated size events at the same factor produce
        // nothing.
        if (Math.Abs(oldScale - newScale) > 0.001)
        {
            WriteDebug($"ApplyScaling: windowSize={w:F0}x{h:F0}, scale={newScale:F4} (was {oldScale:F4})");
        }
    }

    /// <summary>
    /// Same computation as ApplyScalingSized, but it uses the target size passed in, ignores
    /// CompactSuppress and skips the zero and NaN checks. The handshake can therefore scale to the
    /// size it just requested before the window's ActualWidth reflects it after layout.
    /// </summary>
    private static void ForceApplyScaling(Window window, ScaleTransform scaleTransform, double width, double height)
    {
        if (scaleTransform == null) return;
        double designScaleW = width / BaseDesignWidth;
        double newScale = ResolveScale(Math.Min(designScaleW, height / BaseDesignHeight));

        double floorScale = AppShellScrollService.FloorScale(window, designScaleW);
        if (floorScale > newScale) newScale = floorScale;

        CurrentScaleFactor = newScale;
        scaleTransform.ScaleX = newScale;
        scaleTransform.ScaleY = newScale;
        AppShellScrollService.SyncCanvasHeight(height, newScale);
    }

    public static void CheckMonitorChange(Window window, ScaleTransform scaleTransform)
    {
        try
        {
            if (CompactSuppress) return;
            // Minimized or hidden windows are skipped without updating the stored name, so the
            // move is still detected once the window is visible.
            if (window.WindowState == WindowState.Minimized || !window.IsVisible)
                return;

            var hwnd = new System.Windows.Interop.WindowInteropHelper(window).Handle;
            // No handle exists before the window is shown, so there is nothing to measure yet.
            if (hwnd == IntPtr.Zero) return;

            var currentScreen = System.Windows.Forms.Screen.FromHandle(hwnd);
            string currentDeviceName = currentScreen.DeviceName;

            // This comparison is the whole change test; HandleDpiChanged clears the stored name to
            // force it past this point.
            if (currentDeviceName == _lastMonitorDeviceName) return;

            WriteDebug($"=== MONITOR CHANGE DETECTED ===");
            WriteDebug($"  From: {(string.IsNullOrEmpty(_lastMonitorDeviceName) ? "(initial)" : _lastMonitorDeviceName)}");
            WriteDebug($"  To:   {currentDeviceName}");
            // The name is stored before the PresentationSource lookup, so if that lookup returns
            // null this monitor counts as seen and no resize happens for it.
            _lastMonitorDeviceName = currentDeviceName;

            var source = System.Windows.PresentationSource.FromVisual(window);
            if (source == null) return;

            // M11 and M22 are device pixels per DIP, e.g. 1.5 at 150% display scaling, so dividing
            // pixel measures by them gives DIPs.
            double dpiX = source.CompositionTarget.TransformToDevice.M11;
            double dpiY = source.CompositionTarget.TransformToDevice.M22;

            // Use the working area in pixels to detect monitor size, convert to DIPs
            double screenWidthDips = currentScreen.WorkingArea.Width / dpiX;
            double screenHeightDips = currentScreen.WorkingArea.Height / dpiY;
            double screenLeftDips = currentScreen.WorkingArea.Left / dpiX;
            double screenTopDips = currentScreen.WorkingArea.Top / dpiY;

            // Target: 85% of new screen size, centered
            _targetWidth = screenWidthDips * 0.85;
            _targetHeight = screenHeightDips * 0.85;
            // Half of the remaining 15% goes on each side. Example: a 2560x1392 DIP work area at
            // the origin gives 2176x1183.2 at (192, 104.4).
            _targetLeft = screenLeftDips + (screenWidthDips - _targetWidth) / 2;
            _targetTop = screenTopDips + (screenHeightDips - _targetHeight) / 2;

            _trackedWindow = window;
            _trackedTransform = scaleTransform;

            WriteDebug($"  Target: {_targetWidth:F0}x{_targetHeight:F0} at ({_targetLeft:F0},{_targetTop:F0})");

            _suppressSizeChangedScaling = true;
            // A pending second phase is cancelled; the restarted first phase hides the window
            // again and starts it anew.
            _finalizeTimer?.Stop();

            if (_monitorChangeTimer == null)
            {
                _monitorChangeTimer = EvmeRen.Helpers.UiTimer.Create(TimeSpan.FromMilliseconds(300), DispatcherPriority.Normal);
                _monitorChangeTimer.Tick += MonitorChangeTimer_Tick;
            }

            // Stop then Start restarts the full 300 ms interval, which debounces repeated
            // detections.
            _monitorChangeTimer.Stop();
            _monitorChangeTimer.Start();
        }
        catch (Exception ex)
        {
            WriteDebug("CheckMonitorChange ERROR: " + ex.Message);
        }
    }

    private static void MonitorChangeTimer_Tick(object? sender, EventArgs e)
    {
        try
        {
            // One-shot: stopped on its first tick.
            _monitorChangeTimer?.Stop();
            if (_trackedWindow == null || _trackedTransform == null) return;

            WriteDebug($"Phase1: Hide + resize. Current={_trackedWindow.ActualWidth:F0}x{_trackedWindow.ActualHeight:F0}");

            // Opacity 0 hides the intermediate resize and relayout while the window stays visible
            // to the system.
            _trackedWindow.Opacity = 0;
            _trackedWindow.Width = _targetWidth;
            _trackedWindow.Height = _targetHeight;
            _trackedWindow.Left = _targetLeft;
            _trackedWindow.Top = _targetTop;

            // The target size is passed explicitly because ActualWidth may not reflect the new
            // Width until layout runs.
            ForceApplyScaling(_trackedWindow, _trackedTransform, _targetWidth, _targetHeight);
            WriteDebug($"Phase1: Set to {_targetWidth:F0}x{_targetHeight:F0}, scale={CurrentScaleFactor:F4}. Window hidden.");

            if (_finalizeTimer == null)
            {
                _finalizeTimer = EvmeRen.Helpers.UiTimer.Create(TimeSpan.FromMilliseconds(250), DispatcherPriority.Normal);
                _finalizeTimer.Tick += FinalizeTimer_Tick;
            }

            _finalizeTimer.Stop();
            _finalizeTimer.Start();
        }
        catch (Exception ex)
        {
            EvmeRen.Helpers.CrashLogger.Breadcrumb("MonitorChangeTimer_Tick (suppressed): " + ex.Message);
        }
    }

    private static void FinalizeTimer_Tick(object? sender, EventArgs e)
    {
        try
        {
            _finalizeTimer?.Stop();
            if (_trackedWindow == null || _trackedTransform == null) return;

            WriteDebug($"Phase2: Current={_trackedWindow.ActualWidth:F0}x{_trackedWindow.ActualHeight:F0}, expected={_targetWidth:F0}x{_targetHeight:F0}");

            // The same geometry and scale are applied again after the delay; suppression ends only
            // once this is done, and the window is shown last.
            _trackedWindow.Width = _targetWidth;
            _trackedWindow.Height = _targetHeight;
            _trackedWindow.Left = _targetLeft;
            _trackedWindow.Top = _targetTop;

            ForceApplyScaling(_trackedWindow, _trackedTransform, _targetWidth, _targetHeight);
            _suppressSizeChangedScaling = false;

            _trackedWindow.Opacity = 1;
            WriteDebug($"Phase2: Final size={_trackedWindow.Width:F0}x{_trackedWindow.Height:F0}, scale={CurrentScaleFactor:F4}. Window visible.");
        }
        catch (Exception ex)
        {
            EvmeRen.Helpers.CrashLogger.Breadcrumb("FinalizeTimer_Tick (suppressed): " + ex.Message);
        }
    }

    public static void HandleDpiChanged(Window window, ScaleTransform scaleTransform, double oldDpiX, double oldDpiY, double newDpiX, double newDpiY)
    {
        WriteDebug($"DpiChanged: old={oldDpiX:F2}x{oldDpiY:F2}, new={newDpiX:F2}x{newDpiY:F2}");

        // Only a change larger than 0.01 counts. Clearing the name forces CheckMonitorChange past
        // its same-monitor test, so a DPI change on the same monitor also triggers the resize.
        if (Math.Abs(oldDpiX - newDpiX) > 0.01 || Math.Abs(oldDpiY - newDpiY) > 0.01)
        {
            _lastMonitorDeviceName = "";
            CheckMonitorChange(window, scaleTransform);
        }
    }

    /// <summary>Stop the monitor-change resize handshake and re-baseline the device name, so a restore done while the window is on a DPI-differing monitor is not fought by a stale timer or a DpiChanged re-fire.</summary>
    public static void RebaselineMonitorTracking(Window window)
    {
        try
        {
            _monitorChangeTimer?.Stop();
            // An enabled second-phase timer means the first phase already set opacity to 0.
            // Stopping it cancels the tick that would restore opacity, so the window has to be
            // made visible here.
            bool hiddenByPhaseOne = _finalizeTimer?.IsEnabled == true;
            _finalizeTimer?.Stop();
            if (hiddenByPhaseOne && _trackedWindow != null) _trackedWindow.Opacity = 1;
            _suppressSizeChangedScaling = false;
            var hwnd = new System.Windows.Interop.WindowInteropHelper(window).Handle;
            if (hwnd == IntPtr.Zero) return;
            // The current monitor becomes the baseline, so the next CheckMonitorChange here sees
            // no change.
            _lastMonitorDeviceName = System.Windows.Forms.Screen.FromHandle(hwnd).DeviceName;
        }
        catch (Exception ex)
        {
            WriteDebug("RebaselineMonitorTracking ERROR: " + ex.Message);
        }
    }

    public static void InitializeMonitorTracking(Window window)
    {
        try
        {
            var hwnd = new System.Windows.Interop.WindowInteropHelper(window).Handle;
            if (hwnd != IntPtr.Zero)
            {
                var screen = System.Windows.Forms.Screen.FromHandle(hwnd);
                // The starting monitor is recorded so that later CheckMonitorChange calls react
                // only to moves away from it.
                _lastMonitorDeviceName = screen.DeviceName;

                // Ensure window fits on the initial monitor
                var source = System.Windows.PresentationSource.FromVisual(window);
                // Before a PresentationSource exists, 1.0 is assumed, which treats pixels as DIPs.
                double dpiX = source?.CompositionTarget?.TransformToDevice.M11 ?? 1.0;
                double dpiY = source?.CompositionTarget?.TransformToDevice.M22 ?? 1.0;
                double screenWidthDips = screen.WorkingArea.Width / dpiX;
                double screenHeightDips = screen.WorkingArea.Height / dpiY;
                // An unset Width or Height is NaN and fails the size comparison below, so an
                // unsized window is never resized here.
                double targetW = screenWidthDips * 0.85;
                double targetH = screenHeightDips * 0.85;

                // Only force the window size when the initial screen is too SMALL to hold it.
                // On a larger or equal screen keep whatever the user set, so the launch window
                // matches their chosen scale instead of being snapped back to a default.
                if (window.Width > screenWidthDips || window.Height > screenHeightDips)
                {
                    WriteDebug($"InitMonitor: window {window.Width:F0}x{window.Height:F0} exceeds screen {screenWidthDips:F0}x{screenHeightDips:F0} — resizing to {targetW:F0}x{targetH:F0}");
                    double screenLeft = screen.WorkingArea.Left / dpiX;
                    double screenTop = screen.WorkingArea.Top / dpiY;
                    // Example: a 1920x1040 DIP area with a 2200-wide window gives 1632x884, placed
                    // 144 and 78 DIPs in from the area's left and top.
                    window.Width = targetW;
                    window.Height = targetH;
                    window.Left = screenLeft + (screenWidthDips - targetW) / 2;
                    window.Top = screenTop + (screenHeightDips - targetH) / 2;
                }

                WriteDebug($"InitMonitor: {_lastMonitorDeviceName}, {screen.Bounds.Width}x{screen.Bounds.Height}px, DPI={dpiX * 100:F0}%, window={window.Width:F0}x{window.Height:F0}, scale={CurrentScaleFactor:F4}");
            }
        }
        catch (Exception ex)
        {
            WriteDebug("InitializeMonitorTracking ERROR: " + ex.Message);
        }
    }

    public static void ScaleChildWindow(Window window)
    {
        if (CompactSuppress) return;
        double s = CurrentScaleFactor;
        // Child windows are only shrunk; at 0.99 or above they keep their design size.
        if (s >= 0.99) return;

        // Axes sized to content are left to WPF, while fixed sizes and positive minimums are
        // multiplied. Example: at 0.8, a 600x400 window with MinWidth 500 becomes 480x320 with
        // MinWidth 400.
        bool widthIsAuto = window.SizeToContent == SizeToContent.Width || window.SizeToContent == SizeToContent.WidthAndHeight;
        bool heightIsAuto = window.SizeToContent == SizeToContent.Height || window.SizeToContent == SizeToContent.WidthAndHeight;

        if (!widthIsAuto && !double.IsNaN(window.Width)) window.Width *= s;
        if (!heightIsAuto && !double.IsNaN(window.Height)) window.Height *= s;
        if (window.MinWidth > 0) window.MinWidth *= s;
        if (window.MinHeight > 0) window.MinHeight *= s;

        // Content is shrunk with a LayoutTransform unless a WebView2 appears anywhere in its
        // logical tree; in that case only the window size changes.
        if (window.Content is FrameworkElement content && !ContainsWebView2(content))
        {
            content.LayoutTransform = new ScaleTransform(s, s);
        }

        if (window.Owner != null && !IsParkedOffScreen(window))
        {
            // The window is recentred over its owner using the owner's ActualWidth and
            // ActualHeight against this window's requested size.
            window.Left = window.Owner.Left + (window.Owner.ActualWidth - window.Width) / 2;
            window.Top = window.Owner.Top + (window.Owner.ActualHeight - window.Height) / 2;
        }
    }

    // A window parked outside the virtual screen is hidden there on purpose. Touching its
    // position or size would make it appear, so leave it where it was parked.
    private static bool IsParkedOffScreen(Window window)
    {
        try
        {
            double left = window.Left;
            double top = window.Top;
            if (double.IsNaN(left) || double.IsNaN(top)) return false;
            double w = double.IsNaN(window.Width) ? window.ActualWidth : window.Width;
            double h = double.IsNaN(window.Height) ? window.ActualHeight : window.Height;
            // Missing sizes count as 1 DIP so that the edge tests below still work.
            if (w <= 0) w = 1;
            if (h <= 0) h = 1;

            double vx = SystemParameters.VirtualScreenLeft;
            double vy = SystemParameters.VirtualScreenTop;
            double vRight = vx + SystemParameters.VirtualScreenWidth;
            double vBottom = vy + SystemParameters.VirtualScreenHeight;
            // Counts as parked only when the rectangle lies wholly beyond one edge of the virtual
            // screen; a window that is even partly visible is not parked.
            return left + w <= vx || left >= vRight || top + h <= vy || top >= vBottom;
        }
        catch
        {
            return false;
        }
    }

    private static bool ContainsWebView2(System.Windows.DependencyObject parent)
    {
        foreach (var child in System.Windows.LogicalTreeHelper.GetChildren(parent))
        {
            if (child is not System.Windows.DependencyObject depObj) continue;
            // Matched by the type name's text rather than by the type itself, walking the logical
            // tree depth-first.
            if (depObj.GetType().Name.Contains("WebView2")) return true;
            if (ContainsWebView2(depObj)) return true;
        }
        return false;
    }

    /// <summary>
    /// Size-only view of GetScreenWorkAreaRectDips, with the same fallback.
    /// </summary>
    public static (double width, double height) GetScreenWorkAreaDips(Window window)
    {
        var (_, _, w, h) = GetScreenWorkAreaRectDips(window);
        return (w, h);
    }

    /// <summary>
    /// Gives the work area of the monitor that holds the window, converted from pixels to DIPs.
    /// Without a PresentationSource, with a non-positive scale, or on an exception, it falls back
    /// to the origin and the primary screen's full size.
    /// </summary>
    public static (double left, double top, double width, double height) GetScreenWorkAreaRectDips(Window window)
    {
        try
        {
            var source = System.Windows.PresentationSource.FromVisual(window);
            if (source != null)
            {
                double dpiX = source.CompositionTarget.TransformToDevice.M11;
                double dpiY = source.CompositionTarget.TransformToDevice.M22;
                if (dpiX > 0 && dpiY > 0)
                {
                    var hwnd = new System.Windows.Interop.WindowInteropHelper(window).Handle;
                    var screen = System.Windows.Forms.Screen.FromHandle(hwnd);
                    return (screen.WorkingArea.Left / dpiX, screen.WorkingArea.Top / dpiY,
                            screen.WorkingArea.Width / dpiX, screen.WorkingArea.Height / dpiY);
                }
            }
        }
        catch { }
        return (0, 0, SystemParameters.PrimaryScreenWidth, SystemParameters.PrimaryScreenHeight);
    }
}
