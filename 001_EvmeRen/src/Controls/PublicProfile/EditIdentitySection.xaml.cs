using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models.Profile;
using EvmeRen.Views.Dialogs;

namespace EvmeRen.Controls.PublicProfile
{
    /// <summary>
    /// The "Your title and colour" card of the profile editor: the picture,
    /// where to get one, the tagline, the title worn under the name, the accent
    /// colour and the rank badge.
    /// </summary>
    public partial class EditIdentitySection : UserControl
    {
        public EditIdentitySection()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Only one title can be worn at a time, so choosing one puts the rest
        /// back where they were.
        /// </summary>
        private void Title_Click(object sender, RoutedEventArgs e)
        {
            ToggleButton? chosen = sender as ToggleButton;
            // Each handler keeps its group single-select by hand: only the clicked button stays
            // checked, and clicking a checked one again leaves it checked.
            foreach (ToggleButton t in new[] { TitleNone, TitleCollector, TitleCompletionist, TitleVeteran })
                t.IsChecked = ReferenceEquals(t, chosen);

            // None carries no tag, and a missing or non-string tag also counts as no title, so
            // both store the empty string.
            PublicProfileCustomization.Current.EquippedTitle = chosen is null || ReferenceEquals(chosen, TitleNone)
                ? string.Empty
                : chosen.Tag as string ?? string.Empty;
        }

        private void Accent_Click(object sender, RoutedEventArgs e)
        {
            ToggleButton? chosen = sender as ToggleButton;
            foreach (ToggleButton t in AllSwatches())
                t.IsChecked = ReferenceEquals(t, chosen);

            // A blank or missing tag changes the highlight but leaves the stored colour as it was.
            if (chosen?.Tag is string hex && !string.IsNullOrWhiteSpace(hex))
            {
                try
                {
                    // Tags are "#AARRGGBB" strings in the same format as the swatch's Background.
                    Color colour = (Color)ColorConverter.ConvertFromString(hex);
                    PublicProfileCustomization.Current.AccentColor = colour;
                }
                catch
                {
                    // A malformed tag is a build mistake rather than something
                    // to tell the player about; the card keeps its colour.
                }
            }
        }

        private ToggleButton[] AllSwatches()
            => new[] { AccentTeal, AccentGreen, AccentGold, AccentBlue, AccentPurple,
                       AccentRed, AccentOrange, AccentPink, AccentIce, AccentSilver };

        private void BadgeSize_Click(object sender, RoutedEventArgs e)
        {
            ToggleButton? chosen = sender as ToggleButton;
            foreach (ToggleButton t in new[] { BadgeSmall, BadgeMedium, BadgeLarge })
                t.IsChecked = ReferenceEquals(t, chosen);

            // Any sender that is neither Small nor Large falls through to Medium.
            PublicProfileCustomization.Current.BadgeSize = ReferenceEquals(chosen, BadgeSmall)
                ? ProfileBadgeSize.Small
                : ReferenceEquals(chosen, BadgeLarge)
                    ? ProfileBadgeSize.Large
                    : ProfileBadgeSize.Medium;
        }

        private void ShowToggle_Click(object sender, RoutedEventArgs e)
        {
            PublicProfileCustomization c = PublicProfileCustomization.Current;
            // Every Show toggle shares this handler, so all four flags are copied from the UI on
            // any click, not only the clicked one.
            c.ShowRankBadge   = ShowBadgeToggle.IsChecked == true;
            c.ShowLevel       = ShowLevelToggle.IsChecked == true;
            c.ShowPlatforms   = ShowPlatformsToggle.IsChecked == true;
            c.ShowPresence    = ShowPresenceToggle.IsChecked == true;
        }

        private void ChangePicture_Click(object sender, RoutedEventArgs e)
        {
            // There is a single source for the picture and it lives in the
            // account, so this is said rather than left for the player to
            // discover by wondering why a card picture does not stick.
            DarkMessageBox.Show(
                LocalizationManager.Tr("Your profile picture is your account picture, so it is changed in account settings. It updates everywhere at once."),
                LocalizationManager.Tr("Profile picture"),
                MessageBoxButton.OK, MessageBoxImage.None);
        }
    }
}
