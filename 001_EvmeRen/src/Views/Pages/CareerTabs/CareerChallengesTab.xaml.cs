/*
 * Code-behind for the challenges tab. While the search text changes, it scrolls the filter bar
 * back into view. Clicking a challenge tile opens that challenge's destination, either a modal
 * settings window or a page in the main window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using EvmeRen.ViewModels.Pages;

namespace EvmeRen.Views.Pages.CareerTabs
{
    public partial class CareerChallengesTab : UserControl
    {
        public CareerChallengesTab() { InitializeComponent(); }

        // Keep the filter bar in view while typing changes the content below it
        // — mirrors the achievements tab.
        private void ChallengeSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                // Deferred to Loaded priority so BringIntoView runs after the filtered content is
                // laid out again; both try blocks swallow any failure.
                Dispatcher.BeginInvoke(new System.Action(() =>
                {
                    try { (ChallengeFilterBar as FrameworkElement)?.BringIntoView(); } catch { }
                }), System.Windows.Threading.DispatcherPriority.Loaded);
            }
            catch { }
        }

        private void ChallengeTile_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Only daily and permanent challenge tiles carry a destination; any other data
                // context yields null, so the click does nothing.
                string? dest = (sender as FrameworkElement)?.DataContext switch
                {
                    DailyChallenge d => d.DestinationPage,
                    PermanentChallengeTile p => p.DestinationPage,
                    _ => null
                };
                if (string.IsNullOrEmpty(dest)) return;
                var owner = Window.GetWindow(this);
                if (dest == "SETTINGS")
                {
                    new Views.Windows.SettingsWindow(false, false, false)
                        { Owner = owner, WindowStartupLocation = WindowStartupLocation.CenterOwner }.ShowDialog();
                    return;
                }
                if (owner is MainWindow mw) mw.ReturnFromPlayerProfile(dest);
            }
            catch { }
        }
    }
}
