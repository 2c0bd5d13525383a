using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace EvmeRen.Views.Pages.CareerTabs
{
    public partial class CareerLeaderboardsTab : UserControl
    {
        public CareerLeaderboardsTab()
        {
            InitializeComponent();
            // Runs after InitializeComponent because it needs the switcher buttons and views to
            // exist.
            ApplyPersistedView();
        }

        // Show the layout chosen last time (persisted) — default Broadcast.
        private void ApplyPersistedView()
        {
            // Unrecognised or empty saved values fall back to the Broadcast layout.
            string saved = Helpers.AccountPreferences.RankingsViewStyle;
            ToggleButton t = saved switch
            {
                "Profile" => SwitchProfile,
                "Hud" => SwitchHud,
                "Elevated" => SwitchElevated,
                _ => SwitchBroadcast
            };
            // Checked only fires on a state change, so an already-checked button is shown
            // directly. On the fallback path, the Checked handler writes the tag back to
            // preferences, replacing an unknown saved value.
            if (t.IsChecked == true) ShowView(saved); else t.IsChecked = true; // fires Checked → ShowView
        }

        // View switcher — only the checked one is visible. Checking one ToggleButton
        // in the switcher strip unchecks the rest.
        private void OnViewChecked(object sender, RoutedEventArgs e)
        {
            // Buttons without a string Tag neither change the view nor get persisted.
            if (sender is not ToggleButton tb) return;
            string? tag = tb.Tag as string;
            if (string.IsNullOrEmpty(tag)) return;

            // Radio behaviour.
            if (ViewSwitcher?.Children != null)
                foreach (var child in ViewSwitcher.Children)
                    if (child is ToggleButton other && !ReferenceEquals(other, tb))
                        other.IsChecked = false;

            // Unchecking the other buttons first keeps exactly one switcher button checked when
            // its view is shown.
            ShowView(tag);

            // Remember the choice for next launch.
            EvmeRen.Helpers.AccountPreferences.RankingsViewStyle = tag;
        }

        /// <summary>
        /// Every view is set on each call, so exactly the one whose name matches the tag is
        /// visible; an unknown tag hides all four.
        /// </summary>
        private void ShowView(string tag)
        {
            // One view per rankings style.
            if (ViewBroadcast != null) ViewBroadcast.Visibility = tag == "Broadcast" ? Visibility.Visible : Visibility.Collapsed;
            if (ViewProfile != null)   ViewProfile.Visibility   = tag == "Profile"   ? Visibility.Visible : Visibility.Collapsed;
            if (ViewHud != null)       ViewHud.Visibility       = tag == "Hud"       ? Visibility.Visible : Visibility.Collapsed;
            if (ViewElevated != null)  ViewElevated.Visibility  = tag == "Elevated"  ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
