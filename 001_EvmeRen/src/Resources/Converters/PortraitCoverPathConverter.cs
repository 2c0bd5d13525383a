using System;
using System.Globalization;
using System.Windows.Data;
using EvmeRen.Helpers.Pulse;
using EvmeRen.Models.Pulse;

namespace EvmeRen.Resources.Converters
{
    /// <summary>
    /// Resolves the portrait cover image path for a Pulse search result.
    /// Any other value yields an empty string.
    /// </summary>
    public sealed class PortraitCoverPathConverter : IValueConverter
    {
        /// <summary>
        /// Only a PulseSearchResult is resolved. Null or any other type yields an empty string
        /// rather than null.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is PulseSearchResult result)
                return PulseCoverArtResolver.ResolvePortrait(result);
            return string.Empty;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => Binding.DoNothing;
    }
}
