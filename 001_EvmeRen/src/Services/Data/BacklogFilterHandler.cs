/*
 * Keeps two parallel backlog lists, single-player and multiplayer, in step with their search box,
 * placeholder, clear button and three filter radios, rebuilding each list's default collection
 * view filter and sort whenever the text, filter or sort key changes. The constructor subscribes
 * to every control event, then loads the saved sort key and filters, and sets _isInitializing
 * while doing so to make radio click handlers return at once. The chosen filter of each list lives
 * on the view model; this class only holds the shared sort key. Installed and NotInstalled filters
 * are gated on the advanced_filters feature when a callback is supplied, and settings are
 * persisted through ThemeSettings.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using EvmeRen.Models;
using EvmeRen.ViewModels;
using EvmeRen.Services.Core;
using EvmeRen.Helpers;

namespace EvmeRen.Services.Data
{
    /// <summary>
    /// The constructor subscribes this handler to events on the controls it is given, so those
    /// controls keep it reachable for as long as they live.
    /// </summary>
    public class BacklogFilterHandler
    {
        private readonly BacklogViewModel _viewModel;
        private readonly TextBox _singlePlayerSearchBox;
        private readonly TextBox _multiPlayerSearchBox;
        private readonly TextBlock _singlePlayerPlaceholder;
        private readonly TextBlock _multiPlayerPlaceholder;
        private readonly Button _singlePlayerClearButton;
        private readonly Button _multiPlayerClearButton;
        private readonly RadioButton _singlePlayerFilterAllButton;
        private readonly RadioButton _singlePlayerFilterInstalledButton;
        private readonly RadioButton _singlePlayerFilterNotInstalledButton;
        private readonly RadioButton _multiPlayerFilterAllButton;
        private readonly RadioButton _multiPlayerFilterInstalledButton;
        private readonly RadioButton _multiPlayerFilterNotInstalledButton;
        private readonly ListBox _singlePlayerListControl;
        private readonly ListBox _multiPlayerListControl;
        /// <summary>
        /// Answers whether a feature key is unlocked; when null, no gate applies, because every
        /// check tests it for null before calling it.
        /// </summary>
        private readonly Func<string, bool>? _isFeatureUnlockedCallback;

        /// <summary>
        /// Fired when the user selects the Installed or Not Installed filter
        /// without having unlocked the advanced_filters feature. The radio is
        /// reverted to All before the event fires, so the displayed games and
        /// the user's selection always agree.
        /// </summary>
        public event EventHandler? OnAdvancedFilterRequested;

        /// <summary>
        /// True only while LoadAndApplySavedFilterSettings runs; both radio click handlers return
        /// without doing anything while it is set.
        /// </summary>
        private bool _isInitializing = false;

        /// <summary>
        /// The backlog sort order: alphabetical (default), hours to beat
        /// (shortest first), date added (newest first) or priority.
        /// Persisted in the backlog config.
        /// </summary>
        public string SortKey => _sortKey;
        /// <summary>
        /// Every assignment passes through NormalizeSortKey, so this is always one of alpha, hours,
        /// added or priority.
        /// </summary>
        private string _sortKey = "alpha";

        /// <summary>Apply + persist the backlog sort key, then re-filter.</summary>
        public void SetSortKey(string key)
        {
            // Normalizing before saving means an unrecognized key is stored as alpha, so the next
            // load reads back a valid value.
            _sortKey = NormalizeSortKey(key);
            // Saved on the calling thread, unlike the filter choices, which are written from a
            // background task.
            EvmeRen.Services.Core.ThemeSettings.SetBacklogConfigValue("BacklogSortKey", _sortKey);
            // Both lists share one sort key, so both views are rebuilt with the new order.
            ApplySinglePlayerBacklogFilter();
            ApplyMultiPlayerBacklogFilter();
        }

        private static string NormalizeSortKey(string? key)
        {
            // The match is case-sensitive: null, empty, or a variant such as "Hours" all fall to
            // alpha.
            return key switch
            {
                "hours" => "hours",
                "added" => "added",
                "priority" => "priority",
                _ => "alpha",
            };
        }

        /// <summary>Set the collection view's SortDescriptions to match the current <see cref="_sortKey"/>.</summary>
        private void ApplySort(ICollectionView view)
        {
            // Clearing first keeps descriptions from piling up; switching from hours to added
            // without it would leave BacklogHoursSortKey sorting ahead of BacklogDateAdded.
            view.SortDescriptions.Clear();
            switch (_sortKey)
            {
                case "hours":
                    // Name is the tie-breaker, so games with equal hour keys appear
                    // alphabetically.
                    view.SortDescriptions.Add(new SortDescription(nameof(GameData.BacklogHoursSortKey), ListSortDirection.Ascending));
                    view.SortDescriptions.Add(new SortDescription(nameof(GameData.Name), ListSortDirection.Ascending));
                    break;
                case "added":
                    // No tie-breaker here, so games added on the same date keep whatever relative
                    // order the view gives them.
                    view.SortDescriptions.Add(new SortDescription(nameof(GameData.BacklogDateAdded), ListSortDirection.Descending));
                    break;
                case "priority":
                    view.SortDescriptions.Add(new SortDescription(nameof(GameData.BacklogPrioritySortKey), ListSortDirection.Ascending));
                    view.SortDescriptions.Add(new SortDescription(nameof(GameData.Name), ListSortDirection.Ascending));
                    break;
                default:
                    view.SortDescriptions.Add(new SortDescription(nameof(GameData.Name), ListSortDirection.Ascending));
                    break;
            }
            // Live sorting moves an item when one of the named properties changes on it and the
            // item reports the change; views that cannot do this keep their order until the next
            // refresh.
            if (view is ICollectionViewLiveShaping liveSource && liveSource.CanChangeLiveSorting)
            {
                // Rebuilt from the descriptions just set, so the live properties track exactly the
                // current sort and none left from an earlier key.
                liveSource.LiveSortingProperties.Clear();
                foreach (var desc in view.SortDescriptions)
                    liveSource.LiveSortingProperties.Add(desc.PropertyName);
                liveSource.IsLiveSorting = true;
            }
        }

        /// <summary>
        /// Construction already filters both lists and applies saved settings, so the view model's
        /// game collections and every control must be ready before this runs.
        /// </summary>
        public BacklogFilterHandler(
            BacklogViewModel viewModel,
            TextBox singlePlayerSearchBox,
            TextBox multiPlayerSearchBox,
            TextBlock singlePlayerPlaceholder,
            TextBlock multiPlayerPlaceholder,
            Button singlePlayerClearButton,
            Button multiPlayerClearButton,
            RadioButton singlePlayerFilterAllButton,
            RadioButton singlePlayerFilterInstalledButton,
            RadioButton singlePlayerFilterNotInstalledButton,
            RadioButton multiPlayerFilterAllButton,
            RadioButton multiPlayerFilterInstalledButton,
            RadioButton multiPlayerFilterNotInstalledButton,
            ListBox singlePlayerListControl,
            ListBox multiPlayerListControl,
            Func<string, bool>? isFeatureUnlockedCallback = null)
        {
            _viewModel = viewModel;
            _singlePlayerSearchBox = singlePlayerSearchBox;
            _multiPlayerSearchBox = multiPlayerSearchBox;
            _singlePlayerPlaceholder = singlePlayerPlaceholder;
            _multiPlayerPlaceholder = multiPlayerPlaceholder;
            _singlePlayerClearButton = singlePlayerClearButton;
            _multiPlayerClearButton = multiPlayerClearButton;
            _singlePlayerFilterAllButton = singlePlayerFilterAllButton;
            _singlePlayerFilterInstalledButton = singlePlayerFilterInstalledButton;
            _singlePlayerFilterNotInstalledButton = singlePlayerFilterNotInstalledButton;
            _multiPlayerFilterAllButton = multiPlayerFilterAllButton;
            _multiPlayerFilterInstalledButton = multiPlayerFilterInstalledButton;
            _multiPlayerFilterNotInstalledButton = multiPlayerFilterNotInstalledButton;
            _singlePlayerListControl = singlePlayerListControl;
            _multiPlayerListControl = multiPlayerListControl;
            _isFeatureUnlockedCallback = isFeatureUnlockedCallback;

            // Subscribing and loading happen in one step, so the handler is fully live once the
            // constructor returns.
            InitializeEventHandlers();
        }

        private void InitializeEventHandlers()
        {
            // Single Player Events
            _singlePlayerSearchBox.TextChanged += SinglePlayerSearchBox_TextChanged;
            _singlePlayerSearchBox.GotFocus += SinglePlayerSearchBox_GotFocus;
            _singlePlayerSearchBox.LostFocus += SinglePlayerSearchBox_LostFocus;
            _singlePlayerClearButton.Click += SinglePlayerSearchClearButton_Click;

            _singlePlayerFilterAllButton.Click += SinglePlayerFilterRadioButton_Click;
            _singlePlayerFilterInstalledButton.Click += SinglePlayerFilterRadioButton_Click;
            _singlePlayerFilterNotInstalledButton.Click += SinglePlayerFilterRadioButton_Click;

            // Multi Player Events
            _multiPlayerSearchBox.TextChanged += MultiPlayerSearchBox_TextChanged;
            _multiPlayerSearchBox.GotFocus += MultiPlayerSearchBox_GotFocus;
            _multiPlayerSearchBox.LostFocus += MultiPlayerSearchBox_LostFocus;
            _multiPlayerClearButton.Click += MultiPlayerSearchClearButton_Click;

            _multiPlayerFilterAllButton.Click += MultiPlayerFilterRadioButton_Click;
            _multiPlayerFilterInstalledButton.Click += MultiPlayerFilterRadioButton_Click;
            _multiPlayerFilterNotInstalledButton.Click += MultiPlayerFilterRadioButton_Click;

            // Both placeholders start visible; TextChanged and LostFocus keep them in step with
            // the text from here on.
            _singlePlayerPlaceholder.Visibility = Visibility.Visible;
            _multiPlayerPlaceholder.Visibility = Visibility.Visible;

            // Runs after the subscriptions so the saved state is shown through the same filter
            // paths a user change would take.
            LoadAndApplySavedFilterSettings();
        }

        public void LoadAndApplySavedFilterSettings()
        {
            // Set before any radio is touched, so click handlers ignore events raised while the
            // saved state is restored.
            _isInitializing = true;
            // Reads the stored sort key with alpha as the default, and normalizes it the same way
            // SetSortKey does.
            _sortKey = NormalizeSortKey(EvmeRen.Services.Core.ThemeSettings.GetBacklogConfigString("BacklogSortKey", "alpha"));
            var (savedSinglePlayerFilter, savedMultiPlayerFilter) = ThemeSettings.LoadBacklogFilterSettings();

            // A non-All filter requires the advanced_filters feature. Reset a
            // persisted filter the user has not unlocked back to "All".
            if (savedSinglePlayerFilter != "All"
                && _isFeatureUnlockedCallback != null
                && !_isFeatureUnlockedCallback("advanced_filters"))
                savedSinglePlayerFilter = "All";
            if (savedMultiPlayerFilter != "All"
                && _isFeatureUnlockedCallback != null
                && !_isFeatureUnlockedCallback("advanced_filters"))
                savedMultiPlayerFilter = "All";

            // The view model is updated before the radios and views, because the styling methods
            // and filter predicates read these properties.
            _viewModel.CurrentSinglePlayerBacklogFilter = savedSinglePlayerFilter;
            _viewModel.CurrentMultiPlayerBacklogFilter = savedMultiPlayerFilter;

            // Exactly one radio ends up checked for the three known values; any other saved value
            // leaves all three unchecked, and the predicate then filters nothing by status, as
            // with All.
            _singlePlayerFilterAllButton.IsChecked = savedSinglePlayerFilter == "All";
            _singlePlayerFilterInstalledButton.IsChecked = savedSinglePlayerFilter == "Installed";
            _singlePlayerFilterNotInstalledButton.IsChecked = savedSinglePlayerFilter == "NotInstalled";

            _multiPlayerFilterAllButton.IsChecked = savedMultiPlayerFilter == "All";
            _multiPlayerFilterInstalledButton.IsChecked = savedMultiPlayerFilter == "Installed";
            _multiPlayerFilterNotInstalledButton.IsChecked = savedMultiPlayerFilter == "NotInstalled";

            // Styling is applied before filtering, so the highlighted radio matches the filter the
            // views are about to use.
            ApplySinglePlayerBacklogFilterUI();
            ApplyMultiPlayerBacklogFilterUI();
            ApplySinglePlayerBacklogFilter();
            ApplyMultiPlayerBacklogFilter();

            _isInitializing = false;
        }

        private void SinglePlayerSearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The placeholder shows only on empty text and the clear button only on non-empty
            // text, and the list is filtered again on every change.
            string text = _singlePlayerSearchBox.Text;
            _singlePlayerPlaceholder.Visibility = string.IsNullOrEmpty(text) ? Visibility.Visible : Visibility.Collapsed;
            _singlePlayerClearButton.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
            ApplySinglePlayerBacklogFilter();
        }

        private void SinglePlayerSearchBox_GotFocus(object sender, RoutedEventArgs e)
        {
            // The placeholder hides on focus even when the box is empty; LostFocus brings it back
            // only if the text is still empty.
            _singlePlayerPlaceholder.Visibility = Visibility.Collapsed;
        }

        private void SinglePlayerSearchBox_LostFocus(object sender, RoutedEventArgs e)
        {
            string text = _singlePlayerSearchBox.Text;
            _singlePlayerPlaceholder.Visibility = string.IsNullOrEmpty(text) ? Visibility.Visible : Visibility.Collapsed;
        }

        private void SinglePlayerSearchClearButton_Click(object sender, RoutedEventArgs e)
        {
            // If the text was not already empty, this raises TextChanged, which re-filters, hides
            // the clear button and shows the placeholder.
            _singlePlayerSearchBox.Text = string.Empty;
            // If the box was not focused, Focus raises GotFocus, which collapses the placeholder
            // that TextChanged just showed.
            _singlePlayerSearchBox.Focus();
        }

        private void SinglePlayerFilterRadioButton_Click(object sender, RoutedEventArgs e)
        {
            // Ignores clicks while saved settings are being applied, so nothing is gated or
            // persisted during loading.
            if (_isInitializing) return;

            // The filter comes from the radio's Tag; a radio without a string Tag changes nothing.
            if (sender is RadioButton radioButton && radioButton.Tag is string filterValue)
            {
                // Non-All filters require the advanced_filters feature: revert
                // the radio to All and raise the request instead of applying
                // and persisting the filter.
                if (filterValue != "All"
                    && _isFeatureUnlockedCallback != null
                    && !_isFeatureUnlockedCallback("advanced_filters"))
                {
                    // The All radio is checked in code and the view model reset, so the list, the
                    // radio and the highlight agree before the request event fires.
                    _singlePlayerFilterAllButton.IsChecked = true;
                    _viewModel.CurrentSinglePlayerBacklogFilter = "All";
                    ApplySinglePlayerBacklogFilterUI();
                    ApplySinglePlayerBacklogFilter();
                    // Raised only after the revert; subscribers see the list already back on All.
                    OnAdvancedFilterRequested?.Invoke(this, EventArgs.Empty);
                    return;
                }
                _viewModel.CurrentSinglePlayerBacklogFilter = filterValue;
                ApplySinglePlayerBacklogFilterUI();
                ApplySinglePlayerBacklogFilter();
                // Runs off the UI thread and writes both lists' filters, reading the view model
                // values when the task runs rather than at click time.
                Task.Run(() => ThemeSettings.SaveBacklogFilterSettings(_viewModel.CurrentSinglePlayerBacklogFilter, _viewModel.CurrentMultiPlayerBacklogFilter));
            }
        }

        private void ApplySinglePlayerBacklogFilterUI()
        {
            // Only the selected radio gets a black background; FontWeight is bold on all three
            // whatever the selection.
            _singlePlayerFilterAllButton.Background = _viewModel.CurrentSinglePlayerBacklogFilter == "All" ? Brushes.Black : Brushes.Transparent;
            _singlePlayerFilterAllButton.FontWeight = FontWeights.Bold;

            _singlePlayerFilterInstalledButton.Background = _viewModel.CurrentSinglePlayerBacklogFilter == "Installed" ? Brushes.Black : Brushes.Transparent;
            _singlePlayerFilterInstalledButton.FontWeight = FontWeights.Bold;

            _singlePlayerFilterNotInstalledButton.Background = _viewModel.CurrentSinglePlayerBacklogFilter == "NotInstalled" ? Brushes.Black : Brushes.Transparent;
            _singlePlayerFilterNotInstalledButton.FontWeight = FontWeights.Bold;
        }

        private void ApplySinglePlayerBacklogFilter()
        {
            try
            {
                // A filter predicate that throws would otherwise escape
                // straight into WPF's binding pipeline and kill the app. Suppress
                // it - the worst case is a stale filtered view, not a crash.
                var terms = EvmeRen.Helpers.SearchTerms.Parse(_singlePlayerSearchBox.Text);
                // The default view is shared by every binding to this collection, and assigning
                // Filter replaces the previous predicate and refreshes the view.
                ICollectionView view = CollectionViewSource.GetDefaultView(_viewModel.SinglePlayerBacklogGames);
                // The parsed search terms are captured now, so the predicate must be rebuilt when
                // the text changes; the status filter is read from the view model each time an
                // item is tested.
                view.Filter = obj =>
                {
                    if (obj is GameData game)
                    {
                        // Status is compared to INSTALLED ignoring case; with NotInstalled, a game
                        // with a null or any other status counts as not installed and stays
                        // visible.
                        if (_viewModel.CurrentSinglePlayerBacklogFilter == "Installed" && !string.Equals(game.Status, "INSTALLED", StringComparison.OrdinalIgnoreCase))
                        {
                            return false;
                        }
                        else if (_viewModel.CurrentSinglePlayerBacklogFilter == "NotInstalled" && string.Equals(game.Status, "INSTALLED", StringComparison.OrdinalIgnoreCase))
                        {
                            return false;
                        }

                        // An empty search keeps every game; otherwise the terms are checked
                        // against name, description, long description and genre, with the four
                        // remaining slots passed as null.
                        if (!terms.IsEmpty && !terms.Matches(game.Name, game.Description, game.LongDescription, game.Genre, null, null, null, null))
                        {
                            return false;
                        }

                        return true;
                    }
                    // Items that are not GameData are always hidden.
                    return false;
                };
                // Sorting is applied to the same view after filtering, and ItemsSource is
                // reassigned each time so the list shows this view.
                ApplySort(view);
                _singlePlayerListControl.ItemsSource = view;
            }
            catch (Exception ex)
            {
                // Only the message is logged; depending on where the throw happened, the list may
                // keep its previous filter, sort or source.
                EvmeRen.Helpers.CrashLogger.Breadcrumb("BacklogFilterHandler single-player filter (suppressed): " + ex.Message);
            }
        }

        /// <summary>
        /// Mirrors the single-player handler: the placeholder and clear button follow the text, and
        /// the multiplayer list is filtered again.
        /// </summary>
        private void MultiPlayerSearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            string text = _multiPlayerSearchBox.Text;
            _multiPlayerPlaceholder.Visibility = string.IsNullOrEmpty(text) ? Visibility.Visible : Visibility.Collapsed;
            _multiPlayerClearButton.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
            ApplyMultiPlayerBacklogFilter();
        }

        private void MultiPlayerSearchBox_GotFocus(object sender, RoutedEventArgs e)
        {
            // Hides the placeholder on focus; LostFocus restores it only when the text is empty.
            _multiPlayerPlaceholder.Visibility = Visibility.Collapsed;
        }

        private void MultiPlayerSearchBox_LostFocus(object sender, RoutedEventArgs e)
        {
            string text = _multiPlayerSearchBox.Text;
            _multiPlayerPlaceholder.Visibility = string.IsNullOrEmpty(text) ? Visibility.Visible : Visibility.Collapsed;
        }

        private void MultiPlayerSearchClearButton_Click(object sender, RoutedEventArgs e)
        {
            // Clearing goes through TextChanged, so filtering and button visibility update the
            // same way as when typing.
            _multiPlayerSearchBox.Text = string.Empty;
            _multiPlayerSearchBox.Focus();
        }

        private void MultiPlayerFilterRadioButton_Click(object sender, RoutedEventArgs e)
        {
            // Same loading guard as the single-player radios, so restoring state cannot trigger
            // gating or saving.
            if (_isInitializing) return;

            if (sender is RadioButton radioButton && radioButton.Tag is string filterValue)
            {
                // Same advanced_filters gate as SinglePlayerFilterRadioButton_Click.
                if (filterValue != "All"
                    && _isFeatureUnlockedCallback != null
                    && !_isFeatureUnlockedCallback("advanced_filters"))
                {
                    // Reverts to All before raising the request, so the multiplayer list and its
                    // radios never show a filter that is not unlocked.
                    _multiPlayerFilterAllButton.IsChecked = true;
                    _viewModel.CurrentMultiPlayerBacklogFilter = "All";
                    ApplyMultiPlayerBacklogFilterUI();
                    ApplyMultiPlayerBacklogFilter();
                    OnAdvancedFilterRequested?.Invoke(this, EventArgs.Empty);
                    return;
                }
                // Only the multiplayer filter changes here; the single-player choice on the view
                // model is left as it is.
                _viewModel.CurrentMultiPlayerBacklogFilter = filterValue;
                ApplyMultiPlayerBacklogFilterUI();
                ApplyMultiPlayerBacklogFilter();
                // Persists both filters together, so the file holds the single-player choice too,
                // whatever it is when the task runs.
                Task.Run(() => ThemeSettings.SaveBacklogFilterSettings(_viewModel.CurrentSinglePlayerBacklogFilter, _viewModel.CurrentMultiPlayerBacklogFilter));
            }
        }

        private void ApplyMultiPlayerBacklogFilterUI()
        {
            // Same styling rule as the single-player radios: only the selected one is black, and
            // all three stay bold.
            _multiPlayerFilterAllButton.Background = _viewModel.CurrentMultiPlayerBacklogFilter == "All" ? Brushes.Black : Brushes.Transparent;
            _multiPlayerFilterAllButton.FontWeight = FontWeights.Bold;

            _multiPlayerFilterInstalledButton.Background = _viewModel.CurrentMultiPlayerBacklogFilter == "Installed" ? Brushes.Black : Brushes.Transparent;
            _multiPlayerFilterInstalledButton.FontWeight = FontWeights.Bold;

            _multiPlayerFilterNotInstalledButton.Background = _viewModel.CurrentMultiPlayerBacklogFilter == "NotInstalled" ? Brushes.Black : Brushes.Transparent;
            _multiPlayerFilterNotInstalledButton.FontWeight = FontWeights.Bold;
        }

        private void ApplyMultiPlayerBacklogFilter()
        {
            try
            {
                // Suppress a throw from the filter predicate so it can't escape
                // into WPF's binding pipeline and kill the app (worst case: a
                // stale filtered view).
                var terms = EvmeRen.Helpers.SearchTerms.Parse(_multiPlayerSearchBox.Text);
                // Uses the multiplayer collection's own default view, so the two lists filter
                // independently while sharing one sort key.
                ICollectionView view = CollectionViewSource.GetDefaultView(_viewModel.MultiPlayerBacklogGames);
                view.Filter = obj =>
                {
                    // Same predicate as the single-player list; status and search terms must both
                    // pass for a game to stay visible.
                    if (obj is GameData game)
                    {
                        if (_viewModel.CurrentMultiPlayerBacklogFilter == "Installed" && !string.Equals(game.Status, "INSTALLED", StringComparison.OrdinalIgnoreCase))
                        {
                            return false;
                        }
                        else if (_viewModel.CurrentMultiPlayerBacklogFilter == "NotInstalled" && string.Equals(game.Status, "INSTALLED", StringComparison.OrdinalIgnoreCase))
                        {
                            return false;
                        }

                        if (!terms.IsEmpty && !terms.Matches(game.Name, game.Description, game.LongDescription, game.Genre, null, null, null, null))
                        {
                            return false;
                        }
                        return true;
                    }
                    return false;
                };
                // Sort is reapplied each time the filter is rebuilt, so a sort key change reaches
                // this list through this method.
                ApplySort(view);
                _multiPlayerListControl.ItemsSource = view;
            }
            catch (Exception ex)
            {
                // Logged and swallowed like the single-player case, so a failing filter leaves the
                // list as it was rather than ending the app.
                EvmeRen.Helpers.CrashLogger.Breadcrumb("BacklogFilterHandler multiplayer filter (suppressed): " + ex.Message);
            }
        }
    }
}
