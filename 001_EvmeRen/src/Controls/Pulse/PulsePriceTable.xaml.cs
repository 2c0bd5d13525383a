using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using EvmeRen.Models.Pulse;

namespace EvmeRen.Controls.Pulse
{
    /// <summary>
    /// Pulse price table host used by CheapPricePanel.
    /// Three-state system: Loading / Empty / Offline -> live Rows.
    ///
    /// Capped scroll: the live table scrolls internally rather than growing
    /// without bound. The header row and the note lines are pinned outside the
    /// scroller and the internal ScrollViewer carries a MaxHeight derived from
    /// the measured row height and the consumer-supplied available budget.
    /// </summary>
    public partial class PulsePriceTable : UserControl
    {
        /// <summary>
        /// Fallback height for one price row, used only before a row has been
        /// measured (the very first live render).
        /// </summary>
        private const double RowUnitHeight = 34.0;

        /// <summary>Maximum number of rows visible before the table scrolls.</summary>
        private const int MaxVisibleRows = 5;

        /// <summary>Never collapse below this (~2 rows) since the consumer budget can be small.</summary>
        private const double FloorRowsHeight = 68.0;

        /// <summary>
        /// State of the price table surface.
        /// </summary>
        public enum TableState
        {
            /// <summary>No data yet.</summary>
            Loading,
            /// <summary>At least one valid row exists - rows take precedence.</summary>
            Ready,
            /// <summary>Zero usable rows were supplied.</summary>
            Empty,
            /// <summary>Network or parse failure - offline banner, no rows.</summary>
            Offline,
        }

        /// <summary>
        /// Infinity means no budget has been supplied yet, so the cap falls back to the row-count
        /// limit alone.
        /// </summary>
        private double _lastBudget = double.PositiveInfinity;

        public PulsePriceTable()
        {
            InitializeComponent();
            // Starts in Loading so header, rows and note lines stay collapsed until ShowRows or
            // another state call arrives.
            SetState(TableState.Loading);
        }

        /// <summary>
        /// Called by the consumer (CheapPricePanel) once it knows how much vertical
        /// budget this control may use.
        /// </summary>
        public void SetAvailableHeight(double totalAvailableForThisControl)
        {
            _lastBudget = totalAvailableForThisControl;
            // Reapplied straight away so a budget change takes effect without waiting for new
            // rows.
            ApplyRowsCap();
        }

        private void ApplyRowsCap()
        {
            // With a 34 px row the rows cap is 5 * 34 = 170; a measured 40 px row gives 200.
            double contentMax = MeasuredRowHeight() * MaxVisibleRows;
            double cap = contentMax;

            if (!double.IsPositiveInfinity(_lastBudget))
            {
                double chrome = PinnedChromeHeight();
                double budgetForRows = _lastBudget - chrome;
                // The floor wins over a tiny budget but never over contentMax. Example: budget 150
                // with 100 of chrome leaves 50, raised to 68, then min(170, 68) = 68.
                cap = Math.Min(contentMax, Math.Max(FloorRowsHeight, budgetForRows));
            }

            RowsScroller.MaxHeight = cap;
        }


        /// <summary>
        /// Actual rendered one-row height when available, else the fallback.
        /// </summary>
        private double MeasuredRowHeight()
        {
            // A container exists only after layout has realized the first item, and an
            // ActualHeight of 1 or less is treated as not yet measured.
            if (RowsHost.Items.Count > 0
                && RowsHost.ItemContainerGenerator.ContainerFromIndex(0) is FrameworkElement first
                && first.ActualHeight > 1)
            {
                return first.ActualHeight;
            }
            return RowUnitHeight;
        }

        private double PinnedChromeHeight()
        {
            // Only elements outside the scroller count against the budget; collapsed ones add
            // nothing.
            return VisibleHeightWithMargin(HeaderRow)
                 + VisibleHeightWithMargin(OwnershipNoteLine)
                 + VisibleHeightWithMargin(AllTimeLowLine)
                 + VisibleHeightWithMargin(CheckedLine);
        }

