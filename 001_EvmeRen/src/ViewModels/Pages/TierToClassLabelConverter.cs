using System;
using System.Globalization;
using System.Windows.Data;
using EvmeRen.Helpers.Localization;

namespace EvmeRen.ViewModels.Pages
{
    /// <summary>
    /// Affiche le nom de classe (Normal / Hard / Confidential / Legendary) depuis le
    /// tiercode de l'achievement, localisé. La valeur brute (gold/silver/dark…) reste
    /// en donnée ; seul le visible passe par la langue.
    /// </summary>
    public sealed class TierToClassLabelConverter : IValueConverter
    {
        public static readonly TierToClassLabelConverter Instance = new TierToClassLabelConverter();

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A non-string or null value is treated as "normal". Matching below is case-sensitive,
            // so "Gold" falls through to the normal class.
            string tier = value as string ?? "normal";
            // Both "dark" and "darklocked" share the confidential class; any other unlisted tier
            // code shows as normal.
            string key = tier switch
            {
                "dark" or "darklocked" => "AchClass_Confidential",
                "gold" => "AchClass_Legendary",
                "silver" => "AchClass_Hard",
                _ => "AchClass_Normal"
            };
            // The label is fetched at conversion time, so it reflects whatever language is active
            // then.
            return LocalizationManager.Instance[key];
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => System.Windows.DependencyProperty.UnsetValue;
    }
}
