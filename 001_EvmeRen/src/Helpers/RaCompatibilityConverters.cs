/*
 * Three WPF value converters turn a RetroAchievements compatibility flag into a brush, a glyph and
 * a localized tooltip. Each maps a boxed bool to true or false and anything else, including null,
 * to the unknown case. All three are one-way, and ConvertBack returns Binding.DoNothing.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using EvmeRen.Helpers.Localization;

namespace EvmeRen.Helpers
{
    // The three RaIsCompatible states the data surfaces can carry:
    //   true        → "Compatible with RetroAchievements" — green ✓
    //   false       → "Not compatible with RetroAchievements" — grey ✕
    //   null        → "Unknown" — grey ?
    //
    // The converters all accept `bool` and treat anything else as unknown.

    public class RaCompatibilityToBrushConverter : IValueConverter
    {
        /// <summary>
        /// Both brushes are created and frozen once, then shared by every binding; a frozen brush
        /// is read-only and usable from any thread.
        /// </summary>
        private static readonly System.Windows.Media.SolidColorBrush Green = Freeze(Color.FromRgb(0x2E, 0xCC, 0x71));
        private static readonly System.Windows.Media.SolidColorBrush Grey = Freeze(Color.FromRgb(0x7A, 0x7A, 0x7A));

        private static System.Windows.Media.SolidColorBrush Freeze(Color c)
        {
            var b = new System.Windows.Media.SolidColorBrush(c);
            b.Freeze();
            return b;
        }

        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            bool? b = value switch { bool v => v, _ => null };
            // Only true gets green; false and unknown both return grey, so the glyph is what tells
            // those two apart.
            if (b is not true) return Grey;
            return Green;
        }
        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => Binding.DoNothing;
    }

    public class RaCompatibilityToGlyphConverter : IValueConverter
    {
        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            bool? b = value switch { bool v => v, _ => null };
            return b switch
            {
                true => "✓",
                false => "✕",
                _ => "?"
            };
        }
        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => Binding.DoNothing;
    }

    public class RaCompatibilityToTooltipConverter : IValueConverter
    {
        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            // Text is passed through LocalizationManager.Tr on each conversion rather than cached.
            bool? b = value switch { bool v => v, _ => null };
            return b switch
            {
                true => LocalizationManager.Tr("Compatible with RetroAchievements — you can earn achievements playing this ROM."),
                false => LocalizationManager.Tr("This ROM isn't compatible with earning RetroAchievements. Add a different version of this ROM that is supported."),
                _ => LocalizationManager.Tr("RetroAchievements compatibility not yet verified.")
            };
        }
        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => Binding.DoNothing;
    }
}
