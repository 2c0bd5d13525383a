using System.Windows;
using System.Windows.Media.Animation;

namespace EvmeRen.Controls.PublicProfile;

/// <summary>
/// An under-damped spring: the value overshoots the target a little, swings back and settles,
/// ending exactly on 1. Used for the profile board's card glides.
/// </summary>
public sealed class ProfileSpringEase : EasingFunctionBase
{
    private const double Zeta = 0.62;   // damping ratio below 1, so it overshoots once
    private const double Omega = 13.0;  // natural frequency over the normalized time

    protected override double EaseInCore(double normalizedTime)
    {
        if (normalizedTime <= 0) return 0;
        if (normalizedTime >= 1) return 1;
        double root = Math.Sqrt(1 - Zeta * Zeta);
        double wd = Omega * root;
        double decay = Math.Exp(-Zeta * Omega * normalizedTime);
        return 1 - decay * (Math.Cos(wd * normalizedTime) + Zeta / root * Math.Sin(wd * normalizedTime));
    }

    protected override Freezable CreateInstanceCore() => new ProfileSpringEase();
}
