using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace EvmeRen.Helpers
{
    /// <summary>
    /// Hover-to-reveal text for an install/update <see cref="Button"/>. Reads its template's
    /// <c>RevealLabelHost</c>/<c>RevealLeftGap</c>/<c>RevealLabel</c> x:Name parts by name and
    /// animates their width/opacity on hover.
    /// </summary>
    public static class HoverRevealLabel
    {
        /// <summary>Whether hovering a <c>RevealLabelHost</c>-templated button should animate its label
        /// in/out. The label is also closed when the button's <c>IsEnabled</c> flips false, because
        /// <c>MouseLeave</c> may not fire for a disabled button still under the cursor.</summary>
        public static readonly DependencyProperty IsEnabledProperty =
            DependencyProperty.RegisterAttached("IsEnabled", typeof(bool), typeof(HoverRevealLabel),
                new PropertyMetadata(false, OnIsEnabledChanged));

        public static void SetIsEnabled(DependencyObject element, bool value) => element.SetValue(IsEnabledProperty, value);
        public static bool GetIsEnabled(DependencyObject element) => (bool)element.GetValue(IsEnabledProperty);

        private const double OpenSeconds = 0.15;
        private const double CloseSeconds = 0.13;
        private const double OpenFadeSeconds = 0.17;
        private const double CloseFadeSeconds = 0.1;
        private const double IconGap = 8.0;

        private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Only Button targets are wired; on anything else the property is inert.
            if (d is not Button btn) return;
            // Always unsubscribe first so setting true twice doesn't double-attach, and setting
            // false detaches.
            btn.MouseEnter -= OnMouseEnter;
            btn.MouseLeave -= OnMouseLeave;
            btn.IsEnabledChanged -= OnButtonIsEnabledChanged;
            if (e.NewValue is true)
            {
                btn.MouseEnter += OnMouseEnter;
                btn.MouseLeave += OnMouseLeave;
                btn.IsEnabledChanged += OnButtonIsEnabledChanged;
            }
        }

        private static void OnMouseEnter(object sender, MouseEventArgs e) { if (sender is Button btn) Animate(btn, true); }
        private static void OnMouseLeave(object sender, MouseEventArgs e) { if (sender is Button btn) Animate(btn, false); }
        private static void OnButtonIsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Only the enabled-to-disabled edge closes the label; re-enabling waits for the next
            // MouseEnter.
            if (sender is Button btn && e.NewValue is false) Animate(btn, false);
        }

        /// <summary>
        /// Animates the label out to its own measured width (instead of <c>Double.NaN</c>/Auto, which WPF
        /// can't interpolate from). Measures the label's natural width with an infinite-size constraint.
        /// </summary>
        private static void Animate(Button btn, bool show)
        {
            try
            {
                var template = btn.Template;
                if (template == null) return;
                // A template missing any of the three named parts disables the effect for that
                // button silently.
                if (!(template.FindName("RevealLabelHost", btn) is Border host) ||
                    !(template.FindName("RevealLeftGap", btn) is Border leftGap) ||
                    !(template.FindName("RevealLabel", btn) is TextBlock label))
                    return;

                // Stays 0 when hiding, which collapses the host fully.
                double labelTarget = 0;
                if (show)
                {
                    // Measured with unbounded space so the label reports its full single-line
                    // width, not a width clipped by the collapsed host.
                    label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                    labelTarget = label.DesiredSize.Width;
                    // A label not yet laid out or with empty text can measure 0; 100 keeps the
                    // host visibly open.
                    if (labelTarget <= 0) labelTarget = 100; // safety net — don't leave width at 0.
                }

                var duration = new Duration(TimeSpan.FromSeconds(show ? OpenSeconds : CloseSeconds));
                // Each new animation replaces the running one from the current value, so a quick
                // enter/leave reverses smoothly instead of jumping.
                host.BeginAnimation(FrameworkElement.WidthProperty, new DoubleAnimation(labelTarget, duration));
                leftGap.BeginAnimation(FrameworkElement.WidthProperty, new DoubleAnimation(show ? IconGap : 0, duration));
                label.BeginAnimation(UIElement.OpacityProperty,
                    new DoubleAnimation(show ? 1 : 0, new Duration(TimeSpan.FromSeconds(show ? OpenFadeSeconds : CloseFadeSeconds))));
            }
            catch (Exception ex) { CrashLogger.Breadcrumb($"HoverRevealLabel.Animate (suppressed): {ex.Message}"); }
        }
    }
}
