/*
 * WPF value converter that hides an element when the bound current-page name appears in a
 * comma-separated list passed as the converter parameter. In every other case it returns Visible.
 */
using System;
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Data;
using System.Globalization;

namespace EvmeRen.Helpers
{
    public class PageExclusionToVisibilityConverter : IValueConverter
    {
        /// <summary>
        /// Keyed by the raw parameter string, so each distinct list is split and trimmed once and
        /// then shared across all instances and threads.
        /// </summary>
        private static readonly ConcurrentDictionary<string, string[]> _pageListCache = new();

        private static string[] GetPages(string targetPages) =>
            _pageListCache.GetOrAdd(targetPages, key =>
            {
                var pages = key.Split(',');
                for (var i = 0; i < pages.Length; i++) pages[i] = pages[i].Trim();
                return pages;
            });

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is string currentPage && parameter is string targetPages)
            {
                var pages = GetPages(targetPages);
                foreach (var page in pages)
                {
                    // Example: value "Settings" with parameter "Home, settings" is trimmed to
                    // "settings", matches ignoring case, and returns Collapsed.
                    if (string.Equals(currentPage, page, StringComparison.OrdinalIgnoreCase))
                        return Visibility.Collapsed;
                }
                return Visibility.Visible;
            }
            // A non-string value or parameter leaves the element Visible, which is the opposite
            // default to PageVisibilityConverter.
            return Visibility.Visible;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
    }
}
