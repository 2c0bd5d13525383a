using System;
using System.Globalization;
using System.Windows.Data;

namespace EvmeRen.ViewModels.Pages
{
    /// <summary>
    /// Affiche une heure « du jour » exposée en <b>minute d'UTC du jour</b>
    /// ([0, 1440)), convertie dans le fuseau local.
    ///
    /// La conversion utilise la date UTC du jour (sans tenir compte d'un basculement
    /// d'horaire d'été le jour précis) : l'écart ne dépasse pas une heure.
    /// </summary>
    public sealed class MinuteOfDayToLocalTimeConverter : IValueConverter
    {
        public static readonly MinuteOfDayToLocalTimeConverter Instance = new MinuteOfDayToLocalTimeConverter();

        /// <summary>Format « h:mm tt » dans la culture courante ; chaîne vide si aucune valeur.</summary>
        public static string Format(int? minuteUtc)
        {
            if (!minuteUtc.HasValue) return string.Empty;
            // Wraps any integer into [0, 1440), including negatives: -60 gives 1380 and 1500 gives
            // 60.
            int minute = ((minuteUtc.Value % 1440) + 1440) % 1440;
            // Today's UTC date anchors the minute so the local offset in force today applies.
            var todayUtc = DateTime.UtcNow.Date;
            var utc = DateTime.SpecifyKind(todayUtc.AddMinutes(minute), DateTimeKind.Utc);
            // Worked number: minute 90 is 01:30 UTC; at UTC+2 it shows as "3:30 AM" in an English
            // culture.
            return utc.ToLocalTime().ToString("h:mm tt", CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Boxed long values are accepted too; a long cast to int? keeps only its low 32 bits
        /// before wrapping. Any other type shows as empty.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
            value switch
            {
                int i => Format(i),
                long l => Format((int?)l),
                _ => string.Empty
            };

        // Conversion à sens unique.
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            System.Windows.DependencyProperty.UnsetValue;
    }
}
