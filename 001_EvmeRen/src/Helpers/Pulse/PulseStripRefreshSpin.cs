using System.Windows;
using System.Windows.Controls;

namespace EvmeRen.Helpers.Pulse
{
    /// <summary>
    /// Attached property the Pulse strip refresh buttons bind to in order to
    /// toggle the continuous spin animation. Setting True activates the
    /// looping animation wired up in the style triggers; flipping back to
    /// False stops it.
    /// </summary>
    public static class PulseStripRefreshSpin
    {
        /// <summary>
        /// Defaults to false, so buttons stay still until a binding sets it.
        /// </summary>
        public static readonly DependencyProperty IsSpinningProperty =
            DependencyProperty.RegisterAttached(
                "IsSpinning",
                typeof(bool),
                typeof(PulseStripRefreshSpin),
                new PropertyMetadata(false));

        /// <summary>
        /// Typed to Button, so XAML can attach it only to buttons.
        /// </summary>
        public static bool GetIsSpinning(Button button) =>
            (bool)button.GetValue(IsSpinningProperty);

        public static void SetIsSpinning(Button button, bool value) =>
            button.SetValue(IsSpinningProperty, value);
    }
}
