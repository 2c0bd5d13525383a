/*
 * Mirrors the spotlight settings of the shared profile customization into field toggles and a
 * group of clip chips, and writes clicks back to it. LoadFromModel runs on Loaded with _loading
 * set, so neither click handler stores anything while the controls are being filled. The clip
 * chips act as one choice: a click unchecks the rest and stores the chosen chip's Tag, or an empty
 * string for ClipNone. ShowClipState rebuilds the status sentence from the stored clip after
 * loading, after each clip click and when the language changes.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models.Profile;

namespace EvmeRen.Controls.PublicProfile
{
    /// <summary>
    /// Spotlight section of the profile editor: the clip to feature, and which parts of the
    /// panel show up (screenshots, games with shots, hover, view count).
    /// </summary>
    public partial class EditSpotlightSection : UserControl
    {
        // Guards the writes that `LoadFromModel` makes when the page opens.
        private bool _loading;

        public EditSpotlightSection()
        {
            InitializeComponent();
            Loaded += (_, _) => LoadFromModel();
            LocalizationRefresh.OnLanguageChanged(this, ShowClipState);
        }

        private void LoadFromModel()
        {
            _loading = true;
            try
            {
                var model = PublicProfileCustomization.Current;

                FieldScreenshots.IsChecked = model.IsFieldVisible("Spot.Screenshots");
                FieldShotGames.IsChecked = model.IsFieldVisible("Spot.ShotGames");
                FieldHover.IsChecked = model.IsFieldVisible("Spot.Hover");
                FieldViews.IsChecked = model.IsFieldVisible("Spot.Views");

                string clip = model.SpotlightClip;
                // A blank or whitespace clip checks only ClipNone; a clip that equals no chip's
                // Tag leaves all four chips unchecked.
                ClipNone.IsChecked = string.IsNullOrWhiteSpace(clip);
                ClipBossKill.IsChecked = Matches(ClipBossKill, clip);
                ClipPersonalBest.IsChecked = Matches(ClipPersonalBest, clip);
                ClipCloseCall.IsChecked = Matches(ClipCloseCall, clip);
                ShowClipState();
            }
            finally
            {
                _loading = false;
            }
        }

        /// <summary>
        /// Ordinal and case-sensitive, so Tag "A" does not match clip "a"; a blank clip never
        /// matches any chip.
        /// </summary>
        private static bool Matches(ToggleButton chip, string clip) =>
            !string.IsNullOrWhiteSpace(clip) && string.Equals(chip.Tag?.ToString(), clip, StringComparison.Ordinal);

        private void Field_Click(object sender, RoutedEventArgs e)
        {
            if (_loading) return;
            if (sender is not ToggleButton toggle) return;
            if (toggle.Tag is not string key || string.IsNullOrEmpty(key)) return;

            PublicProfileCustomization.Current.SetFieldVisible(key, toggle.IsChecked == true);
        }

        private void Clip_Click(object sender, RoutedEventArgs e)
        {
            var chip = sender as ToggleButton;
            // If the sender is not a ToggleButton, chip is null, every chip ends unchecked and an
            // empty clip is stored.
            foreach (var other in new[] { ClipNone, ClipBossKill, ClipPersonalBest, ClipCloseCall })
                other.IsChecked = ReferenceEquals(other, chip);

            if (_loading) return;

            // ClipNone and a chip with a null Tag both store an empty string, never null.
            PublicProfileCustomization.Current.SpotlightClip =
                chip is not null && chip != ClipNone ? chip.Tag?.ToString() ?? string.Empty : string.Empty;
            ShowClipState();
        }

        private void ShowClipState()
        {
            Func<string, string> tr = LocalizationManager.Tr;
            var clip = PublicProfileCustomization.Current.SpotlightClip;

            // The stored clip is itself passed through Tr, so a chip's Tag also serves as the
            // lookup key for the name shown.
            ClipStateText.Text = string.IsNullOrWhiteSpace(clip)
                ? tr("Nothing featured. Your profile shows an empty clip frame.")
                : string.Format(CultureInfo.CurrentCulture,
                    tr("Featured: {0}. Visitors see this clip at the top of your Spotlight panel."),
                    tr(clip));
        }
    }
}
