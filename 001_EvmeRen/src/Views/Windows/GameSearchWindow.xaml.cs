using System;
using System.Net.Http;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using EvmeRen.Models;
using System.Windows.Threading;
using EvmeRen.Services.Completion;
using EvmeRen.Services.GameAdding.Search;
using EvmeRen.ViewModels.GameSearch;

namespace EvmeRen.Views.Windows
{
    /// <summary>
    /// Code-behind for the global game search window. A thin view: all logic lives
    /// in <see cref="GameSearchViewModel"/>, which fans the query out to the Steam /
    /// Epic / GOG aggregator and shows results as you type.
    /// </summary>
    public partial class GameSearchWindow : Window
    {
        private readonly GameSearchViewModel _viewModel;
        private readonly SteamStoreSearchService _steam;
        private readonly EpicStoreSearchService _epic;
        private readonly GogStoreSearchService _gog;
        private readonly CompletedGameService _completedService;
        private readonly HttpClient _http;

        public GameSearchWindow(
            GameSearchAggregatorService aggregator,
            SteamStoreSearchService steam,
            EpicStoreSearchService epic,
            GogStoreSearchService gog,
            CompletedGameService completedService,
            HttpClient http)
        {
            // The store services are not used for searching here; they are kept only to pass on to
            // the add window for the chosen result.
            InitializeComponent();
            // Storing the store clients to forward to AddCompletedFromSearchWindow
            // when the user picks a hit.
            _steam = steam;
            _epic  = epic;
            _gog   = gog;
            _completedService = completedService;
            _http = http;
            _viewModel = new GameSearchViewModel(aggregator);
            _viewModel.ResultSelected += OnResultSelected;

            // The error footer is rebuilt only when one of the three store error properties
            // changes, not on every view-model update.
            _viewModel.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName is nameof(GameSearchViewModel.SteamError)
                    or nameof(GameSearchViewModel.EpicError)
                    or nameof(GameSearchViewModel.GogError))
                {
                    UpdateErrorSummary();
                }
            };

            DataContext = _viewModel;
            // Focus is set once the window has loaded, since an element cannot take keyboard focus
            // before then.
            Loaded += (_, _) => SearchBox.Focus();
        }

        /// <summary>Combines the three store error fields into a single sidebar footer line.</summary>
        private void UpdateErrorSummary()
        {
            var sb = new StringBuilder();
            if (!string.IsNullOrEmpty(_viewModel.SteamError)) sb.Append("Steam unavailable. ");
            if (!string.IsNullOrEmpty(_viewModel.EpicError))  sb.Append("Epic unavailable. ");
            if (!string.IsNullOrEmpty(_viewModel.GogError))   sb.Append("GOG unavailable. ");
            // TrimEnd removes the trailing space after the last sentence; with no errors the
            // footer becomes empty.
            ErrorSummary.Text = sb.ToString().TrimEnd();
        }

        /// <summary>
        /// ShowDialog blocks until the add window closes, and Owner keeps it centred above this
        /// window and in front of it.
        /// </summary>
        private void OnResultSelected(GameSearchHit hit)
        {
            // Forward to the store-specific Add Completed window; this search
            // window stays open so the user can pick another game afterwards.
            var addWindow = new AddCompletedFromSearchWindow(hit, _steam, _epic, _gog, _completedService, _http) { Owner = this };
            addWindow.ShowDialog();
        }

        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
                DragMove();
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();

        private void SearchBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            var text = SearchBox.Text ?? string.Empty;
            SearchPlaceholder.Visibility = string.IsNullOrEmpty(text) ? Visibility.Visible : Visibility.Collapsed;
            ClearButton.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
            // Every keystroke updates Query, and the view model starts the search from there; the
            // placeholder and clear button depend only on whether the text is empty.
            _viewModel.Query = text;
        }

        private void SearchBox_GotFocus(object sender, RoutedEventArgs e)
        {
            SearchBoxBorder.BorderBrush = Brushes.White;
        }

        private void SearchBox_LostFocus(object sender, RoutedEventArgs e)
        {
            // A new BrushConverter parses the hex colour on each focus loss; the null-forgiving
            // operator relies on the fixed string being a valid colour.
            SearchBoxBorder.BorderBrush = (Brush)new BrushConverter().ConvertFromString("#1A1A1A")!;
        }

        private void Clear_Click(object sender, RoutedEventArgs e)
        {
            SearchBox.Text = string.Empty;
            SearchBox.Focus();
        }

        private void ResultsList_MouseDoubleClick(object sender, MouseButtonEventArgs e) => TriggerSelected();

        /// <summary>
        /// A left-button release on a result card selects it. The preview event is used
        /// so the release is seen before the ListBoxItem's own handling.
        /// </summary>
        private void ResultsList_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Walks up from the element actually clicked to its ListBoxItem, so a click anywhere
            // in a card selects it, and marking the event handled stops the list from reacting to
            // the same release again.
            if (e.OriginalSource is DependencyObject dep
                && FindAncestor<System.Windows.Controls.ListBoxItem>(dep) is { } container
                && container.Content is GameSearchHit hit)
            {
                _viewModel.SelectResultCommand.Execute(hit);
                e.Handled = true;
            }
        }

        private void TriggerSelected()
        {
            // Double-click goes through SelectedItem, so it does nothing when no item is selected.
            if (ResultsList.SelectedItem is GameSearchHit hit)
            {
                _viewModel.SelectResultCommand.Execute(hit);
            }
        }

        /// <summary>
        /// Reset the window's state so the next summon starts empty.
        /// </summary>
        public void ResetForNextSearch()
        {
            // The view model is reset before the text is cleared; clearing the text also sets
            // Query to empty through TextChanged.
            _viewModel.Reset();
            SearchBox.Text = string.Empty;
            SearchBox.Focus();
        }

        /// <summary>
        /// Returns the element itself if it is already of type T, and null when the root is reached
        /// without a match.
        /// </summary>
        private static T? FindAncestor<T>(DependencyObject? current) where T : DependencyObject
        {
            while (current != null)
            {
                if (current is T match) return match;
                current = VisualTreeHelper.GetParent(current);
            }
            return null;
        }
    }
}
