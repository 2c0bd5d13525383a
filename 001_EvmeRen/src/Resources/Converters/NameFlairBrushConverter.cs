/*
 * Picks the display-name brush for an account from four boolean flags, either through a
 * multi-binding or directly through ForFlags. Founder outranks Pro, Admin and Moderator, and those
 * outrank the silver default. Each brush is first looked up in application resources by key. If
 * the lookup finds nothing or throws, a frozen static fallback is returned instead.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace EvmeRen.Resources.Converters
{
    // ── Name-flair gold resolver ─────────────────────────────────
    /// <summary>
    /// Resolves the display-name brush for an account bearing any of
    /// three cosmetic perks: Pro (or Admin/Moderator), Founder, and
    /// ordinary. {Pro, IsFounder, IsAdmin, IsModerator}.
    /// </summary>
    public sealed class NameFlairBrushConverter : IMultiValueConverter
    {
        private static readonly Brush ProGoldFallback =
            Freeze(Color.FromRgb(0xD4, 0xAF, 0x37));

        private static readonly Brush FounderGoldFallback =
            Freeze(Color.FromRgb(0xF2, 0xC8, 0x4B));

        private static readonly Brush SilverFallback =
            Freeze(Color.FromRgb(0xDF, 0xE4, 0xE8));

        private static Brush Freeze(Color c)
        {
            var b = new SolidColorBrush(c);
            // Freezing makes the shared static brush unmodifiable and usable from any thread.
            b.Freeze();
            return b;
        }

        private static Brush Resolve(string key, Brush fallback)
        {
            try
            {
                // When there is no running Application, the null-conditional yields null and the
                // fallback is used.
                var res = Application.Current?.TryFindResource(key) as Brush;
                if (res != null) return res;
            }
            catch
            {
            }

            return fallback;
        }

        private static bool Flag(object[] values, int index)
        {
            // Missing, null or non-bool entries count as false, so a binding with fewer than four
            // values still works.
            return values is { Length: > 0 } && index < values.Length
                && values[index] is bool b && b;
        }

        public static Brush ForFlags(
            bool isPro, bool isFounder, bool isAdmin, bool isModerator)
        {
            // Founder is checked first, so an account that is both Founder and Pro gets the
            // founder brush.
            if (isFounder)
                return Resolve("FounderNameGold", FounderGoldFallback);
            if (isPro || isAdmin || isModerator)
                return Resolve("ProNameGold", ProGoldFallback);
            return Resolve("AdaptiveSilverBrush", SilverFallback);
        }

        public object Convert(
            object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // The binding order must be Pro, Founder, Admin, Moderator to match these indexes.
            return ForFlags(
                Flag(values, 0),
                Flag(values, 1),
                Flag(values, 2),
                Flag(values, 3));
        }

        public object[] ConvertBack(
            object value, Type[] targetTypes, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
