/*
 * Handles the backlog screen's interactive features: dropping games onto board lanes, the board
 * progress slider, bulk selection and bulk edits, the "tonight" discovery overlay, and the goals
 * overlay. Bulk mode keeps state in `_bulkSubscribed` and `ViewModel.BacklogBulkSelectedCount`.
 * `EnterBulkMode` subscribes to every backlog game's `PropertyChanged`, and `ExitBulkMode` has to
 * run to detach those handlers again. Bulk edits end by notifying stats, saving, leaving bulk mode
 * and refreshing the stats view, plus the board when it is showing. Discovery builds its chips
 * once; after that, each chip click updates `_discoveryHours` or `_discoveryMood` and rebuilds the
 * recommendation cards.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Input;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models;
using EvmeRen.ViewModels;
using EvmeRen.Services.Core;
using EvmeRen.Services.Data;
using EvmeRen.Services.Platform;
using EvmeRen.Services.Economy;
using EvmeRen.Views.Dialogs;
#pragma warning disable CA1416
#pragma warning disable CS1998

namespace EvmeRen
{
    public partial class MainWindow
    {
        // ===== Lane drag-drop =====

        private void BoardLane_DragLeave(object sender, DragEventArgs e)
        {
            // Clears the lane background when a drag leaves, so the highlight does not stay on a
            // lane the pointer has moved away from.
            if (sender is ListBox lb) lb.Background = Brushes.Transparent;
        }

        /// <summary>
        /// Order matters here. The highlight is cleared first, so even a rejected drop resets it.
        /// Completed games are then routed to the reopen path before the BEATEN check, so dragging
        /// a beaten game to any other lane reopens it rather than just rewriting its status.
        /// </summary>
        private async void BoardLane_Drop(object sender, DragEventArgs e)
        {
            if (sender is ListBox clearHighlight) clearHighlight.Background = Brushes.Transparent;
            if (!e.Data.GetDataPresent(typeof(GameData))) return;
            if (e.Data.GetData(typeof(GameData)) is not GameData game) return;
            // The target lane comes from the ListBox's `DataContext`, so each lane's ListBox must
            // be bound to a `BacklogBoardLane`.
            if ((sender as ListBox)?.DataContext is not BacklogBoardLane targetLane) return;
            if (_backlogBoardViewModel == null) return;

            string targetCode = targetLane.Code;
            // Dropping a game onto the lane it already sits in does nothing. `NormalizedStatus`
            // maps a missing or unknown status to "WANT", so such games count as already being in
            // the WANT lane.
            if (string.Equals(NormalizedStatus(game), targetCode, StringComparison.OrdinalIgnoreCase))
                return;

            if (game.BacklogCompleted)
            {
                ReopenBeatenBacklogGame(game, targetCode);
                RefreshBacklogBoard();
                return;
            }

            // A drop onto BEATEN goes through the mark-as-played flow instead of a plain status
            // write, then rebuilds the whole board.
            if (string.Equals(targetCode, "BEATEN", StringComparison.OrdinalIgnoreCase))
            {
                await MarkBacklogGameAsPlayedAsync(game);
                RefreshBacklogBoard();
                return;
            }

            // For ordinary lanes, the status is written on the model and the board view model
            // moves the card itself, so no full board refresh is needed.
            game.BacklogStatus = targetCode;
            _backlogBoardViewModel.MoveGameToLane(game, targetCode);
            _backlogViewModel!.NotifyStatsChanged();

            // The detail panel is repopulated only when the dropped game is the one currently
            // shown there, so it never displays a stale status.
            if (ReferenceEquals(_lastSelectedBacklogGame, game))
                PopulateBacklogDetailPanel(game);

            SaveGamesAsync();
        }

        // ===== Progress slider =====

        private void BoardProgressSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            var game = _backlogBoardViewModel?.SelectedBoardGame;
            if (game == null) return;
            // The slider's double is rounded to a whole percent. `Math.Round` uses banker's
            // rounding by default, so 42.6 gives 43 while 42.5 gives 42.
            int pct = (int)Math.Round(e.NewValue);
            // `ValueChanged` fires for every small thumb movement. Skipping values equal to the
            // last applied percent means `ApplyBacklogProgress` runs once per whole-number change,
            // not once per pixel.
            if (pct == _boardProgressLastApplied) return;
            _boardProgressLastApplied = pct;
            ApplyBacklogProgress(game, pct);
        }

        /// <summary>
        /// Statuses the catalog recognises are trimmed and upper-cased, and anything it rejects,
        /// including null, becomes "WANT". The result is compared case-insensitively against lane
        /// codes.
        /// </summary>
        private static string NormalizedStatus(GameData g)
        {
            return BacklogStatusCatalog.IsKnown(g.BacklogStatus) ? g.BacklogStatus!.Trim().ToUpperInvariant() : "WANT";
        }

        /// <summary>
        /// Alpha 34 out of 255 gives a faint (about 13% opaque) green tint. Freezing makes the
        /// brush immutable in WPF, so one instance can be shared and used from any thread.
        /// </summary>
        private static Brush CreateLaneHighlight()
        {
            var b = new SolidColorBrush(Color.FromArgb(34, 76, 175, 80));
            b.Freeze();
            return b;
        }

        /// <summary>
        /// Walks up the visual tree from the element that raised the event until it reaches a
        /// `ListBoxItem`. It returns that item through `item` and its `DataContext` as a
        /// `GameData`. If there is no enclosing item, both results are null; if the item's data is
        /// not a `GameData`, only the return value is null.
        /// </summary>
        private static GameData? FindGameFromEvent(DependencyObject? source, out ListBoxItem? item)
        {
            item = null;
            var dep = source;
            while (dep != null)
            {
                if (dep is ListBoxItem li)
                {
                    item = li;
                    return li.DataContext as GameData;
                }
                dep = VisualTreeHelper.GetParent(dep);
            }
            return null;
        }

        // ===== Bulk management =====

        private void BacklogBulkToggle_Click(object sender, RoutedEventArgs e)
        {
            // The toggle button simply flips between the two modes based on the view model flag.
            if (ViewModel.IsBacklogBulkMode) ExitBulkMode();
            else EnterBulkMode();
        }

        /// <summary>
        /// Resets the keyboard range anchor so a new Shift-selection does not extend from an index
        /// in a different list. It then focuses whichever backlog list is visible, preferring the
        /// single-player one.
        /// </summary>
        internal void FocusVisibleBacklogList()
        {
            _backlogBulkAnchor = -1;
            try
            {
                var target = SinglePlayerBacklogListControl is { IsVisible: true } ? (UIElement)SinglePlayerBacklogListControl
                           : MultiPlayerBacklogListControl is { IsVisible: true } ? (UIElement)MultiPlayerBacklogListControl
                           : null;
                target?.Focus();
            }
            catch { }
        }

        /// <summary>
        /// Bulk keyboard shortcuts apply only in bulk mode, and only when a `PowerUserGate` service
        /// is registered and active. The anchor is passed by ref so the controller can keep the
        /// range start across key presses.
        /// </summary>
        private void BacklogBulkList_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (!ViewModel.IsBacklogBulkMode) return;
            var gate = App.Services?.GetService<PowerUserGate>();
            if (gate == null || !gate.IsActive) return;
            BulkKeyboardController.Handle(sender as System.Windows.Controls.ItemsControl, e, ref _backlogBulkAnchor);
        }

        /// <summary>
        /// `ExitBulkMode` runs first to detach any earlier subscriptions. Without it, re-entering
        /// would attach the handler twice to the same game and recount on every toggle twice over.
        /// </summary>
        private void EnterBulkMode()
        {
            ExitBulkMode();
            foreach (var g in _backlogViewModel!.AllBacklogGames())
            {
                g.IsBulkSelected = false;
                g.PropertyChanged += OnBulkGamePropertyChanged;
                // Subscribed games are remembered so `ExitBulkMode` detaches exactly these
                // instances, even if the backlog lists change while bulk mode is open.
                _bulkSubscribed.Add(g);
            }
            ViewModel.BacklogBulkSelectedCount = 0;
            ViewModel.IsBacklogBulkMode = true;
            ApplyBacklogViewVisibility();
        }

        /// <summary>
        /// Each handler is detached before `IsBulkSelected` is cleared. That way clearing the flags
        /// does not trigger a full recount per game, and the count is then set to 0 directly.
        /// </summary>
        private void ExitBulkMode()
        {
            foreach (var g in _bulkSubscribed)
            {
                g.PropertyChanged -= OnBulkGamePropertyChanged;
                g.IsBulkSelected = false;
            }
            _bulkSubscribed.Clear();
            ViewModel.BacklogBulkSelectedCount = 0;
            ViewModel.IsBacklogBulkMode = false;
            ApplyBacklogViewVisibility();
        }

        /// <summary>
        /// Recounts across all backlog games on every selection change rather than keeping a
        /// running tally. For example, ticking a third game among ten gives 3, and this stays
        /// correct even if a flag is set twice.
        /// </summary>
        private void OnBulkGamePropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(GameData.IsBulkSelected))
                ViewModel.BacklogBulkSelectedCount = _backlogViewModel!.AllBacklogGames().Count(g => g.IsBulkSelected);
        }

        /// <summary>
        /// Takes a list snapshot, so later edits to the games or their selection do not change the
        /// set a bulk action works on.
        /// </summary>
        private List<GameData> CurrentBulkSelection()
            => _backlogViewModel!.AllBacklogGames().Where(g => g.IsBulkSelected).ToList();

        private void BacklogBulkDone_Click(object sender, RoutedEventArgs e) => ExitBulkMode();

        private void BacklogBulkSetStatus_Click(object sender, RoutedEventArgs e) => OpenButtonContextMenu(sender);

        private void BacklogBulkSetPriority_Click(object sender, RoutedEventArgs e) => OpenButtonContextMenu(sender);

        /// <summary>
        /// The menu item's `Tag` carries the status code, and a blank or non-string tag does
        /// nothing. The user confirms with the catalog's label for that code and the number of
        /// selected games.
        /// </summary>
        private async void BulkStatusPick_Click(object sender, RoutedEventArgs e)
        {
            var selection = CurrentBulkSelection();
            if (selection.Count == 0) return;
            if (sender is not MenuItem mi || mi.Tag is not string code || string.IsNullOrWhiteSpace(code)) return;
            string label = BacklogStatusCatalog.LabelFor(code);
            if (!ConfirmBulk(string.Format(LocalizationManager.Tr("Set status to {0} for {1} game(s)?"), label, selection.Count))) return;

            // BEATEN is applied one game at a time through the awaited mark-as-played flow, the
            // same path a board drop uses. That path replaces the plain status write and
            // `FinishBulk`.
            if (string.Equals(code, "BEATEN", StringComparison.OrdinalIgnoreCase))
            {
                foreach (var g in selection.ToList())
                    await MarkBacklogGameAsPlayedAsync(g);
                ExitBulkMode();
                RefreshBacklogStatsView();
                if (ViewModel.IsBacklogBoardView) RefreshBacklogBoard();
                return;
            }

            foreach (var g in selection) g.BacklogStatus = code;
            FinishBulk();
        }

        /// <summary>
        /// The priority comes from the menu item's `Tag`, parsed as an integer; a tag that does not
        /// parse does nothing. A tag of "0" clears the priority to null, while "2" sets priority 2
        /// on every selected game.
        /// </summary>
        private void BulkPriorityPick_Click(object sender, RoutedEventArgs e)
        {
            var selection = CurrentBulkSelection();
            if (selection.Count == 0) return;
            if (sender is not MenuItem mi || mi.Tag is not string s || !int.TryParse(s, out int p)) return;
            if (!ConfirmBulk(string.Format(LocalizationManager.Tr("Set priority for {0} game(s)?"), selection.Count))) return;
            foreach (var g in selection) g.BacklogPriority = p == 0 ? (int?)null : p;
            FinishBulk();
        }

        /// <summary>
        /// Asks for one tag and appends it to each selected game's comma-separated custom tags.
        /// </summary>
        private void BacklogBulkAddTag_Click(object sender, RoutedEventArgs e)
        {
            var selection = CurrentBulkSelection();
            if (selection.Count == 0) return;

            var dlg = new TextInputDialog(
                LocalizationManager.Tr("ADD TAG"),
                string.Format(LocalizationManager.Tr("Tag to add to {0} game(s):"), selection.Count),
                "",
                false)
            { Owner = this };
            if (dlg.ShowDialog() != true) return;

            // The input is trimmed of whitespace and then of outer commas. For example, " rpg, "
            // becomes "rpg," and then "rpg". Commas inside the text stay.
            string tag = (dlg.InputValue ?? "").Trim().Trim(',');
            if (string.IsNullOrWhiteSpace(tag)) return;

            foreach (var g in selection)
            {
                var tags = g.CustomTagsArray.ToList();
                // The duplicate check ignores case, so an existing "RPG" blocks adding "rpg".
                // `CustomTags` is rewritten with ", " separators only for games that actually gain
                // the tag.
                if (!tags.Contains(tag, StringComparer.OrdinalIgnoreCase))
                {
                    tags.Add(tag);
                    g.CustomTags = string.Join(", ", tags);
                }
            }
            FinishBulk();
        }

        /// <summary>
        /// Removes the selection from both the single-player and multiplayer backlog collections,
        /// since a game may sit in either. Each removed game then has its backlog fields reset and
        /// its selection flag cleared.
        /// </summary>
        private void BacklogBulkRemove_Click(object sender, RoutedEventArgs e)
        {
            var selection = CurrentBulkSelection();
            if (selection.Count == 0) return;
            if (!ConfirmBulk(string.Format(LocalizationManager.Tr("Remove {0} game(s) from the backlog?"), selection.Count))) return;
            foreach (var g in selection)
            {
                _backlogViewModel!.SinglePlayerBacklogGames.Remove(g);
                _backlogViewModel.MultiPlayerBacklogGames.Remove(g);
                ResetBacklogFields(g);
                g.IsBulkSelected = false;
            }
            _backlogViewModel!.NotifyStatsChanged();
            SaveGamesAsync();
            ExitBulkMode();
            RefreshBacklogStatsView();
            if (ViewModel.IsBacklogBoardView) RefreshBacklogBoard();
        }

        /// <summary>
        /// Shared Yes/No confirmation for bulk actions; any answer other than Yes cancels.
        /// </summary>
        private bool ConfirmBulk(string message)
        {
            var result = DarkMessageBox.Show(message, LocalizationManager.Tr("BULK ACTION"),
                MessageBoxButton.YesNo, MessageBoxImage.Question, this);
            return result == MessageBoxResult.Yes;
        }

        /// <summary>
        /// Common ending for bulk edits. Stats are recalculated and games saved before leaving bulk
        /// mode. The board is rebuilt only when it is the visible view.
        /// </summary>
        private void FinishBulk()
        {
            _backlogViewModel!.NotifyStatsChanged();
            SaveGamesAsync();
            ExitBulkMode();
            RefreshBacklogStatsView();
            if (ViewModel.IsBacklogBoardView) RefreshBacklogBoard();
        }

        // ===== Discovery flow =====

        private void OpenBacklogDiscovery()
        {
            // Acts as a toggle: if the overlay is already open, this call closes it and stops.
            if (BacklogDiscoveryOverlay == null) return;
            if (BacklogDiscoveryOverlay.Visibility == Visibility.Visible)
            {
                BacklogDiscoveryOverlay.Visibility = Visibility.Collapsed;
                return;
            }

            // Chips are built before the overlay is shown. Recommendations are then recomputed
            // from the current hours and mood each time it opens.
            BuildDiscoveryChips();
            BacklogDiscoveryOverlay.Visibility = Visibility.Visible;
            RefreshTonightRecommendations();
            PopulateReturnPanel(DiscoveryReturnPanel, 6);
        }

        /// <summary>
        /// `_discoveryChipsBuilt` keeps the click handlers from being attached again on later
        /// opens. If either chip panel is missing, the flag stays unset so a later call can try
        /// again.
        /// </summary>
        private void BuildDiscoveryChips()
        {
            if (_discoveryChipsBuilt) return;
            if (DiscoveryTimeChips == null || DiscoveryMoodChips == null) return;

            DiscoveryTimeChips.Children.Clear();
            foreach (var opt in DiscoveryTimeOptions)
            {
                // Hour values are doubles, so the preselected time chip is found with a 0.01
                // tolerance rather than exact equality. For example, 1.5 matches 1.5 even after
                // arithmetic noise.
                var chip = BuildChip(opt.Label, Math.Abs(opt.Hours - _discoveryHours) < 0.01);
                chip.Tag = opt.Hours;
                // Each lambda captures its own `opt`, because a C# foreach variable is fresh on
                // every iteration.
                chip.MouseLeftButtonUp += (_, _) =>
                {
                    _discoveryHours = opt.Hours;
                    HighlightChips(DiscoveryTimeChips, opt.Label);
                    RefreshTonightRecommendations();
                };
                DiscoveryTimeChips.Children.Add(chip);
            }

            DiscoveryMoodChips.Children.Clear();
            foreach (var opt in DiscoveryMoodOptions)
            {
                var chip = BuildChip(opt.Label, _discoveryMood == opt.Tag);
                chip.Tag = opt.Tag;
                chip.MouseLeftButtonUp += (_, _) =>
                {
                    // Clicking the active mood chip clears the mood to "". Clicking any other chip
                    // selects it.
                    _discoveryMood = _discoveryMood == opt.Tag ? "" : opt.Tag;
                    // After a toggle-off, the mood no longer equals `opt.Tag`, so null is passed
                    // and every mood chip is drawn unselected.
                    HighlightChips(DiscoveryMoodChips, _discoveryMood == opt.Tag ? opt.Label : null);
                    RefreshTonightRecommendations();
                };
                DiscoveryMoodChips.Children.Add(chip);
            }

            _discoveryChipsBuilt = true;
        }

        /// <summary>
        /// Builds a clickable pill: a bordered `TextBlock` with scaled font, styled through
        /// `ApplyChipStyle` so selection can be restyled later without rebuilding.
        /// </summary>
        private static Border BuildChip(string label, bool selected)
        {
            var chip = new Border
            {
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(10, 4, 10, 4),
                Margin = new Thickness(0, 0, 8, 0),
                Cursor = Cursors.Hand,
                Child = new TextBlock
                {
                    Text = label,
                    FontFamily = new FontFamily("Segoe UI"),
                    FontSize = FontScaleService.Scaled(10),
                    FontWeight = FontWeights.Bold
                }
            };
            ApplyChipStyle(chip, selected);
            return chip;
        }

        /// <summary>
        /// Selected chips get a green border, green text and a dark green fill; unselected ones are
        /// grey. A fresh frozen brush is parsed on each call.
        /// </summary>
        private static void ApplyChipStyle(Border chip, bool selected)
        {
            chip.Background = ParseChipBrush(selected ? "#1A3A1A" : "#1A1A1A");
            chip.BorderBrush = ParseChipBrush(selected ? "#4CAF50" : "#2A2A2A");
            chip.BorderThickness = new Thickness(1);
            if (chip.Child is TextBlock tb)
                tb.Foreground = ParseChipBrush(selected ? "#4CAF50" : "#CCCCCC");
        }

        /// <summary>
        /// Matches chips by their visible label text, so two chips with the same label would both
        /// be highlighted. A null label leaves every chip unselected.
        /// </summary>
        private static void HighlightChips(Panel panel, string? selectedLabel)
        {
            foreach (var child in panel.Children)
            {
                if (child is Border b && b.Child is TextBlock tb)
                    ApplyChipStyle(b, tb.Text == selectedLabel);
            }
        }

        /// <summary>
        /// Rebuilds the card stack from scratch. It asks the recommendation service for up to five
        /// picks across all backlog games, using the current hours and mood.
        /// </summary>
        private void RefreshTonightRecommendations()
        {
            if (DiscoveryCardStack == null) return;
            DiscoveryCardStack.Children.Clear();

            var rec = App.Services.GetService<BacklogRecommendationService>();
            var all = _backlogViewModel!.AllBacklogGames().ToList();
            // If the recommendation service is not registered, the result is an empty array, so
            // the empty-state message appears instead of an error.
            var picks = rec?.RecommendForTonight(all, _discoveryHours, _discoveryMood, 5) ?? Array.Empty<GameData>();

            if (picks.Count == 0)
            {
                DiscoveryCardStack.Children.Add(BuildDiscoveryEmptyState());
                return;
            }

            foreach (var g in picks)
                DiscoveryCardStack.Children.Add(BuildRecommendationCard(g));
        }

        /// <summary>
        /// Two centred lines of text shown when the service returns no picks.
        /// </summary>
        private static FrameworkElement BuildDiscoveryEmptyState()
        {
            var stack = new StackPanel { Margin = new Thickness(0, 36, 0, 36), HorizontalAlignment = HorizontalAlignment.Center };
            stack.Children.Add(new TextBlock
            {
                Text = LocalizationManager.Tr("NOTHING INSTALLED FITS THAT"),
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = FontScaleService.Scaled(12),
                FontWeight = FontWeights.Bold,
                Foreground = ParseChipBrush("#AAAAAA"),
                HorizontalAlignment = HorizontalAlignment.Center
            });
            stack.Children.Add(new TextBlock
            {
                Text = LocalizationManager.Tr("Install a backlog game or widen your time/mood to see picks."),
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = FontScaleService.Scaled(10),
                Foreground = ParseChipBrush("#777777"),
                Margin = new Thickness(0, 6, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center
            });
            return stack;
        }

        /// <summary>
        /// A three-column card: a fixed thumbnail, a star-sized info column that takes the
        /// remaining width, and an auto-sized SELECT label. Clicking anywhere on the card selects
        /// the game.
        /// </summary>
        private Border BuildRecommendationCard(GameData game)
        {
            var card = new Border
            {
                Background = ParseChipBrush("#0D0D0D"),
                BorderBrush = ParseChipBrush("#1E1E1E"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Margin = new Thickness(0, 4, 0, 4),
                Padding = new Thickness(10),
                Cursor = Cursors.Hand,
                Tag = game
            };
            card.MouseLeftButtonUp += (_, _) => SelectFromDiscovery(game);

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Thumbnail
            var thumb = new Border
            {
                Width = 72, Height = 40,
                CornerRadius = new CornerRadius(3),
                Background = ParseChipBrush("#1A1A1A"),
                ClipToBounds = true,
                VerticalAlignment = VerticalAlignment.Center
            };
            // The row thumbnail is loaded lazily, only when missing. Load errors are ignored,
            // leaving the empty grey 72x40 box as a placeholder.
            if (game.RowThumbnail == null)
            {
                try { ImageStorageService.LoadCoverImageForRow(game); }
                catch { }
            }
            if (game.RowThumbnail != null)
                thumb.Child = new Image { Source = game.RowThumbnail, Stretch = Stretch.UniformToFill };
            Grid.SetColumn(thumb, 0);
            grid.Children.Add(thumb);

            // Info column
            var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 8, 0) };
            info.Children.Add(new TextBlock
            {
                Text = (game.Name ?? "UNKNOWN").ToUpperInvariant(),
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = FontScaleService.Scaled(12),
                FontWeight = FontWeights.SemiBold,
                Foreground = Brushes.White,
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxWidth = 230
            });
            var hourBadgeRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
            var hourBadge = new Border
            {
                Background = ParseChipBrush("#2A2A2A"),
                CornerRadius = new CornerRadius(2),
                Padding = new Thickness(5, 1, 5, 1),
                Child = new TextBlock
                {
                    Text = game.EffectiveHoursLabel,
                    FontFamily = new FontFamily("Segoe UI"),
                    FontSize = FontScaleService.Scaled(9),
                    Foreground = ParseChipBrush("#CCCCCC")
                }
            };
            hourBadgeRow.Children.Add(hourBadge);
            hourBadgeRow.Children.Add(new TextBlock
            {
                Text = game.Platform ?? "",
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = FontScaleService.Scaled(9),
                Foreground = ParseChipBrush("#777777"),
                Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            });
            info.Children.Add(hourBadgeRow);
            Grid.SetColumn(info, 1);
            grid.Children.Add(info);

            // SELECT action
            var open = new TextBlock
            {
                Text = LocalizationManager.Tr("SELECT"),
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = FontScaleService.Scaled(10),
                FontWeight = FontWeights.Bold,
                Foreground = ParseChipBrush("#4CAF50"),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(open, 2);
            grid.Children.Add(open);

            card.Child = grid;
            return card;
        }

        /// <summary>
        /// Closes the overlay before selecting, so the chosen game's details are not hidden behind
        /// it.
        /// </summary>
        private void SelectFromDiscovery(GameData game)
        {
            if (BacklogDiscoveryOverlay != null) BacklogDiscoveryOverlay.Visibility = Visibility.Collapsed;
            SelectBacklogGame(game);
        }

        /// <summary>
        /// With an empty backlog it only refreshes the cards, which shows the empty state, and
        /// charges nothing. Otherwise the action fee must be charged successfully before any pick
        /// is made.
        /// </summary>
        private async Task SurpriseMeFromDiscovery()
        {
            var all = _backlogViewModel!.AllBacklogGames().ToList();
            if (all.Count == 0)
            {
                RefreshTonightRecommendations();
                return;
            }
            if (!await ActionFeeService.TryChargeAsync(ActionFeeService.PickRandomBacklog, "backlog_pick_random", "Picked random backlog game (Surprise Me)")) return;
            var installed = all.Where(g => string.Equals(g.Status, "INSTALLED", StringComparison.OrdinalIgnoreCase)).ToList();
            // Installed games are preferred. With ten backlog games of which three are installed,
            // the pick is uniform among those three. With none installed, it is uniform among all
            // ten.
            var pool = installed.Count > 0 ? installed : all;
            // `Random.Next(count)` returns 0 to count-1, so the index is always valid for a
            // non-empty pool.
            var pick = pool[_discoverySurpriseRng.Next(pool.Count)];
            SelectFromDiscovery(pick);
        }

        /// <summary>
        /// Parses a "#RRGGBB" string with WPF's `ColorConverter` into a new frozen brush.
        /// </summary>
        private static System.Windows.Media.SolidColorBrush ParseChipBrush(string hex)
        {
            var b = new System.Windows.Media.SolidColorBrush(
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));
            b.Freeze();
            return b;
        }


        /// <summary>
        /// Year taken from the local clock.
        /// </summary>
        int CurrentBacklogYear => DateTime.Now.Year;

        /// <summary>
        /// Goal data is loaded before the cards refresh, so the overlay opens with loaded data
        /// rather than empty cards.
        /// </summary>
        private async void BacklogGoalsOpen_Click(object sender, RoutedEventArgs e)
        {
            if (BacklogGoalsOverlay == null) return;
            await EnsureBacklogGoalsLoadedAsync();
            RefreshGoals();
            BacklogGoalsOverlay.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Starts loading pledges, challenges and history together and waits for all of them.
        /// Services that are not registered are skipped, and with none registered it returns at
        /// once.
        /// </summary>
        private static async Task EnsureBacklogGoalsLoadedAsync()
        {
            var pledge    = App.Services.GetService<BacklogPledgeService>();
            var challenge = App.Services.GetService<BacklogChallengeService>();
            var history   = App.Services.GetService<BacklogHistoryService>();

            var tasks = new List<Task>(3);
            if (pledge    != null) tasks.Add(pledge.EnsureLoadedAsync());
            if (challenge != null) tasks.Add(challenge.EnsureLoadedAsync());
            if (history   != null) tasks.Add(history.EnsureLoadedAsync());
            if (tasks.Count > 0) await Task.WhenAll(tasks);
        }

        /// <summary>
        /// Only hides the overlay; goal data stays loaded for the next open.
        /// </summary>
        private void GoalsClose_Click(object sender, RoutedEventArgs e)
        {
            if (BacklogGoalsOverlay != null) BacklogGoalsOverlay.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Public entry point that redraws all three goal cards in turn.
        /// </summary>
        public void RefreshGoals()
        {
            RefreshGauntletCard();
            RefreshNoBuyCard();
            RefreshDeadlinesList();
        }
    }
}
