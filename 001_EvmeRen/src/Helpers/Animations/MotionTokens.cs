using System.Windows.Media.Animation;

namespace EvmeRen.Helpers.Animations;

/// <summary>
/// Canonical M3 motion tokens for WPF animations.
/// Durations are expressed as TimeSpan and easings as WPF IEasingFunction objects
/// configured to behave like the equivalent CSS cubic-bezier / spring curves.
/// </summary>
public static class MotionTokens
{
    /// <summary>Micro duration (70ms). Used for button press, checkbox, radio.</summary>
    public static readonly TimeSpan Micro = TimeSpan.FromMilliseconds(70);

    /// <summary>Quick duration (110ms). Used for exits, fades, collapses.</summary>
    public static readonly TimeSpan Quick = TimeSpan.FromMilliseconds(110);

    /// <summary>Base duration (150ms). Used for entrances, enter/exit.</summary>
    public static readonly TimeSpan Base = TimeSpan.FromMilliseconds(150);

    /// <summary>Expressive duration (210ms). Used for state transitions.</summary>
    public static readonly TimeSpan Expressive = TimeSpan.FromMilliseconds(210);

    /// <summary>Reveal duration (260ms). Used for reveals, layout shifts.</summary>
    public static readonly TimeSpan Reveal = TimeSpan.FromMilliseconds(260);

    /// <summary>Target frame rate for all animations.</summary>
    public const int Fps = 120;

    /// <summary>Entrance offset for Y axis (10px from rest).</summary>
    public const double EntranceOffsetY = 10;

    /// <summary>Scale-in start value.</summary>
    public const double ScaleInFrom = 0.96;

    /// <summary>Scale-out end value.</summary>
    public const double ScaleOutTo = 0.97;

    /// <summary>Slide distance for X/Y transforms.</summary>
    public const double SlideDistance = 40;

    /// <summary>Stagger delay between list items.</summary>
    public const double StaggerDelayMs = 12;

    /// <summary>Max stagger cap for list choreography.</summary>
    public const int StaggerCap = 6;

    /// <summary>Spring damping tuned for subtle elastic settle.</summary>
    public static SpringEase Spring() => new()
    {
        Damping = 15,
        Stiffness = 150,
        EasingMode = EasingMode.EaseOut
    };

    /// <summary>Expressive spring with slight overshoot.</summary>
    public static SpringEase ExpressiveSpring() => new()
    {
        Damping = 12,
        Stiffness = 180,
        EasingMode = EasingMode.EaseOut
    };

    /// <summary>Deceleration ease (KeySpline ease-out).</summary>
    public static KeySplineEase Decelerate() => KeySplineEase.Decelerate;

    /// <summary>Acceleration ease (KeySpline ease-in).</summary>
    public static KeySplineEase Accelerate() => KeySplineEase.Accelerate;
}
