using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using EvmeRen.Commands;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models.Pulse;

namespace EvmeRen.Controls.Pulse
{
    /// <summary>
    /// Categorized dropdown results panel for the game search.
    ///
    /// Escape or the close button dismisses the panel; other dismiss paths are
    /// driven by the parent through Dismiss().
    /// </summary>
    public partial class PulseSearchResultsPanel : UserControl
    {
        /// <summary>Activates a result row.</summary>
        public System.Windows.Input.ICommand ActivateRowCommand { get; }
        /// <summary>Wishlist quick-action -> request parent to toggle wantlist state.</summary>
        public System.Windows.Input.ICommand WishlistCommand { get; }

        public PulseSearchResultsPanel()
        {
            InitializeComponent();
            // PreviewKeyDown is used so Escape is seen before child controls such as the row
            // buttons can handle it.
            PreviewKeyDown += OnPreviewKeyDown;
            ActivateRowCommand = new RelayCommand(OnActivateRowCommand);
            WishlistCommand = new RelayCommand(OnWishlistCommand);
            // Rebuild the localized header, empty title and web-search text on a
            // language change.
            LocalizationRefresh.OnLanguageChanged(this, RebuildLocalizedText);
        }

        private void RebuildLocalizedText()
        {
            // A language change while the panel is closed does nothing; Render sets fresh text on
            // the next Show.
            if (!IsOpen) return;
            try
            {
                // _lastTotalCount is kept by Render so the header can be rebuilt here without the
                // groups.
                HeaderText.Text = string.Format(Tr("SEARCH RESULTS FOR \"{0}\" - {1} RESULTS"), _query, _lastTotalCount);
                // The empty title is rebuilt only while shown, because Render writes it only on
                // the empty path.
                if (EmptyState.Visibility == Visibility.Visible)
                    EmptyTitle.Text = string.Format(Tr("No results for \"{0}\""), _query);
                WebSearchBtn.Content = string.Format(Tr("Search the web for \"{0}\""), _query);
            }
            catch
            {
                // A UI helper must not crash the app.
            }
        }

        /// <summary>True while the panel is shown.</summary>
        public bool IsOpen { get; private set; }

        /// <summary>Raised on every dismiss path.</summary>
        public event EventHandler? Closed;

        /// <summary>Raised when a result row is activated.</summary>
        public event EventHandler<PulseSearchRow>? RowActivated;

        /// <summary>Raised when the "search the web" CTA fires, carrying the raw query.</summary>
        public event EventHandler<string>? WebSearchRequested;

        /// <summary>Raised when Pulse requests a wishlist toggle for a resolved game row.</summary>
        public event EventHandler<PulseSearchResult>? WishlistToggleRequested;

        private string _query = string.Empty;
        private int _lastTotalCount;

        /// <summary>
        /// Present the grouped results for the user's raw input. It does NOT fabricate
        /// a game row from free text - the parent supplies real resolved rows or empty lists.
        /// </summary>
        public void Show(string query, IReadOnlyList<PulseSearchGroup> groups, int totalCount)
        {
            // The trimmed query is what the header, empty title and WebSearchRequested all
            // receive.
            _query = (query ?? string.Empty).Trim();
            Render(groups, totalCount);
            Visibility = Visibility.Visible;
            IsOpen = true;
            // rowsHostItemCount is -1 when the panel is empty and ItemsSource is null.
            LogClick($"Show() query='{_query}' totalCount={totalCount} rowsHostItemCount={(RowsHost.ItemsSource as System.Collections.ICollection)?.Count ?? -1}");
        }

        /// <summary>Re-render after the catalog resolves for the same eligible query.</summary>
        public void Refresh(IReadOnlyList<PulseSearchGroup> groups, int totalCount)
        {
            // A refresh arriving after dismissal is dropped so it cannot reopen or repopulate a
            // closed panel.
            if (!IsOpen) return;
            Render(groups, totalCount);
        }

        /// <summary>Hide the panel and raise Closed.</summary>
        public void Dismiss()
        {
            // The guard makes repeated dismiss calls raise Closed only once.
            if (!IsOpen) return;
            IsOpen = false;
            Visibility = Visibility.Collapsed;
            // Clearing the items drops row references while the panel is hidden.
            RowsHost.ItemsSource = null;
            Closed?.Invoke(this, EventArgs.Empty);
        }

