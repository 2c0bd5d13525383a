using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace EvmeRen.Resources.Converters
{
    /// <summary>
    /// Converter that supplies a neutral placeholder background brush,
    /// so the card always has a plate behind any image that fails
    /// to download. The actual cover image is overlaid via a separate
    /// <c>Image</c> control.
    /// </summary>
    public sealed class PulseArtBrushConverter : IValueConverter
    {
        // Neutral shared plate used under any cover that fails to load.
        private const string NeutralPlateKey = "Brush_131313";

        /// <summary>
        /// The bound value is ignored, so every card gets the same plate. The themed resource is
        /// preferred. If it is missing, is not a Brush, or the lookup throws, a fresh unfrozen
        /// brush of the same 0x13 grey is built on every call.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            try
            {
                if (Application.Current is { } app)
                    if (app.TryFindResource(NeutralPlateKey) is Brush neutral)
                        return neutral;
            }
            catch
            {
            }

            return new SolidColorBrush(Color.FromRgb(0x13, 0x13, 0x13));
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => Binding.DoNothing;
    }
}
