using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using EvmeRen.ViewModels.Pages;

namespace EvmeRen.Views.Pages.CareerTabs
{
    public partial class CareerAchievementsLayout3 : UserControl
    {
        public CareerAchievementsLayout3() { InitializeComponent(); }

        // A tile IS the open affordance: clicking anywhere on it opens the detail.
        // Clicks that land on a button inside the tile are ignored here.
        private void AchievementTile_Click(object sender, MouseButtonEventArgs e)
        {
            // Walk up from the actual hit element so a press on any button nested in the tile
            // never opens the detail.
            DependencyObject? src = e.OriginalSource as DependencyObject;
            while (src != null)
            {
                if (src is Button) return; // button inside the tile → no detail
                src = VisualTreeHelper.GetParent(src);
            }
            // Tiles with an empty or non-string Tag are ignored and the event is left unhandled.
            if (sender is Border b && b.Tag is string id && !string.IsNullOrEmpty(id) &&
                DataContext is CareerProfilePageViewModel vm)
            {
                vm.OpenAchievementDetailCommand.Execute(id);
                e.Handled = true;
            }
        }

        // Keep the filter bar in view while typing changes the content below it.
        private void AchievementSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                // Deferred to Loaded priority so the scroll runs after the filtered content has
                // re-laid out; scrolling immediately would use stale positions.
                Dispatcher.BeginInvoke(new System.Action(() =>
                {
                    try { (AchievementFilterBar as FrameworkElement)?.BringIntoView(); } catch { }
                }), System.Windows.Threading.DispatcherPriority.Loaded);
            }
            catch { }
        }
    }
}
