/*
 * Keyboard handler for lists whose items implement IBulkSelectable. Ctrl+A marks every item, Space
 * toggles the focused row, and Shift+Up/Down marks the rows from an anchor to the next row. The
 * caller keeps the anchor between calls through the ref parameter. The focused row is found by
 * walking up from the keyboard-focused element, falling back to SelectedIndex. The method returns
 * true and sets Handled only for the keys it acts on, and it does nothing while a TextBox has
 * focus, so typing is left alone.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using EvmeRen.Models;

namespace EvmeRen.Helpers.Input;

public static class BulkKeyboardController
{
    /// <summary>
    /// anchor is -1 when no range has started; Space and Ctrl+A reset it, and Shift+arrow starts it
    /// if unset.
    /// </summary>
    public static bool Handle(ItemsControl list, KeyEventArgs e, ref int anchor)
    {
        if (list == null) return false;
        if (Keyboard.FocusedElement is TextBox) return false;

        ItemCollection items = list.Items;
        int n = items.Count;
        if (n == 0) return false;

        bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;
        bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;

        if (e.Key == Key.A && ctrl)
        {
            // Items that do not implement IBulkSelectable are skipped by SetBulk.
            for (int i = 0; i < n; i++) SetBulk(items[i], true);
            anchor = n > 0 ? 0 : -1;
            e.Handled = true;
            return true;
        }

        int focused = ResolveFocusedIndex(list);

        if (e.Key == Key.Space)
        {
            // With no row resolvable, Space acts on the first row.
            if (focused < 0) focused = 0;
            object row = items[focused];
            SetBulk(row, !GetBulk(row));
            anchor = focused;
            FocusIndex(list, focused);
            e.Handled = true;
            return true;
        }

        // Only adds marks; rows outside the range are never cleared. For example, anchor 2,
        // focused 5, Down gives target 6 and marks rows 2 through 6. The target is clamped to the
        // list bounds.
        if (shift && (e.Key == Key.Up || e.Key == Key.Down))
        {
            if (focused < 0) focused = 0;
            if (anchor < 0) anchor = focused;
            int target = e.Key == Key.Down
                ? Math.Min(n - 1, focused + 1)
                : Math.Max(0, focused - 1);
            int from = Math.Min(anchor, target);
            int to = Math.Max(anchor, target);
            for (int i = from; i <= to; i++) SetBulk(items[i], true);
            FocusIndex(list, target);
            e.Handled = true;
            return true;
        }

        return false;
    }

    private static bool GetBulk(object o)
        => o is IBulkSelectable sel && sel.IsBulkSelected;

    private static void SetBulk(object o, bool value)
    {
        if (o is IBulkSelectable sel) sel.IsBulkSelected = value;
    }

    /// <summary>
    /// Returns -1 when neither focus nor selection identifies a row.
    /// </summary>
    private static int ResolveFocusedIndex(ItemsControl list)
    {
        if (Keyboard.FocusedElement is DependencyObject fe)
        {
            object ctx = AncestorItemDataContext(fe, list);
            if (ctx != null)
            {
                int idx = list.Items.IndexOf(ctx);
                if (idx >= 0) return idx;
            }
        }
        if (list is Selector selector && selector.SelectedIndex >= 0)
            return selector.SelectedIndex;
        return -1;
    }

    /// <summary>
    /// Climbs from the focused element to the first FrameworkElement whose DataContext is an item
    /// of this list. Visual parents are followed for Visual and Visual3D nodes, and logical parents
    /// for content elements, which have no visual parent.
    /// </summary>
    private static object AncestorItemDataContext(DependencyObject node, ItemsControl list)
    {
        while (node != null)
        {
            if (node is FrameworkElement fe
                && fe.DataContext != null
                && list.Items.Contains(fe.DataContext))
            {
                return fe.DataContext;
            }
            node = node is Visual || node is Visual3D
                ? VisualTreeHelper.GetParent(node)
                : LogicalTreeHelper.GetParent(node);
        }
        return null;
    }

    /// <summary>
    /// Selects the row, then focuses it so the next key press resolves to the same row. Under
    /// virtualization the container may not exist yet, so UpdateLayout forces generation and the
    /// lookup is retried. A ListBoxItem takes focus itself; otherwise the first CheckBox inside is
    /// focused, or the container.
    /// </summary>
    private static void FocusIndex(ItemsControl list, int index)
    {
        if (index < 0 || index >= list.Items.Count) return;
        if (list is Selector sel) sel.SelectedIndex = index;
        var container = list.ItemContainerGenerator.ContainerFromIndex(index) as FrameworkElement;
        if (container == null)
        {
            list.UpdateLayout();
            container = list.ItemContainerGenerator.ContainerFromIndex(index) as FrameworkElement;
        }
        if (container == null) return;
        container.BringIntoView();
        if (container is ListBoxItem lbi) { lbi.Focus(); return; }
        var cb = FindVisualChild<CheckBox>(container);
        if (cb != null) cb.Focus();
        else container.Focus();
    }

    /// <summary>
    /// Depth-first search that returns the first match in pre-order, or null.
    /// </summary>
    private static T FindVisualChild<T>(DependencyObject root) where T : DependencyObject
    {
        int count = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < count; i++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(root, i);
            if (child is T hit) return hit;
            T sub = FindVisualChild<T>(child);
            if (sub != null) return sub;
        }
        return null;
    }
}
