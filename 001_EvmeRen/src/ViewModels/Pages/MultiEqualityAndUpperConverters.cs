/*
 * Two one-way WPF converters, each exposed as a shared static Instance. The multi-value converter
 * reports whether its first two bound values are equal, and the single-value converter upper-cases
 * the bound value's text. Neither converter writes anything back to the source.
 */
using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Data;
using EvmeRen.Helpers;
using static EvmeRen.App;

namespace EvmeRen.ViewModels.Pages
{
    /// <summary>Multi-value equality converter — true when the two values are equal (current selection == option).</summary>
    public sealed class MultiEqualityToBoolConverter : IMultiValueConverter
    {
        public static readonly MultiEqualityToBoolConverter Instance = new();
        /// <summary>
        /// Fewer than two values gives false. A null first value also gives false, even when the
        /// second value is null too.
        /// </summary>
        public object Convert(object[] values, Type targetType, object? parameter, CultureInfo culture)
            => values != null && values.Length >= 2 && values[0] != null && Equals(values[0], values[1]);
        /// <summary>
        /// Returning an empty array means nothing is pushed back to the bound sources.
        /// </summary>
        public object[] ConvertBack(object value, Type[] targetTypes, object? parameter, CultureInfo culture) => Array.Empty<object>();
    }

    /// <summary>Upper-cases the bound value's text; null becomes an empty string.</summary>
    public sealed class UpperConverter : IValueConverter
    {
        public static readonly UpperConverter Instance = new();
        /// <summary>
        /// Upper-casing uses the invariant culture regardless of the culture argument.
        /// </summary>
        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
            => value?.ToString()?.ToUpperInvariant() ?? string.Empty;
        public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture)
            => DependencyProperty.UnsetValue;
    }
}
