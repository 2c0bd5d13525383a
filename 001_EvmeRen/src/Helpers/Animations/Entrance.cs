using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace EvmeRen.Helpers.Animations;

/// <summary>
/// Provides attached-property hooks that play entrance animations when
/// elements load.
///
/// Usage in XAML:
///   &lt;Border local:Entrance.FadeUp="True"&gt;...&lt;/Border&gt;
///   &lt;ItemsControl local:Entrance.Stagger="True"&gt;...&lt;/ItemsControl&gt;
/// </summary>
public static class Entrance
{
    // ---- FadeUp ----------------------------------------------------

    public static readonly DependencyProperty FadeUpProperty =
        DependencyProperty.RegisterAttached(
            "FadeUp",
            typeof(bool),
            typeof(Entrance),
            new PropertyMetadata(false, OnFadeUpChanged));

    public static bool GetFadeUp(DependencyObject obj) => (bool)obj.GetValue(FadeUpProperty);
    public static void SetFadeUp(DependencyObject obj, bool value) => obj.SetValue(FadeUpProperty, value);

    private static void OnFadeUpChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FrameworkElement element) return;
        // Setting the property back to false does not remove the Loaded handler that was already
        // added.
        if (e.NewValue is not true) return;

        // Loaded can fire again each time the element is re-parented, for example when a tab is
        // switched, so the animation replays on every load.
        element.Loaded += (_, _) => AnimateFadeUp(element);
    }

    /// <summary>
    /// Hide the element and pop it in. Uses the centralized
    /// <see cref="Motion"/> helper so we inherit the reduced-motion gate +
    /// unified easing instead of hand-rolling storyboards per element.
    /// </summary>
    private static void AnimateFadeUp(FrameworkElement element)
    {
        // With motion off the element keeps its current opacity and is not hidden.
        if (!Motion.Enabled) return;
        var (scale, shift) = WindowMotion.EnsureTransforms(element);
        // The element is hidden here and PopIn is called with withOpacity false, so the pop
        // animates scale and shift only. The visible opacity must come from PopIn's own handling.
        element.Opacity = 0;
        Motion.PopIn(scale, shift, element,
            duration: MotionTokens.Base,
            withOpacity: false);
    }

    // ---- Stagger ---------------------------------------------------

    public static readonly DependencyProperty StaggerProperty =
        DependencyProperty.RegisterAttached(
            "Stagger",
            typeof(bool),
            typeof(Entrance),
            new PropertyMetadata(false, OnStaggerChanged));

    public static bool GetStagger(DependencyObject obj) => (bool)obj.GetValue(StaggerProperty);
    public static void SetStagger(DependencyObject obj, bool value) => obj.SetValue(StaggerProperty, value);

    private static void OnStaggerChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not ItemsControl items) return;
        if (e.NewValue is not true) return;

        items.Loaded += (_, _) => StaggerItems(items);
    }

    public static void StaggerItems(ItemsControl items)
    {
        if (!Motion.Enabled || items is null) return;
        // Cap the stagger to the first 6 items so long lists don't drag on.
        int count = Math.Min(items.Items.Count, 6);
        for (int i = 0; i < count; i++)
        {
            // Container may not be generated until loaded
            if (items.ItemContainerGenerator.ContainerFromIndex(i) is not FrameworkElement child) continue;
            var (scale, shift) = WindowMotion.EnsureTransforms(child);
            child.Opacity = 0;

            // Pop with an additive delay per item.
            var delay = TimeSpan.FromMilliseconds(i * 12);
            Motion.PopIn(scale, shift, child,
                duration: MotionTokens.Reveal,
                withOpacity: false,
                delay: delay);
        }
    }

    // ---- Manual trigger -------------------------------------------

    /// <summary>
    /// Imperative counterpart to <see cref="FadeUpProperty"/> for callers that
    /// build elements in code. Fades the element in over
    /// <paramref name="duration"/> (default <c>MotionTokens.Reveal</c>);
    /// with motion disabled the element is simply shown.
    /// </summary>
    public static void FadeInElement(UIElement element, TimeSpan? duration = null)
    {
        if (element == null) return;

        var durationOrDefault = duration ?? MotionTokens.Reveal;

        // With motion off, the element is made fully visible at once instead of being left at
        // whatever opacity it had.
        if (!Motion.Enabled)
        {
            element.Opacity = 1;
            return;
        }

        element.Opacity = 0;
        Motion.FadeIn(element, durationOrDefault, MotionTokens.Decelerate());
    }
}
