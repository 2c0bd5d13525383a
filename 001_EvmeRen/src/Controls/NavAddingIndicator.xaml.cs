using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace EvmeRen.Controls;

/// <summary>
/// Frameless "adding a game" indicator for the nav Games button: a thin
/// track with one pip sweeping along it. It fades in when
/// <see cref="IsActive"/> is set and fades back out when it is cleared.
/// </summary>
public partial class NavAddingIndicator : UserControl
{
    // Must mirror the Pip layout in the XAML: the pip starts fully left
    // of the track and marches fully past its right edge so the sweep never
    // pops at either end.
    private const double TrackWidth = 64;
    private const double PipWidth = 22;

    public static readonly DependencyProperty IsActiveProperty =
        DependencyProperty.Register(
            nameof(IsActive),
            typeof(bool),
            typeof(NavAddingIndicator),
            new PropertyMetadata(false, OnIsActiveChanged));

    public NavAddingIndicator()
    {
        // The indicator starts hidden and transparent so it is invisible until IsActive first
        // becomes true.
        InitializeComponent();
        Opacity = 0;
        Visibility = Visibility.Collapsed;
    }

    public bool IsActive
    {
        get => (bool)GetValue(IsActiveProperty);
        set => SetValue(IsActiveProperty, value);
    }

    private static void OnIsActiveChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not NavAddingIndicator indicator) return;
        if ((bool)e.NewValue) indicator.FadeIn();
        else indicator.FadeOut();
    }

    private void FadeIn()
    {
        Visibility = Visibility.Visible;
        StartMarching();

        var anim = new DoubleAnimation(1, new Duration(TimeSpan.FromSeconds(0.25)))
        {
            // With FillBehavior.HoldEnd, Opacity stays at 1 when the animation ends; FadeOut
            // starts its fade from that held value.
            FillBehavior = FillBehavior.HoldEnd
        };
        BeginAnimation(OpacityProperty, anim);
    }

    private void FadeOut()
    {
        var anim = new DoubleAnimation(0, new Duration(TimeSpan.FromSeconds(0.45)))
        {
            FillBehavior = FillBehavior.Stop
        };
        // Collapsing only after the fade lets the pip stay visible while it fades out.
        anim.Completed += (_, _) =>
        {
            // Re-check in case the indicator was re-activated mid fade-out
            if (!IsActive)
            {
                // Skipped when IsActive was set again before this fade finished, so a fresh
                // fade-in is not cut off.
                Visibility = Visibility.Collapsed;
                StopMarching();
            }
        };
        BeginAnimation(OpacityProperty, anim);
    }

    private bool _marching;

    private void StartMarching()
    {
        // Repeated fade-ins leave a running sweep alone instead of restarting it from the left
        // edge.
        if (_marching || PipMove is null) return;
        _marching = true;
        // Sweeps from -22 to 64: the pip begins wholly left of the track and ends wholly past its
        // right edge.
        var anim = new DoubleAnimation(-PipWidth, TrackWidth, new Duration(TimeSpan.FromSeconds(1.1)))
        {
            RepeatBehavior = RepeatBehavior.Forever
        };
        PipMove.BeginAnimation(TranslateTransform.XProperty, anim);
    }

    private void StopMarching()
    {
        _marching = false;
        // Passing null removes the repeating animation so the pip returns to its XAML starting
        // offset.
        PipMove?.BeginAnimation(TranslateTransform.XProperty, null);
    }
}
