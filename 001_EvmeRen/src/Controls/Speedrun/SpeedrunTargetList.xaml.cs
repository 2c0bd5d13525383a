using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using EvmeRen.ViewModels.Speedrun;

namespace EvmeRen.Controls.Speedrun;

/// <summary>Project's list: a second click on the body of the row that is
/// already selected clears the selection. Clicks on a row's button are left
/// to the button, and clicking an unselected row selects it as usual.</summary>
public partial class SpeedrunTargetList : UserControl
{
    public SpeedrunTargetList()
    {
        InitializeComponent();
    }

    private void TargetItem_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Only a press on the row that is already selected is intercepted; an unselected row falls
        // through so the ListBox selects it as usual.
        if (sender is not ListBoxItem item || !item.IsSelected) return;

        // Don't intercept clicks on a row's button: the button owns the
        // press+release cycle.
        var src = e.OriginalSource as DependencyObject;
        if (src != null && FindAncestorButton(src) != null) return;

        // This row is already the selected one: a click on its body is the
        // "leave edit mode" gesture and deselects it.
        if (DataContext is SpeedrunPageViewModel vm)
        {
            vm.SelectedTargetRow = null;
            // Marking the press handled keeps the ListBox from reselecting the row on the same
            // click.
            e.Handled = true;
        }
    }

    private static System.Windows.Controls.Button? FindAncestorButton(DependencyObject? start)
    {
        // Walk up the visual tree looking for a Button. Stop at the
        // ListBoxItem so we don't pick up a button outside the row.
        DependencyObject? cur = start;
        // Stopping at the ListBoxItem limits the search to this row, so a Button that hosts the
        // whole list never counts.
        while (cur != null && cur is not ListBoxItem)
        {
            if (cur is System.Windows.Controls.Button btn) return btn;
            // The visual tree is used because OriginalSource can be a template part such as a
            // border or text run inside the button.
            cur = VisualTreeHelper.GetParent(cur);
        }
        return null;
    }
}
