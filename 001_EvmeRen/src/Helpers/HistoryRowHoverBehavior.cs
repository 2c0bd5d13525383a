/*
 * Paints hover and selection highlights on DataGrid rows by setting brushes directly on each row
 * and its cells. The owner forwards preview-mouse-move and mouse-leave events. The class remembers
 * the last hovered row so it can restore that row's color when the pointer moves on. Rows that are
 * selected are never reset, so they keep the highlight color.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace EvmeRen.Helpers
{
    public class HistoryRowHoverBehavior
    {
        private readonly DataGrid _grid;
        /// <summary>
        /// The row last painted with the hover color, or null when the pointer was last outside any
        /// row.
        /// </summary>
        private DataGridRow _lastHoveredRow;

        public HistoryRowHoverBehavior(DataGrid grid)
        {
            _grid = grid;
        }

        public void OnPreviewMouseMove(MouseEventArgs e)
        {
            var hit = VisualTreeHelper.HitTest(_grid, e.GetPosition(_grid));
            // With no hit, the method returns without changes, so the previous highlight stays.
            if (hit == null) return;
            var row = FindVisualParent<DataGridRow>(hit.VisualHit);
            // Moving within the same row does nothing, which avoids allocating a new brush on
            // every mouse move.
            if (row == _lastHoveredRow) return;
            if (_lastHoveredRow != null && !_lastHoveredRow.IsSelected)
                SetRowCellBackgrounds(_lastHoveredRow, Color.FromRgb(13, 13, 13)); // BgTertiary

            if (row != null)
                SetRowCellBackgrounds(row, Color.FromRgb(17, 17, 17)); // BgElevated

            // This can be null when the pointer is over a header or empty space, so entering any
            // row afterwards repaints it.
            _lastHoveredRow = row;
        }

        public void OnMouseLeave()
        {
            // If the last hovered row is selected, it keeps its color and stays remembered.
            if (_lastHoveredRow != null && !_lastHoveredRow.IsSelected)
            {
                SetRowCellBackgrounds(_lastHoveredRow, Color.FromRgb(13, 13, 13));
                _lastHoveredRow = null;
            }
        }

        public void SetSelectedRowBackground(object dataItem, bool isSelected)
        {
            // If the grid has no row container for the item, nothing is painted.
            var row = _grid.ItemContainerGenerator.ContainerFromItem(dataItem) as DataGridRow;
            if (row == null) return;
            var color = isSelected
                ? Color.FromRgb(17, 17, 17)    // BgElevated for selected
                : Color.FromRgb(13, 13, 13);   // BgTertiary for others

            SetRowCellBackgrounds(row, color);
        }

        public static void SetRowCellBackgrounds(DataGridRow row, Color color)
        {
            // One brush is shared by the row and every cell found under it, so the cells show the
            // same color as the row.
            var brush = new SolidColorBrush(color);
            row.Background = brush;
            foreach (var cell in FindVisualChildren<DataGridCell>(row))
                cell.Background = brush;
        }

        /// <summary>
        /// The search starts at the parent, so the hit element itself is never returned even if it
        /// is a T; the nearest matching ancestor wins.
        /// </summary>
        private static T FindVisualParent<T>(DependencyObject child) where T : DependencyObject
        {
            var parent = VisualTreeHelper.GetParent(child);
            while (parent != null)
            {
                if (parent is T t) return t;
                parent = VisualTreeHelper.GetParent(parent);
            }
            return null;
        }

        /// <summary>
        /// A depth-first recursive walk that also keeps searching inside each match, so nested T
        /// elements are yielded too.
        /// </summary>
        private static IEnumerable<T> FindVisualChildren<T>(DependencyObject parent) where T : DependencyObject
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T t) yield return t;
                foreach (var grandchild in FindVisualChildren<T>(child))
                    yield return grandchild;
            }
        }
    }
}
