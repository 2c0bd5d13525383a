/*
 * WPF value converter that shows an element only when the bound current-page name appears in a
 * comma-separated parameter list, and collapses it otherwise. It is the inverse of
 * PageExclusionToVisibilityConverter.
 */
using System;
using System.Collections.Concurrent;
using System.Windows.Data;
using System.Windows;
using System.Globalization;

namespace EvmeRen.Helpers
{
    public class PageVisibilityConverter : IValueConverter
    {
        /// <summary>
        /// Keyed by the raw parameter string, so each list is split and trimmed once and then
        /// reused by every instance, safely across threads.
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
                    // Example: value "library" with parameter "Library, Stats" matches "Library"
                    // ignoring case and returns Visible; value "Home" returns Collapsed.
                    if (string.Equals(currentPage, page, StringComparison.OrdinalIgnoreCase))
                    {
                        return Visibility.Visible;
                    }
                }
                return Visibility.Collapsed;
            }
            // A missing or non-string value or parameter hides the element.
            return Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Binding.DoNothing;
        }
    }
}
