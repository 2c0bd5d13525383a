/*
 * Shows a banner naming the longest-held game that was installed on today's month and day in an
 * earlier year. The banner is collapsed when the collection is null or no game matches.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models;

namespace EvmeRen.Helpers
{
    public static class HistoryAnniversaryBuilder
    {
        public static void Refresh(Border banner, TextBlock text, ObservableCollection<GameData> games)
        {
            if (games is null)
            {
                banner.Visibility = Visibility.Collapsed;
                return;
            }

            var today = DateTime.Now;
            // Install dates that fail to parse drop out. Same-year matches are excluded so that
            // games installed today don't count. Ascending order makes the oldest install win when
            // several games match.
            var anniversary = games
                .Select(g => new { Game = g, Dt = DateDisplayHelper.ParseLoose(g.DateInstalled) })
                .Where(x => x.Dt.HasValue
                         && x.Dt.Value.Month == today.Month
                         && x.Dt.Value.Day == today.Day
                         && x.Dt.Value.Year != today.Year)
                .OrderBy(x => x.Dt!.Value)
                .FirstOrDefault();

            if (anniversary is null)
            {
                banner.Visibility = Visibility.Collapsed;
                return;
            }

            var date = anniversary.Dt!.Value;
            // Month and day already match, so this is a whole number of years. An install three
            // years back gives 3 and the plural label, and exactly one year gives the singular.
            var years = today.Year - date.Year;
            var suffix = years == 1 ? LocalizationManager.Tr("YEAR") : LocalizationManager.Tr("YEARS");

            text.Text = "🎮  " + string.Format(
                LocalizationManager.Tr("{0} {1} AGO TODAY — You installed {2}"),
                years,
                suffix,
                anniversary.Game.Name);

            banner.Visibility = Visibility.Visible;
        }
    }
}
