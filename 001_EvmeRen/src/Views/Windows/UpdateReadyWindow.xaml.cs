/*
 * Shows a small borderless prompt over the main window when an update is ready, placed at a fixed
 * offset below the owner's top and centered horizontally. Its position is recomputed when it loads
 * or resizes and when the owner moves, resizes or changes state. A background timer, started once
 * the native window exists, shows it only while the owner is loaded and not minimized and the
 * foreground window belongs to this app's WPF windows. Clicking it launches the downloaded
 * update's script on a worker thread, then shuts the application down. Once `_closing` is set,
 * placement and visibility updates stop, and closing also detaches the owner's event handlers.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using System.Windows.Interop;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Win32;
using EvmeRen.Services.Core;

namespace EvmeRen.Views.Windows;

public partial class UpdateReadyWindow : Window
{
    /// <summary>
    /// Vertical gap, in device-independent units, between the owner's top edge and this window's
    /// top.
    /// </summary>
    private const double OwnerTopOffsetDip = 79.0;

    private readonly MainWindow _owner;
    private DispatcherTimer? _evalTimer;
    /// <summary>
    /// Blocks a second click from starting another update script; it is cleared only if the launch
    /// throws.
    /// </summary>
    private bool _restartInProgress;
    /// <summary>
    /// Once set, Reanchor and EvaluateVisibility return at once, so a window being closed is never
    /// shown again or moved.
    /// </summary>
    private bool _closing;
    private static readonly TimeSpan EvalInterval = TimeSpan.FromMilliseconds(500);

    public UpdateReadyWindow(MainWindow owner)
    {
        InitializeComponent();

        _owner = owner;

        SourceInitialized += OnSourceInitialized;
        Loaded += (s, e) => Reanchor();
        SizeChanged += (s, e) => Reanchor();
        Closed += OnClosed;

        // These handlers are removed in OnClosed so the owner stops calling into a closed window.
        _owner.LocationChanged += OwnerMovedOrResized;
        _owner.SizeChanged += OwnerMovedOrResized;
        _owner.StateChanged += OwnerStateChanged;
    }

    private void OnSourceInitialized(object? sender, EventArgs e)
    {
        try
        {
            OverlayWindowInterop.MakeTopmostNoActivate(this);

            Reanchor();
            EvaluateVisibility();

            // Polling catches foreground changes to other applications, which none of the
            // subscribed events report; Background priority keeps it below input and rendering.
            _evalTimer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = EvalInterval
            };
            _evalTimer.Tick += (s, ev) => EvaluateVisibility();
            _evalTimer.Start();
        }
        catch
        {
        }
    }

    private void EvaluateVisibility()
    {
        if (_closing) return;

        try
        {
            bool ownerVisible = _owner != null && _owner.IsLoaded;
            bool ownerMinimized = _owner != null && _owner.WindowState == WindowState.Minimized;

            IntPtr fg = OverlayWindowInterop.GetForegroundWindowHandle();
            // FromHwnd is non-null only for windows backed by a WPF HwndSource in this process, so
            // focusing another application hides the prompt.
            bool fgIsAppWindow = fg != IntPtr.Zero && HwndSource.FromHwnd(fg) != null;

            bool shouldShow = ownerVisible && !ownerMinimized && fgIsAppWindow;

            if (shouldShow)
            {
                if (!IsVisible)
                {
                    Show();
                    // If ActualWidth is still zero here, Reanchor returns early and the
                    // SizeChanged handler positions the window once layout gives it a width.
                    Reanchor();
                }

                // Reasserted on every tick while shown, so another topmost window does not stay
                // above it.
                OverlayWindowInterop.ReassertTopmost(this);
            }
            else if (IsVisible)
            {
                Hide();
            }
        }
        catch
        {
        }
    }

    private void OwnerMovedOrResized(object? sender, EventArgs e) => Reanchor();
    private void OwnerStateChanged(object? sender, EventArgs e)
    {
        EvaluateVisibility();
        Reanchor();
    }

    private void Reanchor()
    {
        if (_closing) return;
        try
        {
            if (_owner is null || !_owner.IsLoaded)
                return;

            var source = PresentationSource.FromVisual(_owner);
            if (source?.CompositionTarget is null)
                return;

            // PointToScreen returns device pixels; the composition target's transform converts
            // them to DIPs, so at 150% scaling (300, 150) becomes (200, 100).
            Point topLeftDevice = _owner.PointToScreen(new Point(0, 0));
            var fromDev = source.CompositionTarget.TransformFromDevice;
            Point topLeftDip = fromDev.Transform(topLeftDevice);

            double ownerWidth = _owner.ActualWidth;
            if (ownerWidth <= 0)
                return;

            double thisWidth  = ActualWidth;
            if (double.IsNaN(thisWidth) || thisWidth <= 0)
                return;

            // Example: owner at (200, 100) DIP, 800 wide, this window 200 wide, gives Left = 200 +
            // 300 = 500 and Top = 179.
            Left = topLeftDip.X + (ownerWidth - thisWidth) / 2.0;
            Top  = topLeftDip.Y + OwnerTopOffsetDip;
        }
        catch
        {
        }
    }

    private async void Pill_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (_restartInProgress) return;

        var path = _owner?.ViewModel?.UpdateDownloadedExePath;
        if (string.IsNullOrEmpty(path)) return;

        _restartInProgress = true;
        try
        {
            // The script is started off the UI thread, and shutdown runs only if it returns
            // without throwing.
            await Task.Run(() => UpdateInstaller.StartUpdateScript(path));
            try { Application.Current.Shutdown(); }
            catch { }
        }
        catch (Exception ex)
        {
            // Clearing the flag lets the user click again after a failed launch.
            _restartInProgress = false;
            CrashLogger.Breadcrumb($"UpdateReadyWindow restart (suppressed): {ex.Message}");
        }
    }

    /// <summary>
    /// Repeated calls are ignored after the first; Close raises Closed, so OnClosed's cleanup still
    /// runs.
    /// </summary>
    public void CloseHard()
    {
        if (_closing) return;
        _closing = true;
        try { _evalTimer?.Stop(); }
        catch { }
        try { Close(); }
        catch { }
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        // Set here as well for closes that do not go through CloseHard.
        _closing = true;
        try { _evalTimer?.Stop(); }
        catch { }
        try
        {
            if (_owner != null)
            {
                _owner.LocationChanged -= OwnerMovedOrResized;
                _owner.SizeChanged -= OwnerMovedOrResized;
                _owner.StateChanged -= OwnerStateChanged;
            }
        }
        catch { }
    }
}