        private static double VisibleHeightWithMargin(FrameworkElement element)
        {
            if (element.Visibility != Visibility.Visible) return 0;
            Thickness m = element.Margin;
            // ActualHeight excludes the margin, so both vertical margins are added to get the
            // space the element takes.
            return element.ActualHeight + m.Top + m.Bottom;
        }

        /// <summary>
        /// Raised when the user taps the View control/link on a row, carrying the row's deal URL.
        /// </summary>
        public event EventHandler<string>? ViewRequested;

        /// <summary>Retry path for offline state.</summary>
        public event EventHandler? RetryRequested;

        public void ShowRows(IReadOnlyList<PulsePriceRow> rows, string? allTimeLowText, string? checkedText, string? ownershipNote = "")
        {
            // A null or empty list goes straight to Empty and leaves the previous ItemsSource and
            // note text untouched.
            if (rows == null || rows.Count == 0)
            {
                SetState(TableState.Empty);
                return;
            }

            // Rows are bound before SetState(Ready) so the table is never shown Ready without
            // them.
            RowsHost.ItemsSource = rows;

            // Ownership note, shown next to the All Time Low line it qualifies.
            OwnershipNoteLine.Text = ownershipNote ?? string.Empty;
            OwnershipNoteLine.Visibility = string.IsNullOrEmpty(ownershipNote) ? Visibility.Collapsed : Visibility.Visible;

            AllTimeLowLine.Text = allTimeLowText ?? string.Empty;
            AllTimeLowLine.Visibility = string.IsNullOrEmpty(allTimeLowText) ? Visibility.Collapsed : Visibility.Visible;

            CheckedLine.Text = checkedText ?? string.Empty;
            CheckedLine.Visibility = string.IsNullOrEmpty(checkedText) ? Visibility.Collapsed : Visibility.Visible;

            // SetState(Ready) leaves the note lines' visibility as set above; only non-ready
            // states force them collapsed.
            SetState(TableState.Ready);

            // The scroller cap depends on the realized row height and on the note
            // lines written above, so it is applied once layout has run.
            Dispatcher.BeginInvoke(new Action(ApplyRowsCap), DispatcherPriority.Loaded);
        }

        public void ShowLoading() => SetState(TableState.Loading);
        public void ShowOffline() => SetState(TableState.Offline);

        private void SetState(TableState state)
        {
            // Header and rows show only in Ready, so exactly one of rows, Loading, Empty or
            // Offline is visible at a time.
            bool ready = state == TableState.Ready;
            HeaderRow.Visibility = ready ? Visibility.Visible : Visibility.Collapsed;
            RowsHost.Visibility = ready ? Visibility.Visible : Visibility.Collapsed;

            if (!ready)
            {
                OwnershipNoteLine.Visibility = Visibility.Collapsed;
                AllTimeLowLine.Visibility = Visibility.Collapsed;
                CheckedLine.Visibility = Visibility.Collapsed;
            }

            LoadingState.Visibility = state == TableState.Loading ? Visibility.Visible : Visibility.Collapsed;
            EmptyState.Visibility = state == TableState.Empty ? Visibility.Visible : Visibility.Collapsed;
            OfflineState.Visibility = state == TableState.Offline ? Visibility.Visible : Visibility.Collapsed;
        }

        private void View_Click(object sender, RoutedEventArgs e)
        {
            // Rows with a missing or blank DealUrl are ignored, so ViewRequested never carries an
            // empty URL.
            if (sender is Button b && b.DataContext is PulsePriceRow row
                && !string.IsNullOrWhiteSpace(row.DealUrl))
            {
                ViewRequested?.Invoke(this, row.DealUrl);
            }
        }

        private void Retry_Click(object sender, RoutedEventArgs e)
        {
            RetryRequested?.Invoke(this, EventArgs.Empty);
        }
    }
}
