/*
 * Turns a game collection into a dashboard of stacked WPF cards. Build clears the target panel,
 * calls HistoryStatsService.ComputeAnalytics once, and hands the same HistoryAnalytics result to
 * eight section builders in a fixed order. Each builder appends at most one card to the shared
 * container. MakeChromeBorder, MakeSectionHeader and MakeBar give every card the same frame, title
 * style and proportional bar. Apart from the deep-stats card, each section returns early and adds
 * nothing when its data is empty, so the number of cards depends on the data.
 */
using EvmeRen.Services.Core;
using EvmeRen.Controls.History;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models;
using EvmeRen.Services.Data;
using System.Collections.ObjectModel;

namespace EvmeRen.Helpers
{
    /// <summary>
    /// Holds no fields or state. Every call creates new elements and brushes and touches only the
    /// container it is given.
    /// </summary>
    public static class HistoryAnalyticsBuilder
    {
        /// <summary>
        /// Call this again to refresh the view. Because the container is cleared first, a second
        /// call replaces the earlier cards instead of stacking new ones under them.
        /// </summary>
        public static void Build(StackPanel container, ObservableCollection<GameData> games)
        {
            container.Children.Clear();
            // A null or empty collection leaves the container blank, and ComputeAnalytics is never
            // called. Every section below can therefore assume there is at least one game.
            if (games == null || games.Count == 0) return;
            var analytics = HistoryStatsService.ComputeAnalytics(games);
            // The order of these calls decides the top-to-bottom order of the cards. It differs
            // from the order in which the methods are declared, so reorder here to move a card.
            BuildDeepStatsSection(container, analytics);
            BuildPlatformSection(container, analytics);
            BuildGenreSection(container, analytics);
            BuildPlaytimeByGenreSection(container, analytics);
            BuildCompletionByGenreSection(container, analytics);
            BuildBestValueSection(container, analytics);
            BuildDeveloperLoyaltySection(container, analytics);
            BuildGamesByMonthSection(container, analytics);
        }

        /// <summary>
        /// Returns a new Border on each call, because a WPF element can have only one parent. The
        /// gradient runs top to bottom. The 12-unit bottom margin is the only spacing between
        /// stacked cards.
        /// </summary>
        private static Border MakeChromeBorder() => new Border
        {
            Background = new LinearGradientBrush(
                new GradientStopCollection { new GradientStop((Color)ColorConverter.ConvertFromString("#0F0F0F"), 0), new GradientStop((Color)ColorConverter.ConvertFromString("#0A0A0A"), 1) },
                new Point(0, 0), new Point(0, 1)),
            BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1E1E1E")),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(16),
            Margin = new Thickness(0, 0, 0, 12)
        };

