using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace EvmeRen.Helpers;

/// <summary>
/// One app-wide Preview handler that plays the list-selection sound for every clicked
/// ListBoxItem / DataGridRow, except when the click lands on an inner control that does
/// not mean "row activation".
/// </summary>
public static class GlobalRowClickSound
{
    // Class handlers fire only for an actual row, never for clicks on scrollbars,
    // column separators or empty space beside the rows.
    public static void Initialize()
    {
        if (_initialized) return;
        _initialized = true;
        // handledEventsToo keeps the sound working when a row's own handler marks the press
        // handled.
        EventManager.RegisterClassHandler(typeof(ListBoxItem), UIElement.PreviewMouseLeftButtonDownEvent,
            new MouseButtonEventHandler(OnRowDown), handledEventsToo: true);
        EventManager.RegisterClassHandler(typeof(DataGridRow), UIElement.PreviewMouseLeftButtonDownEvent,
            new MouseButtonEventHandler(OnRowDown), handledEventsToo: true);
    }

    private static void OnRowDown(object sender, MouseButtonEventArgs e)
    {
        try
        {
            // ComboBoxItem derives from ListBoxItem; combo boxes play their own sound.
            if (sender is ComboBoxItem) return;

            // Nested rows raise this once each for the same click; play only once.
            if (e.Timestamp == _lastTimestamp) return;
            // Timestamps come from the same input event, so equal values mean the same click
            // reaching an outer row.
            _lastTimestamp = e.Timestamp;

            if (ClickedInteractiveChild(e.OriginalSource as DependencyObject, sender as DependencyObject))
                return;

            Sfx.ListSelection();
        }
        catch { }
    }

    // A click inside one of these controls is NOT a row activation — e.g. a combobox,
    // a text box, a slider drag or a menu item.
    private static bool ClickedInteractiveChild(DependencyObject? origin, DependencyObject? row)
    {
        // The walk stops at the row, so controls above the row never block the sound.
        for (var node = origin; node != null && !ReferenceEquals(node, row); node = GetParent(node))
        {
            if (node is ButtonBase or ComboBox or TextBoxBase or Slider or Thumb or System.Windows.Controls.Primitives.ScrollBar
                or MenuItem)
                return true;
        }
        return false;
    }

    // VisualTreeHelper.GetParent requires a Visual/Visual3D; other elements (e.g. text
    // content elements) are walked through the logical tree.
    private static DependencyObject? GetParent(DependencyObject node)
    {
        DependencyObject? parent = null;
        if (node is System.Windows.Media.Visual || node is System.Windows.Media.Media3D.Visual3D)
            parent = System.Windows.Media.VisualTreeHelper.GetParent(node);
        // Falls back to the logical tree when the node is not a visual or has no visual parent.
        return parent ?? System.Windows.LogicalTreeHelper.GetParent(node);
    }

    private static int _lastTimestamp = -1;

    private static bool _initialized;
}
