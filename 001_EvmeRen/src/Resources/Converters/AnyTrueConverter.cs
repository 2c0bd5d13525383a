/*
 * Combines several bound values into one boolean for a multi-binding, true when at least one value
 * is a boxed true. Reverse conversion only reports every source as unset.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace EvmeRen.Resources.Converters;

public class AnyTrueConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        if (values == null) return false;
        foreach (var t in values)
        {
            // Nulls, non-bool entries and false all count as not true, so an empty array gives
            // false.
            if (t is bool b && b)
                return true;
        }
        return false;
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
    {
        var result = new object[targetTypes != null ? targetTypes.Length : 0];
        for (var i = 0; i < result.Length; i++)
            result[i] = DependencyProperty.UnsetValue;
        return result;
    }
}
