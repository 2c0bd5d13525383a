/*
 * Draws a rotating ring around an avatar for users flagged Pro or Founder. Changes to IsPro or
 * IsFounder, and the Loaded event, all call Apply. Apply shows or collapses the root, sets the
 * ring's corner radius, recolors the gradient for Founders, then calls UpdateSpin. UpdateSpin
 * starts or stops the rotation from the badge flags and the host window's activation state, and
 * _spinning records whether an animation is currently attached.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using EvmeRen.Helpers;

namespace EvmeRen.Controls;

public partial class ProAvatarFrame : UserControl
{
    /// <summary>
    /// Both flags share OnStateChanged, so changing either one re-runs the whole of Apply.
    /// </summary>
    public static readonly DependencyProperty IsProProperty = DependencyProperty.Register(nameof(IsPro), typeof(bool), typeof(ProAvatarFrame),
        new PropertyMetadata(false, OnStateChanged));
    public static readonly DependencyProperty IsFounderProperty = DependencyProperty.Register(nameof(IsFounder), typeof(bool), typeof(ProAvatarFrame),
        new PropertyMetadata(false, OnStateChanged));
    /// <summary>
    /// Defaults to 16; a change only rewrites the ring's CornerRadius and skips Apply, because
    /// visibility and color do not depend on it.
    /// </summary>
    public static readonly DependencyProperty RadiusProperty = DependencyProperty.Register(nameof(Radius), typeof(double), typeof(ProAvatarFrame),
        new PropertyMetadata(16.0, OnRadiusChanged));

    public bool IsPro { get => (bool)GetValue(IsProProperty); set => SetValue(IsProProperty, value); }
    public bool IsFounder { get => (bool)GetValue(IsFounderProperty); set => SetValue(IsFounderProperty, value); }
    public double Radius { get => (double)GetValue(RadiusProperty); set => SetValue(RadiusProperty, value); }

    private readonly HostWindowActivationWatcher _windowWatcher;
    /// <summary>
    /// True while the endless angle animation is attached to Spin; it keeps repeated UpdateSpin
    /// calls from restarting the animation, which would snap the angle back to 0.
    /// </summary>
    private bool _spinning;

    public ProAvatarFrame()
    {
        InitializeComponent();
        // The callback argument is ignored; UpdateSpin reads _windowWatcher.IsActive itself, so
        // activation changes start or stop the rotation.
        _windowWatcher = new HostWindowActivationWatcher(this, _ => UpdateSpin());
        // Property callbacks fire only on change, so a frame left at its defaults relies on this
        // Loaded handler to run Apply at least once.
        Loaded += (_, _) => Apply();
    }

    private static void OnStateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    { if (d is ProAvatarFrame f) f.Apply(); }

    private static void OnRadiusChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    { if (d is ProAvatarFrame f) f.Ring.CornerRadius = new CornerRadius(f.Radius); }

    private static Color C(string hex) => (Color)ColorConverter.ConvertFromString(hex);

    private void Apply()
    {
        bool on = IsPro || IsFounder;
        Root.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        Ring.CornerRadius = new CornerRadius(Radius);
        if (IsFounder)
        {
            // The four existing stops of the XAML brush are overwritten in place, so RingBrush
            // must define at least four; the first and last get the same color.
            RingBrush.GradientStops[0].Color = C("#FFE9A8");
            RingBrush.GradientStops[1].Color = C("#F2C84B");
            RingBrush.GradientStops[2].Color = C("#9C6B1E");
            RingBrush.GradientStops[3].Color = C("#FFE9A8");
            RingGlow.Color = C("#F2C84B");
        }
        UpdateSpin();
    }

    // The ring only rotates while the window is foreground, so a window in
    // the background does not keep repainting.
    private void UpdateSpin()
    {
        // Returns early while the named Spin transform is not yet available.
        if (Spin == null) return;
        bool want = (IsPro || IsFounder) && _windowWatcher.IsActive;
        if (want && !_spinning)
        {
            _spinning = true;
            // One full turn every 6 seconds, repeated forever, always starting from 0.
            var a = new DoubleAnimation(0, 360, new Duration(TimeSpan.FromSeconds(6)))
            { RepeatBehavior = RepeatBehavior.Forever };
            Spin.BeginAnimation(RotateTransform.AngleProperty, a);
        }
        else if (!want && _spinning)
        {
            _spinning = false;
            // Passing null removes the animation, so Angle falls back to its base value instead of
            // freezing mid-turn.
            Spin.BeginAnimation(RotateTransform.AngleProperty, null);
        }
    }
}
