/*
 * Builds the History view's Insights panel. It asks HistoryInsightEngine for seven lists of
 * insight items and turns each non-empty list into a headed section of fixed-width tiles inside a
 * WrapPanel. Build clears the container and then appends the sections in a fixed order.
 * AppendInsightSection adds a header and one tile per item. BuildInsightTile lays out the title,
 * subtitle, optional stat line and optional action button, and BuildThumbnail supplies either a
 * cover image or an initial letter. resourceHost is used only to look up the action button style.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace EvmeRen.Helpers
{
    /// <summary>
    /// Builds the card-based "Insights" sections shown below the History KPIs: Back to the Vault,
    /// Finish It, Expensive Mistakes, Forgotten Gems, Developer Loyalty, Gaming Habits, and
    /// Worth Returning To.
    ///
    /// Each card has a fixed width and a Grid with these columns:
    ///   - Thumbnail column (Auto):   a small (62x40) cover-image container that's only
    ///                                rendered for sections built with a thumbnail.
    ///   - Title column (Star):       the remaining space, with AutoFit text that shrinks
    ///                                down to a 9pt font if needed.
    /// </summary>
    public static class HistoryInsightsBuilder
    {
        /// <summary>
        /// Every tile uses this width, so the WrapPanel fits as many tiles per row as the
        /// container's width allows. Inside a tile, the title's Star column gets whatever is left
        /// after the padding and any thumbnail.
        /// </summary>
        private const double TileWidth = 240.0;

        /// <summary>
        /// Rebuilds the whole panel on each call. games drives every insight, while currentGames is
        /// passed only to the Finish It nudge. onSelectGame is wired only to Finish It tiles, and
        /// onReplayGame to Back to the Vault, Forgotten Gems and Worth Returning To. The other
        /// sections get a null handler, so their tiles show no button.
        /// </summary>
        public static void Build(StackPanel container, FrameworkElement resourceHost,
            ObservableCollection<EvmeRen.Models.GameData> games,
            ObservableCollection<EvmeRen.Models.GameData> currentGames,
            Action<EvmeRen.Models.GameData> onSelectGame,
            Action<EvmeRen.Models.GameData> onReplayGame)
        {
            // Clearing happens before the null or empty check, so an empty library leaves the
            // panel blank, without the placeholder message shown further down.
            container.Children.Clear();
            if (games == null || games.Count == 0) return;

            var backToVault = EvmeRen.Services.Data.HistoryInsightEngine.GetBackToTheVault(games);
            if (backToVault.Count > 0)
                AppendInsightSection(container, resourceHost, EvmeRen.Helpers.Localization.LocalizationManager.Tr("BACK TO THE VAULT"), backToVault, "#AAAAAA", onReplayGame, withThumb: true);

            var finishIt = EvmeRen.Services.Data.HistoryInsightEngine.GetFinishItNudge(games, currentGames);
            // Finish It is capped at six tiles: 10 items gives GetRange(0, 6), while 4 items gives
            // all 4 because Math.Min keeps the count in range. Every other section shows each item
            // it is given.
            if (finishIt.Count > 0)
                AppendInsightSection(container, resourceHost, EvmeRen.Helpers.Localization.LocalizationManager.Tr("FINISH IT — UNTOUCHED GAMES"), finishIt.GetRange(0, Math.Min(6, finishIt.Count)), "#AAAAAA", onSelectGame, withThumb: true);

            var expensiveMistakes = EvmeRen.Services.Data.HistoryInsightEngine.GetExpensiveMistakes(games);
            // Expensive Mistakes gets a red subtitle and a null handler, so its tiles are
            // informational only.
            if (expensiveMistakes.Count > 0)
                AppendInsightSection(container, resourceHost, EvmeRen.Helpers.Localization.LocalizationManager.Tr("EXPENSIVE MISTAKES"), expensiveMistakes, "#FF6B6B", null, withThumb: true);

            var forgottenGems = EvmeRen.Services.Data.HistoryInsightEngine.GetForgottenGems(games);
            if (forgottenGems.Count > 0)
                AppendInsightSection(container, resourceHost, EvmeRen.Helpers.Localization.LocalizationManager.Tr("FORGOTTEN GEMS"), forgottenGems, "#4A90E2", onReplayGame, withThumb: true);

            var loyalty = EvmeRen.Services.Data.HistoryInsightEngine.GetDeveloperLoyalty(games);
            // Loyalty and habits are built without a thumbnail and without an action, so their
            // tiles contain only text.
            if (loyalty.Count > 0)
                AppendInsightSection(container, resourceHost, EvmeRen.Helpers.Localization.LocalizationManager.Tr("DEVELOPER LOYALTY"), loyalty, "#AAAAAA", null, withThumb: false);

            var habits = EvmeRen.Services.Data.HistoryInsightEngine.GetGamingHabits(games);
            if (habits.Count > 0)
                AppendInsightSection(container, resourceHost, EvmeRen.Helpers.Localization.LocalizationManager.Tr("GAMING HABITS"), habits, "#AAAAAA", null, withThumb: false);

            var worthReturning = EvmeRen.Services.Data.HistoryInsightEngine.GetWorthReturningTo(games);
            if (worthReturning.Count > 0)
                AppendInsightSection(container, resourceHost, EvmeRen.Helpers.Localization.LocalizationManager.Tr("WORTH RETURNING TO"), worthReturning, "#FFC107", onReplayGame, withThumb: true);

            // This count can be zero here only when all seven lists were empty, because each
            // non-empty list appends exactly one section.
            if (container.Children.Count == 0)
            {
                container.Children.Add(new TextBlock
                {
                    Text = EvmeRen.Helpers.Localization.LocalizationManager.Tr("No insights available yet. Add more games to your history to unlock personalized recommendations."),
                    FontFamily = new FontFamily("Segoe UI"),
                    FontSize = EvmeRen.Services.Core.FontScaleService.Scaled(12),
                    Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#777777")),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new System.Windows.Thickness(0, 40, 0, 0)
                });
            }
        }

        /// <summary>
        /// Shared header style for every section, with a small left inset and a 10-unit gap above
        /// the tiles.
        /// </summary>
        private static TextBlock MakeSectionHeader(string text) => new TextBlock
        {
            Text = text,
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = EvmeRen.Services.Core.FontScaleService.Scaled(11),
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#5A5A5A")),
            Margin = new System.Windows.Thickness(2, 0, 0, 10)
        };

        /// <summary>
        /// subtitleColor is a hex string handed on to ColorConverter for each tile, so it must be a
        /// valid color string or tile creation throws. Tiles are added in the same order as items.
        /// </summary>
        private static void AppendInsightSection(StackPanel container, FrameworkElement resourceHost,
            string header, List<EvmeRen.Models.HistoryInsightItem> items, string subtitleColor,
            Action<EvmeRen.Models.GameData>? onAction, bool withThumb)
        {
            // The bottom margin of 20 separates one section from the next.
            var section = new StackPanel
            {
                Margin = new System.Windows.Thickness(0, 0, 0, 20)
            };
            section.Children.Add(MakeSectionHeader(header));

            var wrap = new WrapPanel();
            foreach (var item in items)
                wrap.Children.Add(BuildInsightTile(resourceHost, item, subtitleColor, onAction, withThumb));

            section.Children.Add(wrap);
            container.Children.Add(section);
        }

        /// <summary>
        /// Builds a fixed-width tile. When withThumb is set, the tile gets a Grid with
        /// [Auto thumbnail | Star title] columns. The Star column gives the title as much
        /// width as the remaining space allows, and AutoFit shrinks the font as a fallback.
        /// </summary>
        private static Border BuildInsightTile(FrameworkElement resourceHost,
            EvmeRen.Models.HistoryInsightItem item, string subtitleColor,
            Action<EvmeRen.Models.GameData>? onAction, bool withThumb)
        {
            var tile = new Border
            {
                Width = TileWidth,
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0D0D0D")),
                BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1E1E1E")),
                BorderThickness = new System.Windows.Thickness(1),
                CornerRadius = new System.Windows.CornerRadius(6),
                Padding = new System.Windows.Thickness(10),
                Margin = new System.Windows.Thickness(0, 0, 10, 10)
            };

            // A button appears only when a handler was passed and the item also has a label. A
            // section with a handler can therefore still show tiles without buttons when an item's
            // ActionLabel is null or empty.
            bool hasAction = onAction != null && !string.IsNullOrEmpty(item.ActionLabel);

            // Outer row layout: main content row + optional action row.
            var outer = new Grid();
            outer.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // The second row exists only when there is a button, so row index 1 is used only in
            // that case.
            if (hasAction) outer.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // Inner main row: either [Auto thumb | Star title] (2-col) when withThumb,
            // or just a single Star title column (1-col) otherwise.
            var titleRow = new Grid();
            // titleCol records where the text stack goes: column 0 when there is no thumbnail, or
            // column 1 when the Auto thumbnail column comes before the Star column.
            int titleCol = 0;
            if (withThumb)
            {
                titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                titleCol = 1;
            }
            titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // BuildThumbnail places its element in column 0 itself, matching the Auto column added
            // above.
            if (withThumb)
                titleRow.Children.Add(BuildThumbnail(item));

            var textStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            // The title starts at a scaled 12pt and may shrink to 9pt when it does not fit the
            // width left in the Star column.
            textStack.Children.Add(EvmeRen.Controls.History.HistoryAutoFitText.Build(
                item.Title,
                new FontFamily("Segoe UI"),
                EvmeRen.Services.Core.FontScaleService.Scaled(12),
                FontWeights.SemiBold,
                new SolidColorBrush(Colors.White),
                autoFit: true,
                align: TextAlignment.Left,
                minFontSize: 9));
            // The subtitle wraps rather than shrinking, so a long subtitle makes the tile taller
            // instead of wider.
            textStack.Children.Add(new TextBlock
            {
                Text = item.Subtitle,
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = EvmeRen.Services.Core.FontScaleService.Scaled(10),
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(subtitleColor)),
                TextWrapping = TextWrapping.Wrap,
                Margin = new System.Windows.Thickness(0, 2, 0, 0)
            });
            // The stat line is skipped when it is null or empty, so no empty 2-unit gap is left at
            // the bottom.
            if (!string.IsNullOrEmpty(item.StatLine))
            {
                textStack.Children.Add(new TextBlock
                {
                    Text = item.StatLine,
                    FontFamily = new FontFamily("Segoe UI"),
                    FontSize = EvmeRen.Services.Core.FontScaleService.Scaled(9),
                    Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#777777")),
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new System.Windows.Thickness(0, 2, 0, 0)
                });
            }
            Grid.SetColumn(textStack, titleCol);
            titleRow.Children.Add(textStack);

            Grid.SetRow(titleRow, 0);
            outer.Children.Add(titleRow);

            if (hasAction)
            {
                // FindResource throws if "HistActionButtonStyle" cannot be found from
                // resourceHost, so the style must be reachable in its resource lookup.
                var actionBtn = new Button
                {
                    Content = item.ActionLabel,
                    Style = (Style)resourceHost.FindResource("HistActionButtonStyle"),
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Margin = new System.Windows.Thickness(0, 8, 0, 0)
                };
                actionBtn.Click += (s, e) =>
                {
                    // The null-forgiving operator holds because the button exists only when
                    // hasAction confirmed onAction was non-null. A click does nothing when the
                    // item has no related game.
                    if (item.RelatedGame != null) onAction!(item.RelatedGame);
                };
                Grid.SetRow(actionBtn, 1);
                outer.Children.Add(actionBtn);
            }

            tile.Child = outer;
            return tile;
        }

        private static UIElement BuildThumbnail(EvmeRen.Models.HistoryInsightItem item)
        {
            var thumb = new Border
            {
                Width = 62,
                Height = 40,
                CornerRadius = new System.Windows.CornerRadius(4),
                ClipToBounds = true,
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0D0D0D")),
                Margin = new System.Windows.Thickness(0, 0, 10, 0),
                VerticalAlignment = VerticalAlignment.Center
            };

            // The item's own thumbnail is preferred. Otherwise the cover is loaded for the related
            // game, and RowThumbnail is read from that game after the call. Any exception is
            // swallowed, which leaves bitmap null so the letter placeholder is used.
            var bitmap = item.Thumbnail;
            if (bitmap == null && item.RelatedGame != null)
            {
                try
                {
                    EvmeRen.Services.Platform.ImageStorageService.LoadCoverImageForRow(item.RelatedGame);
                    bitmap = item.RelatedGame.RowThumbnail;
                }
                catch { }
            }

            // UniformToFill covers the 62x40 box and crops the overflow, and ClipToBounds on the
            // border keeps the crop within the rounded corners.
            if (bitmap != null)
            {
                thumb.Child = new System.Windows.Controls.Image
                {
                    Source = bitmap,
                    Stretch = Stretch.UniformToFill
                };
            }
            else
            {
                // The fallback letter is the title's first character upper-cased, so "portal"
                // shows "P". A null, empty or whitespace-only title shows "?".
                var initial = string.IsNullOrWhiteSpace(item.Title)
                    ? "?"
                    : item.Title.Substring(0, 1).ToUpperInvariant();
                // The placeholder gets a slightly lighter background than an image tile so the
                // letter box stands out from the tile behind it.
                thumb.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#161616"));
                thumb.Child = new TextBlock
                {
                    Text = initial,
                    FontFamily = new FontFamily("Segoe UI"),
                    FontSize = EvmeRen.Services.Core.FontScaleService.Scaled(14),
                    FontWeight = FontWeights.Bold,
                    Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#4A4A4A")),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
            }

            // Thumbnails always sit in column 0, the Auto column that BuildInsightTile adds when
            // withThumb is set.
            Grid.SetColumn(thumb, 0);
            return thumb;
        }
    }
}
