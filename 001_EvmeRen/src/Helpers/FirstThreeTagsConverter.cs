/*
 * WPF value converter that cuts a string array of tags down to its first three at most; any other
 * value, null included, becomes an empty array.
 */
using System.Globalization;
using System.Windows.Data;

namespace EvmeRen.Helpers
{
    public sealed class FirstThreeTagsConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is string[] tags)
                return tags.Take(3).ToArray();
            return Array.Empty<string>();
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
    }
}
