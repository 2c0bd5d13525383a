/*
 * Fills a History-page panel with "on this day" memory cards. Refresh sets the heading from
 * today's date and asks TimeMachineService for that date's memories on a task. It then marshals
 * Populate onto the UI dispatcher, which clears the panel and adds either an empty-state line or
 * one card per memory from BuildMemoryCard. The combined source and historical game list travels
 * with the call so each card can look up the game it names and, when a selection callback is
 * given, become clickable. A faulted request leaves the panel unchanged.
 */
using EvmeRen.Models;
using EvmeRen.Services.Core;
using EvmeRen.Services.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace EvmeRen.Helpers
{
    /// <summary>
    /// Builds the 'On This Day' Time Machine section on the History page: the service call plus the per-memory card builder.
    /// </summary>
    public static class HistoryTimeMachineBuilder
    {
        /// <summary>
        /// Runs on the History page after a library load. Best-effort.
        /// </summary>
        public static void Refresh(
            System.Windows.Threading.Dispatcher dispatcher,
            StackPanel memoriesList, TextBlock dateText,
            List<GameData> sourceGames, List<GameData> historicalGames, Action<GameData>? onSelect = null)
        {
            try
            {
                // Read once so the heading and the query use the same date, even if the clock
                // passes midnight between them.
                var today = DateTime.Now;
                // "On 26 May over the years..." — the On-This-Day query spans every year to match this date.
                dateText.Text = string.Format(Localization.LocalizationManager.Tr("On {0} over the years..."), DateDisplayHelper.DayMonth(today));
                // Built before the asynchronous call so the continuation captures a single list
                // covering both sources. Card lookups search this list, not just sourceGames.
                var combined = sourceGames.Concat(historicalGames).ToList();

                var svc = new TimeMachineService();
                svc.GetMemoriesForDateAsync(sourceGames, historicalGames, today).ContinueWith(t =>
                {
                    // A faulted task returns silently, so the previous panel contents stay.
                    // t.Result is read only after this check.
                    if (t.IsFaulted) return;
                    var memories = t.Result;
                    // The continuation is given no scheduler, so it may run off the UI thread.
                    // Building and attaching WPF elements therefore goes through the dispatcher.
                    dispatcher.Invoke(() => Populate(memoriesList, memories, combined, onSelect));
                });
            }
            catch (Exception) { }
        }

        /// <summary>Clears the panel and rebuilds it from the computed memories (or the empty-state line).</summary>
        private static void Populate(StackPanel memoriesList, List<TimeMachineMemory> memories, List<GameData> games, Action<GameData>? onSelect)
        {
            // Clearing first means a repeated Refresh replaces the cards rather than appending to
            // them.
            memoriesList.Children.Clear();
            if (memories.Count == 0)
            {
                memoriesList.Children.Add(new TextBlock
                {
                    Text = Localization.LocalizationManager.Tr("No memories for today. Keep playing and come back tomorrow!"),
                    FontSize = FontScaleService.Scaled(12),
                    Foreground = new SolidColorBrush(Color.FromRgb(90, 90, 90)),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 40, 0, 0)
                });
                // The empty-state line is the only child in this case.
                return;
            }

            foreach (var m in memories)
                memoriesList.Children.Add(BuildMemoryCard(m, games, onSelect));
        }

        /// <summary>One Time Machine card: icon · game/description stack · N-years-ago pill.</summary>
        private static Border BuildMemoryCard(TimeMachineMemory memory, List<GameData> games, Action<GameData>? onSelect)
        {
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Matching is exact and case-sensitive, so any event type not listed here, including a
            // differently cased one, gets the generic controller icon.
            string icon = memory.EventType switch { "Installed" => "📥", "Completed" => "🏆", "Deleted" => "🗑️", "Journal Entry" => "📝", "Backlog Added" => "📋", _ => "🎮" };
            var icn = new TextBlock { Text = icon, FontSize = FontScaleService.Scaled(20), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 14, 0) };

            var textPanel = new StackPanel();
            textPanel.Children.Add(new TextBlock { Text = memory.GameName, FontSize = FontScaleService.Scaled(13), FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(Color.FromRgb(255, 255, 255)) });
            textPanel.Children.Add(new TextBlock { Text = memory.Description, FontSize = FontScaleService.Scaled(11), Foreground = new SolidColorBrush(Color.FromRgb(120, 120, 120)), Margin = new Thickness(0, 2, 0, 0) });

            var yearsPill = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(13, 31, 13)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(0, 200, 83)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(8, 3, 8, 3),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock { Text = string.Format(Localization.LocalizationManager.Tr("{0}y ago"), memory.YearsAgo), FontSize = FontScaleService.Scaled(10), FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(Color.FromRgb(0, 200, 83)) }
            };

            // Column 1 is star-sized, so the text takes the leftover width between the auto-sized
            // icon and the pill.
            Grid.SetColumn(icn, 0); Grid.SetColumn(textPanel, 1); Grid.SetColumn(yearsPill, 2);
            grid.Children.Add(icn); grid.Children.Add(textPanel); grid.Children.Add(yearsPill);

            var card = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(10, 10, 10)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(30, 30, 30)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(16),
                Margin = new Thickness(0, 0, 0, 10),
                Child = grid
            };

            // The first game whose name equals the memory's name, ignoring case, wins; for
            // example, a memory "Hades" matches a game named "HADES". Games with empty names are
            // skipped, so a blank memory name never matches one.
            var match = games.FirstOrDefault(g => !string.IsNullOrEmpty(g.Name) && string.Equals(g.Name, memory.GameName, StringComparison.OrdinalIgnoreCase));
            // Without both a callback and a matched game, the card stays static, with no hand
            // cursor, click handler or hover border.
            if (onSelect != null && match != null)
            {
                card.Cursor = System.Windows.Input.Cursors.Hand;
                ClickGuard.OnClick(card, () => onSelect(match));
                // Hover sets the border to the pill's green, and leaving restores the resting
                // grey, so the two handlers must use the same colours as the card's initial
                // BorderBrush.
                card.MouseEnter += (s, e) => ((Border)s).BorderBrush = new SolidColorBrush(Color.FromRgb(0, 200, 83));
                card.MouseLeave += (s, e) => ((Border)s).BorderBrush = new SolidColorBrush(Color.FromRgb(30, 30, 30));
            }
            return card;
        }
    }
}
