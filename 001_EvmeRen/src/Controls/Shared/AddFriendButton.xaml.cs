/*
 * Shows an add-friend button that mirrors a shared send throttle resolved from App.Services. On
 * load it subscribes to the throttle's Changed event and redraws; on unload it unsubscribes. Each
 * redraw sets whether the button is enabled and swaps the text label for a countdown donut, whose
 * arc is drawn from the cooldown fraction. A click raises Send only while the throttle allows
 * sending, and failures are logged as breadcrumbs instead of being thrown.
 */
using System.Windows;
using System.Windows.Media;
using EvmeRen.Services.Social;
using EvmeRen.Helpers;

namespace EvmeRen.Controls.Shared;

public partial class AddFriendButton : System.Windows.Controls.UserControl
{
    private FriendRequestThrottle? _throttle;
    /// <summary>
    /// Pairs Loaded with Unloaded. Loaded can fire more than once, and without this flag Changed
    /// would gain a second handler.
    /// </summary>
    private bool _subscribed;

    public AddFriendButton()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    public event System.EventHandler? Send;

    public static readonly DependencyProperty PublicIdProperty =
        DependencyProperty.Register(nameof(PublicId), typeof(string), typeof(AddFriendButton),
            new PropertyMetadata(string.Empty));

    public string PublicId
    {
        get => (string)GetValue(PublicIdProperty);
        set => SetValue(PublicIdProperty, value);
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (_subscribed) return;
        try
        {
            _throttle = App.Services?.GetService<FriendRequestThrottle>();
            // If no throttle is registered, the control stays inert: Refresh returns at once and
            // every click raises Send.
            if (_throttle == null) return;
            _throttle.Changed += OnThrottleChanged;
            _subscribed = true;
            Refresh();
        }
        catch (Exception ex)
        {
            // Throttle is a UX nicety, not load-bearing - even so, RULE 91:
            // leave a retrievable breadcrumb rather than swallowing silently.
            try { EvmeRen.Helpers.CrashLogger.Breadcrumb("AddFriendButton.Loaded (suppressed): " + ex.Message); } catch { }
        }
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (!_subscribed) return;
        _subscribed = false;
        try { if (_throttle != null) _throttle.Changed -= OnThrottleChanged; } catch { }
    }

    private void OnThrottleChanged()
    {
        try
        {
            // Changed may arrive off the UI thread. A call on the UI thread redraws now; any other
            // call is queued to the dispatcher.
            if (Dispatcher.CheckAccess()) Refresh();
            else Dispatcher.BeginInvoke(new System.Action(Refresh));
        }
        catch { /* UX nicety; never break the caller */ }
    }

    private void Refresh()
    {
        try
        {
            if (_throttle == null) return;
            bool cooling = _throttle.IsCoolingDown;
            RootButton.IsEnabled = _throttle.CanSend;
            DonutHost.Visibility = cooling ? Visibility.Visible : Visibility.Collapsed;
            LabelHost.Visibility = cooling ? Visibility.Collapsed : Visibility.Visible;
            // While not cooling, the donut is collapsed, so its text and arc are left as they are.
            if (!cooling) return;

            DonutSeconds.Text = _throttle.CooldownSecondsLeft.ToString();
            DonutArc.Data = BuildArc(_throttle.CooldownFraction);
        }
        catch (Exception ex)
        {
            // RULE 91: breadcrumb, not a silent swallow.
            try { EvmeRen.Helpers.CrashLogger.Breadcrumb("AddFriendButton.Refresh (suppressed): " + ex.Message); } catch { }
        }
    }

    /// <summary>Donut arc from 12 o'clock CW through fraction*360 deg, in the 20x20 host space.</summary>
    private static Geometry? BuildArc(double fraction)
    {
        const double radius = 8.5;
        const double cx = 10, cy = 10;
        // Near zero draws nothing. Near full returns a whole circle, because an arc whose end
        // equals its start renders nothing.
        if (fraction <= 0.0005) return null;
        if (fraction >= 0.999) return new EllipseGeometry(new Point(cx, cy), radius, radius);

        double angle = fraction * 360.0;
        Point start = new(cx, cy - radius); // 12:00
        // Subtracting 90 degrees moves zero from 3 o'clock to 12. For example, fraction 0.25 gives
        // angle 90, rad 0 and end (18.5, 10), a clockwise quarter.
        double rad = (angle - 90.0) * Math.PI / 180.0;
        Point end = new(cx + radius * Math.Cos(rad), cy + radius * Math.Sin(rad));

        var figure = new PathFigure { StartPoint = start, IsClosed = false, IsFilled = false };
        // IsLargeArc picks the longer of the two possible arcs past 180 degrees. For example, 0.75
        // sweeps 270 degrees.
        figure.Segments.Add(new ArcSegment
        {
            Point = end,
            Size = new Size(radius, radius),
            SweepDirection = SweepDirection.Clockwise,
            IsLargeArc = angle > 180.0,
            IsStroked = true,
        });
        var geometry = new PathGeometry();
        geometry.Figures.Add(figure);
        geometry.Freeze();
        return geometry;
    }

    private void Root_Click(object sender, RoutedEventArgs e)
    {
        // IsEnabled already blocks a click mid-cooldown; guard anyway.
        if (_throttle != null && !_throttle.CanSend)
        {
            // Resyncs the visuals if a click slips through during a cooldown.
            Refresh();
            return;
        }
        // A failing host handler is logged here, so it does not propagate out of the click.
        try { Send?.Invoke(this, System.EventArgs.Empty); }
        catch (Exception ex)
        {
            // RULE 91: breadcrumb so a host-handler failure has a trail.
            try { EvmeRen.Helpers.CrashLogger.Breadcrumb("AddFriendButton.Send (suppressed): " + ex.Message); } catch { }
        }
    }

}
