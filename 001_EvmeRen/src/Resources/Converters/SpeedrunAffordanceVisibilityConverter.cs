using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace EvmeRen.Resources.Converters
{
    /// <summary>
    /// Shows Speedrun affordances only while the mouse is over the host and a
    /// community URL is actually available. This keeps the backdrop
    /// illustration clean at rest and guarantees any visible button lands on
    /// a real community destination.
    ///
    /// Bindings, in order: IsMouseOver, HasCommunityUrl (bool),
    /// optional extra flag (bool or string).
    /// </summary>
    public sealed class SpeedrunAffordanceVisibilityConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // Hover and URL must both be real true bools. A missing, null or non-bool input hides
            // the control.
            var hovered = values is { Length: > 0 } && values[0] is bool bHover && bHover;
            var hasUrl = values is { Length: > 1 } && values[1] is bool bUrl && bUrl;

            // Third binding is optional; absent = treat as true so these controls
            // can be safely consumed without passing the flag.
            var extra = true;
            if (values is { Length: > 2 })
            {
                // The third flag only counts when bound. Null or blank text hides the control, and
                // any non-bool, non-string value counts as true.
                extra = values[2] switch
                {
                    bool a => a,
                    string s => !string.IsNullOrWhiteSpace(s),
                    null => false,
                    _ => true
                };
            }

            return hovered && hasUrl && extra
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