        /// <summary>
        /// Draws a horizontal bar whose filled part takes `ratio` of the available width. For
        /// example, a ratio of 0.25 gives star widths 0.25 and 0.75, so the fill covers a quarter
        /// of the track. Callers compute the ratio, usually count divided by the section's maximum.
        /// </summary>
        private static Grid MakeBar(double ratio, double height, string fillColor)
        {
            // NaN is turned into 0 first, then the value is clamped to 0..1. For example, 1.4
            // becomes 1 and -0.2 becomes 0. This keeps both star widths finite and non-negative.
            ratio = Math.Clamp(double.IsNaN(ratio) ? 0 : ratio, 0, 1);
            var container = new Grid();
            container.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(ratio, GridUnitType.Star) });
            container.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1 - ratio, GridUnitType.Star) });
            var filled = new Border
            {
                Height = height,
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(fillColor)),
                CornerRadius = new CornerRadius(2)
            };
            Grid.SetColumn(filled, 0);
            container.Children.Add(filled);
            // The track has no column set and sits in a grid with no columns, so it always spans
            // the full width behind the fill.
            var track = new Border
            {
                Height = height,
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1A1A1A")),
                CornerRadius = new CornerRadius(2)
            };
            var row = new Grid { ClipToBounds = true };
            // The track is added before the fill grid so that it draws underneath it. Reversing
            // these two lines would hide the fill.
            row.Children.Add(track);
            row.Children.Add(container);
            return row;
        }

        /// <summary>
        /// The text goes through LocalizationManager.Tr, so callers pass the untranslated English
        /// label, not a display string. The font size goes through FontScaleService.Scaled like
        /// every other size in this file.
        /// </summary>
        private static TextBlock MakeSectionHeader(string text) => new TextBlock
        {
            Text = LocalizationManager.Tr(text),
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = FontScaleService.Scaled(11), FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#5A5A5A")),
            Margin = new Thickness(0, 0, 0, 12)
        };

        /// <summary>
        /// Builds the summary card. It has no empty check of its own and relies on Build having
        /// already returned for an empty collection.
        /// </summary>
        private static void BuildDeepStatsSection(StackPanel container, HistoryAnalytics analytics)
        {
            var border = MakeChromeBorder();
            var panel = new StackPanel();
            panel.Children.Add(MakeSectionHeader("DEEP STATS"));

            // The 3 by 4 grid holds exactly twelve cells, one for each AddStatItem call below.
            // Adding or removing a stat means changing Rows or Columns to match.
            var grid = new UniformGrid { Columns = 3, Rows = 4 };
            // An empty name is shown as an em dash so the cell never looks blank.
            AddStatItem(grid, "MOST PLAYED",
                analytics.MostPlayedGameName == string.Empty ? "—" : analytics.MostPlayedGameName);
            // The value is divided by 60 and labelled in hours, so it is treated as minutes. For
            // example, 150 becomes "2.5h". Zero or less shows a dash.
            AddStatItem(grid, "MOST PLAYED HOURS",
                analytics.MostPlayedPlaytime > 0 ? $"{analytics.MostPlayedPlaytime / 60.0:0.0}h" : "—");
            AddStatItem(grid, "FIRST GAME",
                analytics.FirstGameName == string.Empty ? "—" : analytics.FirstGameName);
            // Dates are shown exactly as the analytics produced them, with no dash fallback,
            // unlike the name cells.
            AddStatItem(grid, "FIRST INSTALLED", analytics.FirstGameDate);
            AddStatItem(grid, "MOST RECENT GAME",
                analytics.MostRecentGameName == string.Empty ? "—" : analytics.MostRecentGameName);
            AddStatItem(grid, "LAST INSTALLED", analytics.MostRecentGameDate);
            // The rating gets one decimal out of 10 and the blue accent colour. A value of 0 or
            // less is treated as "no rating" and shows a dash.
            AddStatItem(grid, "AVG RATING",
                analytics.AverageRating > 0 ? $"{analytics.AverageRating:0.0}/10" : "—", "#4A90E2");
            AddStatItem(grid, "HALL OF FAME", analytics.HallOfFameCount.ToString());
            AddStatItem(grid, "FREE TO PLAY", analytics.FreeToPlayCount.ToString());
            // Invariant culture fixes the separators whatever the user's locale. For example,
            // 1234.5 is always shown as "$1,234.50".
            AddStatItem(grid, "LIBRARY VALUE", "$" + analytics.TotalLibraryValue.ToString("N2", System.Globalization.CultureInfo.InvariantCulture));
            AddStatItem(grid, "TAGGED GAMES", analytics.TaggedGamesCount.ToString());
            // Counts the distinct keys in GamesByGenre, the same dictionary that drives the genre
            // card.
            AddStatItem(grid, "UNIQUE GENRES", analytics.GamesByGenre.Count.ToString());

            panel.Children.Add(grid);
            border.Child = panel;
            container.Children.Add(border);
        }

        /// <summary>
        /// Adds one labelled cell to the grid. Only the label is localized. The value text is shown
        /// as given through HistoryAutoFitText with clipping off. `color` is parsed by
        /// ColorConverter, so it must be a colour name or a hex string that the converter accepts.
        /// </summary>
        private static void AddStatItem(UniformGrid grid, string label, string value, string color = "White")
        {
            var cell = new Border
            {
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0A0A0A")),
                BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1E1E1E")),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(12, 10, 12, 10),
                Margin = new Thickness(0, 0, 8, 8)
            };
            var stack = new StackPanel();
            stack.Children.Add(new TextBlock
            {
                Text = LocalizationManager.Tr(label),
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = FontScaleService.Scaled(8), FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#5A5A5A")),
                Margin = new Thickness(0, 0, 0, 4)
            });
            stack.Children.Add(Controls.History.HistoryAutoFitText.Build(
                value, new FontFamily("Segoe UI"), FontScaleService.Scaled(16), FontWeights.Bold,
                new SolidColorBrush((Color)ColorConverter.ConvertFromString(color)), clip: false));
            cell.Child = stack;
            grid.Children.Add(cell);
        }

        /// <summary>
        /// Draws one bar per platform, sorted by game count from highest to lowest. Each bar is
        /// scaled against the largest count, so the first bar is always full. For example, Steam 40
        /// and GOG 10 give ratios 1.0 and 0.25.
        /// </summary>
        private static void BuildPlatformSection(StackPanel container, HistoryAnalytics analytics)
        {
            // The early return also protects the Max call below, which would throw on an empty
            // sequence.
            if (analytics.GamesByPlatform.Count == 0) return;
            var border = MakeChromeBorder();
            var panel = new StackPanel();
            panel.Children.Add(MakeSectionHeader("GAMES BY PLATFORM"));
            int max = analytics.GamesByPlatform.Values.Max();
            // Keys are compared case-insensitively against the raw platform key, before any
            // conversion to a display name. The dictionary is rebuilt on every call.
            var brandFills = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["Steam"] = "#1B3A5C", ["Epic"] = "#3A1A4A", ["GOG"] = "#4A2A0A",
                ["Xbox"] = "#12401C", ["EA"] = "#4A1420", ["Valdemex"] = "#123A52",
                ["itch"] = "#5A1E2E", ["Battlenet"] = "#0F3A5F",
                ["Riot"] = "#6B1F1F", ["PSN"] = "#16277A", ["Retro"] = "#2E2450"
            };
            foreach (var kvp in analytics.GamesByPlatform.OrderByDescending(x => x.Value))
            {
                string platform = kvp.Key;
                int count = kvp.Value;
                var row = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
                // The label uses the converted display name in upper case, while the colour lookup
                // uses the raw key.
                row.Children.Add(new TextBlock
                {
                    Text = PlatformDisplayNameConverter.ToDisplayName(platform).ToUpper(),
                    FontFamily = new FontFamily("Segoe UI"),
                    FontSize = FontScaleService.Scaled(9), FontWeight = FontWeights.Bold,
                    Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#AAAAAA")),
                    Margin = new Thickness(0, 0, 0, 4)
                });
                // The bar takes the star column and the count takes an Auto column, so the bar
                // shrinks to leave room for however many digits the count has.
                var barRow = new Grid();
                barRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                barRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                // Platforms missing from brandFills fall back to a neutral grey fill.
                string fill = brandFills.ContainsKey(platform) ? brandFills[platform] : "#2A2A2A";
                // The guard keeps the ratio at 0 when every count is 0, instead of dividing by
                // zero.
                double ratio = max > 0 ? (double)count / max : 0;
                var bar = MakeBar(ratio, 18, fill);
                Grid.SetColumn(bar, 0);
                barRow.Children.Add(bar);
                var countText = new TextBlock
                {
                    Text = count.ToString(),
                    FontFamily = new FontFamily("Segoe UI"),
                    FontSize = FontScaleService.Scaled(10), FontWeight = FontWeights.Bold,
                    Foreground = new SolidColorBrush(Colors.White),
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(8, 0, 0, 0)
                };
                Grid.SetColumn(countText, 1);
                barRow.Children.Add(countText);
                row.Children.Add(barRow);
                panel.Children.Add(row);
            }
            border.Child = panel;
            container.Children.Add(border);
        }

        /// <summary>
        /// Shows at most ten genres by game count. Each row has fixed 140 and 45 unit columns
        /// around a star-width bar. OrderByDescending is stable, so ties keep the dictionary's
        /// enumeration order.
        /// </summary>
        private static void BuildGenreSection(StackPanel container, HistoryAnalytics analytics)
        {
            if (analytics.GamesByGenre.Count == 0) return;
            var border = MakeChromeBorder();
            var panel = new StackPanel();
            panel.Children.Add(MakeSectionHeader("TOP GENRES"));
            // The maximum is taken over all genres, which is the same value as the first of the
            // sorted top ten.
            int max = analytics.GamesByGenre.Values.Max();
            foreach (var kvp in analytics.GamesByGenre.OrderByDescending(x => x.Value).Take(10))
            {
                string genre = kvp.Key;
                int count = kvp.Value;
                var row = new Grid { Margin = new Thickness(0, 0, 0, 6) };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(140) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(45) });
                var genreText = new TextBlock
                {
                    Text = genre.ToUpper(), FontFamily = new FontFamily("Segoe UI"), FontSize = FontScaleService.Scaled(9), FontWeight = FontWeights.Bold,
                    Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#AAAAAA")), VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(genreText, 0);
                row.Children.Add(genreText);
                double ratio = max > 0 ? (double)count / max : 0;
                var bar = MakeBar(ratio, 14, "#2A3A2A");
                bar.Margin = new Thickness(8, 0, 8, 0);
                Grid.SetColumn(bar, 1);
                row.Children.Add(bar);
                var countText = new TextBlock
                {
                    Text = count.ToString(), FontFamily = new FontFamily("Segoe UI"), FontSize = FontScaleService.Scaled(9),
                    Foreground = new SolidColorBrush(Colors.White), VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(countText, 2);
                row.Children.Add(countText);
                panel.Children.Add(row);
            }
            border.Child = panel;
            container.Children.Add(border);
        }

        /// <summary>
        /// Shows up to eight genres sorted by completion rate. Unlike the other bar sections, bars
        /// are not scaled against a maximum. The value is treated as a percentage, so 50 fills half
        /// the track however the other genres score.
        /// </summary>
        private static void BuildCompletionByGenreSection(StackPanel container, HistoryAnalytics analytics)
        {
            if (analytics.CompletionByGenre.Count == 0) return;
            var border = MakeChromeBorder();
            var panel = new StackPanel();
            panel.Children.Add(MakeSectionHeader("COMPLETION RATE BY GENRE"));
            foreach (var kvp in analytics.CompletionByGenre.OrderByDescending(x => x.Value).Take(8))
            {
                string genre = kvp.Key;
                double pct = kvp.Value;
                // This ratio drives both the bar length and the colour. MakeBar clamps it for the
                // bar.
                double ratio = pct / 100.0;
                // Each channel blends linearly from 0x33 grey at 0% toward the green target at
                // 100%, and the byte cast truncates the result. For example, 50% gives r = 25.5 →
                // 0x19, g = 125.5 → 0x7D and b = 67 → 0x43, so the colour is "#197D43".
                byte r = (byte)(0x33 * (1 - ratio) + 0x00 * ratio);
                byte g = (byte)(0x33 * (1 - ratio) + 0xC8 * ratio);
                byte b = (byte)(0x33 * (1 - ratio) + 0x53 * ratio);
                string barCenterColor = $"#{r:X2}{g:X2}{b:X2}";
                var row = new Grid { Margin = new Thickness(0, 0, 0, 6) };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(140) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(45) });
                var genreText = new TextBlock
                {
                    Text = genre.ToUpper(), FontFamily = new FontFamily("Segoe UI"), FontSize = FontScaleService.Scaled(9), FontWeight = FontWeights.Bold,
                    Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#AAAAAA")), VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(genreText, 0);
                row.Children.Add(genreText);
                var bar = MakeBar(ratio, 14, barCenterColor);
                bar.Margin = new Thickness(8, 0, 8, 0);
                Grid.SetColumn(bar, 1);
                row.Children.Add(bar);
                // The "0" format rounds to a whole percent. For example, 66.7 becomes "67%".
                var pctText = new TextBlock
                {
                    Text = $"{pct:0}%", FontFamily = new FontFamily("Segoe UI"), FontSize = FontScaleService.Scaled(9),
                    Foreground = new SolidColorBrush(Colors.White), VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Right
                };
                Grid.SetColumn(pctText, 2);
                row.Children.Add(pctText);
                panel.Children.Add(row);
            }
            border.Child = panel;
            container.Children.Add(border);
        }

        /// <summary>
        /// Lists the first five entries in the order ValueAnalysis already has. This method does no
        /// sorting, so which games appear depends entirely on how ComputeAnalytics ordered the
        /// list.
        /// </summary>
        private static void BuildBestValueSection(StackPanel container, HistoryAnalytics analytics)
        {
            if (analytics.ValueAnalysis.Count == 0) return;
            var border = MakeChromeBorder();
            var panel = new StackPanel();
            panel.Children.Add(MakeSectionHeader("BEST VALUE GAMES ($/HOUR)"));
            foreach (var entry in analytics.ValueAnalysis.Take(5))
            {
                var row = new Grid { Margin = new Thickness(0, 0, 0, 8) };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(70) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                var rateText = new TextBlock
                {
                    Text = string.Format(LocalizationManager.Tr("${0}/hr"), entry.PricePerHour.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)), FontFamily = new FontFamily("Segoe UI"), FontSize = FontScaleService.Scaled(11),
                    FontWeight = FontWeights.Bold,
                    Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#00C853"))
                };
                Grid.SetColumn(rateText, 0);
                row.Children.Add(rateText);
                // The title sits in the star column with clipping on, so long names are cut at the
                // card edge instead of pushing the layout wider.
                var title = Controls.History.HistoryAutoFitText.Build(
                    entry.GameName, new FontFamily("Segoe UI"), FontScaleService.Scaled(11), FontWeights.Normal,
                    new SolidColorBrush(Colors.White), clip: true);
                Grid.SetColumn(title, 1);
                row.Children.Add(title);
                panel.Children.Add(row);
            }
            border.Child = panel;
            container.Children.Add(border);
        }

        /// <summary>
        /// Shows up to ten genres by total playtime, read as minutes. The bars are scaled against
        /// the largest remaining value.
        /// </summary>
        private static void BuildPlaytimeByGenreSection(StackPanel container, HistoryAnalytics analytics)
        {
            if (analytics.PlaytimeByGenre == null || analytics.PlaytimeByGenre.Count == 0) return;
            // Entries of zero or less are dropped before sorting and taking ten, so genres with no
            // playtime never use up one of the ten rows.
            var entries = analytics.PlaytimeByGenre.Where(x => x.Value > 0).OrderByDescending(x => x.Value).Take(10).ToList();
            // The filter can remove everything even when the dictionary is not empty. This second
            // check is what keeps Max from running on an empty list.
            if (entries.Count == 0) return;
            var border = MakeChromeBorder();
            var panel = new StackPanel();
            panel.Children.Add(MakeSectionHeader("PLAYTIME BY GENRE"));
            double max = entries.Max(x => x.Value);
            foreach (var kvp in entries)
            {
                double minutes = kvp.Value;
                var row = new Grid { Margin = new Thickness(0, 0, 0, 6) };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(140) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(55) });
                var genreText = new TextBlock
                {
                    Text = kvp.Key.ToUpper(), FontFamily = new FontFamily("Segoe UI"), FontSize = FontScaleService.Scaled(9), FontWeight = FontWeights.Bold,
                    Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#AAAAAA")), VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(genreText, 0);
                row.Children.Add(genreText);
                double ratio = max > 0 ? minutes / max : 0;
                var bar = MakeBar(ratio, 14, "#2A3348");
                bar.Margin = new Thickness(8, 0, 8, 0);
                Grid.SetColumn(bar, 1);
                row.Children.Add(bar);
                double hours = minutes / 60.0;
                // An hour or more is shown as whole hours, and less than an hour as truncated
                // minutes. For example, 200 minutes gives "3h", and 59.9 minutes gives "59m".
                string label = hours >= 1.0 ? $"{hours:0}h" : $"{(int)minutes}m";
                var countText = new TextBlock
                {
                    Text = label, FontFamily = new FontFamily("Segoe UI"), FontSize = FontScaleService.Scaled(9),
                    Foreground = new SolidColorBrush(Colors.White), VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Right
                };
                Grid.SetColumn(countText, 2);
                row.Children.Add(countText);
                panel.Children.Add(row);
            }
            border.Child = panel;
            container.Children.Add(border);
        }

        /// <summary>
        /// Shows the most recent twelve months at most, in ascending key order, with bars scaled
        /// against the busiest month shown.
        /// </summary>
        private static void BuildGamesByMonthSection(StackPanel container, HistoryAnalytics analytics)
        {
            if (analytics.GamesByMonth == null || analytics.GamesByMonth.Count == 0) return;
            // Ordinal sorting gives time order only when keys have fixed-width, year-first parts.
            // Otherwise the order is plain character order.
            var ordered = analytics.GamesByMonth.OrderBy(x => x.Key, StringComparer.Ordinal).ToList();
            // Keeps only the last twelve keys. For example, with 15 months the first 3 are
            // skipped.
            if (ordered.Count > 12) ordered = ordered.Skip(ordered.Count - 12).ToList();
            int max = ordered.Max(x => x.Value);
            // If every shown month is zero, no card is added at all. This also means the max > 0
            // guard further down always holds.
            if (max <= 0) return;
            var border = MakeChromeBorder();
            var panel = new StackPanel();
            panel.Children.Add(MakeSectionHeader("GAMES ADDED BY MONTH"));
            foreach (var kvp in ordered)
            {
                // A key with exactly one hyphen, such as "A-B", is shown as "B/A". Any other key
                // is shown unchanged.
                string key = kvp.Key, parts = key.Split('-').Length == 2 ? key.Split('-')[1] + "/" + key.Split('-')[0] : key;
                int count = kvp.Value;
                var row = new Grid { Margin = new Thickness(0, 0, 0, 6) };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(70) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(45) });
                var monthText = new TextBlock
                {
                    Text = parts, FontFamily = new FontFamily("Segoe UI"), FontSize = FontScaleService.Scaled(9), FontWeight = FontWeights.Bold,
                    Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#AAAAAA")), VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(monthText, 0);
                row.Children.Add(monthText);
                double ratio = max > 0 ? (double)count / max : 0;
                var bar = MakeBar(ratio, 14, "#2A3A2A");
                bar.Margin = new Thickness(8, 0, 8, 0);
                Grid.SetColumn(bar, 1);
                row.Children.Add(bar);
                var countText = new TextBlock
                {
                    Text = count.ToString(), FontFamily = new FontFamily("Segoe UI"), FontSize = FontScaleService.Scaled(9),
                    Foreground = new SolidColorBrush(Colors.White), VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Right
                };
                Grid.SetColumn(countText, 2);
                row.Children.Add(countText);
                panel.Children.Add(row);
            }
            border.Child = panel;
            container.Children.Add(border);
        }

        /// <summary>
        /// Lists the five developers with the most games, as a large count followed by a localized
        /// "games from {0}" line. This card has no bars.
        /// </summary>
        private static void BuildDeveloperLoyaltySection(StackPanel container, HistoryAnalytics analytics)
        {
            if (analytics.GamesByDeveloper.Count == 0) return;
            var border = MakeChromeBorder();
            var panel = new StackPanel();
            panel.Children.Add(MakeSectionHeader("DEVELOPER LOYALTY"));
            foreach (var kvp in analytics.GamesByDeveloper.OrderByDescending(x => x.Value).Take(5))
            {
                string dev = kvp.Key;
                int count = kvp.Value;
                // The count sits in a fixed 30-unit block so the descriptions line up across rows.
                // Counts wider than that block are not resized.
                var badge = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
                badge.Children.Add(new TextBlock
                {
                    Text = count.ToString(), Width = 30, FontFamily = new FontFamily("Segoe UI"),
                    FontSize = FontScaleService.Scaled(14), FontWeight = FontWeights.Bold,
                    Foreground = new SolidColorBrush(Colors.White)
                });
                // The smaller description is bottom-aligned with a 2-unit bottom margin, so it
                // sits low next to the larger 14-point count.
                badge.Children.Add(new TextBlock
                {
                    Text = string.Format(LocalizationManager.Tr("games from {0}"), dev), FontFamily = new FontFamily("Segoe UI"),
                    FontSize = FontScaleService.Scaled(11),
                    Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#AAAAAA")),
                    VerticalAlignment = VerticalAlignment.Bottom,
                    Margin = new Thickness(4, 0, 0, 2)
                });
                panel.Children.Add(badge);
            }
            border.Child = panel;
            container.Children.Add(border);
        }
    }
}
