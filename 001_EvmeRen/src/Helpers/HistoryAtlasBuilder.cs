/*
 * Fills two atlas panels, one for countries and one for decades, from data that GamingAtlasService
 * computes asynchronously. Refresh starts both queries at once, and each continuation hands its
 * result to the UI dispatcher. There, PopulateCountries or PopulateEras clears and rebuilds its
 * list and its summary text. The two panels update independently and in no fixed order, and a
 * failed query leaves its panel as it was.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models;
using EvmeRen.Services.Core;
using EvmeRen.Services.Platform;

namespace EvmeRen.Helpers
{
    public static class HistoryAtlasBuilder
    {
        public static void Refresh(
            System.Windows.Threading.Dispatcher dispatcher,
            StackPanel countriesList,
            StackPanel erasList,
            TextBlock countryCount,
            TextBlock topCountry,
            TextBlock goldenEra,
            List<GameData> allGames)
        {
            // The catch only covers exceptions thrown while starting the queries. Faults inside
            // the tasks are handled by the continuations below.
            try
            {
                var atlasService = new GamingAtlasService();

                var regionsTask = atlasService.GetRegionDataAsync(allGames);
                regionsTask.ContinueWith(t =>
                {
                    // A faulted query is dropped silently, so the rows already on screen stay in
                    // place.
                    if (t.IsFaulted) return;
                    var regions = t.Result;
                    // Continuations may run off the UI thread, so control updates go through the
                    // dispatcher. Invoke blocks the continuation until the panel has been rebuilt.
                    dispatcher.Invoke(() => PopulateCountries(countriesList, countryCount, topCountry, regions));
                });

                var erasTask = atlasService.GetEraDataAsync(allGames);
                erasTask.ContinueWith(t =>
                {
                    if (t.IsFaulted) return;
                    var eras = t.Result;
                    dispatcher.Invoke(() => PopulateEras(erasList, goldenEra, eras));
                });
            }
            catch (Exception)
            {
            }
        }

        private static void PopulateCountries(StackPanel countriesList, TextBlock countryCount, TextBlock topCountry, List<AtlasRegionData> regions)
        {
            countriesList.Children.Clear();
            // Regions labelled UNKNOWN, in any casing, are left out of the country count and the
            // top-country pick. They still get rows in the list below.
            var known = regions.Where(r => !string.Equals(r.Country, "UNKNOWN", StringComparison.OrdinalIgnoreCase)).ToList();
            countryCount.Text = known.Count.ToString();
            // OrderByDescending is stable, so on a game-count tie the region listed first in the
            // service's result wins. With no known regions, a dash is shown.
            topCountry.Text = known.Count > 0
                ? LocalizationManager.Tr(known.OrderByDescending(r => r.GameCount).First().Country)
                : "—";

            // Only the 15 regions with the most games get rows. Each row is a two-column grid: the
            // star column holds the name, and the auto column sizes to fit the stats.
            foreach (var region in regions.OrderByDescending(r => r.GameCount).Take(15))
            {
                var grid = new Grid();
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                var nameBlock = new TextBlock
                {
                    Text = LocalizationManager.Tr(region.Country), FontSize = FontScaleService.Scaled(12),
                    Foreground = new SolidColorBrush(Color.FromRgb(255, 255, 255)),
                    Margin = new System.Windows.Thickness(0, 0, 0, 6)
                };
                // Hours use the N0 format, which has no decimals and uses group separators. For
                // example, 1234.6 shows as 1,235 under an English culture.
                var statsBlock = new TextBlock
                {
                    Text = string.Format(LocalizationManager.Tr("{0} games · {1}h"), region.GameCount, region.TotalPlaytimeHours.ToString("N0")),
                    FontSize = FontScaleService.Scaled(11), Foreground = new SolidColorBrush(Color.FromRgb(90, 90, 90))
                };

                Grid.SetColumn(nameBlock, 0);
                Grid.SetColumn(statsBlock, 1);
                grid.Children.Add(nameBlock);
                grid.Children.Add(statsBlock);
                countriesList.Children.Add(grid);
            }
        }

        private static void PopulateEras(StackPanel erasList, TextBlock goldenEra, List<AtlasEraData> eras)
        {
            erasList.Children.Clear();
            // The golden era is the decade with the most games. On a tie, the decade listed first
            // wins.
            goldenEra.Text = eras.Count > 0
                ? eras.OrderByDescending(e => e.GameCount).First().Decade
                : "—";

            // Rows are ordered by the Decade text in descending order, which is a string
            // comparison rather than a numeric one.
            foreach (var era in eras.OrderByDescending(e => e.Decade))
            {
                var grid = new Grid();
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                var decadeBlock = new TextBlock
                {
                    Text = era.Decade, FontSize = FontScaleService.Scaled(12),
                    Foreground = new SolidColorBrush(Color.FromRgb(255, 255, 255)),
                    Margin = new System.Windows.Thickness(0, 0, 0, 6)
                };
                var statsBlock = new TextBlock
                {
                    Text = string.Format(LocalizationManager.Tr("{0} games · {1}"), era.GameCount, era.TopGenre),
                    FontSize = FontScaleService.Scaled(11), Foreground = new SolidColorBrush(Color.FromRgb(90, 90, 90))
                };

                Grid.SetColumn(decadeBlock, 0);
                Grid.SetColumn(statsBlock, 1);
                grid.Children.Add(decadeBlock);
                grid.Children.Add(statsBlock);
                erasList.Children.Add(grid);
            }
        }
    }
}
