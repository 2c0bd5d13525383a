using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using EvmeRen.ViewModels.Speedrun;

namespace EvmeRen.Controls.Speedrun
{
    /// <summary>
    /// Shared splits-definition editor: the segment list and its templated rows, bound to
    /// <see cref="SpeedrunSplitsEditorViewModel"/>'s shared <c>Splits</c> collection. Supports
    /// drag-reorder via the leading grip handle only - dragging a row's body (its TextBoxes) must
    /// stay free for normal editing.
    /// </summary>
    public partial class SpeedrunSplitsTab : UserControl
    {
        public SpeedrunSplitsTab()
        {
            InitializeComponent();
        }

        // Row reordering: a drag started on a row's grip handle (the leading TextBlock), dropped
        // anywhere over the list, moves the row to whichever row the cursor is over
        // (OriginalSource's nearest ancestor with a row DataContext), or to the end when there is
        // none - more forgiving than dropping precisely between two rows.

        private Point _dragStart;
        /// <summary>
        /// Armed by a press on the grip. Cleared after a drop, or when a drop cannot be applied.
        /// </summary>
        private SpeedrunSplitEditViewModel? _dragRow;

        private void SplitGrip_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Uses a null reference element, so this is window-relative and matches the
            // coordinates read in the move handler.
            _dragStart = e.GetPosition(null);
            _dragRow = (sender as FrameworkElement)?.DataContext as SpeedrunSplitEditViewModel;
        }

        private void SplitGrip_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed || _dragRow == null) return;
            Point pos = e.GetPosition(null);
            // A drag starts only once the cursor passes the system drag threshold on either axis,
            // so an ordinary click on the grip does not start one.
            if (Math.Abs(pos.X - _dragStart.X) < SystemParameters.MinimumHorizontalDragDistance
                && Math.Abs(pos.Y - _dragStart.Y) < SystemParameters.MinimumVerticalDragDistance) return;
            // DoDragDrop blocks until the drop or cancel completes. The dragged row itself is the
            // payload that the Drop handler reads back.
            try { DragDrop.DoDragDrop((DependencyObject)sender, _dragRow, DragDropEffects.Move); }
            catch { /* drag aborted/cancelled - nothing to clean up beyond the mouse state */ }
        }

        private void SplitsList_DragOver(object sender, DragEventArgs e)
        {
            // Only split rows are accepted. Any other dragged data shows the no-drop cursor.
            e.Effects = e.Data.GetDataPresent(typeof(SpeedrunSplitEditViewModel)) ? DragDropEffects.Move : DragDropEffects.None;
            e.Handled = true;
        }

        private void SplitsList_Drop(object sender, DragEventArgs e)
        {
            if (DataContext is not SpeedrunSplitsEditorViewModel vm) { _dragRow = null; return; }
            if (e.Data.GetData(typeof(SpeedrunSplitEditViewModel)) is not SpeedrunSplitEditViewModel dragged) { _dragRow = null; return; }
            var targetRow = FindRowDataContext(e.OriginalSource as DependencyObject);
            // Dropping where no row is found moves the split to the last index. With an empty list
            // this gives -1, which is passed on as it stands.
            int target = targetRow != null ? vm.Splits.IndexOf(targetRow) : vm.Splits.Count - 1;
            vm.MoveSplitTo(dragged, target);
            _dragRow = null;
        }

        private static SpeedrunSplitEditViewModel? FindRowDataContext(DependencyObject? d)
        {
            while (d != null)
            {
                // Walks up from the element hit by the drop, such as a TextBox inside a row, to
                // the first ancestor whose DataContext is a row.
                if (d is FrameworkElement fe && fe.DataContext is SpeedrunSplitEditViewModel row) return row;
                d = VisualTreeHelper.GetParent(d);
            }
            return null;
        }
    }
}
