/*
 * Builds the backlog section of the main window: genre bars, "worth returning to" suggestions, the
 * classic/board view switch, the board's filtered and sorted game lists and a small backlog-size
 * sparkline. Data comes from the backlog view model, ViewModel.Games and HistoryInsightEngine.
 * RefreshBacklogBoard is the hub: it filters through FilterForBoard and SortForBoard, rebuilds the
 * board view model, fills the side lists and starts the trend redraw. Adding a game from a return
 * row or chip always goes through AddReturnGameAsync, which refreshes stats, board, discovery
 * panel and chips in turn. The view mode and board tag filter are read from ThemeSettings once,
 * guarded by flags, and the filter-change handler is attached only once.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using EvmeRen.Services.Core;
using EvmeRen.Services.Platform;
using EvmeRen.Services.Data;
using EvmeRen.Models;
using EvmeRen.ViewModels;
using EvmeRen.Views;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;
using EvmeRen.Controls;

namespace EvmeRen
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Rebuilds the genre breakdown from scratch on each call. Each row holds a localized
        /// label, a bar scaled against the largest genre count, and the raw count. For example,
        /// counts 10 and 4 give bars at 100% and 40% of the track width.
        /// </summary>
        private void BuildGenreBars()
        {
            BacklogGenreBreakdownPanel.Children.Clear();
            var genres = _backlogViewModel.GenreBreakdown;
            // DefaultIfEmpty(0) keeps Max from throwing on an empty breakdown. In that case the
            // loop simply adds no rows.
            int max = genres.Select(g => g.Value).DefaultIfEmpty(0).Max();
            foreach (var kv in genres)
            {
                var row = new Grid { Margin = new Thickness(0, 0, 0, 4) };
                // Three columns: a fixed 110-pixel label, a star-sized bar track that takes the
                // leftover width, and an auto-sized count.
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                var label = new TextBlock {
                    Text = LocalizationManager.Tr(kv.Key),
                    FontFamily = new FontFamily("Segoe UI"),
                    FontSize = FontScaleService.Scaled(10),
                    Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFCCCCCC")),
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(label, 0); row.Children.Add(label);

                // Fraction of the largest count, for example 3 / 12 = 0.25. The max > 0 guard
                // stops a division by zero when every count is zero.
                double pct = max > 0 ? (double)kv.Value / max : 0;
                var track = new Border {
                    Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1A1A1A")),
                    Height = 8, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 6, 0)
                };
                var fill = new Border {
                    Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF4CAF50")),
                    HorizontalAlignment = HorizontalAlignment.Left
                };
                // width bound to track width at render
                fill.Loaded += (s, e2) => { if (track.ActualWidth > 0) fill.Width = track.ActualWidth * pct; };
                // The track's width is only known after layout. SizeChanged rescales the fill on
                // every resize, and the Loaded handler above covers a track that already has its
                // final size.
                track.SizeChanged += (s, e2) => fill.Width = e2.NewSize.Width * pct;
                // The fill is left-aligned inside the track, so it grows from the left edge to pct
                // of the track width.
                track.Child = fill;
                Grid.SetColumn(track, 1); row.Children.Add(track);

                var count = new TextBlock {
                    Text = kv.Value.ToString(), FontFamily = new FontFamily("Segoe UI"),
                    FontSize = FontScaleService.Scaled(10), FontWeight = FontWeights.Bold,
                    Foreground = System.Windows.Media.Brushes.White, VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(count, 2); row.Children.Add(count);

                BacklogGenreBreakdownPanel.Children.Add(row);
            }
        }

        // ---------- "Worth Returning To" discovery panel ----------

        // Games worth revisiting: insight picks that are not active backlog
        // entries, de-duplicated and capped at max.
        private List<HistoryInsightItem> GetReturnSuggestions(int max)
        {
            // Gathers items from three insight sources in a fixed order, so "worth returning to"
            // picks win over vault and finish-it picks when the cap is reached.
            var games = ViewModel.Games;
            var all = new List<HistoryInsightItem>();
            // If one source throws, the items already added by earlier sources are kept and the
            // later sources are skipped.
            try
            {
                all.AddRange(HistoryInsightEngine.GetWorthReturningTo(games));
                all.AddRange(HistoryInsightEngine.GetBackToTheVault(games));
                all.AddRange(HistoryInsightEngine.GetFinishItNudge(games, games));
            }
            catch { }

            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var picks = new List<HistoryInsightItem>();
            foreach (var item in all)
            {
                var g = item.RelatedGame;
                // Skips items with no game, and games that are active backlog entries (backlog
                // type set and not completed). Completed backlog games stay eligible.
                if (g == null || (!string.IsNullOrEmpty(g.BacklogType) && !g.BacklogCompleted))
                    continue;
                // The key is the first non-null of ID, AppId and Name. An empty key drops the
                // item. Matching ignores case, so the same game from two sources appears once.
                string key = g.ID ?? g.AppId ?? g.Name ?? "";
                if (string.IsNullOrEmpty(key) || !seen.Add(key)) continue;
                picks.Add(item);
                // The check runs after adding, so one item is still returned when max is zero or
                // negative and at least one item qualifies.
                if (picks.Count >= max) break;
            }
            return picks;
        }

        /// <summary>
        /// A null host is ignored. Otherwise the host is cleared and filled with either suggestion
        /// cards or a single hint text when nothing qualifies.
        /// </summary>
        private void PopulateReturnPanel(Panel host, int max)
        {
            if (host == null) return;
            host.Children.Clear();
            var picks = GetReturnSuggestions(max);

            if (picks.Count == 0)
            {
                host.Children.Add(new TextBlock
                {
                    Text = LocalizationManager.Tr("Nothing to revisit yet — play and uninstall some games first."),
                    FontFamily = new FontFamily("Segoe UI"),
                    FontSize = FontScaleService.Scaled(9),
                    Foreground = ParseReturnBrush("#FF777777"),
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 6, 0, 0)
                });
                return;
            }

            foreach (var item in picks)
                host.Children.Add(BuildReturnRow(item));
        }

        /// <summary>
        /// Builds one card with three columns: cover, name and subtitle, and an add button. The
        /// button's Tag carries the game so the shared click handler can find it.
        /// </summary>
        private Border BuildReturnRow(HistoryInsightItem item)
        {
            var game = item.RelatedGame;

            var card = new Border
            {
                Background = ParseReturnBrush("#0D0D0D"),
                BorderBrush = ParseReturnBrush("#1E1E1E"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Margin = new Thickness(0, 0, 0, 4),
                Padding = new Thickness(8)
            };

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Cover (wide logo/header when available — lazy-filled from disk cache)
            var coverBorder = new Border
            {
                Width = 56, Height = 32, CornerRadius = new CornerRadius(3),
                Background = ParseReturnBrush("#1A1A1A"),
                ClipToBounds = true,
                VerticalAlignment = VerticalAlignment.Center
            };
            // The thumbnail is loaded on demand. A load failure is swallowed and leaves the dark
            // placeholder border empty.
            if (game.RowThumbnail == null)
            {
                try { ImageStorageService.LoadCoverImageForRow(game); } catch { }
            }
            if (game.RowThumbnail != null)
                coverBorder.Child = new Image { Source = game.RowThumbnail, Stretch = Stretch.UniformToFill };
            Grid.SetColumn(coverBorder, 0);
            grid.Children.Add(coverBorder);

            // Title + context
            var textStack = new StackPanel { Margin = new Thickness(8, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
            textStack.Children.Add(new TextBlock
            {
                Text = game.Name,
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = FontScaleService.Scaled(11),
                FontWeight = FontWeights.SemiBold,
                Foreground = System.Windows.Media.Brushes.White,
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxWidth = 200
            });
            // Prefers the item's subtitle and falls back to its stat line when the subtitle is
            // null or whitespace.
            string sub = !string.IsNullOrWhiteSpace(item.Subtitle) ? item.Subtitle : item.StatLine;
            textStack.Children.Add(new TextBlock
            {
                Text = sub,
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = FontScaleService.Scaled(9),
                Foreground = ParseReturnBrush("#FF888888"),
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxWidth = 200
            });
            Grid.SetColumn(textStack, 1);
            grid.Children.Add(textStack);

            // ADD TO BACKLOG
            var addBtn = new Button
            {
                Content = LocalizationManager.Tr("ADD TO BACKLOG"),
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = FontScaleService.Scaled(9),
                FontWeight = FontWeights.Bold,
                Cursor = System.Windows.Input.Cursors.Hand,
                VerticalAlignment = VerticalAlignment.Center,
                Tag = game
            };
            try
            {
                // The shared theme-aware outline style.
                addBtn.SetResourceReference(FrameworkElement.StyleProperty, "BacklogOutlineButtonStyle");
            }
            catch { }
            addBtn.Click += ReturnAddToBacklog_Click;
            Grid.SetColumn(addBtn, 2);
            grid.Children.Add(addBtn);

            card.Child = grid;
            return card;
        }

        /// <summary>
        /// Ignores senders that are not buttons tagged with a GameData.
        /// </summary>
        private async void ReturnAddToBacklog_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is GameData game)
                await AddReturnGameAsync(game);
        }

        // Shared "+" chip handler for the Board rail and the classic Finish
        // This First list — the same AddGameToBacklog path the Return panel uses.
        private async void BacklogReturnChip_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is GameData game)
                await AddReturnGameAsync(game);
        }

        /// <summary>
        /// Updates every view that lists backlog or suggestions after the add: stats, the board
        /// (only while it is shown), the discovery panel with up to 6 picks, and the board's return
        /// rail. If the add marks the game as an active backlog entry, GetReturnSuggestions then
        /// leaves it out.
        /// </summary>
        private async Task AddReturnGameAsync(GameData game)
        {
            await AddGameToBacklog(game);
            RefreshBacklogStatsView();
            if (ViewModel.IsBacklogBoardView) RefreshBacklogBoard();
            if (DiscoveryReturnPanel != null) PopulateReturnPanel(DiscoveryReturnPanel, 6);
            RefreshBoardReturnChips();
        }

        // Feed the Board's Return rail.
        private void RefreshBoardReturnChips()
        {
            if (BacklogBoardReturnList == null) return;
            var games = new List<GameData>();
            // The rail shows at most three games (see the max edge case in GetReturnSuggestions).
            // It binds GameData, not insight items, so entries without a game are dropped.
            foreach (var entry in GetReturnSuggestions(3))
                if (entry.RelatedGame != null) games.Add(entry.RelatedGame);
            BacklogBoardReturnList.ItemsSource = games;
        }

        private static SolidColorBrush ParseReturnBrush(string hex)
        {
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            // A frozen brush is read-only, and WPF can share it without tracking changes.
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Safe to call repeatedly. The flags make sure the saved mode is read once and the
        /// PropertyChanged handler is attached once, so repeat calls only relabel, reapply
        /// visibility and rebuild the board. Any exception is swallowed and leaves the current view
        /// as it is.
        /// </summary>
        public void LoadAndApplyBacklogViewMode()
        {
            try
            {
                if (!_backlogViewModeLoaded)
                {
                    ViewModel.BacklogViewMode = ThemeSettings.LoadBacklogViewMode();
                    _backlogViewModeLoaded = true;
                }
                if (!_backlogBoardFilterSubscribed)
                {
                    _backlogViewModel.PropertyChanged += OnBacklogFilterChangedForBoard;
                    _backlogBoardFilterSubscribed = true;
                }
                UpdateBacklogViewToggleLabel();
                ApplyBacklogViewVisibility();
                if (ViewModel.IsBacklogBoardView) RefreshBacklogBoard();
            }
            catch { }
        }

        private void OnBacklogFilterChangedForBoard(object sender, PropertyChangedEventArgs e)
        {
            // Only the single-player and multiplayer install filters affect the board. Every other
            // property change is ignored.
            if (e.PropertyName != nameof(BacklogViewModel.CurrentSinglePlayerBacklogFilter) &&
                e.PropertyName != nameof(BacklogViewModel.CurrentMultiPlayerBacklogFilter))
                return;
            try { if (ViewModel.IsBacklogBoardView) RefreshBacklogBoard(); } catch { }
        }

        // ---------- Classic / Board toggle (top-right) ----------

        private void BacklogViewToggle_Click(object sender, RoutedEventArgs e)
        {
            // Any mode other than board counts as list, so the toggle always flips between these
            // two values.
            string nextMode = ViewModel.IsBacklogBoardView ? "list" : "board";
            ViewModel.BacklogViewMode = nextMode; // setting drives visibility visuals
            // Saved so the next LoadAndApplyBacklogViewMode restores the same mode.
            ThemeSettings.SaveBacklogViewMode(nextMode);
            UpdateBacklogViewToggleLabel();
            ApplyBacklogViewVisibility();
            // Carry the search term across views when switching to board.
            if (nextMode == "board" && BacklogBoardSearchBox != null)
                BacklogBoardSearchBox.Text = SinglePlayerBacklogSearchBox?.Text ?? "";
            // Rebuilt after the search text is copied, so the board's first render already uses
            // the carried term.
            if (ViewModel.IsBacklogBoardView) RefreshBacklogBoard();
        }

        private void ApplyBacklogViewVisibility()
        {
            // The bulk action bar follows bulk mode only, whichever view is shown.
            bool board = ViewModel.IsBacklogBoardView;
            if (BacklogMainContentGrid != null)
                BacklogMainContentGrid.Visibility = board ? Visibility.Collapsed : Visibility.Visible;
            if (BacklogBoardView != null)
                BacklogBoardView.Visibility = board ? Visibility.Visible : Visibility.Collapsed;
            if (BacklogBulkActionBar != null)
                BacklogBulkActionBar.Visibility = ViewModel.IsBacklogBulkMode ? Visibility.Visible : Visibility.Collapsed;
        }

        private void UpdateBacklogViewToggleLabel()
        {
            if (BacklogViewToggleBtn != null)
                BacklogViewToggleBtn.Content = ViewModel.IsBacklogBoardView
                    ? LocalizationManager.Tr("CLASSIC VIEW")
                    : LocalizationManager.Tr("BOARD VIEW");
        }

        private void BacklogSort_Click(object sender, RoutedEventArgs e)
        {
            // Opens the button's own context menu, anchored to the button, on a normal click.
            if (sender is Button btn && btn.ContextMenu != null)
            {
                btn.ContextMenu.PlacementTarget = btn;
                btn.ContextMenu.IsOpen = true;
            }
        }

        private void BacklogSortPick_Click(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem mi && mi.Tag is string key)
            {
                // The sort key lives in the filter handler. SortForBoard reads it on the next
                // rebuild, and the classic list relies on the handler itself.
                _backlogFilterHandler?.SetSortKey(key);
                if (ViewModel.IsBacklogBoardView) RefreshBacklogBoard();
            }
        }

        // ---------- Board view refresh ----------

        public void RefreshBacklogBoard()
        {
            // Does nothing until the board control exists. The board view model is created on
            // first use and reused after that.
            if (BacklogBoardView == null) return;
            if (_backlogBoardViewModel == null)
                _backlogBoardViewModel = new BacklogBoardViewModel();
            BacklogBoardView.DataContext = _backlogBoardViewModel;

            if (!_boardTagFilterLoaded)
            {
                // The tag filter is read from settings once. Later changes to _boardTagFilter are
                // kept in memory.
                _boardTagFilter = ThemeSettings.GetBacklogConfigString("BacklogBoardTagFilter", "");
                _boardTagFilterLoaded = true;
            }
            BuildBoardTagFilterChips();

            // The board gets the filtered and sorted backlog plus the beaten games gathered
            // separately.
            _backlogBoardViewModel.Rebuild(FilterBacklogForBoard(), CollectBeatenForBoard());

            if (BacklogBoardFinishFirstList != null)
            {
                var rec = App.Services.GetService<BacklogRecommendationService>();
                // Up to four "finish these first" games. If the recommendation service is not
                // registered, the list is bound to an empty array.
                BacklogBoardFinishFirstList.ItemsSource = rec?.FinishTheseFirst(_backlogViewModel.AllBacklogGames().ToList(), 4)
                    ?? Array.Empty<GameData>();
            }

            RefreshBoardReturnChips();

            EnsureWishlistBound();
            // Starts the trend update without waiting, so the board shows before history loading
            // finishes.
            RefreshBacklogTrend();
        }

        private void BacklogBoardSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            bool hasText = !string.IsNullOrEmpty(BacklogBoardSearchBox?.Text);
            if (BacklogBoardSearchPlaceholder != null)
                BacklogBoardSearchPlaceholder.Visibility = hasText ? Visibility.Collapsed : Visibility.Visible;
            if (BacklogBoardSearchClear != null)
                BacklogBoardSearchClear.Visibility = hasText ? Visibility.Visible : Visibility.Collapsed;
            // Search only rebuilds the board columns, and only while the board is visible. Side
            // lists and the trend are left alone.
            if (BacklogBoardView != null && BacklogBoardView.Visibility == Visibility.Visible)
                _backlogBoardViewModel?.Rebuild(FilterBacklogForBoard(), CollectBeatenForBoard());
        }

        private void BacklogBoardSearchClear_Click(object sender, RoutedEventArgs e)
        {
            // Clearing the text raises TextChanged, which hides the clear button and rebuilds the
            // board.
            if (BacklogBoardSearchBox != null) BacklogBoardSearchBox.Text = "";
        }

        // ---------- Shared trend block (inside BacklogStats) ----------

        private void RefreshBacklogTrend() => _ = RefreshBacklogTrendAsync();

        private async Task RefreshBacklogTrendAsync()
        {
            var hist = App.Services.GetService<BacklogHistoryService>();
            // Without a registered history service, neither trend block is updated.
            if (hist == null) return;
            await hist.EnsureLoadedAsync();

            var games = ViewModel.Games;
            int backlogCount = _backlogViewModel.AllBacklogGames().Count();
            // Counted before the snapshot is captured, so the stored value and the label show the
            // same number.
            int beatenMonth = hist.BeatenThisMonth(games);

            // Capture failures are ignored. The chart still draws from whatever snapshots exist.
            try { await hist.CaptureDailyAsync(backlogCount, beatenMonth); } catch { }

            var snaps = hist.GetRecent(12);
            if (BacklogBeatenThisMonthText != null)
                BacklogBeatenThisMonthText.Text = string.Format(LocalizationManager.Instance["MainWindow_BeatenThisMonthFormat"], beatenMonth);
            DrawBacklogTrend(BacklogTrendCanvas, snaps);
            // The classic Completions panel shows the same trend block.
            if (BacklogClassicBeatenThisMonthText != null)
                BacklogClassicBeatenThisMonthText.Text = beatenMonth.ToString();
            // Both canvases get the same snapshot list. Each is sized from its own layout.
            DrawBacklogTrend(BacklogClassicTrendCanvas, snaps);
        }

        private void DrawBacklogTrend(Canvas canvas,
            IReadOnlyList<BacklogHistoryService.Snapshot> snaps)
        {
            if (canvas == null) return;
            canvas.Children.Clear();

            // At least two points are needed for a line. A null or too-short list gets the
            // "collecting…" placeholder instead.
            if (snaps == null || snaps.Count < 2)
            {
                canvas.Children.Add(new TextBlock
                {
                    Text = LocalizationManager.Tr("collecting…"),
                    FontFamily = new FontFamily("Segoe UI"),
                    FontSize = FontScaleService.Scaled(8),
                    Foreground = ParseViewBrush("#FF555555")
                });
                return;
            }

            // Fallback size (118 × 26) for a canvas that has not been laid out yet.
            double w = canvas.ActualWidth > 0 ? canvas.ActualWidth : 118;
            double h = canvas.ActualHeight > 0 ? canvas.ActualHeight : 26;
            int max = snaps.Max(s => s.BacklogCount);
            int min = snaps.Min(s => s.BacklogCount);
            // The range is at least 1, which avoids a division by zero when every snapshot has the
            // same count. That case draws a flat line along the bottom.
            int range = Math.Max(1, max - min);

            var line = new Polyline
            {
                Stroke = ParseViewBrush("#FF4CAF50"),
                StrokeThickness = 1.5,
                Points = new PointCollection()
            };
            for (int i = 0; i < snaps.Count; i++)
            {
                // Spreads points evenly from x = 2 to x = w - 2. With w = 118 and 12 snapshots, i
                // = 0 is at 2 and i = 11 is at 116.
                double x = snaps.Count == 1 ? 0 : (double)i / (snaps.Count - 1) * (w - 4) + 2;
                // Canvas y grows downward, so the smallest count maps to h - 3 and the largest to
                // 3. With h = 26, min 40 and max 50, a count of 45 lands at y = 23 - 0.5 × 20 =
                // 13.
                double y = h - 3 - ((snaps[i].BacklogCount - min) / (double)range) * (h - 6);
                line.Points.Add(new Point(x, y));
            }
            canvas.Children.Add(line);
        }

        private List<GameData> FilterBacklogForBoard()
            => FilterForBoard(_backlogViewModel.AllBacklogGames());

        // Shared search + install-state + tag filtering for the Backlog board.
        private List<GameData> FilterForBoard(IEnumerable<GameData> source)
        {
            // Null filter values mean "All".
            string spFilter = _backlogViewModel.CurrentSinglePlayerBacklogFilter ?? "All";
            string mpFilter = _backlogViewModel.CurrentMultiPlayerBacklogFilter ?? "All";
            // Without Advanced Filters the install-state filter does not
            // apply — the board shows everything.
            if (!ViewModel.IsFeatureUnlocked("advanced_filters"))
            {
                spFilter = "All";
                mpFilter = "All";
            }
            // The search box is parsed once and applied to both single-player and multiplayer
            // games.
            var spSearch = SearchTerms.Parse(BacklogBoardSearchBox?.Text);
            var games = new List<GameData>();
            foreach (var g in source)
            {
                if (g == null) continue;
                // Only a backlog type of MULTIPLAYER (any case) uses the multiplayer filter. Every
                // other type, including null, uses the single-player one.
                bool isMp = string.Equals(g.BacklogType, "MULTIPLAYER", StringComparison.OrdinalIgnoreCase);
                string installFilter = isMp ? mpFilter : spFilter;
                var search = spSearch;
                if (!PassesInstallFilter(g, installFilter)) continue;
                if (!search.IsEmpty && !BoardSearchMatches(g, search)) continue;
                // With a tag filter set, a game must carry that exact tag (case-insensitive) among
                // its custom tags.
                if (!string.IsNullOrEmpty(_boardTagFilter) &&
                    !g.CustomTagsArray.Any(t => string.Equals(t, _boardTagFilter, StringComparison.OrdinalIgnoreCase)))
                    continue;
                games.Add(g);
            }
            return SortForBoard(games);
        }

        private List<GameData> SortForBoard(List<GameData> games)
        {
            // A null handler, a null key or an unknown key all fall back to alphabetical order.
            switch (_backlogFilterHandler?.SortKey ?? "alpha")
            {
                case "hours":
                    // Shortest main story first. Games without hours sort last, and ties are
                    // broken by name.
                    return games.OrderBy(g => g.MainStoryHours ?? double.MaxValue)
                                .ThenBy(g => g.Name ?? "", StringComparer.OrdinalIgnoreCase).ToList();
                case "added":
                    // Newest additions first. Undated games sort last, and because the sort is
                    // stable, undated games keep their filtered order.
                    return games.OrderByDescending(g => g.BacklogDateAdded ?? DateTime.MinValue).ToList();
                case "priority":
                    // Lower priority numbers come first. A missing priority counts as 99, and ties
                    // are broken by name.
                    return games.OrderBy(g => g.BacklogPriority ?? 99)
                                .ThenBy(g => g.Name ?? "", StringComparer.OrdinalIgnoreCase).ToList();
                default:
                    return games.OrderBy(g => g.Name ?? "", StringComparer.OrdinalIgnoreCase).ToList();
            }
        }

        /// <summary>
        /// A game matches when the parsed terms match across its name, description, long
        /// description and genre.
        /// </summary>
        private static bool BoardSearchMatches(GameData g, SearchTerms search) =>
            search.Matches(g.Name, g.Description, g.LongDescription, g.Genre);
    }
}
