using System.Windows;
using System.Windows.Media;

namespace EvmeRen.Views.Retro
{
    public partial class RetroPage
    {
        /// <summary>Length of the crossfade between the two fanart layers.</summary>
        private static readonly TimeSpan FanartFade = TimeSpan.FromMilliseconds(450);

        /// <summary>The first element named <paramref name="name"/> below <paramref name="parent"/> in the visual tree.</summary>
        private static T? FindChild<T>(DependencyObject? parent, string name) where T : FrameworkElement
        {
            if (parent == null) return null;
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T match && match.Name == name) return match;
                if (FindChild<T>(child, name) is { } found) return found;
            }
            return null;
        }

        /// <summary>
        /// The object registered as <paramref name="name"/> in the name scope of <paramref name="root"/>
        /// or of an element below it (a template's named transform, for instance).
        /// </summary>
        private static T? FindDescendant<T>(DependencyObject? root, string name) where T : class
        {
            if (root == null) return null;
            if (root is FrameworkElement fe && fe.FindName(name) is T named) return named;
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
                if (FindDescendant<T>(VisualTreeHelper.GetChild(root, i), name) is { } found) return found;
            return null;
        }
    }
}
