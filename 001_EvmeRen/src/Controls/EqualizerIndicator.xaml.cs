using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace EvmeRen.Controls;

/// <summary>
/// Three bars bouncing like a sound-media equalizer with staggered timing.
/// Used as an indeterminate "working…" indicator.
/// </summary>
public partial class EqualizerIndicator : UserControl
{
    public static readonly DependencyProperty BarBrushProperty =
        DependencyProperty.Register(nameof(BarBrush), typeof(Brush), typeof(EqualizerIndicator),
            new PropertyMetadata(DefaultBarBrush()));

    public Brush BarBrush
    {
        get => (Brush)GetValue(BarBrushProperty);
        set => SetValue(BarBrushProperty, value);
    }

    private static Brush DefaultBarBrush()
    {
        var brush = new SolidColorBrush(Color.FromRgb(0x66, 0x66, 0x66));
        brush.Freeze();
        return brush;
    }

    private bool _subscribed;
    private bool _running;

    public EqualizerIndicator()
    {
        InitializeComponent();
    }

    // Animation is started once the control is loaded and visible, and again
    // each time it becomes visible.
    private void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        if (!_subscribed)
        {
            _subscribed = true;
            // Subscribed only once because Loaded can fire again after re-parenting. The handler
            // only starts the bars; becoming hidden does not stop them.
            IsVisibleChanged += (_, _) =>
            {
                // Only resume if this control is actually visible.
                if (IsVisible) StartAnimation();
            };
        }

        if (IsVisible) StartAnimation();
    }

    private void StartAnimation()
    {
        // Because _running is set here, Resume does nothing after an automatic start until Pause
        // has been called.
        _running = true;
        BeginBar(Bar1Scale, seconds: 0.4, beginOffsetSeconds: 0.00);
        BeginBar(Bar2Scale, seconds: 0.5, beginOffsetSeconds: 0.15);
        // The different durations and start offsets keep the bars out of phase, so they don't move
        // in lockstep.
        BeginBar(Bar3Scale, seconds: 0.45, beginOffsetSeconds: 0.30);
    }

    private static void BeginBar(ScaleTransform? bar, double seconds, double beginOffsetSeconds)
    {
        if (bar == null) return;

        var anim = new DoubleAnimation(0.25, 1.0, new Duration(TimeSpan.FromSeconds(seconds)))
        {
            AutoReverse = true,
            RepeatBehavior = RepeatBehavior.Forever,
            BeginTime = TimeSpan.FromSeconds(beginOffsetSeconds)
        };

        // SnapshotAndReplace starts from the current scale, so restarting doesn't make the bar
        // jump.
        bar.BeginAnimation(ScaleTransform.ScaleYProperty, anim, HandoffBehavior.SnapshotAndReplace);
    }

    // Stops the bar animation; Resume restarts it if it is not running.
    public void Pause()
    {
        _running = false;
        Bar1Scale?.BeginAnimation(ScaleTransform.ScaleYProperty, null);
        Bar2Scale?.BeginAnimation(ScaleTransform.ScaleYProperty, null);
        Bar3Scale?.BeginAnimation(ScaleTransform.ScaleYProperty, null);
    }

    public void Resume()
    {
        if (!_running) StartAnimation();
    }
}
