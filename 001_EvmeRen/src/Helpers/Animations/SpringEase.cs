using System;
using System.Windows;
using System.Windows.Media.Animation;

namespace EvmeRen.Helpers.Animations
{
    /// <summary>
    /// Damped spring easing, 0 -> 1, computed analytically over ONE DoubleAnimation's
    /// normalized 0..1 time -- NOT chained keyframes. Re-running BeginAnimation with the same
    /// easing simply restarts the same curve toward the new target.
    /// The damped response lives in EaseInCore; the EasingMode chosen by the caller decides
    /// how WPF maps it onto the animation's progress.
    /// </summary>
    public sealed class SpringEase : EasingFunctionBase
    {
        /// <summary>Stretches normalized time so the spring settles within one run.</summary>
        private const double EnvelopeScale = 4.0;

        public double Damping { get; set; } = 15;
        public double Stiffness { get; set; } = 150;

        protected override double EaseInCore(double normalizedTime)
        {
            // K = sqrt(Stiffness) is the natural spring frequency and Damping / (2K) the damping
            // ratio. At a ratio of 1.0 or more the response is the non-overshooting
            // critically-damped form 1 - (1 + K*p)*exp(-K*p); below it the underdamped form
            // oscillates around 1.0 inside a decaying envelope.
            var k = Math.Sqrt(Stiffness);
            // With the defaults, K = sqrt(150) ≈ 12.25 and the damping ratio ≈ 15/24.5 ≈ 0.61,
            // which is underdamped and overshoots a little.
            var ratio = Damping / (2 * k);
            // Normalized time 1.0 maps to spring time 4.0, where the envelope exp(-0.61*12.25*4)
            // is about 1e-13, so the curve has settled at 1.
            var curved = normalizedTime * EnvelopeScale;
            double eased;
            if (ratio >= 1.0)
            {
                eased = 1 - (1 + k * curved) * Math.Exp(-k * curved);
            }
            else
            {
                var omega = k * Math.Sqrt(1 - ratio * ratio);
                var envelope = Math.Exp(-ratio * k * curved);
                eased = 1 - envelope * (Math.Cos(omega * curved) + (ratio * k / omega) * Math.Sin(omega * curved));
            }
            // Values below 0 are clamped so the start of the curve never goes below its origin;
            // overshoot above 1 is kept.
            return Math.Max(0.0, eased);
        }

        protected override Freezable CreateInstanceCore()
        {
            // A Freezable subclass has to return its own type here; Damping and Stiffness are
            // plain CLR properties, so they are copied onto the new instance explicitly.
            return new SpringEase { Damping = Damping, Stiffness = Stiffness };
        }
    }
}
