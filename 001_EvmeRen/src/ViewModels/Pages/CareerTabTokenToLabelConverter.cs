/*
 * Turns a profile sub-tab state key into a localized label for WPF bindings, in one direction
 * only. Convert looks the key up in a fixed table of resource keys and reads the label from the
 * shared LocalizationManager. Keys that are not in the table come back unchanged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Data;
using EvmeRen.Helpers.Localization;

namespace EvmeRen.ViewModels.Pages
{
    /// <summary>
    /// Sous-onglets du profil : clé d'état invariante → libellé localisé.
    /// Une clé inconnue est affichée telle quelle.
    /// </summary>
    public sealed class CareerTabTokenToLabelConverter : IValueConverter
    {
        public static readonly CareerTabTokenToLabelConverter Instance = new CareerTabTokenToLabelConverter();

        /// <summary>
        /// Matching ignores case, so "stats" and "STATS" both find the Stats resource.
        /// </summary>
        private static readonly Dictionary<string, string> Keys =
            new(StringComparer.OrdinalIgnoreCase)
            {
                ["Overview"] = "CareerProfilePage_TabOverview",
                ["Platforms"] = "CareerProfilePage_TabPlatforms",
                ["Achievements"] = "CareerProfilePage_TabAchievements",
                ["Challenges"] = "CareerProfilePage_TabChallenges",
                ["Stats"] = "CareerProfilePage_TabStats",
                ["BacklogStats"] = "CareerProfilePage_TabBacklogStats",
                ["Milestones"] = "CareerProfilePage_TabMilestones",
                ["Rankings"] = "CareerProfilePage_TabRankings",
                ["Activity"] = "CareerProfilePage_TabActivity",
                ["Settings"] = "CareerProfilePage_TabSettings",

                // Ancienne clé : même libellé que « Rankings ».
                ["Leaderboards"] = "CareerProfilePage_TabRankings"
            };

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A null value becomes the empty string, which has no entry, so the label shown is
            // empty.
            string key = value?.ToString() ?? string.Empty;
            return Keys.TryGetValue(key, out var resKey)
                ? LocalizationManager.Instance[resKey]
                : key;
        }

        /// <summary>
        /// UnsetValue tells the binding not to write anything back to the source.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => System.Windows.DependencyProperty.UnsetValue;
    }
}
