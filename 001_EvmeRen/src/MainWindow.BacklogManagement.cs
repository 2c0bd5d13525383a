/*
 * Manages the main window's backlog. A game is added only after a series of gates: the
 * already-in-an-active-backlog dialog, the no-buy pledge, a category taken from GameMode or picked
 * in a dialog, a duplicate check, the Pro limit and the action fee. After that its backlog fields
 * are stamped and it is saved. The context-menu and detail-panel handlers find their game from the
 * menu's data context or fall back to _lastSelectedBacklogGame. Each one edits the game, calls
 * NotifyStatsChanged, repaints the detail panel if that game is shown, and calls SaveGamesAsync.
 * Beating a game runs the completion flow before it leaves both lists, while removal clears every
 * backlog field. The file also covers CSV export, the HLTB backfill, the status migration, the
 * detail-panel uninstall and collecting beaten games for the board.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using EvmeRen.Models;
using EvmeRen.Models.Retro;
using EvmeRen.Helpers.Achievements;
using EvmeRen.Services.Platform;
using EvmeRen.Views.Dialogs;

namespace EvmeRen
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Each early return below happens before any field is written, so a cancelled or refused
        /// add leaves gameData exactly as it was.
        /// </summary>
        private async Task AddGameToBacklog(GameData gameData)
        {
            // The sound plays on entry, so it also plays when a gate later stops the add.
            Helpers.Sfx.Window();
            // Hide gate: a game already in an active backlog is not re-added via the Add path.
            if (!string.IsNullOrEmpty(gameData.BacklogType) && !gameData.BacklogCompleted)
            {
                // This dialog is reached only when BacklogType is non-empty and BacklogCompleted
                // is false. A game whose backlog run was completed can therefore go through the
                // add path again.
                new BacklogConfirmationDialog(gameData.Name, gameData.BacklogType, gameData.LogoImagePath) { Owner = this }.ShowDialog();
                return;
            }
            // No-buy pledge: adding a backlog item breaks it (no penalty).
            var pledge = App.Services.GetService<Services.Data.BacklogPledgeService>();
            // When the pledge service is not registered, the pledge check is skipped entirely.
            if (pledge != null)
            {
                // The pledge state is loaded before IsActive is read, so the check sees persisted
                // data rather than a default.
                await pledge.EnsureLoadedAsync();
                if (pledge.IsActive)
                {
                    // Answering anything but Yes stops the add with the pledge still intact.
                    var res = Views.Dialogs.DarkMessageBox.Show(Helpers.Localization.LocalizationManager.Tr("You have an active no-buy pledge. Adding a game will break it (no penalty). Continue?"),
                        Helpers.Localization.LocalizationManager.Tr("NO-BUY PLEDGE"), MessageBoxButton.YesNo, MessageBoxImage.Warning, this);
                    if (res != MessageBoxResult.Yes) return;
                    await pledge.BreakPledgeAsync();
                    // Goals are refreshed so the broken pledge shows at once; a failure here does
                    // not stop the add.
                    try { RefreshGoals(); } catch { /* best-effort */ }
                }
            }

            // Auto-assign backlog category based on GameMode
            var gameMode = gameData.GameMode?.ToLower() ?? "n/a";
            // The match runs on the lower-cased mode, so "Single Player" and "SINGLE-PLAYER" both
            // map to SINGLE-PLAYER. A value such as "co-op", or a null mode (which becomes "n/a"),
            // yields an empty string and sends the user to the selection dialog.
            string selectedBacklog = (gameMode is "single-player" or "single player")
                ? "SINGLE-PLAYER"
                : (gameMode is "multiplayer" or "multi-player")
                    ? "MULTIPLAYER"
                    : string.Empty;

            if (string.IsNullOrEmpty(selectedBacklog))
            {
                // The dialog's result is read from SelectedBacklog after ShowDialog returns, not
                // from the dialog's return value.
                var backlogDialog = new BacklogSelectionDialog(gameData) { Owner = this };
                backlogDialog.ShowDialog();

                selectedBacklog = backlogDialog.SelectedBacklog;
                // An empty selection means the dialog was closed without a choice.
                if (string.IsNullOrEmpty(selectedBacklog))
                {
                    // User dismissed without confirming — nothing to do.
                    return;
                }
            }

            // Already in the target backlog list? Skip silently.
            bool alreadyInBacklog =
                (selectedBacklog == "SINGLE-PLAYER" && _backlogViewModel.SinglePlayerBacklogGames.Contains(gameData)) ||
                (selectedBacklog == "MULTIPLAYER" && _backlogViewModel.MultiPlayerBacklogGames.Contains(gameData));
            // Membership is checked in the target list only, so a game sitting in the other list
            // is not caught here.
            if (alreadyInBacklog)
            {
                return;
            }

            // Check limit
            int backlogCount = selectedBacklog == "SINGLE-PLAYER"
                ? _backlogViewModel.SinglePlayerBacklogGames.Count
                : _backlogViewModel.MultiPlayerBacklogGames.Count;

            // The limit is checked against the size of the target list only. For example, a
            // MULTIPLAYER add counts only MultiPlayerBacklogGames.
            if (!Helpers.ProContentLimitGate.EnsureCanAdd(backlogCount)) return;

            // Charge the fee BEFORE any mutation or save.
            if (!await EvmeRen.Services.Economy.ActionFeeService.TryChargeAsync(
                    EvmeRen.Services.Economy.ActionFeeService.AddToBacklog,
                    "backlog_add",
                    $"Added '{gameData.Name}' to backlog"))
            {
                // A failed or refused charge ends the add before BacklogType or any list is
                // touched.
                return;
            }

            // Apply backlog type
            gameData.BacklogType = selectedBacklog;
            // The added time is stored in UTC.
            gameData.BacklogDateAdded = DateTime.UtcNow;
            // Resetting BacklogCompleted lets a game from an earlier, finished backlog run become
            // active again.
            gameData.BacklogCompleted = false;

            // Record for activity feed
            Services.Server.ActivityEvents.RecordBacklogAdded(gameData.ID);

            // Nudge achievement progress so the new backlog item counts live.
            try { Services.Career.AchievementProgressSignals.BacklogItemAdded(); } catch { /* best-effort */ }

            // Add to the appropriate backlog
            if (selectedBacklog == "SINGLE-PLAYER" && !_backlogViewModel.SinglePlayerBacklogGames.Contains(gameData))
            {
                // The Contains re-check keeps the list free of duplicates even though
                // alreadyInBacklog was already tested above.
                _backlogViewModel.SinglePlayerBacklogGames.Add(gameData);
            }
            else if (selectedBacklog == "MULTIPLAYER" && !_backlogViewModel.MultiPlayerBacklogGames.Contains(gameData))
            {
                _backlogViewModel.MultiPlayerBacklogGames.Add(gameData);
            }

            // The category label is looked up by the raw key (SINGLE-PLAYER or MULTIPLAYER). The
            // cover images are passed in thumbnail, cover, custom, header, capsule order.
            Controls.AchievementToast.ShowAchievementToast(MainContentGrid, "🎮", gameData.Name, string.Format(Helpers.Localization.LocalizationManager.Tr("Added to {0} backlog"), Helpers.Localization.LocalizationManager.Instance[selectedBacklog]), "#4CAF50", 0, 0, Helpers.Localization.LocalizationManager.Tr("ADDED TO BACKLOG"), 0, "", "", iconImageSource: Helpers.Achievements.AchievementIconMapper.FirstUsableCover(gameData.RowThumbnailPath, gameData.CoverImagePath, gameData.CustomCoverImagePath, gameData.HeaderImagePath, gameData.CapsuleImagePath));
            // The save is started without awaiting it.
            SaveGamesAsync();
        }

        /// <summary>Adds a game to the backlog through the no-buy-pledge / Pro-limit / fee-charge flow.</summary>
        public Task AddGameToBacklogAsync(GameData gameData) => AddGameToBacklog(gameData);

        /// <summary>
        /// Failures are only written as breadcrumbs, so the menu click shows no error to the user.
        /// </summary>
        private void BacklogSpeedrunThis_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The game comes from the menu item's data context. Unlike the other backlog
                // handlers, there is no fallback to the selected backlog game.
                var game = GetGameFromMenuItem(sender);
                if (game is null) return;
                // A retro game with a RetroId is targeted as "rom:" plus that id. Any other game,
                // including a retro one without an id, becomes "pc:" plus its ID.
                var speedrunTarget = game.IsRetro && !string.IsNullOrEmpty(game.RetroId)
                    ? "rom:" + game.RetroId
                    : "pc:" + game.ID;
                SpeedrunThisTarget(speedrunTarget);
            }
            catch (Exception ex)
            {
                Helpers.CrashLogger.Breadcrumb("BacklogSpeedrunThis_Click (suppressed): " + ex.Message);
            }
        }

        /// <summary>
        /// Resolution order: the item's own data context, then each parent MenuItem upward, then
        /// the PlacementTarget of the ContextMenu that owns the item directly, then any ContextMenu
        /// found by walking logical parents. The first GameData found wins, and null means none of
        /// these held one.
        /// </summary>
        private static GameData? GetGameFromMenuItem(object sender)
        {
            // The common case is a top-level item that inherits the game through its data context.
            if (sender is MenuItem mi && mi.DataContext is GameData data) return data;
            // A sender that is not a FrameworkElement, or that finds no game, falls through to
            // null.
            if (sender is FrameworkElement el)
            {
                if (el.DataContext is GameData gd) return gd;
                if (el is MenuItem mi2)
                {
                    // A submenu item: walk up through its parent MenuItems first,
                    // then the ContextMenu that directly owns it.
                    var parentItems = ItemsControl.ItemsControlFromItemContainer(mi2);
                    // The loop stops at the first container that is not a MenuItem, such as the
                    // ContextMenu itself.
                    while (parentItems is MenuItem parentItem)
                    {
                        if (parentItem.DataContext is GameData parentCtx) return parentCtx;
                        parentItems = ItemsControl.ItemsControlFromItemContainer(parentItem);
                    }
                    // Only a MenuItem whose Parent is the ContextMenu itself is handled here;
                    // deeper items are covered by FindOwningContextMenu below.
                    if (mi2.Parent is ContextMenu owner
                        && owner.PlacementTarget is FrameworkElement ownerTarget
                        && ownerTarget.DataContext is GameData ownerCtx) return ownerCtx;
                }
                // This also covers non-MenuItem elements placed inside a context menu.
                var ancestorMenu = FindOwningContextMenu(el);
                if (ancestorMenu?.PlacementTarget is FrameworkElement ancestorTarget
                    && ancestorTarget.DataContext is GameData ancestorCtx) return ancestorCtx;
            }
            return null;
        }

        /// <summary>
        /// Walks up the logical tree from node and returns the first ContextMenu, or null once the
        /// root is passed.
        /// </summary>
        private static ContextMenu? FindOwningContextMenu(DependencyObject? node)
        {
            while (node is not null)
            {
                if (node is ContextMenu cm) return cm;
                // FrameworkElement.Parent is tried first. When it is null, or the node is not a
                // FrameworkElement, LogicalTreeHelper supplies the parent.
                node = (node as FrameworkElement)?.Parent ?? LogicalTreeHelper.GetParent(node);
            }
            return null;
        }

        public void StartHltbBackfill()
        {
            // Without a registered backfill service, nothing runs.
            var hltb = App.Services.GetService<Services.Data.HltbBackfillService>();
            if (hltb is null) return;
            // The run is discarded rather than awaited. The snapshot is built inside
            // Dispatcher.Invoke, so the view-model lists are read on the UI thread even when the
            // service calls the delegate from another thread. ToList hands over a copy, so later
            // list edits do not change it.
            _ = hltb.RunOnceDeferredAsync(
                () => Dispatcher.Invoke(() => (IReadOnlyList<GameData>)_backlogViewModel.AllBacklogGames().ToList()),
                () => SaveGamesAsync());
        }

        private void BacklogFinishFirstItem_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is GameData game)
            {
                // The button's Tag must hold the game; any other Tag makes the click do nothing.
                SelectBacklogGame(game);
            }
        }

        public void RunBacklogStatusMigration()
        {
            try
            {
                // The migrator gets a copied list of all backlog games, not the live collections.
                var allGames = _backlogViewModel.AllBacklogGames().ToList();
                // MigrateOnce reports whether it changed anything, and only then is the library
                // saved. Any exception is swallowed, so startup is not interrupted.
                bool migrated = Services.Data.BacklogStatusMigrator.MigrateOnce(allGames);
                if (migrated) SaveGamesAsync();
            }
            catch { /* best-effort */ }
        }

        /// <summary>
        /// Programmatically selects a backlog game and populates the detail panel.
        /// </summary>
        private void SelectBacklogGame(GameData game)
        {
            // Only the list holding the game keeps a selection, and the other list is cleared so
            // two rows are never selected at once.
            if (_backlogViewModel.SinglePlayerBacklogGames.Contains(game))
            {
                // Setting the selection and scrolling make the game visible in the list before the
                // detail panel is filled.
                SinglePlayerBacklogListControl.SelectedItem = game;
                SinglePlayerBacklogListControl.ScrollIntoView(game);
                MultiPlayerBacklogListControl.SelectedItem = null;
            }
            else if (_backlogViewModel.MultiPlayerBacklogGames.Contains(game))
            {
                MultiPlayerBacklogListControl.SelectedItem = game;
                MultiPlayerBacklogListControl.ScrollIntoView(game);
                SinglePlayerBacklogListControl.SelectedItem = null;
            }

            // A game in neither list still becomes the selected backlog game and fills the panel,
            // but neither list's selection changes.
            _lastSelectedBacklogGame = game;
            PopulateBacklogDetailPanel(game);
        }

        // ==================== BACKLOG CONTEXT MENU HANDLERS ====================

        private void BacklogSetPriority_Click(object sender, RoutedEventArgs e)
        {
            // A game found from the menu wins; otherwise the handler acts on the game whose detail
            // panel is shown.
            var game = GetGameFromMenuItem(sender) ?? _lastSelectedBacklogGame;
            if (game == null) return;

            // The priority comes from the menu item's Tag. A missing or non-numeric Tag leaves the
            // game unchanged.
            if (sender is MenuItem mi && mi.Tag is string tag && int.TryParse(tag, out var priority))
            {
                // A Tag of "0" clears the priority to null, while any other number is stored as
                // given. For example, "2" gives 2 and "0" gives no priority.
                game.BacklogPriority = priority == 0 ? (int?)null : priority;
                _backlogViewModel.NotifyStatsChanged();
                // The detail panel is repainted only when it is currently showing this game.
                if (_lastSelectedBacklogGame == game) PopulateBacklogDetailPanel(game);
                SaveGamesAsync();
            }
        }

        /// <summary>
        /// Sets the BacklogStatus on a backlog game from the menu item's Tag.
        /// <c>BEATEN</c> is routed through <see cref="MarkBacklogGameAsPlayed"/> so the
        /// completion-review flow runs; any other status is stored on the game as-is.
        /// </summary>
        private void BacklogSetStatus_Click(object sender, RoutedEventArgs e)
        {
            // The same menu-then-selection fallback as the other backlog handlers.
            var game = GetGameFromMenuItem(sender) ?? _lastSelectedBacklogGame;
            if (game == null) return;
            // A blank or missing Tag is ignored rather than stored as a status.
            if (sender is not MenuItem mi || mi.Tag is not string tag || string.IsNullOrWhiteSpace(tag))
                return;

            // The BEATEN check ignores case, so "beaten" also starts the completion flow and
            // BacklogStatus is not written here.
            if (string.Equals(tag, "BEATEN", StringComparison.OrdinalIgnoreCase))
            {
                MarkBacklogGameAsPlayed(game);
                return;
            }

            {
                // Any other status stays in the backlog list.
                game.BacklogStatus = tag;
                // Any other tag is stored with its exact text and case.
                _backlogViewModel.NotifyStatsChanged();
                if (_lastSelectedBacklogGame == game) PopulateBacklogDetailPanel(game);
                SaveGamesAsync();
            }
        }

        private void BacklogSetProgress_Click(object sender, RoutedEventArgs e)
        {
            // The game is resolved the same way as in the other menu handlers.
            var game = GetGameFromMenuItem(sender) ?? _lastSelectedBacklogGame;
            if (game == null) return;

            // The dialog is pre-filled with the current percent, or left empty when none is set.
            var current = game.BacklogProgressPercent?.ToString() ?? "";
            var dlg = new TextInputDialog(Helpers.Localization.LocalizationManager.Tr("SET PROGRESS"), string.Format(Helpers.Localization.LocalizationManager.Tr("Completion % for {0} (0-100):"), game.Name), current, false)
            {
                Owner = this
            };
            // The input dialog's last argument is false here, while the notes dialog passes true.
            bool? ok = dlg.ShowDialog();
            // A cancelled dialog, empty input or non-numeric text leaves the progress unchanged.
            // Numbers out of range are clamped by ApplyBacklogProgress.
            if (ok == true && int.TryParse((dlg.InputValue ?? "").Trim(), out var pct))
            {
                ApplyBacklogProgress(game, pct);
            }
        }

        /// <summary>Applies a backlog completion % to a game (clamped 0–100), persists it, and — when the
        /// game climbs to 100% for the first time — offers to mark it BEATEN.</summary>
        public void ApplyBacklogProgress(EvmeRen.Models.GameData game, int pct)
        {
            if (game is null) return;
            // Clamping example: 150 becomes 100, and -5 becomes 0.
            pct = Math.Max(0, Math.Min(100, pct));
            // The flag is true when the stored progress was below 100, with null read as 0. It
            // must be computed before the overwrite below.
            bool hitHundred = (game.BacklogProgressPercent ?? 0) < 100;
            // The new value is stored before the prompt, so a No answer still keeps 100%.
            game.BacklogProgressPercent = pct;
            _backlogViewModel.NotifyStatsChanged();
            if (_lastSelectedBacklogGame == game) PopulateBacklogDetailPanel(game);
            SaveGamesAsync();

            // The prompt appears only on a climb to 100. For example, going from 90 to 100
            // prompts, while entering 100 again when 100 is already stored does not.
            if (pct >= 100 && hitHundred)
            {
                var ask = Views.Dialogs.DarkMessageBox.Show(
                    string.Format(Helpers.Localization.LocalizationManager.Tr("{0} is at 100%. Mark it as BEATEN?"), game.Name),
                    Helpers.Localization.LocalizationManager.Tr("MARK BEATEN?"),
                    MessageBoxButton.YesNo, MessageBoxImage.Question, this);
                if (ask == MessageBoxResult.Yes) MarkBacklogGameAsPlayed(game);
            }
        }

        /// <summary>
        /// The tags editor works on the same menu-or-selection game.
        /// </summary>
        private void BacklogEditTags_Click(object sender, RoutedEventArgs e)
        {
            var game = GetGameFromMenuItem(sender) ?? _lastSelectedBacklogGame;
            if (game is null) return;

            // A blank name is shown as a localized "this game" in the dialog title.
            var dialog = new EvmeRen.Views.Dialogs.TagEditorDialog(
                string.IsNullOrWhiteSpace(game.Name) ? Helpers.Localization.LocalizationManager.Tr("this game") : game.Name,
                game.CustomTags) { Owner = this };
            // Only a true result applies the tags; closing or cancelling keeps the old CustomTags.
            var result = dialog.ShowDialog();
            if (result == true)
            {
                // The dialog's tag list replaces the old one outright; nothing is merged.
                game.CustomTags = dialog.ResultTags;
                _backlogViewModel.NotifyStatsChanged();
                if (_lastSelectedBacklogGame == game) PopulateBacklogDetailPanel(game);
                // The board shows tags, so it is rebuilt only while board view is active.
                if (ViewModel.IsBacklogBoardView) RefreshBacklogBoard();
                SaveGamesAsync();
            }
        }

        /// <summary>
        /// The notes editor resolves its game like the other handlers.
        /// </summary>
        private void BacklogAddNotes_Click(object sender, RoutedEventArgs e)
        {
            var game = GetGameFromMenuItem(sender) ?? _lastSelectedBacklogGame;
            if (game == null) return;

            // The stored notes, or an empty string, pre-fill the dialog, and passing true selects
            // its multi-line form.
            var dlg = new TextInputDialog(Helpers.Localization.LocalizationManager.Tr("BACKLOG NOTES"), string.Format(Helpers.Localization.LocalizationManager.Tr("Add notes for {0}:"), game.Name), game.BacklogNotes ?? "", true)
            {
                Owner = this
            };
            // Cancelling leaves BacklogNotes as it was.
            bool? result = dlg.ShowDialog();
            if (result == true)
            {
                // The dialog's text is stored as returned, so an emptied box saves whatever
                // InputValue holds.
                game.BacklogNotes = dlg.InputValue;
                _backlogViewModel.NotifyStatsChanged();
                if (_lastSelectedBacklogGame == game) PopulateBacklogDetailPanel(game);
                if (ViewModel.IsBacklogBoardView) RefreshBacklogBoard();
                SaveGamesAsync();
            }
        }

        /// <summary>
        /// The hours editor uses the same menu-or-selection fallback.
        /// </summary>
        private void BacklogEditHours_Click(object sender, RoutedEventArgs e)
        {
            var game = GetGameFromMenuItem(sender) ?? _lastSelectedBacklogGame;
            if (game is null) return;

            // The current HLTB main-story and completionist hours seed the dialog.
            var dialog = new EvmeRen.Views.Dialogs.EditHoursDialog(
                string.IsNullOrWhiteSpace(game.Name) ? Helpers.Localization.LocalizationManager.Tr("this game") : game.Name,
                game.MainStoryHours,
                game.CompletionistHours)
            {
                Owner = this
            };
            // Only a confirmed dialog writes any hours.
            var result = dialog.ShowDialog();
            if (result == true)
            {
                // Both hour values are overwritten together from the dialog.
                game.MainStoryHours = dialog.MainStoryHours;
                game.CompletionistHours = dialog.CompletionistHours;
                // A user-entered value must never be overwritten by a later backfill pass.
                game.HltbUserOverride = true;
                // The fetch time is stamped with the manual edit, so the data counts as fresh as
                // of now.
                game.HltbFetchedUtc = DateTime.UtcNow;
                _backlogViewModel.NotifyStatsChanged();
                if (_lastSelectedBacklogGame == game) PopulateBacklogDetailPanel(game);
                SaveGamesAsync();
            }
        }

        /// <summary>
        /// Moves the game into the single-player list.
        /// </summary>
        private void BacklogMoveToSinglePlayer_Click(object sender, RoutedEventArgs e)
        {
            var game = GetGameFromMenuItem(sender) ?? _lastSelectedBacklogGame;
            if (game == null) return;

            // Remove simply returns false when the game is not in the multiplayer list, so this is
            // harmless for a game already in single-player.
            _backlogViewModel.MultiPlayerBacklogGames.Remove(game);
            // The type is set even for a game that was in neither list, which also makes it appear
            // in the single-player list.
            game.BacklogType = "SINGLE-PLAYER";
            if (!_backlogViewModel.SinglePlayerBacklogGames.Contains(game))
                _backlogViewModel.SinglePlayerBacklogGames.Add(game);
            _backlogViewModel.NotifyStatsChanged();
            // The board is rebuilt so the game shows under its new category.
            if (ViewModel.IsBacklogBoardView) RefreshBacklogBoard();
            SaveGamesAsync();
        }

        /// <summary>
        /// Mirror of the single-player move, going the other way.
        /// </summary>
        private void BacklogMoveToMultiplayer_Click(object sender, RoutedEventArgs e)
        {
            var game = GetGameFromMenuItem(sender) ?? _lastSelectedBacklogGame;
            if (game == null) return;

            // Removing from single-player is a no-op when the game is not there.
            _backlogViewModel.SinglePlayerBacklogGames.Remove(game);
            game.BacklogType = "MULTIPLAYER";
            if (!_backlogViewModel.MultiPlayerBacklogGames.Contains(game))
                _backlogViewModel.MultiPlayerBacklogGames.Add(game);
            _backlogViewModel.NotifyStatsChanged();
            if (ViewModel.IsBacklogBoardView) RefreshBacklogBoard();
            SaveGamesAsync();
        }

        /// <summary>
        /// A null from both sources is passed through and rejected inside MarkBacklogGameAsPlayed.
        /// </summary>
        private void BacklogMarkAsPlayed_Click(object sender, RoutedEventArgs e) =>
            MarkBacklogGameAsPlayed(GetGameFromMenuItem(sender) ?? _lastSelectedBacklogGame);

        /// <summary>
        /// A null target is handled by RemoveGameFromBacklog's guard.
        /// </summary>
        private void BacklogRemoveFromBacklog_Click(object sender, RoutedEventArgs e) =>
            RemoveGameFromBacklog(GetGameFromMenuItem(sender) ?? _lastSelectedBacklogGame);

        // Detail panel buttons carry the game in their Tag, falling back to the
        // selected backlog game.
        private void BacklogDetailRemove_Click(object sender, RoutedEventArgs e) =>
            RemoveGameFromBacklog((sender as Button)?.Tag as GameData ?? _lastSelectedBacklogGame);

        /// <summary>
        /// The Tag is read as GameData; any other Tag falls back to the selected game.
        /// </summary>
        private void BacklogDetailMarkPlayed_Click(object sender, RoutedEventArgs e) =>
            MarkBacklogGameAsPlayed((sender as Button)?.Tag as GameData ?? _lastSelectedBacklogGame);

        /// <summary>
        /// Routes a backlog game through the completion-review flow and
        /// removes it from the backlog on a successful Complete. Retro games
        /// (<see cref="GameData.IsRetro"/> true with a non-empty <c>RetroId</c>)
        /// are seeded from their ROM library entry. The explicit
        /// "Remove from backlog" path goes through <see cref="RemoveGameFromBacklog"/>.
        /// </summary>
        private async void MarkBacklogGameAsPlayed(GameData? game)
        {
            // The async void wrapper lets event handlers fire and forget. Exceptions from the
            // async body are caught inside it.
            if (game is null) return;
            await MarkBacklogGameAsPlayedAsync(game);
        }

        private async Task MarkBacklogGameAsPlayedAsync(GameData game)
        {
            try
            {
                // An already completed entry is not sent through the flow a second time.
                if (game is null || game.BacklogCompleted) return;

                // Retro backlog entries resolve to their ROM library entry.
                RetroGame? rom = game.IsRetro && !string.IsNullOrEmpty(game.RetroId)
                    ? RomLib?.Games.FirstOrDefault(r => string.Equals(r.Id, game.RetroId, StringComparison.Ordinal))
                    : null;

                // The completion record is seeded from the ROM entry when one is found, and from
                // the backlog game otherwise.
                var seeded = rom is not null
                    ? Helpers.LibraryGameToCompletedMapper.FromRetroGame(rom)
                    : Helpers.LibraryGameToCompletedMapper.FromGameData(game);
                // Only non-retro games are passed as the backlog source game.
                var backlogSourceGame = rom is null ? game : null;
                // Both the source game and the ROM are passed in, with one of them null depending
                // on which path was taken.
                var result = await Helpers.CompletionFlowHelper.RunMarkCompleteFlowAsync(seeded, this, backlogSourceGame, rom);
                // A null result means the flow was not completed, so the game stays in the backlog
                // untouched.
                if (result is null) return;

                // Mark the ROM entry completed in the retro library.
                if (rom is not null)
                {
                    // The ROM entry is flagged completed with a UTC time and persisted before the
                    // backlog game is changed.
                    rom.Completed = true;
                    rom.BacklogCompletedUtc = DateTime.UtcNow;
                    // Without a RomLib, the ROM flags change only in memory.
                    if (RomLib is not null) await RomLib.AddOrUpdateGameAsync(rom);
                }

                // After Complete: stamp BacklogCompleted and mark BEATEN
                game.BacklogCompleted = true;
                game.IsCompleted = true;
                // DateCompleted holds the local calendar date as text in yyyy-MM-dd form.
                game.DateCompleted = DateTime.Today.ToString("yyyy-MM-dd");
                game.BacklogStatus = "BEATEN";
                // Progress is forced to 100 so a beaten game never shows partial completion.
                game.BacklogProgressPercent = 100;

                // Remove from both backlog lists (only one contains it, but harmless).
                _backlogViewModel.SinglePlayerBacklogGames.Remove(game);
                // The game leaves both lists but keeps its backlog fields. BacklogCompleted is
                // what lets a later add go through.
                _backlogViewModel.MultiPlayerBacklogGames.Remove(game);

                // The detail panel is cleared only when it was showing this game.
                if (_lastSelectedBacklogGame == game)
                {
                    _lastSelectedBacklogGame = null;
                    // PopulateBacklogDetailPanel is called with null to empty the panel.
                    PopulateBacklogDetailPanel(null);
                }

                // The save starts before the notifications, so a failure in them cannot skip it.
                SaveGamesAsync();
                // The beaten notification is best-effort, and its failure does not undo
                // completion.
                try { NotifyBacklogGameBeaten(); } catch { /* best-effort */ }

                // Check whether the backlog deadline was met.
                try { await CheckDeadlineMetOnBeatenAsync(game); } catch { /* non-critical */ }
            }
            catch (Exception ex)
            {
                // Any failure in the flow is logged as a breadcrumb only, and state already
                // written stays written.
                Helpers.CrashLogger.Breadcrumb("MarkBacklogGameAsPlayed (suppressed): " + ex.Message);
            }
        }

        /// <summary>Clears every backlog field so a game removed from the backlog leaves
        /// no stale status/progress/priority state behind.</summary>
        private static void ResetBacklogFields(GameData g)
        {
            // Clearing BacklogType takes the game out of every backlog category.
            g.BacklogType = null;
            g.BacklogPriority = null;
            g.BacklogDateAdded = null;
            g.BacklogNotes = null;
            // BacklogCompleted returns to false, so the game can later be added again through the
            // normal add path.
            g.BacklogCompleted = false;
            g.BacklogStatus = null;
            g.BacklogProgressPercent = null;
            // The deadline is cleared as well, so a later re-add starts without one.
            g.BacklogDeadline = null;
        }

        // Removes a game from the backlog and clears its backlog fields.
        private void RemoveGameFromBacklog(GameData? game)
        {
            // A null game from both the sender and the selection is ignored.
            if (game is null) return;
            // Flag reset + list removal only; no files are touched.
            _backlogViewModel.SinglePlayerBacklogGames.Remove(game);
            // Both lists are tried because the game's BacklogType may not match the list it is
            // actually in.
            _backlogViewModel.MultiPlayerBacklogGames.Remove(game);
            // The fields are reset after list removal. Tags, HLTB hours and completion flags are
            // not part of this reset.
            ResetBacklogFields(game);

            // Clear detail panel if this game was selected
            if (_lastSelectedBacklogGame == game)
            {
                _lastSelectedBacklogGame = null;
                // Emptying the panel keeps it from showing a game that is no longer in the
                // backlog.
                PopulateBacklogDetailPanel(null);
            }

            // The cleared fields reach storage through this save.
            SaveGamesAsync();
        }

        // ==================== BACKLOG PRIORITY UP/DOWN ====================

        private void BacklogPriorityUp_Click(object sender, RoutedEventArgs e)
        {
            // The up/down buttons read only their Tag and do not fall back to the selected game.
            var game = (sender as Button)?.Tag as GameData;
            if (game != null)
            {
                // A lower number means higher priority. An unset priority is read as 4, so one
                // click gives 3, and Math.Max stops at 1. For example, 2 becomes 1, and 1 stays 1.
                game.BacklogPriority = Math.Max(1, (game.BacklogPriority ?? 4) - 1);
                _backlogViewModel.NotifyStatsChanged();
                SaveGamesAsync();
            }
        }

        private void BacklogPriorityDown_Click(object sender, RoutedEventArgs e)
        {
            var game = (sender as Button)?.Tag as GameData;
            if (game != null)
            {
                // An unset priority has nothing below it.
                if (game.BacklogPriority == null)
                {
                    // No priority set → nothing to lower
                    return;
                }
                // Priorities 1 and 2 step down by one. A value of 3 or more becomes unset. For
                // example, 1 becomes 2, 2 becomes 3, and 3 becomes null.
                game.BacklogPriority = game.BacklogPriority.Value < 3 ? game.BacklogPriority.Value + 1 : (int?)null;
                _backlogViewModel.NotifyStatsChanged();
                SaveGamesAsync();
            }
        }

        // ==================== SET ALL PRIORITIES ====================

        private void BacklogSetAllPriorities_Click(object sender, RoutedEventArgs e)
        {
            // Backlog games without a priority.
            var gamesWithoutPriority = _backlogViewModel.AllBacklogGames()
                .Where(g => !g.BacklogPriority.HasValue)
                .ToList();

            // The check and the loop both cover single- and multiplayer games together.
            if (gamesWithoutPriority.Count == 0)
            {
                // This dialog gets no Owner, unlike the per-game priority dialogs below.
                new ConfirmationDialog("SET ALL PRIORITIES", () => Helpers.Localization.LocalizationManager.Tr("All backlog games already have a priority assigned."), false).ShowDialog();
                return;
            }

            // Ask for priority on each game
            foreach (var game in gamesWithoutPriority)
            {
                var priorityDlg = new PrioritySelectionDialog(game.Name, Helpers.Localization.LocalizationManager.Tr("SET PRIORITY")) { Owner = this };
                // A dialog closed without true counts as Cancel, and the loop stops there.
                if (priorityDlg.ShowDialog() != true || priorityDlg.ResultChoice == PrioritySelectionDialog.PriorityDialogResult.Cancel)
                {
                    // Priorities already chosen before a cancel are kept and saved below.
                    break; // User cancelled - stop setting priorities
                }
                else if (priorityDlg.ResultChoice == PrioritySelectionDialog.PriorityDialogResult.Skip)
                {
                    // A skipped game keeps its null priority.
                    continue; // Skip this game, move to next
                }
                else if (priorityDlg.SelectedPriority.HasValue)
                {
                    // A confirmed dialog with no selected priority leaves the game unchanged.
                    game.BacklogPriority = priorityDlg.SelectedPriority.Value;
                }
            }

            // These calls always run, even when no game was changed.
            _backlogViewModel.NotifyStatsChanged();
            SaveGamesAsync();
        }

        // ==================== EXPORT BACKLOG ====================
        private async void BacklogExport_Click(object sender, RoutedEventArgs e)
        {
            // Exporting the backlog is charged as an action fee.
            try
            {
                // The fee is charged before the file is built. A refused charge writes nothing and
                // shows nothing.
                if (!await Services.Economy.ActionFeeService.TryChargeAsync(
                        Services.Economy.ActionFeeService.ExportBacklog,
                        "backlog_export",
                        "Exported backlog to CSV file"))
                {
                    // A refused charge ends the export quietly.
                    return;
                }

                try
                {
                    // The file goes to the user's desktop with a local-time stamp in its name, so
                    // a run in a different second gets a new file instead of overwriting.
                    var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), $"EvmeRen_Backlog_{DateTime.Now:yyyyMMdd_HHmmss}.csv");
                    var sb = new StringBuilder();
                    // Columns are Name, Category, Priority and Installed. Single-player rows come
                    // first, then multiplayer rows.
                    sb.AppendLine("Name,Category,Priority,Installed");
                    foreach (var g in _backlogViewModel.SinglePlayerBacklogGames)
                        sb.AppendLine($"{CsvField(g.Name)},Single-Player,{CsvField(g.BacklogPriorityLabel)},{(string.Equals(g.Status, "INSTALLED", StringComparison.OrdinalIgnoreCase) ? "Installed" : "Not Installed")}");
                    foreach (var g in _backlogViewModel.MultiPlayerBacklogGames)
                        sb.AppendLine($"{CsvField(g.Name)},Multiplayer,{CsvField(g.BacklogPriorityLabel)},{(string.Equals(g.Status, "INSTALLED", StringComparison.OrdinalIgnoreCase) ? "Installed" : "Not Installed")}");
                    // File.WriteAllText uses UTF-8 without a byte-order mark.
                    File.WriteAllText(path, sb.ToString());
                    // The success dialog shows the full path of the written file.
                    new ConfirmationDialog("EXPORT BACKLOG", () => Helpers.Localization.LocalizationManager.Tr("Backlog exported to:") + "\n" + path, false).ShowDialog();
                }
                catch (Exception ex)
                {
                    // File errors are shown to the user through FriendlyError instead of reaching
                    // the outer handler.
                    new ConfirmationDialog("EXPORT BACKLOG", () => string.Format(Helpers.Localization.LocalizationManager.Tr("Failed: {0}"), EvmeRen.Helpers.FriendlyError.For(ex)), false).ShowDialog();
                }
            }
            catch (Exception outerEx)
            {
                // The outer handler catches failures in the fee charge itself and only logs them.
                Helpers.CrashLogger.Breadcrumb("BacklogExport_Click (suppressed): " + outerEx.Message);
            }
        }

        /// <summary>RFC 4180 CSV field: quote when the value contains a delimiter, quote or line break,
        /// doubling any embedded quotes so names like "Blasto, Inc." or "She said "hi"" stay intact.</summary>
        private static string CsvField(string? value)
        {
            // A null value becomes an empty field.
            value ??= string.Empty;
            // Values without any of these characters pass through untouched, including leading or
            // trailing spaces.
            if (value.IndexOfAny(new[] { ',', '"', '\n', '\r' }) >= 0)
                return "\"" + value.Replace("\"", "\"\"") + "\"";
            return value;
        }

        // ==================== DETAIL PANEL UNINSTALL ====================

        /// <summary>
        /// Uninstall handler for the detail panel.
        /// </summary>
        private async void DetailUninstall_Click(object sender, RoutedEventArgs e)
        {
            // Failures are logged as breadcrumbs and not shown to the user.
            try
            {
                // The target is the main view model's selected game, not the backlog selection.
                var game = ViewModel.SelectedGame;
                if (game is null) return;

                // A missing uninstall service results in a notification instead of an error.
                if (App.Services.GetService<UninstallService>() is not { } svc)
                {
                    ShowNotificationText(Helpers.Localization.LocalizationManager.Tr("Uninstall is unavailable right now."));
                    return;
                }

                // The helper gets the notification callback and a save delegate, so it reports
                // progress and persists changes itself.
                await Helpers.UninstallFlowHelper.RunUninstallAsync(
                    game, this, svc, ShowNotificationText, () => SaveGamesAsync());
            }
            catch (Exception ex)
            {
                Helpers.CrashLogger.Breadcrumb("DetailUninstall_Click (suppressed): " + ex.Message);
            }
        }

        // ==================== BACKLOG BOARD VIEW ====================

        private List<GameData> CollectBeatenForBoard()
        {
            // The service is created on first use and reused afterward.
            _backlogBeatenService ??= new Services.Data.BacklogBeatenService();
            // PC games, retro games (null when RomLib is missing) and the retro projection go to
            // the collector. Its result is then narrowed by the board filter.
            var beaten = _backlogBeatenService.Collect(ViewModel.Games, RomLib?.Games, WireRetroProjection);
            return FilterForBoard(beaten);
        }
    }
}
