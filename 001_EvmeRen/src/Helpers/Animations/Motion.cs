/*
 * Provides paired entrance and exit animations (fade, scale, slide, pop) plus a settle nudge and a
 * reset, all using MotionTokens durations, easings and offsets. Each public method ignores null
 * targets, fills in a default duration and easing, and then either snaps the targets to their end
 * state when Enabled is false or hands off to the private Run* primitives. Those primitives build
 * DoubleAnimations with FillBehavior.Stop and, on completion, write the target into the property's
 * base value so it persists after the clock is removed. Exit methods pass onComplete to the
 * opacity animation, so callers learn when the element has faded out.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace EvmeRen.Helpers.Animations;

/// <summary>
/// Canonical motion choreographies for common UI transitions.
/// </summary>
public static class Motion
{
    /// <summary>
    /// Global enable flag for all animations. Set to <c>false</c> to disable animations.
    /// </summary>
    public static bool Enabled { get; set; } = true;

    // ---------------------------------------------------------------
    // Fade (opacity only, no transforms)
    // ---------------------------------------------------------------

    /// <summary>Fade in: opacity only, <see cref="MotionTokens.Base"/>, ease out.</summary>
    public static void FadeIn(
        UIElement element,
        TimeSpan? duration = null,
        IEasingFunction? ease = null,
        TimeSpan? delay = null)
    {
        // A null element is ignored. The fade always starts from opacity 0, whatever the element
        // currently shows.
        if (element == null) return;
        TimeSpan dur = duration ?? MotionTokens.Base;
        ease ??= MotionTokens.Decelerate();

        // With motion disabled the element jumps straight to opacity 1, the same value the
        // animation would end on.
        if (!Enabled) { element.Opacity = 1; return; }
        RunOpacity(element, 0, 1, dur, ease, delay);
    }

    /// <summary>Fade out: opacity only, <see cref="MotionTokens.Quick"/>, ease in.</summary>
    public static void FadeOut(
        UIElement element,
        TimeSpan? duration = null,
        IEasingFunction? ease = null,
        Action? onComplete = null)
    {
        if (element == null) return;
        TimeSpan dur = duration ?? MotionTokens.Quick;
        ease ??= MotionTokens.Accelerate();

        // The disabled path still invokes onComplete synchronously, so callers that hide or remove
        // the element afterwards behave the same either way.
        if (!Enabled) { element.Opacity = 0; onComplete?.Invoke(); return; }
        // The fade starts from the current opacity rather than 1, so an entrance fade interrupted
        // partway continues down without a jump.
        RunOpacity(element, element.Opacity, 0, dur, ease, null, onComplete);
    }

    /// <summary>Scale in: from 0.96, <see cref="MotionTokens.Base"/>, spring.</summary>
    public static void ScaleIn(
        ScaleTransform transform,
        UIElement element,
        TimeSpan? duration = null,
        IEasingFunction? ease = null,
        double fromScale = MotionTokens.ScaleInFrom,
        TimeSpan? delay = null)
    {
        if (transform == null || element == null) return;
        TimeSpan dur = duration ?? MotionTokens.Base;
        ease ??= MotionTokens.Spring();

        if (!Enabled) { transform.ScaleX = 1; transform.ScaleY = 1; element.Opacity = 1; return; }

        DeclareFrameRate(element);
        RunScale(transform, fromScale, 1, dur, ease, delay);
        // The fade always uses Decelerate, whatever the ease parameter is. The caller's ease
        // applies only to the scale.
        RunOpacity(element, 0, 1, dur, MotionTokens.Decelerate(), delay);
    }

    /// <summary>Scale out: to 0.97, <see cref="MotionTokens.Quick"/>, ease in.</summary>
    public static void ScaleOut(
        ScaleTransform transform,
        UIElement element,
        TimeSpan? duration = null,
        IEasingFunction? ease = null,
        double toScale = MotionTokens.ScaleOutTo,
        Action? onComplete = null)
    {
        if (transform == null || element == null) return;
        TimeSpan dur = duration ?? MotionTokens.Quick;
        ease ??= MotionTokens.Accelerate();

        if (!Enabled)
        {
            // The disabled path leaves the element at the exit scale (0.97 by default) and fully
            // transparent before calling onComplete.
            transform.ScaleX = toScale;
            transform.ScaleY = toScale;
            element.Opacity = 0;
            onComplete?.Invoke();
            return;
        }

        DeclareFrameRate(element);
        // Both axes start from the current ScaleX, so an interrupted scale-in exits smoothly. A
        // non-uniform scale has its Y snapped to the X value at the start.
        RunScale(transform, transform.ScaleX, toScale, dur, ease);
        // onComplete is attached only to the opacity animation. It shares the scale's duration, so
        // both finish together.
        RunOpacity(element, element.Opacity, 0, dur, ease, null, onComplete);
    }

    /// <summary>Slide in: 40px along axis, <see cref="MotionTokens.Base"/>, spring.</summary>
    public static void SlideIn(
        TranslateTransform translate,
        UIElement element,
        SlideDirection direction = SlideDirection.Up,
        TimeSpan? duration = null,
        IEasingFunction? ease = null,
        TimeSpan? delay = null,
        double? distance = null)
    {
        if (translate == null || element == null) return;
        TimeSpan dur = duration ?? MotionTokens.Base;
        ease ??= MotionTokens.Spring();

        // A supplied distance overrides both the vertical offset (default 10) and the horizontal
        // distance (default 40). For example, Up with no distance gives startY = 10, so the
        // element rises 10 px into place, while Left gives startX = 40 and the element enters from
        // the right.
        double entranceOffset = distance ?? MotionTokens.EntranceOffsetY;
        double slideDistance = distance ?? MotionTokens.SlideDistance;

        double startX = 0, startY = 0;
        switch (direction)
        {
            case SlideDirection.Up: startY = entranceOffset; break;
            case SlideDirection.Down: startY = -entranceOffset; break;
            case SlideDirection.Left: startX = slideDistance; break;
            case SlideDirection.Right: startX = -slideDistance; break;
        }

        if (!Enabled)
        {
            translate.X = 0;
            translate.Y = 0;
            element.Opacity = 1;
            return;
        }

        DeclareFrameRate(element);
        // An axis whose start is 0 gets no animation, so a distance of 0 gives a fade-only
        // entrance. The unanimated axis keeps whatever value it already had.
        if (startX != 0) RunTranslateX(translate, startX, 0, dur, ease, delay);
        if (startY != 0) RunTranslateY(translate, startY, 0, dur, ease, delay);
        RunOpacity(element, 0, 1, dur, MotionTokens.Decelerate(), delay);
    }

    /// <summary>Slide out: 40px, <see cref="MotionTokens.Quick"/>, ease in.</summary>
    public static void SlideOut(
        TranslateTransform translate,
        UIElement element,
        SlideDirection direction = SlideDirection.Up,
        TimeSpan? duration = null,
        IEasingFunction? ease = null,
        Action? onComplete = null,
        double? distance = null)
    {
        if (translate == null || element == null) return;
        TimeSpan dur = duration ?? MotionTokens.Quick;
        ease ??= MotionTokens.Accelerate();

        double endX = 0, endY = 0;
        // The end signs mirror SlideIn. Up exits upward to Y = -10, Down to +10, Left to X = -40
        // and Right to +40, unless a distance overrides them.
        double exitOffset = distance ?? MotionTokens.EntranceOffsetY;
        double slideDistance = distance ?? MotionTokens.SlideDistance;

        switch (direction)
        {
            case SlideDirection.Up: endY = -exitOffset; break;
            case SlideDirection.Down: endY = exitOffset; break;
            case SlideDirection.Left: endX = -slideDistance; break;
            case SlideDirection.Right: endX = slideDistance; break;
        }

        if (!Enabled)
        {
            translate.X = endX;
            translate.Y = endY;
            element.Opacity = 0;
            onComplete?.Invoke();
            return;
        }

        DeclareFrameRate(element);
        // Translation always starts from 0 rather than the current offset, while opacity starts
        // from its current value.
        if (endX != 0) RunTranslateX(translate, 0, endX, dur, ease);
        if (endY != 0) RunTranslateY(translate, 0, endY, dur, ease);
        RunOpacity(element, element.Opacity, 0, dur, ease, null, onComplete);
    }

    /// <summary>Pop-in: scale 0.96 to 1, <see cref="MotionTokens.Base"/>, spring. Expressive: scale 0.92 to 1, <see cref="MotionTokens.Expressive"/>, expressive spring + slight rise.</summary>
    public static void PopIn(
        ScaleTransform scale,
        TranslateTransform? translate,
        UIElement element,
        TimeSpan? duration = null,
        bool expressive = false,
        TimeSpan? delay = null,
        bool withOpacity = true)
    {
        if (scale == null || element == null) return;

        // In expressive mode PopIn runs 210 ms with ExpressiveSpring from scale 0.92. Otherwise it
        // runs 150 ms with Spring from 0.96.
        TimeSpan dur = duration ?? (expressive ? MotionTokens.Expressive : MotionTokens.Base);
        SpringEase spring = expressive ? MotionTokens.ExpressiveSpring() : MotionTokens.Spring();
        double fromScale = expressive ? 0.92 : MotionTokens.ScaleInFrom;
        double liftOffset = MotionTokens.EntranceOffsetY;

        if (!Enabled)
        {
            scale.ScaleX = 1; scale.ScaleY = 1;
            if (translate != null) { translate.X = 0; translate.Y = 0; }
            element.Opacity = 1;
            return;
        }

        DeclareFrameRate(element);
        RunScale(scale, fromScale, 1, dur, spring, delay);
        // When withOpacity is false the element becomes fully opaque at once, even if a delay is
        // set, so only the scale and lift animate.
        if (withOpacity) RunOpacity(element, 0, 1, dur, MotionTokens.Decelerate(), delay);
        else element.Opacity = 1;

        // The translate is optional. When given, it rises from 10 px below to 0 with the same
        // spring, duration and delay as the scale.
        if (translate != null)
            RunTranslateY(translate, liftOffset, 0, dur, spring, delay);
    }

    /// <summary>Pop-out: scale to 0.97, <see cref="MotionTokens.Quick"/>, ease in.</summary>
    public static void PopOut(
        ScaleTransform scale,
        TranslateTransform? translate,
        UIElement element,
        TimeSpan? duration = null,
        Action? onComplete = null)
    {
        if (scale == null || element == null) return;
        TimeSpan dur = duration ?? MotionTokens.Quick;
        // PopOut takes no ease parameter, so Accelerate is always used for both the scale and the
        // opacity.
        KeySplineEase ease = MotionTokens.Accelerate();

        if (!Enabled)
        {
            scale.ScaleX = MotionTokens.ScaleOutTo;
            scale.ScaleY = MotionTokens.ScaleOutTo;
            element.Opacity = 0;
            onComplete?.Invoke();
            return;
        }

        DeclareFrameRate(element);
        // Scale and opacity both start from the fixed value 1, not from their current values, so
        // an element already shrunk or faded snaps back before exiting.
        RunScale(scale, 1, MotionTokens.ScaleOutTo, dur, ease);
        RunOpacity(element, 1, 0, dur, ease, null, onComplete);
    }

    /// <summary>Settle nudge: small scale dip (0.98) to 1 for arrival micro-settle.</summary>
    public static void Settle(ScaleTransform scale, UIElement element, double nudgeScale = 0.98)
    {
        if (scale == null || element == null) return;
        // With motion disabled the scale is left as it is rather than being snapped to 1.
        if (!Enabled) return;

        DeclareFrameRate(element);
        // The scale jumps to nudgeScale at once (0.98 by default) and springs back to 1 over the
        // 110 ms Quick duration.
        RunScale(scale, nudgeScale, 1.0, MotionTokens.Quick, MotionTokens.Spring());
    }

    /// <summary>Reset: clear all animations and restore identity transform.</summary>
    public static void Reset(ScaleTransform scale, TranslateTransform translate, UIElement element)
    {
        if (scale != null)
        {
            // Passing null to BeginAnimation removes the animation on that property, including a
            // held one such as Interaction's HoldEnd scale. Otherwise the values assigned next
            // would stay hidden behind the animated value.
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            scale.ScaleX = 1;
            scale.ScaleY = 1;
        }

        if (translate != null)
        {
            translate.BeginAnimation(TranslateTransform.XProperty, null);
            translate.BeginAnimation(TranslateTransform.YProperty, null);
            translate.X = 0;
            translate.Y = 0;
        }

        if (element != null)
        {
            // The opacity clock is cleared the same way so the element reliably ends fully
            // visible.
            element.BeginAnimation(UIElement.OpacityProperty, null);
            element.Opacity = 1;
        }
    }

    /// <summary>Sets the 120 fps desired frame rate on a fresh animation.</summary>
    private static void DeclareFrameRate(UIElement element)
    {
        Timeline.SetDesiredFrameRate(new DoubleAnimation(), MotionTokens.Fps);
    }

    // ---------------------------------------------------------------
    // Animation primitives
    // ---------------------------------------------------------------

    private static void RunOpacity(
        UIElement element,
        double from, double to,
        TimeSpan duration,
        IEasingFunction ease,
        TimeSpan? delay = null,
        Action? onComplete = null)
    {
        try
        {
            double finalTo = to;
            var animation = new DoubleAnimation(from, to, new Duration(duration))
            {
                EasingFunction = ease,
                BeginTime = delay ?? TimeSpan.Zero,
                FillBehavior = FillBehavior.Stop
            };
            Timeline.SetDesiredFrameRate(animation, MotionTokens.Fps);
            animation.Completed += (_, _) =>
            {
                // FillBehavior.Stop drops the animated value when the clock finishes, so this
                // handler writes the target into the base value. Without it, opacity would return
                // to the from value.
                element.Opacity = finalTo;
                onComplete?.Invoke();
            };
            // Setting the base value to from first means the element already shows the start
            // opacity during a BeginTime delay.
            element.Opacity = from;
            element.BeginAnimation(UIElement.OpacityProperty, animation);
        }
        catch (Exception ex)
        {
            // Log does nothing, so a failed animation leaves the property unchanged and onComplete
            // never runs.
            Log("RunOpacity failed: " + ex.Message);
        }
    }

    private static void RunScale(
        ScaleTransform transform,
        double from, double to,
        TimeSpan duration,
        IEasingFunction ease,
        TimeSpan? delay = null,
        Action? onComplete = null)
    {
        try
        {
            double finalTo = to;
            var animX = new DoubleAnimation(from, to, new Duration(duration))
            {
                EasingFunction = ease,
                BeginTime = delay ?? TimeSpan.Zero,
                FillBehavior = FillBehavior.Stop
            };
            var animY = new DoubleAnimation(from, to, new Duration(duration))
            {
                EasingFunction = ease,
                BeginTime = delay ?? TimeSpan.Zero,
                FillBehavior = FillBehavior.Stop
            };
            Timeline.SetDesiredFrameRate(animX, MotionTokens.Fps);
            Timeline.SetDesiredFrameRate(animY, MotionTokens.Fps);

            // Completed is hooked on the X animation only, and it writes both axes. This relies on
            // X and Y sharing the same duration, delay and ease.
            animX.Completed += (_, _) =>
            {
                transform.ScaleX = finalTo;
                transform.ScaleY = finalTo;
                onComplete?.Invoke();
            };

            transform.BeginAnimation(ScaleTransform.ScaleXProperty, animX);
            transform.BeginAnimation(ScaleTransform.ScaleYProperty, animY);
        }
        catch (Exception ex)
        {
            Log("RunScale failed: " + ex.Message);
        }
    }

    /// <summary>
    /// This follows the RunOpacity pattern but takes no onComplete and does not pre-set the base
    /// value, so during a delay the transform still shows its current X rather than from.
    /// </summary>
    private static void RunTranslateX(
        TranslateTransform transform,
        double from, double to,
        TimeSpan duration,
        IEasingFunction ease,
        TimeSpan? delay = null)
    {
        try
        {
            double finalTo = to;
            var animation = new DoubleAnimation(from, to, new Duration(duration))
            {
                EasingFunction = ease,
                BeginTime = delay ?? TimeSpan.Zero,
                FillBehavior = FillBehavior.Stop
            };
            Timeline.SetDesiredFrameRate(animation, MotionTokens.Fps);
            animation.Completed += (_, _) =>
            {
                transform.X = finalTo;
            };
            transform.BeginAnimation(TranslateTransform.XProperty, animation);
        }
        catch (Exception ex)
        {
            Log("RunTranslateX failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Mirrors RunTranslateX for the Y axis. A delay likewise leaves the current Y visible until
    /// the animation begins.
    /// </summary>
    private static void RunTranslateY(
        TranslateTransform transform,
        double from, double to,
        TimeSpan duration,
        IEasingFunction ease,
        TimeSpan? delay = null)
    {
        try
        {
            double finalTo = to;
            var animation = new DoubleAnimation(from, to, new Duration(duration))
            {
                EasingFunction = ease,
                BeginTime = delay ?? TimeSpan.Zero,
                FillBehavior = FillBehavior.Stop
            };
            Timeline.SetDesiredFrameRate(animation, MotionTokens.Fps);
            animation.Completed += (_, _) =>
            {
                transform.Y = finalTo;
            };
            transform.BeginAnimation(TranslateTransform.YProperty, animation);
        }
        catch (Exception ex)
        {
            Log("RunTranslateY failed: " + ex.Message);
        }
    }

    /// <summary>Diagnostic log hook; currently does nothing.</summary>
    private static void Log(string message)
    {
    }
}
