/*
 * Lets XAML switch on a hover popup for a SystemBadge through the attached bool Enabled. Setting
 * it true hooks the badge's MouseEnter and MouseLeave events. On enter, the badge passes its
 * PlatformToken and PlatformDisplayName to the shared SystemInfoHoverController to show; on leave,
 * it asks the controller to hide.
 */
using System.Windows;
using System.Windows.Input;
using EvmeRen.Controls.Shared;

namespace EvmeRen.Helpers.Platform
{
    // Attached behavior that wires an ordinary mouse-hover tooltip onto any SystemBadge that opts in
    // with "platform:SystemInfoHoverBehavior.Enabled='True'", without touching SystemBadge itself.
    // Showing and hiding is delegated to the shared SystemInfoHoverController.
    public static class SystemInfoHoverBehavior
    {
        public static readonly DependencyProperty EnabledProperty =
            DependencyProperty.RegisterAttached(
                "Enabled",
                typeof(bool),
                typeof(SystemInfoHoverBehavior),
                new PropertyMetadata(false, OnEnabledChanged));

        public static void SetEnabled(DependencyObject d, bool value)
            => d.SetValue(EnabledProperty, value);

        public static bool GetEnabled(DependencyObject d)
            => (bool)d.GetValue(EnabledProperty);

        private static void OnEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // For targets that are not a SystemBadge, the value is stored but no handlers are
            // hooked.
            if (d is not SystemBadge badge) return;

            // Unhooking before hooking keeps at most one subscription of each handler per badge,
            // and leaves none when the value turns false.
            badge.MouseEnter -= Badge_MouseEnter;
            badge.MouseLeave -= Badge_MouseLeave;

            if ((bool)e.NewValue)
            {
                badge.MouseEnter += Badge_MouseEnter;
                badge.MouseLeave += Badge_MouseLeave;
            }
        }

        private static void Badge_MouseEnter(object sender, MouseEventArgs e)
        {
            if (sender is SystemBadge badge)
                SystemInfoHoverController.Instance.RequestShow(badge, badge.PlatformToken, badge.PlatformDisplayName);
        }

        private static void Badge_MouseLeave(object sender, MouseEventArgs e)
            => SystemInfoHoverController.Instance.RequestHide();
    }
}
