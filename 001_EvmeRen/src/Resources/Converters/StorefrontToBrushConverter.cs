/*
 * WPF binding converter that turns a storefront enum value into a background brush. One static
 * brush per storefront is shared by all bindings, and converting back is not supported.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using EvmeRen.Models;

namespace EvmeRen.Resources.Converters
{
    using StorefrontEnum = EvmeRen.Models.GameStorefront;

    public class StorefrontToBrushConverter : IValueConverter
    {
        // Precomputed brushes — allocated once per app lifetime instead of on every binding evaluation
        private static readonly SolidColorBrush SteamBrush   = new(Color.FromRgb(27,  40,  56));
        private static readonly SolidColorBrush EpicBrush    = new(Color.FromRgb(49,  49,  49));
        private static readonly SolidColorBrush GogBrush     = new(Color.FromRgb(134, 50,  138));
        private static readonly SolidColorBrush DefaultBrush = new(Color.FromRgb(42,  42,  42));

        /// <summary>
        /// Freezing makes the shared brushes immutable, which WPF requires before a Freezable can
        /// be used from threads other than the one that created it. The static constructor runs
        /// once, before the class is first used.
        /// </summary>
        static StorefrontToBrushConverter()
        {
            // Freeze for cross-thread safety and reduced overhead
            SteamBrush.Freeze();
            EpicBrush.Freeze();
            GogBrush.Freeze();
            DefaultBrush.Freeze();
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Matches on the boxed value: null, any other storefront, or a non-enum value all get
            // the dark gray default.
            return value switch
            {
                StorefrontEnum.Steam => SteamBrush,
                StorefrontEnum.Epic  => EpicBrush,
                StorefrontEnum.Gog   => GogBrush,
                _                   => DefaultBrush
            };
        }

        /// <summary>
        /// Binding.DoNothing tells WPF to leave the source unchanged, so a two-way binding never
        /// writes a brush back.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => Binding.DoNothing;
    }
}
