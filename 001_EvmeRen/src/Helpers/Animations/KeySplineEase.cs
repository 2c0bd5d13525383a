using System.Windows;
using System.Windows.Media.Animation;

namespace EvmeRen.Helpers.Animations;

/// <summary>
/// Custom easing function that implements WPF's KeySpline curve evaluation.
/// This provides the actual curve evaluation logic that WPF uses for KeySpline,
/// allowing us to create standard cubic Bézier easing functions since WPF doesn't 
/// expose a standard EasingFunction for KeySplines.
/// 
/// Uses Newton-Raphson iteration to solve for the parameter t given x,
/// then returns the corresponding y value on the curve.
/// </summary>
public sealed class KeySplineEase : EasingFunctionBase
{
    /// <summary>
    /// X coordinate of the first control point (typically between 0.0 and 1.0)
    /// </summary>
    public double X1 { get; set; }

    /// <summary>
    /// Y coordinate of the first control point (typically between 0.0 and 1.0)
    /// </summary>
    public double Y1 { get; set; }

    /// <summary>
    /// X coordinate of the second control point (typically between 0.0 and 1.0)
    /// </summary>
    public double X2 { get; set; }

    /// <summary>
    /// Y coordinate of the second control point (typically between 0.0 and 1.0)
    /// </summary>
    public double Y2 { get; set; }

    // ---------------------------------------------------------------
    // Ergonomic presets
    // ---------------------------------------------------------------

    /// <summary>Material "standard decelerate" curve — recommended for entrances.</summary>
    public static KeySplineEase Decelerate => new()
    {
        X1 = 0.05, Y1 = 0.7,
        X2 = 0.1,  Y2 = 1.0,
        EasingMode = EasingMode.EaseIn
    };

    /// <summary>Material "standard accelerate" curve — recommended for exits.</summary>
    public static KeySplineEase Accelerate => new()
    {
        X1 = 0.3, Y1 = 0,
        X2 = 0.8, Y2 = 0.15,
        EasingMode = EasingMode.EaseIn
    };

    /// <summary>
    /// The base class builds EaseOut and EaseInOut from this core, so the ease-in form of the curve
    /// must be evaluated here.
    /// </summary>
    protected override double EaseInCore(double normalizedTime)
    {
        double t = SolveCurveX(normalizedTime);
        return BezierY(t);
    }

    /// <summary>x(t) for the cubic Bézier P0=(0,0), P1=(X1,Y1), P2=(X2,Y2), P3=(1,1).</summary>
    private double BezierX(double t)
    {
        // The end points are fixed at (0,0) and (1,1), so only the two control points vary.
        double mt = 1 - t;
        return 3 * mt * mt * t * X1
             + 3 * mt * t * t * X2
             + t * t * t;
    }

    /// <summary>y(t) for the cubic Bézier.</summary>
    private double BezierY(double t)
    {
        double mt = 1 - t;
        return 3 * mt * mt * t * Y1
             + 3 * mt * t * t * Y2
             + t * t * t;
    }

    /// <summary>
    /// Solves for the parameter t such that BezierX(t) = x.
    /// Uses Newton-Raphson iteration with bisection fallback.
    /// </summary>
    private double SolveCurveX(double x)
    {
        // Newton-Raphson: 8 iterations, ~1e-6 precision for typical control points
        double t = x;
        // The start guess t = x is exact for a linear curve and close for mild ones; this bounds
        // the work at 8 steps.
        for (int iteration = 0; iteration < 8; iteration++)
        {
            double tX = BezierX(t) - x;
            // Within 1e-7 in x, the result is taken as converged.
            if (Math.Abs(tX) < 1e-7) return t;

            // Derivative: dx/dt
            double dx = 3 * (1 - t) * (1 - t) * X1
                      + 6 * (1 - t) * t * (X2 - X1)
                      + 3 * t * t * (1 - X2);

            // A near-flat slope would make the Newton step huge, so the search moves to bisection
            // instead.
            if (Math.Abs(dx) < 1e-7) break; // Degenerate, fall through

            t -= tX / dx;
        }

        // Fallback: bisection for pathological curves
        double left = 0, right = 1;
        // Bisection restarts from the midpoint guess x rather than from the Newton result, and
        // assumes x(t) rises steadily on [0, 1].
        t = x;
        for (int iteration = 0; iteration < 20; iteration++)
        {
            double value = BezierX(t);
            if (Math.Abs(value - x) < 1e-7) return t;
            // After 20 halvings the interval is about 1e-6 wide, so t is returned even when the
            // 1e-7 test is not met.
            if (x > value) left = t; else right = t;
            t = (left + right) * 0.5;
        }
        return t;
    }

    /// <summary>
    /// Freezable clones need a fresh instance; the control points are plain CLR properties, not
    /// dependency properties.
    /// </summary>
    protected override Freezable CreateInstanceCore() => new KeySplineEase();

    protected override void CloneCore(Freezable sourceFreezable)
    {
        base.CloneCore(sourceFreezable);
        CopyPoints(sourceFreezable);
    }

    protected override void CloneCurrentValueCore(Freezable sourceFreezable)
    {
        base.CloneCurrentValueCore(sourceFreezable);
        CopyPoints(sourceFreezable);
    }

    protected override void GetAsFrozenCore(Freezable sourceFreezable)
    {
        base.GetAsFrozenCore(sourceFreezable);
        CopyPoints(sourceFreezable);
    }

    protected override void GetCurrentValueAsFrozenCore(Freezable sourceFreezable)
    {
        base.GetCurrentValueAsFrozenCore(sourceFreezable);
        CopyPoints(sourceFreezable);
    }

    private void CopyPoints(Freezable sourceFreezable)
    {
        var source = (KeySplineEase)sourceFreezable;
        X1 = source.X1;
        Y1 = source.Y1;
        X2 = source.X2;
        Y2 = source.Y2;
    }
}
