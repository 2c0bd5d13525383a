using System.Windows;
using System.Windows.Media;

namespace EvmeRen.Helpers
{
    /// <summary>Lookups in the visual tree by element name, and an on-screen test for anchors.</summary>
    public static class VisualTreeFinder
    {
        /// <summary>The first descendant with this x:Name, depth first, or null.</summary>
        public static FrameworkElement? FindDescendantByName(DependencyObject? root, string name)
            => Find(root, name, visibleOnly: false);

        /// <summary>Like <see cref="FindDescendantByName"/>, but only an element that is on screen counts.</summary>
        public static FrameworkElement? FindVisibleDescendantByName(DependencyObject? root, string name)
            => Find(root, name, visibleOnly: true);

        private static FrameworkElement? Find(DependencyObject? root, string name, bool visibleOnly)
        {
            if (root == null || string.IsNullOrEmpty(name)) return null;
            int count = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(root, i);
                if (child is FrameworkElement fe && fe.Name == name && (!visibleOnly || IsOnScreen(fe))) return fe;
                var nested = Find(child, name, visibleOnly);
                if (nested != null) return nested;
            }
            return null;
        }

        /// <summary>
        /// True when the element is loaded, visible through all its ancestors, has a size and
        /// overlaps its window's client area.
        /// </summary>
        public static bool IsOnScreen(FrameworkElement? element)
        {
            try
            {
                if (element == null || !element.IsLoaded || !element.IsVisible) return false;
                if (element.ActualWidth <= 0 || element.ActualHeight <= 0) return false;
                var window = Window.GetWindow(element);
                if (window == null || window.WindowState == WindowState.Minimized) return false;
                var bounds = element.TransformToAncestor(window)
                    .TransformBounds(new Rect(0, 0, element.ActualWidth, element.ActualHeight));
                return bounds.IntersectsWith(new Rect(0, 0, window.ActualWidth, window.ActualHeight));
            }
            catch { return false; }
        }
    }
}
