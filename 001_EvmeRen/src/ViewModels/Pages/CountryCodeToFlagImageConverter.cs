using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace EvmeRen.ViewModels.Pages
{
    /// <summary>
    /// Affiche le drapeau d'un pays depuis un code ISO 3166-1 alpha-2.
    ///
    /// Les drapeaux sont des PNG embarqués (pack://application:,,,/img/flags/{code}.png).
    /// Les codes absents du jeu embarqué ne donnent pas d'image (null).
    /// </summary>
    public sealed class CountryCodeToFlagImageConverter : IValueConverter
    {
        public static readonly CountryCodeToFlagImageConverter Instance = new CountryCodeToFlagImageConverter();

        // Codes ISO 2 lettres pour lesquels un PNG est embarqué dans img/flags.
        private static readonly HashSet<string> Bundled = new(StringComparer.OrdinalIgnoreCase)
        {
            "bd", "bg", "br", "cn", "cz", "de", "dk", "es", "fi", "fr", "gb", "gr", "hu", "id", "il",
            "in", "ir", "it", "jp", "kr", "mx", "my", "nl", "no", "ph", "pk", "pl", "pt", "ro", "ru",
            "sa", "se", "th", "tr", "tw", "ua", "us", "vn"
        };

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Uses ToString so non-string values still get a chance; anything that is not exactly
            // two characters yields no flag.
            string code = value?.ToString();
            if (string.IsNullOrWhiteSpace(code) || code.Length != 2) return null;   // code invalide : pas d'image
            // Lowercased because the URI path names the resource file, while the set lookup
            // already ignores case.
            code = code.ToLowerInvariant();
            // Checking the bundled list first avoids building a pack URI for a resource that does
            // not exist.
            if (!Bundled.Contains(code)) return null;                               // drapeau non embarqué

            try
            {
                // A new BitmapImage is created on each call; nothing is cached here.
                return new BitmapImage(new Uri(
                    $"pack://application:,,,/img/flags/{code}.png", UriKind.Absolute));
            }
            catch
            {
                // Pack non résolu (ex. environnement de test) : pas de drapeau.
                return null;
            }
        }

        /// <summary>
        /// Flags cannot be turned back into codes, so the source is left unchanged.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            System.Windows.DependencyProperty.UnsetValue;
    }
}
