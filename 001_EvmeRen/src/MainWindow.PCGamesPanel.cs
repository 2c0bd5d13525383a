/*
 * Prepares the right-click menus of the PC games list and the backlog list each time they open. It
 * works out which game a menu belongs to, rewrites item headers with localized text, credit fees,
 * thumbnails and lock or check glyphs, and shows or hides items by install state, platform and
 * owned entitlements. Items are found by their string Tag, so the headers depend on tags set on
 * the menu items. The chosen PC game is kept in _ctxMenuGame for the menu's click handlers, while
 * the backlog handlers resolve their game from the clicked item and then launch it, install it,
 * navigate to it or copy its name. Save requests go through a coalescer, which copies the game
 * collection on the UI thread before an encrypted write and counts writes in flight under a lock.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Imaging;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models;
using EvmeRen.ViewModels;
using EvmeRen.ViewModels.Retro;
using EvmeRen.Views;
using EvmeRen.Services.Completion;
using EvmeRen.Services.Data;
using EvmeRen.Services.Economy;
using EvmeRen.Services.Platform;
using EvmeRen.Services.Retro;

namespace EvmeRen;

public partial class MainWindow
{
    /// <summary>
    /// Rebuilds the whole PC games row menu on every open, so no header or visibility is trusted
    /// from an earlier open. It can also be re-entered from the completion-load continuation below,
    /// which passes the same menu and event args.
    /// </summary>
    private void PcGamesCtxMenu_Opened(object sender, RoutedEventArgs e)
    {
        if (sender is not ContextMenu ctx) return;

        TrackPcGamesRowMenu(ctx);

        // Prefers the row the menu was placed on; the list's selected item is used only when the
        // placement target carries no GameData.
        GameData? clicked = null;
        if (ctx.PlacementTarget is FrameworkElement fe && fe.DataContext is GameData gd)
            clicked = gd;
        if (clicked == null)
            clicked = GamesListControl.SelectedItem as GameData;

        // Assigned even when null, so a game from an earlier open is never left behind for the
        // click handlers.
        _ctxMenuGame = clicked;

        // Runs before the null check, so the pulse rows are set even when no game could be found.
        ApplyPulseMenuState(ctx, clicked);

        // If we still can't determine which game this menu belongs to,
        // leave the remaining rows untouched.
        if (clicked == null)
            return;

        // Fee headers are reset first; the hide item's header is then replaced with the restore
        // text for hidden games, and this order is what makes the replacement stick.
        ApplyContextMenuFeeLabels(ctx);
        ApplyPcGamesPinAndSortMenuState(ctx, clicked);

        var hideLibraryItem = FindItemByTag(ctx, "FeeRemoveLibrary");
        if (hideLibraryItem != null && clicked.IsHidden)
            hideLibraryItem.Header = "👁  " + LocalizationManager.Tr("RESTORE TO LIBRARY");

        // ── Play / Install — title tracks installed vs not, thumbnail mirrors the list row.
        foreach (var obj in ctx.Items)
        {
            if (obj is not MenuItem mi) continue;
            if ((mi.Tag as string) != "PlayInstallItem") continue;
            // PSN titles count as installed whatever their Status. Status is compared
            // case-sensitively here, whereas the backlog menu compares it ignoring case.
            bool installed = clicked.Status == "INSTALLED"
                             || string.Equals(clicked.Platform, "PSN", StringComparison.OrdinalIgnoreCase);
            // For an installed game named "Doom", the header reads the translated PLAY, a space,
            // then "DOOM".
            mi.Header = (installed
                ? LocalizationManager.Tr("PLAY") + " "   // Installed
                : LocalizationManager.Tr("INSTALL") + " ") // NOT Installed
                       + (clicked.Name ?? string.Empty).ToUpperInvariant();
            // Hidden for Xbox 360 titles.
            mi.Visibility = (string.Equals(clicked.Platform, "Xbox", StringComparison.OrdinalIgnoreCase)
                             && XboxEditionLabel.IsXbox360(clicked.EffectivePlatformEdition))
                ? Visibility.Collapsed : Visibility.Visible;
            // Loads the cover lazily; any exception is swallowed, so the item simply opens without
            // an icon.
            if (clicked.RowThumbnail == null)
            {
                try { ImageStorageService.LoadCoverImageForRow(clicked); }
                catch { }
            }
            var thumb = clicked.RowThumbnail;
            // A 36×22 black, clipped box whose image fills it and crops the overflow, mirroring
            // the list row's thumbnail.
            mi.Icon = thumb != null
                ? new Border
                {
                    Width = 36,
                    Height = 22,
                    CornerRadius = new CornerRadius(2),
                    ClipToBounds = true,
                    Background = Brushes.Black,
                    Child = new Image { Source = thumb, Stretch = Stretch.UniformToFill }
                }
                : null;
            // Only the first top-level item tagged PlayInstallItem is updated.
            break;
        }

        ApplyPartyUpMenuState(ctx, clicked);

        // ID wins over AppId; this key is used for both the completion lookup and the removal fee.
        var key = clicked.ID ?? clicked.AppId;
        var completedSvc = App.Services.GetService<CompletedGameService>();
        var entitlements = App.Services.GetService<EntitlementsService>();
        var walletSvc = App.Services.GetService<WalletService>();
        if (completedSvc == null) return;

        // Not waited on here (the load finishes on this thread, so blocking would hang): before
        // the first load ends, the menu is filled again once it has, if it is still open.
        var load = completedSvc.LoadAsync();
        // The refill is queued only for a successful load; a faulted or cancelled load leaves the
        // menu as built here. It goes through the dispatcher because the continuation may run off
        // the UI thread.
        if (!load.IsCompleted)
            _ = load.ContinueWith(_ => Dispatcher.BeginInvoke(new Action(() =>
                { if (ctx.IsOpen) PcGamesCtxMenu_Opened(ctx, e); })),
                TaskContinuationOptions.OnlyOnRanToCompletion);
        // Decides below whether the item offers removal or marking.
        var alreadyComp    = completedSvc.IsAlreadyCompleted(key!);
        var candUnlocked   = false;
        var walletCanAfford = false;

        if (entitlements != null)
        {
            // Checked synchronously; without the entitlements service candUnlocked stays false, so
            // the item shows the locked state.
            candUnlocked = entitlements.IsOwnedAsync("completed_page_unlocked")
                .GetAwaiter().GetResult();
        }
        if (walletSvc != null && candUnlocked)
        {
            var wallet = walletSvc.LoadAsync().GetAwaiter().GetResult();
            // The wallet is read only once the page is unlocked. For example, 40 credits against a
            // fee of 50 gives false and disables the item.
            walletCanAfford = wallet.CurrentCredits >= ActionFeeService.MarkComplete;
        }

        // While the Completed page is still locked the item stays clickable;
        // once unlocked it needs enough credits for the fee.
        bool markCompleteEnabled = !candUnlocked || walletCanAfford;
        // Searches only top-level items, unlike FindItemByTag.
        var annexItem = FindMarkAsCompleteItem(ctx);
        if (annexItem != null)
        {
            // Removal stays enabled regardless of credits. A fee of 0 or less shows the FREE text;
            // a positive fee is shown as "N CR".
            if (alreadyComp)
            {
                annexItem.IsEnabled = true;
                long removeFee = EvmeRen.Services.Economy
                    .CompletionRemovalFee.ForSourceGameId(key!);
                annexItem.Header = removeFee > 0
                    ? $"🗑  {LocalizationManager.Tr("REMOVE COMPLETED")}  ·  {removeFee} CR"
                    : "🗑  " + LocalizationManager.Tr("REMOVE COMPLETED  ·  FREE");
            }
            else if (!candUnlocked)
            {
                // Here candUnlocked is false, so markCompleteEnabled is always true; only the lock
                // glyph differs from the unlocked case.
                annexItem.IsEnabled = markCompleteEnabled;
                annexItem.Header = $"🔒  {LocalizationManager.Tr("MARK AS COMPLETE")}  ·  {ActionFeeService.MarkComplete} CR";
            }
            else
            {
                // Enabled only when the wallet covers the MarkComplete fee.
                annexItem.IsEnabled = markCompleteEnabled;
                annexItem.Header = $"🏆  {LocalizationManager.Tr("MARK AS COMPLETE")}  ·  {ActionFeeService.MarkComplete} CR";
            }
        }

        // Rate this Game — shows the user's current score (when set).
        var rateItem = FindItemByTag(ctx, "RateGameItem");
        if (rateItem != null)
        {
            // A set rating such as "8" appears as "· 8/10"; an empty or null rating shows the bare
            // label.
            rateItem.Header = string.IsNullOrEmpty(clicked.PersonalRating)
                ? "⭐  " + LocalizationManager.Tr("RATE THIS GAME")
                : "⭐  " + LocalizationManager.Tr("RATE THIS GAME")
                           + "  ·  " + clicked.PersonalRating + "/10";
        }

        // Speed Run This Game — localized header.
        var speedrunItem = FindItemByTag(ctx, "SpeedrunThisItem");
        if (speedrunItem != null)
        {
            // Uses the indexer with a resource key rather than Tr with English text.
            speedrunItem.Header = "⏱  " + LocalizationManager.Instance["Speedrun_P12_SpeedrunThisCtx"];
        }

        // Stream This Game — header reads the title in caps so the menu
        // always confirms which title gets streamed.
        var streamItem = FindItemByTag(ctx, "StreamThisItem");
        if (streamItem != null)
        {
            // The translated format string must contain {0}; the title is upper-cased with the
            // invariant culture.
            streamItem.Header = "📺  " + string.Format(
                LocalizationManager.Tr("STREAM {0}"),
                (clicked.Name ?? string.Empty).ToUpperInvariant());
        }

        // Run as Administrator — checkbox state per game (stored flag).
        var runAsAdminItem = FindItemByTag(ctx, "RunAsAdminItem");
        // The checkbox glyph is redrawn from the game's stored flag on each open.
        if (runAsAdminItem != null)
            runAsAdminItem.Header = (clicked.RunAsAdmin ? "☑" : "☐") + "  "
                                    + LocalizationManager.Tr("RUN AS ADMINISTRATOR");

        var groupByTitleItem = FindItemByTag(ctx, "GroupByTitleItem");
        if (groupByTitleItem != null)
            ApplyGroupByTitleMenuState(groupByTitleItem);

        // Backlog entry — header swaps between ADD TO BACKLOG and REMOVE FROM
        // BACKLOG depending on current state; a lock icon shows while the
        // backlog page is not unlocked.
        bool backlogPageUnlocked = entitlements != null
            && entitlements.IsOwnedAsync("backlog_page_unlocked").GetAwaiter().GetResult();
        // The backlog entitlement is queried even when the item is absent, and it is read
        // synchronously like the completion one.
        var backlogItem = FindItemByTag(ctx, "BacklogItem");
        if (backlogItem != null)
        {
            // A game with a backlog type that is not yet completed always offers removal, locked
            // page or not; a completed backlog entry offers adding again.
            if (!string.IsNullOrEmpty(clicked.BacklogType) && !clicked.BacklogCompleted)
            {
                backlogItem.Header = "➕  " + LocalizationManager.Tr("REMOVE FROM BACKLOG");
            }
            else if (!backlogPageUnlocked)
            {
                backlogItem.Header = $"🔒  {LocalizationManager.Tr("ADD TO BACKLOG")}  ·  {ActionFeeService.AddToBacklog} CR";
            }
            else
            {
                backlogItem.Header = $"➕  {LocalizationManager.Tr("ADD TO BACKLOG")}  ·  {ActionFeeService.AddToBacklog} CR";
            }
        }

        // Launcher submenu — visible only when owned; populated per open so
        // slot edits show up on the next open.
        try
        {
            // Any exception from the ownership check or the population step is swallowed, leaving
            // the submenu as it was.
            foreach (var obj in ctx.Items)
            {
                if (obj is not MenuItem mi) continue;
                if ((mi.Tag as string) != "GsLauncherItem") continue;
                bool owned = GSLauncherAccess.IsOwned();
                mi.Visibility = owned ? Visibility.Visible : Visibility.Collapsed;
                if (owned) PopulateGsLauncherSubmenu(mi);
                break;
            }
        }
        catch
        {
            // Leave the submenu as it is on failure.
        }

        // "GS Focus Rules for this game" — visible only when GS Focus is owned.
        var gsFocusItem = FindItemByTag(ctx, "GsFocusRulesItem");
        if (gsFocusItem != null)
        {
            gsFocusItem.Header = "🧭  " + LocalizationManager.Tr("GS FOCUS RULES FOR THIS GAME");
            // The header is set even when the item ends up collapsed.
            gsFocusItem.Visibility = GsFocusAccess.IsOwned() ? Visibility.Visible : Visibility.Collapsed;
        }

        // Uninstall — installed titles only.
        var uninstallItem = FindItemByTag(ctx, "UninstallItem");
        // Compared exactly against "INSTALLED", with case, as in the play check above.
        if (uninstallItem != null)
            uninstallItem.Visibility = clicked.Status == "INSTALLED" ? Visibility.Visible : Visibility.Collapsed;

        // Re-measure after the headers and visibilities above changed.
        ctx.InvalidateMeasure();
        // Forces a synchronous layout pass so the already-open menu resizes to the new headers at
        // once.
        ctx.UpdateLayout();
    }

    /// <summary>
    /// Each slot row gets ▲ LABEL · game name when configured, plain ▲ LABEL · (empty) when not.
    /// </summary>
    private static void PopulateGsLauncherSubmenu(MenuItem gsLauncherItem)
    {
        try
        {
            // Walks only direct children; rows without a string Tag, such as separators, are
            // skipped.
            foreach (var obj in gsLauncherItem.Items)
            {
                if (obj is not MenuItem mi)
                    continue;
                if (mi.Tag is not string dirTag)
                    continue;

                string glyph;
                LauncherSlotDirection dir;
                // Any tag other than Down, Left or Right maps to the Up slot. A row tagged "Top"
                // would read the Up slot but still show "▲ TOP", because the caption comes from
                // the raw tag.
                switch (dirTag)
                {
                    case "Down":
                        glyph = "▼";
                        dir = LauncherSlotDirection.Down;
                        break;
                    case "Left":
                        glyph = "◀";
                        dir = LauncherSlotDirection.Left;
                        break;
                    case "Right":
                        glyph = "▶";
                        dir = LauncherSlotDirection.Right;
                        break;
                    default:
                        glyph = "▲";
                        dir = LauncherSlotDirection.Up;
                        break;
                }

                var caps = dirTag.ToUpperInvariant();

                var slot = GSLauncherPreferences.GetSlot(dir);
                bool configured = slot.IsConfigured;

                // A configured slot with a blank display name shows the translated "Game set";
                // otherwise the name is trimmed.
                mi.Header = configured
                    ? $"{glyph}  {caps}  ·  {(string.IsNullOrWhiteSpace(slot.DisplayName) ? LocalizationManager.Tr("Game set") : slot.DisplayName.Trim())}"
                    : $"{glyph}  {caps}  ·  {LocalizationManager.Tr("(empty)")}";

                // Configured slots show their on-disk thumbnail; an empty slot has no icon.
                if (configured)
                {
                    var gsLauncherThumbIcon = GatedBitmap.FromFile(slot.ThumbnailPath, 0, 44);
                    // A null bitmap clears the icon, so a missing thumbnail file never leaves an
                    // old image behind.
                    if (gsLauncherThumbIcon != null)
                        mi.Icon = new Border
                        {
                            Width = 30,
                            Height = 30,
                            CornerRadius = new CornerRadius(4),
                            ClipToBounds = true,
                            Background = Brushes.Black,
                            Child = new Image { Source = gsLauncherThumbIcon, Stretch = Stretch.UniformToFill },
                        };
                    else
                        mi.Icon = null;
                }
                else
                {
                    mi.Icon = null;
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Each tag that is missing from the menu is skipped silently.
    /// </summary>
    private static void ApplyContextMenuFeeLabels(ContextMenu ctx)
    {
        SetTaggedFeeHeader(ctx, "FeeEditName", LocalizationManager.Tr("EDIT NAME"), ActionFeeService.EditGameTitle);
        SetTaggedFeeHeader(ctx, "FeeRemoveLibrary", "🚫  " + LocalizationManager.Tr("HIDE FROM LIBRARY"), ActionFeeService.DeleteGame);
        SetTaggedFeeHeader(ctx, "FeeJournalEntry", "✏  " + LocalizationManager.Tr("WRITE NEW JOURNAL ENTRY"), ActionFeeService.CreateJournalEntry);
        SetTaggedFeeHeader(ctx, "FeeStickyNote", "📌  " + LocalizationManager.Tr("NEW STICKY NOTE"), ActionFeeService.CreateStickyNote);
    }

    /// <summary>
    /// The header format is "label · fee CR"; for example, a fee of 25 gives "EDIT NAME · 25 CR".
    /// </summary>
    private static void SetTaggedFeeHeader(ItemsControl menu, string tag, string label, long fee)
    {
        var item = FindItemByTag(menu, tag);
        if (item != null)
            item.Header = $"{label}  ·  {fee} CR";
    }

    /// <summary>
    /// Depth-first search that checks an item's own tag before its children, so the first match in
    /// menu order wins.
    /// </summary>
    private static MenuItem? FindItemByTag(ItemsControl menu, string tag)
    {
        foreach (var obj in menu.Items)
        {
            if (obj is not MenuItem mi) continue;
            if ((mi.Tag as string) == tag) return mi;
            // Search nested submenus as well.
            var nested = FindItemByTag(mi, tag);
            if (nested != null) return nested;
        }
        return null;
    }

    /// <summary>
    /// Unlike the PC games menu, the game comes only from the placement target, with no fallback to
    /// the selection.
    /// </summary>
    private void BacklogCtxMenu_Opened(object sender, RoutedEventArgs e)
    {
        if (sender is not ContextMenu ctx) return;
        ApplyPulseMenuState(ctx, (ctx.PlacementTarget as FrameworkElement)?.DataContext as GameData);

        // Locate Play/Install by tag, falling back to the first MenuItem.
        var playInstallItem = FindItemByTag(ctx, "BacklogPlayInstallItem")
                              ?? ctx.Items.OfType<MenuItem>().FirstOrDefault();

        if (playInstallItem != null)
        {
            GameData? clicked = null;
            if (ctx.PlacementTarget is FrameworkElement fe && fe.DataContext is GameData gd)
                clicked = gd;

            if (clicked != null)
            {
                // Status is matched ignoring case, and PSN titles count as installed.
                bool installed = string.Equals(clicked.Status, "INSTALLED", StringComparison.OrdinalIgnoreCase)
                                 || string.Equals(clicked.Platform, "PSN", StringComparison.OrdinalIgnoreCase);
                playInstallItem.Header = (installed
                    ? LocalizationManager.Tr("PLAY")
                    : LocalizationManager.Tr("INSTALL"))
                    + " " + (clicked.Name ?? string.Empty).ToUpperInvariant();
                // Hidden for Xbox 360 titles.
                playInstallItem.Visibility = (string.Equals(clicked.Platform, "Xbox", StringComparison.OrdinalIgnoreCase)
                                              && XboxEditionLabel.IsXbox360(clicked.EffectivePlatformEdition))
                    ? Visibility.Collapsed : Visibility.Visible;
                // Make sure the row thumbnail is loaded before binding it into the icon.
                if (clicked.RowThumbnail == null)
                {
                    try { ImageStorageService.LoadCoverImageForRow(clicked); }
                    catch { /* best-effort; menu opens without an icon on failure */ }
                }
                var bmp = clicked.RowThumbnail;
                playInstallItem.Icon = bmp != null
                    ? new Border
                    {
                        Width = 36,
                        Height = 22,
                        CornerRadius = new CornerRadius(2),
                        ClipToBounds = true,
                        Background = Brushes.Black,
                        Child = new Image { Source = bmp, Stretch = Stretch.UniformToFill }
                    }
                    : null;
            }
        }

        // Shows the same MarkComplete fee as the PC games menu.
        var markPlayedItem = FindItemByTag(ctx, "BacklogMarkPlayedItem");
        if (markPlayedItem != null)
            markPlayedItem.Header = "✅  " + LocalizationManager.Tr("MARK AS PLAYED / COMPLETED")
                                  + $"  ·  {ActionFeeService.MarkComplete} CR";

        // Speed Run This Game under the Backlog row — hidden when the affordance toggle
        // is off or the speedrun page isn't owned.
        var backlogSpeedrunItem = FindItemByTag(ctx, "BacklogSpeedrunThisItem");
        if (backlogSpeedrunItem != null)
            backlogSpeedrunItem.Visibility = IsSpeedrunAffordanceVisible()
                ? Visibility.Visible
                : Visibility.Collapsed;
    }

    /// <summary>
    /// True when the speedrun affordances toggle is on AND the user owns the speedrun page.
    /// </summary>
    internal static bool IsSpeedrunAffordanceVisible()
    {
        // Any exception, including one from reading preferences, yields false, so the item stays
        // hidden.
        try
        {
            if (!SpeedrunPreferences.ShowSpeedrunAffordances) return false;
            var ent = App.Services?.GetService<EntitlementsService>();
            return ent != null && ent.IsOwned("speedrun_page_unlocked");
        }
        catch { return false; }
    }

    /// <summary>
    /// Top-level only; a MarkAsCompleteItem inside a submenu is not found.
    /// </summary>
    private static MenuItem? FindMarkAsCompleteItem(ItemsControl menu)
    {
        foreach (var obj in menu.Items)
        {
            if (obj is not MenuItem mi) continue;
            if ((mi.Tag as string) == "MarkAsCompleteItem") return mi;
        }
        return null;
    }

    private void BacklogLaunchGame_Click(object sender, RoutedEventArgs e)
    {
        // A null result means the click could not be tied to a game, and nothing happens.
        var game = GetGameFromMenuItem(sender);
        if (game == null) return;

        // Installs run fire-and-forget; the returned task is not awaited or observed here.
        if (string.Equals(game.Status, "INSTALLED", StringComparison.OrdinalIgnoreCase))
        {
            LaunchGameNow(game);
        }
        else
        {
            _ = GameLaunchOrchestrator.InstallAsync(game, this);
        }
    }

    private void BacklogViewInPcGames_Click(object sender, RoutedEventArgs e)
    {
        var game = GetGameFromMenuItem(sender);
        if (game == null) return;

        // Retro games are matched in the ROM library by exact RetroId. An empty RetroId never
        // matches, so it reports "Item not found".
        if (game.IsRetro)
        {
            var retro = RomLib?.Games.FirstOrDefault(r =>
                !string.IsNullOrEmpty(game.RetroId) && string.Equals(r.Id, game.RetroId, StringComparison.Ordinal));
            if (retro != null)
            {
                // Switches to the retro page first so its view model exists before the selection
                // is set.
                Retro_Click(this, null);
                if (RetroPageContent?.DataContext is RetroPageViewModel vm)
                    vm.SelectedGame = retro;
            }
            else
                ShowNotificationText(LocalizationManager.Tr("Item not found."));
            return;
        }

        // Tries an ID match, then the same instance, then name plus path ignoring case, with a
        // null path treated as empty.
        var target =
            ViewModel.Games.FirstOrDefault(g => !string.IsNullOrEmpty(game.ID) && g.ID == game.ID)
            ?? ViewModel.Games.FirstOrDefault(g => ReferenceEquals(g, game))
            ?? ViewModel.Games.FirstOrDefault(g =>
                   string.Equals(g.Name, game.Name, StringComparison.OrdinalIgnoreCase)
                   && string.Equals(g.Path ?? string.Empty, game.Path ?? string.Empty, StringComparison.OrdinalIgnoreCase));
        if (target == null)
        {
            ShowNotificationText(LocalizationManager.Tr("Item not found."));
            return;
        }

        // Navigates first so the list is visible, then selects, scrolls, records the selection and
        // fills the detail panel in that order.
        NavigateToPCGamesSplitView();
        GamesListControl.SelectedItem = target;
        GamesListControl.ScrollIntoView(target);
        _lastSelectedGameInListView = target;
        PopulateDetailPanel(target);
    }

    private void BacklogCopyName_Click(object sender, RoutedEventArgs e)
    {
        var game = GetGameFromMenuItem(sender);
        if (game != null)
        {
            Clipboard.SetText(game.Name);
            ShowNotificationText(string.Format(LocalizationManager.Tr("Copied \"{0}\" to clipboard"), game.Name));
        }
    }

    private void DetailGameAction_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button button && button.Tag is GameData game)
        {
            // A close action ends here, so the launch counter counts only launch and install
            // clicks.
            if (TryHandleDetailGameActionClose(game))
                return;

            ViewModel.CareerStats.LaunchButtonClicked += 1;

            if (game.Status == "INSTALLED")
            {
                LaunchGameNow(game);
            }
            else
            {
                _ = GameLaunchOrchestrator.InstallAsync(game, this);
            }
        }
    }

    #region Save and Load

    /// <summary>
    /// Returns at once; the coalescer performs the write later. Callers that need the data on disk
    /// await FlushPendingSavesAsync.
    /// </summary>
    public Task SaveGamesAsync()
    {
        _saveCoalescer.RequestSave(SaveFilePath, WriteGamesSnapshotAsync);
        return Task.CompletedTask;
    }

    public Task SaveHistoricalGamesAsync() => SaveGamesAsync();

    public Task FlushPendingSavesAsync() => _saveCoalescer.FlushAllAsync();

    /// <summary>
    /// The snapshot is taken when the coalescer runs this writer, not when the save was requested,
    /// so it holds the latest games.
    /// </summary>
    private Task WriteGamesSnapshotAsync() =>
        SaveEncryptedAsync(SnapshotOnUiThread(ViewModel.Games), SaveFilePath, stableLocal: true);

    /// <summary>Copy on the UI thread so a coalesced background write never enumerates a live collection.</summary>
    private List<GameData> SnapshotOnUiThread(System.Collections.ObjectModel.ObservableCollection<GameData> collection)
    {
        try
        {
            // On the UI thread the copy is made directly; from other threads it is marshalled
            // synchronously below.
            if (Dispatcher.CheckAccess())
                return SnapshotPersistable(collection);

            // During shutdown the window may already be closing; use what's there best-effort.
            if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
                return SnapshotPersistable(collection);

            return Dispatcher.Invoke(() => SnapshotPersistable(collection));
        }
        catch
        {
            // If the snapshot fails, a direct copy is tried next, and if that also fails the
            // exception propagates and no write is made, so the saved file is kept.
            return SnapshotPersistable(collection);
        }
    }

    /// <summary>
    /// Null entries are dropped; the list is presized to the collection count.
    /// </summary>
    private static List<GameData> SnapshotPersistable(System.Collections.ObjectModel.ObservableCollection<GameData> collection)
    {
        var list = new List<GameData>(collection.Count);
        foreach (var g in collection)
        {
            if (g == null) continue;
            list.Add(g);
        }

        return list;
    }

    /// <summary>
    /// The counter goes up before the await and down in finally, so it counts writes still in
    /// flight even when one throws.
    /// </summary>
    private async Task SaveEncryptedAsync<T>(T data, string filePath, bool stableLocal = false)
    {
        lock (_saveLock)
        {
            _pendingSaveOperations++;
        }

        try
        {
            await EncryptedSnapshotWriter.WriteAsync(data, filePath, stableLocal).ConfigureAwait(false);
        }
        finally
        {
            lock (_saveLock)
            {
                _pendingSaveOperations--;
            }
        }
    }

    /// <summary>
    /// Delegates the parsing to DataLoadService.
    /// </summary>
    public static List<GameData> ParseGamesFile(string filePath) => DataLoadService.ParseGamesFile(filePath);
    #endregion
}
