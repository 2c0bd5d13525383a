/*
 * Adds two opt-in attached behaviours to WPF elements: a scale response to hover and press, and a
 * green drop shadow while the element has keyboard focus. Setting HoverLift or FocusGlow to true
 * subscribes static handlers to the element's mouse or focus events. Those handlers check
 * Motion.Enabled and act on whichever element raised the event. Scale feedback goes through
 * GetOrCreateScale, which finds or installs a ScaleTransform in RenderTransform, and then
 * RunScaleTo, which animates both axes to a target and holds it there. No per-element state is
 * kept beyond the transforms and effects placed on the elements themselves.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;

namespace EvmeRen.Helpers.Animations;

/// <summary>
/// Attached properties for lightweight interaction feedback.
/// </summary>
public static class Interaction
{
    /// <summary>
    /// Attached property <c>HoverLift</c>: applies scale micro-lift on hover and a scale-down on press.
    /// </summary>
    public static readonly DependencyProperty HoverLiftProperty =
        DependencyProperty.RegisterAttached(
            "HoverLift",
            typeof(bool),
            typeof(Interaction),
            new PropertyMetadata(false, OnHoverLiftChanged));

    public static bool GetHoverLift(DependencyObject obj)
        => (bool)obj.GetValue(HoverLiftProperty);

    public static void SetHoverLift(DependencyObject obj, bool value)
        => obj.SetValue(HoverLiftProperty, value);

    private static void OnHoverLiftChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Only a change to true subscribes. Changing back to false does not unsubscribe, and a
        // later change to true adds the handlers again.
        if (d is not FrameworkElement element || (bool)e.NewValue is not true) return;

        element.MouseEnter += OnMouseEnter;
        element.MouseLeave += OnMouseLeave;
        // Press and release use the tunnelling Preview events, so the scale still reacts when a
        // child such as a button marks the bubbling mouse event handled.
        element.PreviewMouseLeftButtonDown += OnMouseDown;
        element.PreviewMouseLeftButtonUp += OnMouseUp;
    }

    private static void OnMouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (!Motion.Enabled || sender is not FrameworkElement element) return;
        ScaleTransform scale = GetOrCreateScale(element);
        // ScaleIn starts a scale animation from the given start value plus an opacity fade from 0
        // to 1. The next call replaces the ScaleX and ScaleY animations, so the scale settles at
        // 1.02 while the fade keeps running.
        Motion.ScaleIn(scale, element, MotionTokens.Quick, MotionTokens.Spring(), 0.9803921568627451);
        // Apply hover-specific scale
        RunScaleTo(scale, 1.02, MotionTokens.Quick, MotionTokens.Spring());
    }

    private static void OnMouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (!Motion.Enabled || sender is not FrameworkElement element) return;
        ScaleTransform scale = GetOrCreateScale(element);
        RunScaleTo(scale, 1.0, MotionTokens.Quick, MotionTokens.Decelerate());
    }

    private static void OnMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (!Motion.Enabled || sender is not FrameworkElement element) return;
        ScaleTransform scale = GetOrCreateScale(element);
        // Press shrinks to 0.97 over the 70 ms Micro duration, shorter than the 110 ms Quick
        // duration used for enter, leave and release.
        RunScaleTo(scale, 0.97, MotionTokens.Micro, MotionTokens.Decelerate());
    }

    private static void OnMouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (!Motion.Enabled || sender is not FrameworkElement element) return;
        ScaleTransform scale = GetOrCreateScale(element);
        // Release returns to the 1.02 hover size if the pointer is still over the element,
        // otherwise to 1.0, so releasing after dragging off does not leave the element lifted.
        bool isOver = element.IsMouseOver;
        RunScaleTo(scale, isOver ? 1.02 : 1.0, MotionTokens.Quick, MotionTokens.Spring());
    }

    /// <summary>
    /// Attached property <c>FocusGlow</c>: applies a tinted outer shadow on keyboard focus entry.
    /// </summary>
    public static readonly DependencyProperty FocusGlowProperty =
        DependencyProperty.RegisterAttached(
            "FocusGlow",
            typeof(bool),
            typeof(Interaction),
            new PropertyMetadata(false, OnFocusGlowChanged));

    public static bool GetFocusGlow(DependencyObject obj)
        => (bool)obj.GetValue(FocusGlowProperty);

    public static void SetFocusGlow(DependencyObject obj, bool value)
        => obj.SetValue(FocusGlowProperty, value);

    private static void OnFocusGlowChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FrameworkElement element || (bool)e.NewValue is not true) return;
        element.IsKeyboardFocusedChanged += OnKeyboardFocusChanged;
    }

    private static void OnKeyboardFocusChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (sender is not FrameworkElement element) return;
        // With motion disabled neither the glow nor its removal happens, so a glow added earlier
        // stays until a later focus change occurs with motion enabled.
        if (!Motion.Enabled) return;

        if ((bool)e.NewValue)
        {
            // Apply tinted glow on focus entry
            element.Effect = new DropShadowEffect
            {
                Color = Color.FromRgb(0, 200, 83), // Accent-like green
                BlurRadius = 0,
                ShadowDepth = 0,
                Opacity = 0.0
            };

            // Raise to full glow
            if (element.Effect is DropShadowEffect effect)
            {
                // Both values are assigned immediately after creation, so the glow appears at full
                // strength with no animated ramp.
                effect.BlurRadius = 15;
                effect.Opacity = 0.6;
            }
        }
        else
        {
            // Remove glow on focus exit
            element.Effect = null;
        }
    }

    // ---------------------------------------------------------------
    // Helpers
    // ---------------------------------------------------------------

    /// <summary>Finds or creates a ScaleTransform on the element's RenderTransform.</summary>
    private static ScaleTransform GetOrCreateScale(FrameworkElement element)
    {
        // A TransformGroup without a ScaleTransform, or any RenderTransform that is neither a
        // group nor a ScaleTransform, falls through to the code below, which replaces it with a
        // new group and drops the old transform.
        if (element.RenderTransform is TransformGroup group)
        {
            foreach (Transform t in group.Children)
            {
                if (t is ScaleTransform s)
                {
                    return s;
                }
            }
        }
        else if (element.RenderTransform is ScaleTransform existing)
        {
            return existing;
        }

        ScaleTransform scale = new(1, 1);
        TranslateTransform translate = new();
        TransformGroup newGroup = new();
        newGroup.Children.Add(scale);
        newGroup.Children.Add(translate);
        element.RenderTransform = newGroup;
        // The centre origin is set only when the group is created here, so an existing
        // ScaleTransform that is found keeps the element's current origin.
        element.RenderTransformOrigin = new Point(0.5, 0.5);
        return scale;
    }

    /// <summary>Animates scale transform to a target value.</summary>
    private static void RunScaleTo(
        ScaleTransform transform,
        double to,
        TimeSpan duration,
        IEasingFunction ease)
    {
        // Any exception from building or starting the animations is swallowed, leaving the scale
        // at its current value.
        try
        {
            // No From value is given, so each animation starts from the property's current
            // animated value and hover, press and release can interrupt each other without a jump.
            DoubleAnimation animX = new(to, new Duration(duration))
            {
                EasingFunction = ease,
                FillBehavior = FillBehavior.HoldEnd
            };
            DoubleAnimation animY = new(to, new Duration(duration))
            {
                EasingFunction = ease,
                FillBehavior = FillBehavior.HoldEnd
            };

            Timeline.SetDesiredFrameRate(animX, MotionTokens.Fps);
            Timeline.SetDesiredFrameRate(animY, MotionTokens.Fps);

            // HoldEnd keeps the target after the animation ends, and the base ScaleX and ScaleY
            // are never written, so the held animation defines the scale until it is replaced or
            // cleared.
            transform.BeginAnimation(ScaleTransform.ScaleXProperty, animX);
            transform.BeginAnimation(ScaleTransform.ScaleYProperty, animY);
        }
        catch { /* Best-effort */ }
    }
}