        // The grouped panel is a flat list: section header, its rows, next section.
        private void Render(IReadOnlyList<PulseSearchGroup>? groups, int totalCount)
        {
            _lastTotalCount = totalCount;
            HeaderText.Text = string.Format(Tr("SEARCH RESULTS FOR \"{0}\" - {1} RESULTS"), _query, totalCount);

            // The empty state is shown when the total count is zero or less.
            bool empty = totalCount <= 0;

            RowsHost.Visibility = empty ? Visibility.Collapsed : Visibility.Visible;
            EmptyState.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;

            if (empty)
            {
                EmptyTitle.Text = string.Format(Tr("No results for \"{0}\""), _query);
                RowsHost.ItemsSource = null;
            }
            else
            {
                RowsHost.ItemsSource = Flatten(groups);
            }

            WebSearchBtn.Content = string.Format(Tr("Search the web for \"{0}\""), _query);
        }

        /// <summary>
        /// Build the flat section/row sequence: a section header item before each
        /// group's non-inert rows. Inert rows are skipped and not counted, and a
        /// group without non-inert rows adds nothing.
        /// </summary>
        private static List<object> Flatten(IReadOnlyList<PulseSearchGroup>? groups)
        {
            List<object> flat = new List<object>();
            if (groups == null) return flat;
            foreach (PulseSearchGroup group in groups)
            {
                if (group?.Rows == null || group.Rows.Count == 0) continue;
                // The header count is the number of non-inert rows, not group.Rows.Count; a group
                // of 5 rows with 2 inert shows (3).
                int count = group.Rows.Count(r => !r.IsInert);
                // A section with only inert rows contributes nothing at all - no stray header.
                if (count == 0) continue;
                // Each header goes in right before its rows, so the type-keyed templates render
                // headers and rows in one flat list.
                flat.Add(new PulseSearchResultsSectionHeader
                {
                    Title = group.Title,
                    Count = count,
                });
                foreach (PulseSearchRow row in group.Rows)
                    if (!row.IsInert) flat.Add(row);
            }
            return flat;
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Dismiss();

        private void WebSearch_Click(object sender, RoutedEventArgs e)
        {
            WebSearchRequested?.Invoke(this, _query);
        }

        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Escape) return;
            // Escape dismisses the panel.
            e.Handled = true;
            Dismiss();
        }

        private void OnActivateRowCommand(object? parameter)
        {
            if (parameter is not PulseSearchRow row) return;
            LogClick($"ActivateRowCommand executed - Title='{row.Title}' Kind={row.Kind}");
            // Activation with no subscriber is only logged; the row is otherwise ignored.
            if (RowActivated == null)
                LogClick("RowActivated has NO subscribers");
            RowActivated?.Invoke(this, row);
        }

        private void OnWishlistCommand(object? parameter)
        {
            if (parameter is not PulseSearchRow row) return;
            LogClick($"WishlistCommand executed - Title='{row.Title}' Kind={row.Kind}");
            WishlistToggleRequested?.Invoke(this, ResultForRow(row));
        }

        /// <summary>
        /// Appends a timestamped line to the search-results click debug log.
        /// </summary>
        private static void LogClick(string message)
        {
            try
            {
                DebugLog.WriteToDebugFiles(
                    "PulseSearchResultsClick.txt",
                    $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {message}{Environment.NewLine}");
            }
            catch
            {
                // Diagnostics must never influence UI behavior.
            }
        }

        private static PulseSearchResult ResultForRow(PulseSearchRow row)
        {
            // Without a resolved Game a result is built from the row's own fields, with Target
            // carried as SourceId, so subscribers always get a non-null result.
            return row.Game ?? new PulseSearchResult
            {
                Title = row.Title,
                ThumbnailPath = row.ThumbnailPath,
                InitialLetter = row.InitialLetter,
                SourceId = row.Target,
            };
        }

        /// <summary>
        /// Strings are looked up at render time, which is why RebuildLocalizedText must rebuild the
        /// text after a language switch.
        /// </summary>
        private static string Tr(string s) => LocalizationManager.Instance[s];
    }
}
