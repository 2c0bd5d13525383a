using System;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace EvmeRen.Helpers.Animations;

/// <summary>
/// Global click-bounce interaction applied to any clickable
/// element in the window. On mouse-down, scales the element to 0.97
/// over 110 ms (press). On mouse-up (or lost capture), scales back to 1.0
/// over 180 ms (release).
/// </summary>
public static class GlobalClickBounce
{
    private static readonly Duration PressDuration   = new(TimeSpan.FromMilliseconds(110));
    private static readonly Duration ReleaseDuration = new(TimeSpan.FromMilliseconds(180));
    private const double PressScale = 0.97;
    private const double NormalScale = 1.0;

    /// <summary>
    /// Only one press is tracked at a time. A second mouse-down while one is active is ignored
    /// until Release runs.
    /// </summary>
    private static UIElement? _currentPress;
    private static bool _initialized;

    // Attached property: setting this to true on a clickable element
    // opts it out of GlobalClickBounce. Checked in FindClickable on the
    // first hand-cursor element found while walking up from the press
    // target, so suppressing that element also covers its children.
    public static readonly DependencyProperty SuppressBounceProperty =
        DependencyProperty.RegisterAttached(
            "SuppressBounce",
            typeof(bool),
            typeof(GlobalClickBounce),
            new PropertyMetadata(false));

    public static bool GetSuppressBounce(DependencyObject obj) =>
        (bool)obj.GetValue(SuppressBounceProperty);

    public static void SetSuppressBounce(DependencyObject obj, bool value) =>
        obj.SetValue(SuppressBounceProperty, value);

    /// <summary>
    /// Wire global preview-mouse handlers on application startup.
    /// Idempotent, safe to call multiple times.
    /// </summary>
    public static void Initialize()
    {
        if (_initialized) return;
        // The flag is set before registering, so a re-entrant call cannot register the handlers
        // twice. Class handlers are never removed.
        _initialized = true;

        EventManager.RegisterClassHandler(
            typeof(UIElement),
            UIElement.PreviewMouseLeftButtonDownEvent,
            new MouseButtonEventHandler(OnPreviewDown),
            handledEventsToo: true);

        EventManager.RegisterClassHandler(
            typeof(UIElement),
            UIElement.PreviewMouseLeftButtonUpEvent,
            new MouseButtonEventHandler(OnPreviewUp),
            handledEventsToo: true);

        EventManager.RegisterClassHandler(
            typeof(UIElement),
            UIElement.LostMouseCaptureEvent,
            new System.Windows.Input.MouseEventHandler(OnLostCapture),
            handledEventsToo: true);
    }

    private static void OnPreviewDown(object? sender, MouseButtonEventArgs e)
    {
        if (_currentPress is not null) return;
        try
        {
            var original = e.OriginalSource as DependencyObject;
            var candidate = FindClickable(original);
            if (candidate is null) return;

            _currentPress = candidate;
            EnsureScaleTransform(candidate);
            BounceTo(candidate, PressScale, PressDuration);
        }
        catch
        {
            // A failure here clears the tracked press so that later clicks are not blocked by the
            // guard in OnPreviewDown.
            _currentPress = null;
        }
    }

    private static void OnPreviewUp(object? sender, MouseButtonEventArgs e)
    {
        Release();
    }

    // Mouse capture lost while a press was still in progress. Without this
    // the element would stay at the pressed scale; release it the same way
    // OnPreviewUp does.
    private static void OnLostCapture(object? sender, MouseEventArgs e)
    {
        // This runs for every UIElement that loses capture, not only the pressed one. Release
        // returns at once when no press is active.
        Release();
    }

    private static void Release()
    {
        try
        {
            if (_currentPress is null) return;
            // The press is cleared after the bounce is started. If BounceTo throws, _currentPress
            // stays set and later presses are ignored.
            BounceTo(_currentPress, NormalScale, ReleaseDuration);
            _currentPress = null;
        }
        catch (Exception releaseEx)
        {
            // Swallowed rather than rethrown (rethrowing would
            // tear down the app on click), but logged so the failure
            // can be found post-mortem.
            CrashLogger.Breadcrumb(
                $"GlobalClickBounce.Release (suppressed): {releaseEx.Message}");
        }
    }

    /// <summary>
    /// Walk the visual tree from the pressed element to find the nearest
    /// hit-test-visible ancestor with a Hand cursor. Buttons, list items,
    /// data grid rows and list view items end the walk with no bounce.
    /// </summary>
    private static UIElement? FindClickable(DependencyObject? node)
    {
        while (node is not null)
        {
            // Non-UIElement nodes keep walking up to a UIElement ancestor.
            if (node is UIElement el)
            {
                // These element types bail outright, so a hand-cursor
                // surface nested inside one doesn't get the bounce.
                if (el is System.Windows.Controls.Primitives.ButtonBase ||
                    el is System.Windows.Controls.ListBoxItem ||
                    el is System.Windows.Controls.DataGridRow ||
                    el is System.Windows.Controls.ListViewItem)
                    return null;

                if (el is FrameworkElement fe &&
                    el.IsHitTestVisible &&
                    fe.Cursor == System.Windows.Input.Cursors.Hand)
                {
                    // Respect the suppression signal on the element found.
                    if (GetSuppressBounce(fe)) return null;
                    // The first hand-cursor ancestor ends the walk, so a suppressed element hides
                    // every hand-cursor ancestor above it as well.
                    return el;
                }
            }

            DependencyObject? parent = null;
            // Visual-tree parents are tried first. Content such as Run has no visual parent, so
            // the walk falls back to the logical tree.
            if (node is System.Windows.Media.Visual || node is System.Windows.Media.Media3D.Visual3D)
                parent = System.Windows.Media.VisualTreeHelper.GetParent(node);
            parent ??= System.Windows.LogicalTreeHelper.GetParent(node);
            node = parent;
        }
        return null;
    }

    private static void EnsureScaleTransform(UIElement el)
    {
        // Any other render transform, such as a TranslateTransform or a TransformGroup, is
        // left in place, and that element gets no bounce.
        if (el.RenderTransform is not null && el.RenderTransform is not ScaleTransform &&
            el.RenderTransform != Transform.Identity)
            return;

        // Set the render transform origin to the element's centre so the
        // scale radiates outward from the middle.
        el.RenderTransformOrigin = new System.Windows.Point(0.5, 0.5);

        if (el.RenderTransform is not ScaleTransform ||
            el.RenderTransform == Transform.Identity)
        {
            el.RenderTransform = new ScaleTransform(1.0, 1.0);
        }
    }

    private static void BounceTo(UIElement el, double scale, Duration duration)
    {
        // Without a ScaleTransform the call does nothing, so a transform replaced mid-press is
        // simply never scaled back.
        if (el.RenderTransform is not ScaleTransform st) return;

        // Cubic ease-out on both axes for press and release.
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        // Only To is set, so the animation starts from the current animated value. A quick release
        // therefore reverses smoothly from partway down.
        var anim = new DoubleAnimation(scale, duration) { EasingFunction = ease };
        var anim2 = new DoubleAnimation(scale, duration) { EasingFunction = ease };
        st.BeginAnimation(ScaleTransform.ScaleXProperty, anim);
        st.BeginAnimation(ScaleTransform.ScaleYProperty, anim2);
    }
}
