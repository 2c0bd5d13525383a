using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Animations;

namespace EvmeRen.Controls.NowPlaying;

/// <summary>
/// Floating in-game pill that sits on top of its host panel.
/// Left-click opens the now-playing overlay; drag to reposition (the
/// position persists via WindowStateStore).
/// </summary>
public partial class NowPlayingHudPill : UserControl
{
    // Persisted position, relative to the host panel's top-left.
    private const string PillXKey = "nowplaying.pill.x";
    private const string PillYKey = "nowplaying.pill.y";
    // Pixels of travel before a press becomes a drag instead of a click.
    private const double DragThreshold = 4.0;

    /// <summary>
    /// Set on press and cleared on release; mouse moves are ignored unless a press is in progress.
    /// </summary>
    private bool _pressed;
    /// <summary>
    /// Latched true once travel passes DragThreshold, and reset only on the next press.
    /// </summary>
    private bool _moved;
    /// <summary>
    /// Ensures the initial position is applied once; later Loaded or visibility changes keep the
    /// current spot.
    /// </summary>
    private bool _positioned;
    private Point _grabOffset;   // press point within the pill
    private Point _downInHost;   // press point within the host panel

    public NowPlayingHudPill()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        IsVisibleChanged += OnIsVisibleChanged;
    }

    /// <summary>
    /// Positioning and dragging need a Panel parent; under any other parent the pill stays put and
    /// ignores presses.
    /// </summary>
    private Panel? Host => Parent as Panel;

    private void OnLoaded(object sender, RoutedEventArgs e) => ApplyInitialPosition();

    private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // ApplyInitialPosition runs here as well as on Loaded because the host may have had no
        // size when Loaded fired.
        if (e.NewValue is true)
        {
            ApplyInitialPosition();
            try { Motion.PopIn(PillScale, PillTranslate, this); } catch { /* motion is eye-candy */ }
        }
    }
    #region Position

    /// <summary>
    /// One-shot: restore the persisted position (clamped into the host) or
    /// default to the bottom-right corner. No persisted value is ever written
    /// until the first drag.
    /// </summary>
    private void ApplyInitialPosition()
    {
        if (_positioned) return;
        var host = Host;
        // A host with no size yet gives nothing to clamp against, so _positioned stays false and a
        // later call tries again.
        if (host is null || host.ActualWidth <= 0 || host.ActualHeight <= 0) return;

        // Fallback size for a pill that has not been measured yet, so the default corner and the
        // clamp still work.
        var w = ActualWidth > 0 ? ActualWidth : 220;
        var h = ActualHeight > 0 ? ActualHeight : 48;

        double x, y;
        var storedX = WindowStateStore.Get<string?>(PillXKey, null);
        var storedY = WindowStateStore.Get<string?>(PillYKey, null);
        // Both coordinates must parse; if only one is stored, the pill falls back to the default
        // corner.
        if (!string.IsNullOrEmpty(storedX) && !string.IsNullOrEmpty(storedY) &&
            double.TryParse(storedX, NumberStyles.Float, CultureInfo.InvariantCulture, out x) &&
            double.TryParse(storedY, NumberStyles.Float, CultureInfo.InvariantCulture, out y))
        {
            // SetPosition clamps below.
        }
        else
        {
            // Default spot is 24px in from the bottom-right, e.g. a 1000x700 host and 220x48 pill
            // give (756, 628).
            x = host.ActualWidth - w - 24;
            y = host.ActualHeight - h - 24;
        }

        SetPosition(x, y, w, h, host);
        _positioned = true;
    }

    private void SetPosition(double x, double y, double w, double h, Panel host)
    {
        // Math.Max(0, ...) keeps the clamp range valid when the pill is larger than the host,
        // pinning it to the left or top edge.
        var maxX = Math.Max(0, host.ActualWidth - w);
        var maxY = Math.Max(0, host.ActualHeight - h);
        PillTranslate.X = Math.Min(Math.Max(0, x), maxX);
        PillTranslate.Y = Math.Min(Math.Max(0, y), maxY);
    }
    #endregion
    #region Drag / click

    private void OnPillMouseDown(object sender, MouseButtonEventArgs e)
    {
        var host = Host;
        if (host is null) return;
        _pressed = true;
        _moved = false;
        // Used on move so the pill keeps the same point under the cursor instead of jumping its
        // corner to it.
        _grabOffset = e.GetPosition(this);
        _downInHost = e.GetPosition(host);
        // Capture keeps move and up events coming when the cursor leaves the pill during a fast
        // drag.
        CaptureMouse();
    }

    private void OnPillMouseMove(object sender, MouseEventArgs e)
    {
        if (!_pressed) return;
        var host = Host;
        if (host is null) return;
        var pos = e.GetPosition(host);

        // Latch into drag mode past the threshold and stay there, so a press
        // that wanders back near the origin doesn't flicker into a click.
        if (!_moved && (Math.Abs(pos.X - _downInHost.X) + Math.Abs(pos.Y - _downInHost.Y) > DragThreshold))
            _moved = true;

        if (_moved)
        {
            var w = ActualWidth > 0 ? ActualWidth : 220;
            var h = ActualHeight > 0 ? ActualHeight : 48;
            SetPosition(pos.X - _grabOffset.X, pos.Y - _grabOffset.Y, w, h, host);
        }
    }

    private void OnPillMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (!_pressed) return;
        _pressed = false;
        // Capture is released before opening the overlay, so the new overlay gets normal mouse
        // input.
        ReleaseMouseCapture();

        if (!_moved)
        {
            // A press that stayed put is a click: open the full overlay.
            (Application.Current?.MainWindow as MainWindow)?.ShowNowPlayingOverlay();
        }
        else
        {
            // A drag landed somewhere real: persist where we dropped.
            try
            {
                // Saves the clamped translate, not the raw cursor position, with invariant culture
                // so ApplyInitialPosition can parse it back.
                WindowStateStore.Set(PillXKey, PillTranslate.X.ToString(CultureInfo.InvariantCulture));
                WindowStateStore.Set(PillYKey, PillTranslate.Y.ToString(CultureInfo.InvariantCulture));
            }
            catch { /* never block the UI on a state-file write */ }
        }
    }
    #endregion
}
