using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models.Profile;
using EvmeRen.Views.Dialogs;

namespace EvmeRen.Controls.PublicProfile
{
    /// <summary>
    /// The "Hall of Fame" card of the profile editor: which of the player's best
    /// moments are pinned onto the card, up to three, and which elements of the
    /// block show at all.
    /// </summary>
    public partial class EditHallOfFameSection : UserControl
    {
        // Guard against the IsChecked handlers firing while LoadFromModel is
        // still filling the toggles in.
        private bool _loading;

        public EditHallOfFameSection()
        {
            InitializeComponent();
            // Loading waits for Loaded so the named toggles exist and the model is read each time
            // the control is shown, not once at construction.
            Loaded += (_, _) => LoadFromModel();
            // The count text is localized, so it is rebuilt when the language changes.
            LocalizationRefresh.OnLanguageChanged(this, UpdateCount);
        }

        private void LoadFromModel()
        {
            // Setting IsChecked here must not reach the handlers, which would write the same state
            // back into the model.
            _loading = true;
            try
            {
                PublicProfileCustomization c = PublicProfileCustomization.Current;
                foreach (ToggleButton t in AllPins())
                {
                    string? id = t.Tag as string;
                    // A toggle with no string tag always shows unpinned.
                    t.IsChecked = id != null && c.PinnedUnlocks.Contains(id);
                }
                FieldChallenge.IsChecked = c.IsFieldVisible("Fame.Challenge");
                FieldBadges.IsChecked    = c.IsFieldVisible("Fame.Badges");
                FieldGlow.IsChecked      = c.IsFieldVisible("Fame.Glow");
                UpdateCount();
            }
            finally { _loading = false; }
        }

        private ToggleButton[] AllPins()
            => new[] { PinSteelSoul, PinPlatinum, PinNoHit, PinTrueEnding, PinMarathon };

        // ---------------------------------------------------------------
        // Pinning
        // ---------------------------------------------------------------

        /// <summary>
        /// A pin that would make four is refused rather than swallowed: the
        /// player is told why, and the toggle is put back where it was.
        /// </summary>
        private void Pin_Click(object sender, RoutedEventArgs e)
        {
            // Click does not fire for programmatic IsChecked changes, so this guard only matters
            // if a handler runs during a load.
            if (_loading) return;
            if (sender is not ToggleButton toggle) return;
            if (toggle.Tag is not string id || string.IsNullOrEmpty(id)) return;

            PublicProfileCustomization c = PublicProfileCustomization.Current;
            if (toggle.IsChecked == true)
            {
                // PinUnlock returning false means the pin was refused, so the toggle is unchecked
                // before the message shows and the UI never claims a fourth pin.
                if (!c.PinUnlock(id))
                {
                    toggle.IsChecked = false;
                    DarkMessageBox.Show(
                        LocalizationManager.Tr("You can pin three unlocks. Turn one off to make room for this one."),
                        LocalizationManager.Tr("Three pins maximum"),
                        MessageBoxButton.OK, MessageBoxImage.None);
                }
            }
            else
            {
                // Unpinning has no limit to check and its result is ignored.
                c.UnpinUnlock(id);
            }

            // The count runs after both branches, so a refused pin still redraws the same number.
            UpdateCount();
        }

        private void Field_Click(object sender, RoutedEventArgs e)
        {
            if (_loading) return;
            if (sender is not ToggleButton toggle) return;
            if (toggle.Tag is not string key || string.IsNullOrEmpty(key)) return;
            PublicProfileCustomization.Current.SetFieldVisible(key, toggle.IsChecked == true);
        }

        private void ClearAll_Click(object sender, RoutedEventArgs e)
        {
            // The model is cleared first, then the toggles are reset under the guard, so their
            // changes are not written back.
            PublicProfileCustomization.Current.PinnedUnlocks.Clear();
            _loading = true;
            try { foreach (ToggleButton t in AllPins()) t.IsChecked = false; }
            finally { _loading = false; }
            UpdateCount();
        }

        private void UpdateCount()
        {
            // The template has one placeholder for the pinned count, for example "2 of 3 pinned".
            string template = LocalizationManager.Tr("{0} of 3 pinned");
            PinCountText.Text = string.Format(System.Globalization.CultureInfo.CurrentCulture,
                template, PublicProfileCustomization.Current.PinnedUnlocks.Count);
        }
    }
}
