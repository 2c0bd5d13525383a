/*
 * Collects the final details before a game is added: the constructor copies the view-model's file
 * name, cleaned title, region and any preselected platform into the controls. Typing in the
 * console box pushes the trimmed text into the view-model's SearchText and shows its
 * FilteredPlatforms as a drop-down. Picking an entry stores that platform and rewrites the box as
 * its label. Add writes the trimmed title back and ends with a true dialog result only when both a
 * title and a platform are present, while Cancel and Close end with false.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using EvmeRen.ViewModels.Retro;
using EvmeRen.Models.Retro;
using EvmeRen.Helpers.Localization;

namespace EvmeRen.Views.Dialogs
{
    public partial class AddGameConfirmDialog : Window
    {
        private readonly AddGameConfirmViewModel _viewModel;

        public AddGameConfirmDialog(AddGameConfirmViewModel viewModel)
        {
            InitializeComponent();
            _viewModel = viewModel;
            DataContext = _viewModel;

            // Set initial values
            FileNameText.Text = _viewModel.FileName;
            // The title box is filled directly, not bound, so Add_Click has to read its text back
            // into CleanTitle.
            TitleTextBox.Text = _viewModel.CleanTitle;
            RegionText.Text = _viewModel.RegionDisplay;

            if (_viewModel.SelectedPlatform != null)
            {
                // Setting Text raises ConsoleSearch_TextChanged, which pushes this "ShortCode -
                // Name" label into SearchText; the list stays collapsed because the box is not
                // focused yet.
                ConsoleSearchBox.Text = $"{_viewModel.SelectedPlatform.ShortCode} - {_viewModel.SelectedPlatform.Name}";
            }

            Owner = Application.Current.MainWindow;
        }

        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left) DragMove();
        }

        private void ConsoleSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            var searchText = ConsoleSearchBox.Text.Trim();
            _viewModel.SearchText = searchText;
            ConsolePlatformList.ItemsSource = _viewModel.FilteredPlatforms;
            // The list opens only when there are matches and the user is typing in the box, so
            // text set from code while the box is unfocused leaves it hidden.
            ConsolePlatformList.Visibility = _viewModel.FilteredPlatforms.Count > 0 && ConsoleSearchBox.IsFocused
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        private void ConsolePlatform_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var selectedPlatform = ConsolePlatformList.SelectedItem as RetroPlatform;
            if (selectedPlatform != null)
            {
                _viewModel.SelectedPlatform = selectedPlatform;
                // This also raises ConsoleSearch_TextChanged, which may reopen the list, so it is
                // collapsed again on the next line.
                ConsoleSearchBox.Text = $"{selectedPlatform.ShortCode} - {selectedPlatform.Name}";
                ConsolePlatformList.Visibility = Visibility.Collapsed;
            }
        }

        private void Add_Click(object sender, RoutedEventArgs e)
        {
            // Trimming first means a title of only spaces counts as missing; the trimmed value is
            // stored even if the check then fails.
            _viewModel.CleanTitle = TitleTextBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(_viewModel.CleanTitle))
            {
                DarkMessageBox.Show(LocalizationManager.Tr("Please enter a title for the game."), LocalizationManager.Tr("Missing Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (_viewModel.SelectedPlatform == null)
            {
                DarkMessageBox.Show(LocalizationManager.Tr("Please select a console for the game."), LocalizationManager.Tr("Missing Console"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Hands off to the view-model's Search For Game flow.
        /// </summary>
        private void SearchForGame_Click(object sender, RoutedEventArgs e)
        {
            _viewModel.LaunchSearchForGameWindow(this);
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
