using System.Windows.Controls;

namespace EvmeRen.Helpers;
// Shared ✕ "clear search" handler. Each search box is a Grid holding the TextBox plus a
// ✕ Button; ClearSibling finds the sibling TextBox, empties it, and refocuses it.
public static class SearchBoxClear
{
    public static void ClearSibling(object sender)
    {
        // Only the first TextBox in the button's parent Grid is cleared; other layouts are
        // ignored.
        if (sender is not Button b || b.Parent is not Grid parent) return;
        foreach (var child in parent.Children)
        {
            if (child is TextBox tb)
            {
                tb.Text = string.Empty;
                tb.Focus();
                return;
            }
        }
    }
}
