/*
 * One-way WPF binding converter that shows a price string formatted by MoneyText. Values that are
 * not strings arrive there as null, and ConvertBack returns Binding.DoNothing so edits are never
 * written back to the source.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace EvmeRen.Helpers
{
    public class PriceStringToCurrencyConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            => MoneyText.FormatPriceString(value as string);

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => Binding.DoNothing;
    }
}
