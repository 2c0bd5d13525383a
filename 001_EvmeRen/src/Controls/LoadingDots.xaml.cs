/*
 * Runs a looping pulse storyboard for the dots only while the control is loaded, visible, its
 * window is active and animations are not disabled. Loaded, Unloaded, visibility changes, window
 * activation changes and performance setting changes all lead to UpdatePulse, which re-checks that
 * condition and calls StartPulse or StopPulse. The _running flag makes repeated start or stop
 * requests no-ops. The storyboard is fetched lazily from the control's resources under the key
 * "Pulse".
 */
using System.Windows.Controls;

namespace EvmeRen.Controls;

/// <summary>
/// Three pulsing dots. The dot color follows <see cref="DotBrush"/> and
/// the dot diameter follows <see cref="DotSize"/>. The pulse only runs
/// while the control is loaded, visible, its window is active and
/// animations are not disabled.
/// </summary>
public partial class LoadingDots : UserControl
{
    public static readonly System.Windows.DependencyProperty DotBrushProperty =
        System.Windows.DependencyProperty.Register(nameof(DotBrush), typeof(System.Windows.Media.Brush), typeof(LoadingDots),
            new System.Windows.PropertyMetadata(System.Windows.Media.Brushes.White));

    public static readonly System.Windows.DependencyProperty DotSizeProperty =
        System.Windows.DependencyProperty.Register(nameof(DotSize), typeof(double), typeof(LoadingDots),
            new System.Windows.PropertyMetadata(5.0));

    public System.Windows.Media.Brush DotBrush
    {
        get => (System.Windows.Media.Brush)GetValue(DotBrushProperty);
        set => SetValue(DotBrushProperty, value);
    }

    public double DotSize
    {
        get => (double)GetValue(DotSizeProperty);
        set => SetValue(DotSizeProperty, value);
    }

    private readonly EvmeRen.Helpers.HostWindowActivationWatcher _windowWatcher;
    private System.Windows.Media.Animation.Storyboard? _pulse;
    private bool _loaded;
    private bool _running;

    public LoadingDots()
    {
        InitializeComponent();
        // The watcher calls UpdatePulse when host window activation changes, and its IsActive is
        // part of the pulse condition.
        _windowWatcher = new EvmeRen.Helpers.HostWindowActivationWatcher(this, _ => UpdatePulse());
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        IsVisibleChanged += OnIsVisibleChanged;
    }

    private void OnLoaded(object sender, System.Windows.RoutedEventArgs e)
    {
        _loaded = true;
        // If the resource is missing, _pulse stays null and StartPulse retries the lookup before
        // giving up.
        _pulse ??= Resources["Pulse"] as System.Windows.Media.Animation.Storyboard;
        // This pairs with the removal in OnUnloaded, so the static event holds no handler for this
        // control while it is unloaded.
        EvmeRen.Helpers.PerformanceSettings.Changed += OnPerformanceChanged;
        UpdatePulse();
    }

    private void OnUnloaded(object sender, System.Windows.RoutedEventArgs e)
    {
        _loaded = false;
        EvmeRen.Helpers.PerformanceSettings.Changed -= OnPerformanceChanged;
        StopPulse();
    }

    private void OnPerformanceChanged()
    {
        try
        {
            // Queued through the dispatcher rather than called directly, so UpdatePulse runs on
            // the control's thread.
            Dispatcher.BeginInvoke(new System.Action(UpdatePulse));
        }
        catch
        {
        }
    }

    private void OnIsVisibleChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e) => UpdatePulse();

    private void UpdatePulse()
    {
        try
        {
            var shouldPulse = _loaded && IsVisible && _windowWatcher.IsActive
                && !EvmeRen.Helpers.PerformanceSettings.DisableAnimations;
            if (shouldPulse)
                StartPulse();
            else
                StopPulse();
        }
        catch
        {
        }
    }

    private void StartPulse()
    {
        // Prevents a repeated trigger from restarting the pulse from its first frame.
        if (_running) return;
        _pulse ??= Resources["Pulse"] as System.Windows.Media.Animation.Storyboard;
        if (_pulse is null) return;
        try
        {
            // Passing true makes the storyboard controllable, which Stop(this) in StopPulse needs.
            _pulse.Begin(this, true);
            _running = true;
        }
        catch
        {
        }
    }

    private void StopPulse()
    {
        if (!_running || _pulse is null) return;
        try
        {
            _pulse.Stop(this);
        }
        catch
        {
        }
        // Cleared even if Stop throws, so a later StartPulse can begin the pulse again.
        _running = false;
    }
}
