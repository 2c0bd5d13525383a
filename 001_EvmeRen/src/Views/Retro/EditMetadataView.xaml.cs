/*
 * Shows an overlay editor for one retro game's metadata. Open builds a view model from app
 * services on first use, loads the game into it, copies its values into the form controls and
 * shows the overlay. The controls are not bound: PopulateUI pushes values out, and CollectFromUI
 * reads them back just before Save_Click asks the view model to save. Closing by Save, Cancel, Esc
 * or a scrim click only collapses the overlay and then raises Saved or Cancelled. The five star
 * toggles share one painting routine that previews a rating on hover and restores the stored
 * rating when the pointer leaves.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using EvmeRen.Models.Retro;
using EvmeRen.Services.Retro;
using EvmeRen.ViewModels.Retro;
using EvmeRen.Views.Dialogs;

namespace EvmeRen.Views.Retro
{
    public partial class EditMetadataView : UserControl
    {
        /// <summary>
        /// Created on the first successful Open and reused for every later game. It stays null
        /// until then, so every handler checks it before use.
        /// </summary>
        private EditMetadataViewModel? _viewModel;

        /// <summary>
        /// Raised only after SaveAsync reports success; Cancelled is raised by Cancel, Esc and
        /// scrim clicks alike.
        /// </summary>
        public event EventHandler? Saved;
        public event EventHandler? Cancelled;

        public EditMetadataView()
        {
            InitializeComponent();
            foreach (var star in new[] { EditStar1, EditStar2, EditStar3, EditStar4, EditStar5 })
                star.MouseEnter += EditStar_MouseEnter;
            // MouseLeave is attached to the stars' container rather than to each star. Moving from
            // one star to the next keeps the hover preview, and only leaving the whole panel
            // restores the stored rating.
            if (EditStar1.Parent is FrameworkElement parent)
                parent.MouseLeave += EditRatingPanel_MouseLeave;
            // Re-paint the region dropdown labels when the language changes
            // while the overlay is open.
            Helpers.Localization.LocalizationRefresh.OnLanguageChanged(this, () =>
            {
                // A collapsed overlay is skipped because PopulateUI rebuilds the labels in the
                // current language on the next Open.
                if (EditOverlayRoot.Visibility == System.Windows.Visibility.Visible)
                    RepaintRegionComboLabels();
            });
        }

        private void RepaintRegionComboLabels()
        {
            // Region dropdown is built in PopulateUI with LocalizationManager.Tr(...)
            // values at that time. The Tag holds the invariant key; we re-derive
            // the localised content from it here.
            foreach (var raw in RegionCombo.Items)
            {
                if (raw is System.Windows.Controls.ComboBoxItem item && item.Tag is string key)
                {
                    // "Unknown" is translated through the "UNKNOWN" key; every other region key is
                    // passed to Tr as its own key.
                    item.Content = key == "Unknown"
                        ? Helpers.Localization.LocalizationManager.Tr("UNKNOWN")
                        : Helpers.Localization.LocalizationManager.Tr(key);
                }
            }
        }

        public void Open(RetroGame game)
        {
            if (_viewModel == null)
            {
                var roms = App.Services.GetService<IRomLibraryService>();
                var catalog = App.Services.GetService<RetroPlatformCatalog>();
                // When either service is missing, the overlay is not shown and _viewModel stays
                // null, so a later Open tries again.
                if (roms == null || catalog == null) return; // services not initialised yet — defensive
                _viewModel = new EditMetadataViewModel(roms, catalog);
            }

            // The game is loaded before PopulateUI so the form reflects this game and not the
            // previous one.
            _viewModel.LoadGame(game);
            PopulateUI();
            EditOverlayRoot.Visibility = Visibility.Visible;
            // Focus lets the control receive Esc through Edit_KeyDown without the user clicking
            // into the form first.
            this.Focus();
        }

        public void Close()
        {
            // Only hides the overlay. The view model and the control values stay as they were
            // until the next Open overwrites them.
            EditOverlayRoot.Visibility = Visibility.Collapsed;
        }

        private void PopulateUI()
        {
            if (_viewModel == null) return;

            TitleBox.Text = _viewModel.Title;
            SortTitleBox.Text = _viewModel.SortTitle;
            DevBox.Text = _viewModel.Developer;
            PubBox.Text = _viewModel.Publisher;
            ReleaseDateBox.Text = _viewModel.ReleaseDate;
            EsrbBox.Text = _viewModel.EsrbRating;
            // Numbers are shown as text and parsed back in CollectFromUI.
            MaxPlayersBox.Text = _viewModel.MaxPlayers.ToString();
            VersionBox.Text = _viewModel.Version;
            SeriesBox.Text = _viewModel.Series;
            DescriptionBox.Text = _viewModel.Description;

            UpdateEditRatingStars(_viewModel.PersonalRating);

            FavoriteCheck.IsChecked = _viewModel.IsFavorite;
            CompletedCheck.IsChecked = _viewModel.Completed;
            CompletionPercentBox.Text = _viewModel.CompletionPercent.ToString();
            HiddenCheck.IsChecked = _viewModel.Hidden;

            RomPathBox.Text = _viewModel.RomPath;
            // A null override shows as an empty box. CollectFromUI writes the box text back, so
            // after a save it holds an empty string instead of null.
            EmulatorOverrideBox.Text = _viewModel.EmulatorIdOverride ?? string.Empty;
            CoreOverrideBox.Text = _viewModel.CoreOverride ?? string.Empty;
            LaunchArgsBox.Text = _viewModel.LaunchArgsOverride ?? string.Empty;
            PreScriptBox.Text = _viewModel.PreLaunchScript ?? string.Empty;
            PostScriptBox.Text = _viewModel.PostLaunchScript ?? string.Empty;

            // The items are rebuilt on every Open. Each Tag keeps the untranslated region key,
            // which saving and RepaintRegionComboLabels read back.
            RegionCombo.Items.Clear();
            foreach (var r in _viewModel.RegionOptions)
            {
                var display = r == "Unknown"
                    ? Helpers.Localization.LocalizationManager.Tr("UNKNOWN")
                    : Helpers.Localization.LocalizationManager.Tr(r);
                var item = new ComboBoxItem
                {
                    Content = display,
                    Tag = r,
                    Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White),
                };
                RegionCombo.Items.Add(item);
                // When no option matches the game's region, nothing is selected, and CollectFromUI
                // then leaves Region as it was.
                if (r == _viewModel.Region) RegionCombo.SelectedItem = item;
            }

            ConsoleCombo.Items.Clear();
            foreach (var p in _viewModel.AllPlatforms)
            {
                var item = new ComboBoxItem
                {
                    Content = p.ShortCode + " — " + p.Name,
                    Tag = p.Id,
                    Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White)
                };
                ConsoleCombo.Items.Add(item);
                // The Tag holds the platform Id, which is written back as SelectedPlatformId. With
                // no match, the platform stays unchanged.
                if (p.Id == _viewModel.SelectedPlatformId) ConsoleCombo.SelectedItem = item;
            }

            // The editors get copies, so tag edits reach the view model's lists only when
            // CollectFromUI writes them back.
            GenresEditor.Tags = new System.Collections.ObjectModel.ObservableCollection<string>(_viewModel.Genres);
            TagsEditor.Tags = new System.Collections.ObjectModel.ObservableCollection<string>(_viewModel.CustomTags);
            // The list shows the view model's own collection, so AddAdditionalApp and
            // RemoveAdditionalApp take effect without a save.
            AppsList.ItemsSource = _viewModel.AdditionalApps;
        }

        private void CollectFromUI()
        {
            if (_viewModel == null) return;

            _viewModel.Title = TitleBox.Text;
            _viewModel.SortTitle = SortTitleBox.Text;
            _viewModel.Developer = DevBox.Text;
            _viewModel.Publisher = PubBox.Text;
            _viewModel.ReleaseDate = ReleaseDateBox.Text;
            _viewModel.EsrbRating = EsrbBox.Text;
            _viewModel.Description = DescriptionBox.Text;
            _viewModel.Version = VersionBox.Text;
            _viewModel.Series = SeriesBox.Text;

            _viewModel.IsFavorite = FavoriteCheck.IsChecked == true;
            _viewModel.Completed = CompletedCheck.IsChecked == true;
            _viewModel.Hidden = HiddenCheck.IsChecked == true;

            // The rating is the highest checked star. For example, stars 1 to 3 checked with 4 and
            // 5 unchecked gives 3, and no star checked gives 0.
            int rating = 0;
            if (EditStar5.IsChecked == true) rating = 5;
            else if (EditStar4.IsChecked == true) rating = 4;
            else if (EditStar3.IsChecked == true) rating = 3;
            else if (EditStar2.IsChecked == true) rating = 2;
            else if (EditStar1.IsChecked == true) rating = 1;
            _viewModel.PersonalRating = rating;

            _viewModel.RomPath = RomPathBox.Text;
            _viewModel.PreLaunchScript = PreScriptBox.Text;
            _viewModel.PostLaunchScript = PostScriptBox.Text;
            _viewModel.EmulatorIdOverride = EmulatorOverrideBox.Text;
            _viewModel.CoreOverride = CoreOverrideBox.Text;
            _viewModel.LaunchArgsOverride = LaunchArgsBox.Text;

            // Text that does not parse keeps the loaded value. For example, "abc" leaves
            // MaxPlayers unchanged.
            if (int.TryParse(MaxPlayersBox.Text, out var mp)) _viewModel.MaxPlayers = mp;
            if (int.TryParse(CompletionPercentBox.Text, out var cp)) _viewModel.CompletionPercent = cp;

            if (RegionCombo.SelectedItem is ComboBoxItem ri)
                _viewModel.Region = ri.Tag?.ToString() ?? "Unknown";

            if (ConsoleCombo.SelectedItem is ComboBoxItem ci && ci.Tag is string pid)
                _viewModel.SelectedPlatformId = pid;

            // The view model's collections are refilled in place rather than replaced.
            if (GenresEditor.Tags != null)
            {
                _viewModel.Genres.Clear();
                foreach (var g in GenresEditor.Tags) _viewModel.Genres.Add(g);
            }

            if (TagsEditor.Tags != null)
            {
                _viewModel.CustomTags.Clear();
                foreach (var t in TagsEditor.Tags) _viewModel.CustomTags.Add(t);
            }
        }

        /// <summary>
        /// Failures are only logged, and the overlay stays open. When SaveAsync returns false, the
        /// overlay also stays open and no event is raised.
        /// </summary>
        private async void Save_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                CollectFromUI();
                var saved = _viewModel != null && await _viewModel.SaveAsync();
                if (saved)
                {
                    // The overlay is hidden before Saved is raised, so listeners see it already
                    // closed.
                    Close();
                    Saved?.Invoke(this, EventArgs.Empty);
                }
            }
            catch (System.Exception ex)
            {
                Helpers.CrashLogger.Breadcrumb("EditMetadataView.Save_Click (suppressed): " + ex.Message);
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
            Cancelled?.Invoke(this, EventArgs.Empty);
        }

        // Esc-to-close. The control's KeyDown is fired regardless of which
        // child has focus, so the user can hit Esc even after clicking
        // into a TextBox. Modifier keys are not checked.
        private void Edit_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Close();
                Cancelled?.Invoke(this, EventArgs.Empty);
                e.Handled = true;
            }
        }

        // Outer scrim click — clicking ANY blank area inside the overlay
        // dismisses it. The inner panel Border has its own MouseDown handler
        // that swallows clicks so the user can interact with the form.
        private void Scrim_Click(object sender, MouseButtonEventArgs e) => Cancel_Click(sender, e);
        private void Panel_MouseDown(object sender, MouseButtonEventArgs e) => e.Handled = true;

        private void BrowseRom_Click(object sender, RoutedEventArgs e)
        {
            // The box is refreshed only when BrowseRomPath reports a chosen path, reading the
            // value the view model now holds.
            if (_viewModel != null && _viewModel.BrowseRomPath())
                RomPathBox.Text = _viewModel.RomPath;
        }

        private void BrowsePreScript_Click(object sender, RoutedEventArgs e)
        {
            if (_viewModel != null && _viewModel.BrowseScript(isPreLaunch: true))
                PreScriptBox.Text = _viewModel.PreLaunchScript ?? string.Empty;
        }

        private void BrowsePostScript_Click(object sender, RoutedEventArgs e)
        {
            if (_viewModel != null && _viewModel.BrowseScript(isPreLaunch: false))
                PostScriptBox.Text = _viewModel.PostLaunchScript ?? string.Empty;
        }

        private void AddApp_Click(object sender, RoutedEventArgs e)
        {
            // A null argument opens the dialog for a new entry.
            var dialog = new AdditionalAppDialog(null);
            if (dialog.ShowDialog() == true && dialog.ResultApp != null)
            {
                _viewModel?.AddAdditionalApp(dialog.ResultApp);
            }
        }

        private void EditApp_Click(object sender, RoutedEventArgs e)
        {
            if (sender is System.Windows.Controls.Button button && button.Tag is AdditionalApp app)
            {
                var dialog = new AdditionalAppDialog(app);
                if (dialog.ShowDialog() == true && dialog.ResultApp != null)
                {
                    // The dialog's values are copied onto the existing object so the list keeps
                    // the same instance. Refresh then redraws the rows with the new values.
                    app.Name = dialog.ResultApp.Name;
                    app.Path = dialog.ResultApp.Path;
                    app.Arguments = dialog.ResultApp.Arguments;
                    app.RunBefore = dialog.ResultApp.RunBefore;
                    AppsList.Items.Refresh();
                }
            }
        }

        private void RemoveApp_Click(object sender, RoutedEventArgs e)
        {
            if (sender is System.Windows.Controls.Button button && button.Tag is AdditionalApp app)
            {
                _viewModel?.RemoveAdditionalApp(app);
            }
        }

        private void EditRating_Click(object sender, RoutedEventArgs e)
        {
            // Each star's Tag carries its rating as text, from "1" to "5".
            if (sender is System.Windows.Controls.Primitives.ToggleButton btn && btn.Tag is string tagStr)
            {
                if (int.TryParse(tagStr, out int rating) && _viewModel != null)
                {
                    // A click stores the rating at once, so a later MouseLeave restores the
                    // clicked value instead of the old one.
                    _viewModel.PersonalRating = rating;
                    UpdateEditRatingStars(rating);
                }
            }
        }

        private void EditStar_MouseEnter(object sender, MouseEventArgs e)
        {
            try
            {
                // Hovering only repaints the stars and leaves the stored rating unchanged.
                if (sender is System.Windows.Controls.Primitives.ToggleButton btn &&
                    int.TryParse(btn.Tag?.ToString(), out int rating))
                {
                    UpdateEditRatingStars(rating);
                }
            }
            catch { }
        }

        private void EditRatingPanel_MouseLeave(object sender, MouseEventArgs e)
        {
            try
            {
                // Falls back to 0, which clears every star, when no view model exists.
                UpdateEditRatingStars(_viewModel?.PersonalRating ?? 0);
            }
            catch { }
        }

        /// <summary>
        /// Star n is checked when rating is at least n. For example, 3 checks stars 1 to 3, 0
        /// clears all five, and anything above 5 checks all five.
        /// </summary>
        private void UpdateEditRatingStars(int rating)
        {
            EditStar1.IsChecked = rating >= 1;
            EditStar2.IsChecked = rating >= 2;
            EditStar3.IsChecked = rating >= 3;
            EditStar4.IsChecked = rating >= 4;
            EditStar5.IsChecked = rating >= 5;
        }
    }
}
