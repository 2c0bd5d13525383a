using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace EvmeRen.Resources.Converters
{
    /// <summary>
    /// Returns the first non-blank string of the first two bindings, so the
    /// metadata spine renders either the primary system label or the
    /// secondary sub-label without the XAML having to know which one's
    /// populated.
    ///
    /// A parameter of <c>"Visibility"</c> flips the result to a
    /// <c>Visibility</c> enum, so an element that should be hidden when
    /// neither input has text can take this converter directly.
    /// </summary>
    public sealed class PulseSystemOrSubLabelConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // Non-string and null inputs count as empty. A null values array is not guarded.
            var primary = values.Length > 0 ? values[0] as string ?? string.Empty : string.Empty;
            var secondary = values.Length > 1 ? values[1] as string ?? string.Empty : string.Empty;
            // A whitespace-only primary is skipped. A whitespace-only secondary is still returned
            // as is, though.
            var resolved = !string.IsNullOrWhiteSpace(primary) ? primary : secondary;

            var requestVisibility = string.Equals(
                parameter as string,
                "Visibility",
                StringComparison.OrdinalIgnoreCase);

            // The check is on length, not blankness. A whitespace-only secondary therefore reports
            // Visible.
            if (requestVisibility)
                return resolved.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

            return resolved;
        }

        public object[] ConvertBack(
            object value,
            Type[] targetTypes,
            object parameter,
            CultureInfo culture)
            => throw new NotSupportedException();
    }
}
