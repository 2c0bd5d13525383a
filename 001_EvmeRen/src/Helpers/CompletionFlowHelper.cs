using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using EvmeRen.Controls;
using EvmeRen.Models;
using EvmeRen.Services.Economy;
using EvmeRen.Services.Career;
using EvmeRen.Services.Completion;
using EvmeRen.Services.Retro;
using EvmeRen.Views.Dialogs;
using EvmeRen.Helpers.Localization;

namespace EvmeRen.Helpers;

/// <summary>
/// Entry points for marking a game complete and undoing it. Both flows return a "nothing happened"
/// value (null or false) instead of throwing, so callers only check the result.
/// </summary>
public static class CompletionFlowHelper
{
    /// <summary>
    /// Returns the stored completion, or null when the user cancelled, was refused, could not pay,
    /// or any step threw. The seeded game's CompletedDate may be overwritten before the dialog
    /// opens.
    /// </summary>
    public static async Task<CompletedGame?> RunMarkCompleteFlowAsync(
        CompletedGame seededGame,
        Window owner,
        GameData? sourceGame = null,
        Models.Retro.RetroGame? sourceRom = null,
        Action? refreshTab = null,
        string? proofPath = null,
        GameData? library = null,
        Models.Retro.RetroGame? retroGame = null,
        Models.Retro.RetroGame? retroSourceGame = null)
    {
        // library, retroGame and retroSourceGame are the names some callers give the two sources.
        sourceGame ??= library;
        sourceRom ??= retroGame ?? retroSourceGame;
        try
        {
            var ents0 = App.Services.GetService<EvmeRen.Services.Economy.EntitlementsService>();
            // Without the page unlock the flow shows the Completed page instead, and nothing is
            // recorded or charged.
            if (ents0 != null && !await ents0.IsOwnedAsync("completed_page_unlocked"))
            {
                var mw0 = owner as MainWindow ?? System.Windows.Application.Current.MainWindow as MainWindow;
                if (mw0 != null) mw0.Completed_Click(null, null);
                return null;
            }

            var completedServiceCheck = App.Services.GetService<CompletedGameService>();
            // A quick check before the dialog so the user doesn't fill it in for a game that is
            // already completed. AddAsync below repeats the check on the final record.
            if (completedServiceCheck != null && !string.IsNullOrEmpty(seededGame.SourceGameId) &&
                await completedServiceCheck.IsAlreadyCompletedAsync(seededGame.SourceGameId))
            {
                DarkMessageBox.Show(
                    string.Format(LocalizationManager.Tr("\"{0}\" is already in your Completed Games."), seededGame.GameTitle) +
                    "\n\n" + LocalizationManager.Tr("A game can only be marked complete once."),
                    LocalizationManager.Tr("ALREADY COMPLETED"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information,
                    owner);
                return null;
            }

            // Seed the dialog with the date of the last earned achievement before it
            // opens, so the Date Completed picker shows it; the user can still override.
            // On failure the dialog's own default (today) is kept.
            if (sourceGame != null || sourceRom != null)
            {
                try
                {
                    // A retro ROM takes precedence when both sources are given.
                    var lastEarned = sourceRom != null
                        ? await LastAchievementDateResolver.TryResolveRetroAsync(sourceRom)
                        : await LastAchievementDateResolver.TryResolveAsync(sourceGame!, true);
                    if (lastEarned.HasValue)
                    {
                        seededGame.CompletedDate = lastEarned.Value;
                    }
                }
                catch (Exception prefetchEx)
                {
                    CrashLogger.Breadcrumb("Mark-complete: last-achievement date lookup failed for '" +
                        seededGame.GameTitle + "' (using today): " + prefetchEx.Message);
                }
            }

            Sfx.Window();
            var dialog = new MarkCompleteDialog(seededGame, true)
            {
                Owner = owner,
            };

            bool? dialogResult = dialog.ShowDialog();
            // Either a true dialog result or the Confirmed flag counts as acceptance, but a null
            // Result always cancels.
            if ((dialogResult != true && !dialog.Confirmed) || dialog.Result == null)
                return null;

            var game = dialog.Result;
            // A proof screenshot stands in as the record's picture when it has none.
            if (string.IsNullOrWhiteSpace(game.CoverImagePath) && !string.IsNullOrWhiteSpace(proofPath) && System.IO.File.Exists(proofPath))
                game.CoverImagePath = proofPath;

            var lookedUpGame = dialog.LookedUpGame;

            var gatekeeper = App.Services.GetService<PointsGatekeeperService>();
            if (gatekeeper == null)
            {
                LogCompletionFlow("ERROR: PointsGatekeeperService is null (not registered in DI).");
                return null;
            }

            var completedService = App.Services.GetService<CompletedGameService>();
            if (completedService == null)
            {
                LogCompletionFlow("ERROR: CompletedGameService is null (not registered in DI).");
                return null;
            }

            var walletService = App.Services.GetService<WalletService>();
            // Without a wallet service the balance pre-check is skipped, and SpendCreditsAsync
            // below remains the only guard on credits.
            if (walletService != null)
            {
                var wallet0 = await walletService.LoadAsync();
                if (wallet0.CurrentCredits < ActionFeeService.MarkComplete)
                {
                    DarkMessageBox.Show(
                        string.Format(LocalizationManager.Tr("This action costs {0}. You only have {1}."),
                            ActionFeeService.Format(ActionFeeService.MarkComplete),
                            ActionFeeService.Format(wallet0.CurrentCredits)),
                        LocalizationManager.Tr("Insufficient Credits"),
                        MessageBoxButton.OK, MessageBoxImage.Information, owner);
                    return null;
                }
            }

            // RESERVE the completion FIRST, THEN charge the fee -- never the reverse.
            // If the game was already completed, refuse with no charge. If the charge
            // then fails, remove the just-added entry again.
            var added = await completedService.AddAsync(game, false);
            // False means a completion for this game already exists. Returning here charges
            // nothing.
            if (!added)
            {
                DarkMessageBox.Show(
                    string.Format(LocalizationManager.Tr("\"{0}\" is already in your Completed Games."), game.GameTitle) +
                    "\n\n" + LocalizationManager.Tr("A game can only be marked complete once."),
                    LocalizationManager.Tr("ALREADY COMPLETED"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information,
                    owner);
                return null;
            }

            try
            {
                await gatekeeper.SpendCreditsAsync(ActionFeeService.MarkComplete, "mark_complete_fee", "Completion fee: " + game.GameTitle);
            }
            catch (Exception feeEx)
            {
                // Don't leave a free completion behind: undo the reservation.
                LogCompletionFlow("Fee deduction failed: " + feeEx.Message + ". Rolling back the reserved completion.");
                // Each rollback step is isolated, so a failed local removal still attempts the
                // server delete and still shows the error.
                try { await completedService.RemoveAsync(game.Id); } catch { }
                try
                {
                    // Delete the server copy of the reserved record too.
                    App.Services.GetService<EvmeRen.Services.Server.CompletedGamesClient>()
                        ?.DeleteAsync(completedService.GetDedupeKey(game));
                }
                catch { }
                // The fee failure is reported only after the reservation has been undone.
                DarkMessageBox.Show(
                    string.Format(LocalizationManager.Tr("Failed to deduct {0} CR fee: {1}"), ActionFeeService.MarkComplete, FriendlyError.For(feeEx)),
                    LocalizationManager.Tr("FEE DEDUCTION FAILED"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Error,
                    owner);
                return null;
            }

            // Mirror the completion onto the library game immediately
            // (IsCompleted + DateCompleted) and persist it right away.
            StampLibraryCompletion(game, owner);

            // Awards are keyed by the dedupe key rather than the record id, so a game removed and
            // marked again does not repeat activity, backlog or 100% awards.
            var dedupeKey = completedService.GetDedupeKey(game);
            var alreadyAwarded = await completedService.HasBeenAwardedAsync(dedupeKey);

            if (!alreadyAwarded)
            {
                var tracker = App.Services.GetService<ActivityTracker>();
                if (tracker != null)
                {
                    await tracker.Track(ActivityType.GameMarkedComplete, game.GameTitle, 0, null, null);
                    if (game.HundredPercent)
                        await tracker.Track(ActivityType.GameHundredPercented, game.GameTitle, 0, null, null);
                }

                // Backlog outcome: if this game was on a backlog queue, record that it
                // was completed. Counted on the first award only, keyed by the game's
                // source id (or its title when there is none).
                if (WasOnBacklog(game, owner))
                {
                    EvmeRen.Services.Server.ActivityEvents.RecordBacklogCompleted(
                        string.IsNullOrEmpty(game.SourceGameId) ? game.GameTitle : game.SourceGameId);
                    try { EvmeRen.Services.Career.AchievementProgressSignals.BacklogItemCompleted(); } catch { }
                }

                // Marked only after tracking and backlog signals run. An exception above leaves
                // the key unmarked, and a later completion can award again.
                await completedService.MarkAwardedAsync(dedupeKey);
            }

            // Give non-library completions a Library identity.
            if (string.IsNullOrWhiteSpace(game.SourceGameId))
            {
                try
                {
                    var promoteWindow = owner as MainWindow ?? System.Windows.Application.Current.MainWindow as MainWindow;
                    if (promoteWindow != null)
                    {
                        var promoted = await promoteWindow.PromoteCompletionToLibraryAsync(game, lookedUpGame);
                        if (promoted != null)
                        {
                            try { promoteWindow.Dispatcher.Invoke(() => promoteWindow.RefreshListItems()); }
                            catch { }
                        }
                    }
                }
                catch (Exception promoteEx)
                {
                    // Promotion failure is logged only. The completion is already stored and paid
                    // for, so nothing is rolled back.
                    LogCompletionFlow("Promotion failed (suppressed, the completion is kept): " + promoteEx.Message);
                }
            }

            // The toast and overlay come after all awaited persistence, so they are shown only for
            // a completion that has been stored and charged.
            ShowCompletionToast(game, owner);
            EvmeRen.Controls.GameCompletedOverlay.ShowSummary(game);
            // The caller's tab is refreshed once the completion is stored and shown.
            try { refreshTab?.Invoke(); } catch { }

            // Fire-and-forget: enrich the record (HowLongToBeat main time) and
            // push the freshly-created completed game to the server.
            var enrichGame = game;
            var signalGame = sourceGame;  // the source library game, for the completion reporter
            // Runs off the UI thread and is not awaited, so the caller gets the game before
            // enrichment and server sync finish. Every failure in here is swallowed.
            _ = Task.Run(async () =>
            {
                // Report the completion to the account's platform. Runs independently
                // of the enrichment below.
                try { await PsnCompletionSignalReporter.ReportManualCompletionAsync(signalGame).ConfigureAwait(false); }
                catch { /* never affects the local completion */ }

                try
                {
                    // HowLongToBeat hours are fetched only when the record has none and a title
                    // exists to search by.
                    if (!enrichGame.HltbMainHours.HasValue && !string.IsNullOrWhiteSpace(enrichGame.GameTitle))
                    {
                        try
                        {
                            // Falls back to a new instance when the service is not registered in
                            // DI.
                            var hltb = App.Services.GetService<EvmeRen.Services.Data.HltbService>() ?? new EvmeRen.Services.Data.HltbService();
                            var (main, _) = await hltb.FetchHoursAsync(enrichGame.GameTitle);
                            if (main.HasValue)
                            {
                                enrichGame.HltbMainHours = main;
                                try { await completedService.UpdateAsync(enrichGame); } catch { }
                            }
                        }
                        catch { }
                    }

                    // Runs whether or not enrichment succeeded, so the server always receives the
                    // record, with hours when they were found.
                    var cgClient = App.Services.GetService<EvmeRen.Services.Server.CompletedGamesClient>();
                    if (cgClient != null)
                        await cgClient.SyncUpAsync(new[] { enrichGame });

                    var ach = App.Services.GetService<EvmeRen.Services.Career.AchievementEngine>();
                    if (ach != null)
                    {
                        // Use the completed game's cover as the context cover for
                        // achievements that fire here.
                        var ctxCover = EvmeRen.Helpers.Achievements.AchievementIconMapper.FirstUsableCover(
                            new[] { enrichGame.CoverImagePath });
                        await ach.RunServerSweepAsync(string.IsNullOrEmpty(ctxCover) ? null : ctxCover);
                    }
                }
                catch { }
            });

            return game;
        }
        catch (Exception exMC)
        {
            LogCompletionFlow($"EXCEPTION: {exMC.GetType().Name}: {exMC.Message}\n{exMC.StackTrace}");
            return null;
        }
    }

    /// <summary>
    /// Reverses a mark-as-complete. The removal fee depends on how the record
    /// was added: records the app added itself are free.
    ///
    /// Order: confirm -> check affordability -> delete the completed record ->
    /// charge. If the charge fails after the record is gone, the record is
    /// restored and the removal reports failure.
    ///
    /// Caller owns the CompletedGames reload and the completion metadata sweep
    /// afterwards.
    /// </summary>
    public static async Task<bool> RunRemoveCompletedFlowAsync(GameData game, Window owner)
    {
        try
        {
            // Every early exit returns false, meaning nothing was removed.
            if (game == null) return false;

            var completedService = App.Services.GetService<CompletedGameService>();
            if (completedService == null) return false;

            var sourceId = game.ID ?? game.AppId;
            if (string.IsNullOrEmpty(sourceId) || !await completedService.IsAlreadyCompletedAsync(sourceId))
                return false;

            // Find the record once, BEFORE deleting it, so the fee and the
            // restore-on-failure snapshot both come from it.
            var record = await completedService.FindBySourceGameIdAsync(sourceId);
            // The fee is computed from the record before deletion, because the record no longer
            // exists afterwards.
            var fee = CompletionRemovalFee.For(record);

            string costLine = fee > 0
                ? string.Format(LocalizationManager.Tr("This costs {0} CR."), fee)
                : CompletionRemovalFee.IsAppAdded(record)
                    ? LocalizationManager.Tr("EvmeRen added this game automatically, so removing it is free.")
                    : LocalizationManager.Tr("This removal is free.");

            var confirm = DarkMessageBox.Show(
                string.Format(LocalizationManager.Tr("Remove \"{0}\" from your completed games?"), game.Name) +
                "\n\n" + costLine,
                LocalizationManager.Tr("REMOVE COMPLETED GAME"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                owner);
            if (confirm != MessageBoxResult.Yes) return false;

            // Affordability is checked UP FRONT (no charge yet) so a low balance
            // leaves the record alone.
            if (fee > 0 && !await ActionFeeService.CanAffordAsync(fee))
            {
                // Nothing has been deleted or charged at this point.
                return false;
            }

            // False means the record vanished between the check and the removal. Nothing is
            // charged then.
            var removed = await completedService.RemoveBySourceGameIdAsync(sourceId);
            if (!removed)
            {
                return false;
            }

            // A free removal (fee 0) never calls the charge.
            if (fee > 0 && !await ActionFeeService.TryChargeAsync(fee, "remove_completion", "Removed completion record"))
            {
                // The charge failed after the removal: put the record back.
                if (record != null)
                {
                    try
                    {
                        // A restore failure is only logged, and the method still reports failure
                        // with the record possibly gone.
                        await completedService.AddAsync(record, false);
                    }
                    catch (Exception restoreEx)
                    {
                        CrashLogger.Breadcrumb("RunRemoveCompletedFlowAsync: restore-after-failed-charge failed: " + restoreEx.Message);
                    }
                }
                return false;
            }

            // The library is unstamped only after the record is gone and any fee is paid. A failed
            // charge leaves the library marked.
            UnstampLibraryCompletion(sourceId, owner);
            CompletedRemovedToast.Show(game);
            return true;
        }
        catch (Exception ex)
        {
            CrashLogger.Breadcrumb("RunRemoveCompletedFlowAsync (suppressed): " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// True when the completed game came off a backlog queue: a matching library
    /// or backlog-stats entry with a backlog type, or a matching retro library
    /// entry with a backlog type. A null game or a lookup failure is "not backlog".
    /// </summary>
    private static bool WasOnBacklog(CompletedGame game, Window owner)
    {
        try
        {
            if (game == null || string.IsNullOrWhiteSpace(game.SourceGameId)) return false;
            string sourceId = game.SourceGameId;

            // A completion's source id may be a library ID, AppId or RetroId, so all three are
            // compared without case.
            static bool MatchesSource(GameData gd, string id) =>
                string.Equals(gd.ID, id, StringComparison.OrdinalIgnoreCase)
                || string.Equals(gd.AppId, id, StringComparison.OrdinalIgnoreCase)
                || string.Equals(gd.RetroId, id, StringComparison.OrdinalIgnoreCase);

            // The library list first, then the backlog stats context's own lists.
            var mainWindow = owner as MainWindow ?? System.Windows.Application.Current?.MainWindow as MainWindow;
            if (mainWindow?.ViewModel is { } vm)
            {
                foreach (var gd in vm.Games)
                    if (MatchesSource(gd, sourceId) && !string.IsNullOrWhiteSpace(gd.BacklogType)) return true;

                var stats = mainWindow.BacklogStatsContext;
                if (stats != null)
                {
                    // These backlog-stats lists can hold games that are not in vm.Games.
                    foreach (var gd in stats.SinglePlayerBacklogGames)
                        if (MatchesSource(gd, sourceId) && !string.IsNullOrWhiteSpace(gd.BacklogType)) return true;
                    foreach (var gd in stats.MultiPlayerBacklogGames)
                        if (MatchesSource(gd, sourceId) && !string.IsNullOrWhiteSpace(gd.BacklogType)) return true;
                }
            }

            // Retro library backlog.
            var retroSvc = App.Services?.GetService<IRomLibraryService>();
            if (retroSvc?.Games != null)
            {
                foreach (var r in retroSvc.Games)
                    if (string.Equals(r.Id, sourceId, StringComparison.OrdinalIgnoreCase) &&
                        !string.IsNullOrWhiteSpace(r.BacklogType)) return true;
            }

            return false;
        }
        catch (Exception ex)
        {
            EvmeRen.Helpers.CrashLogger.Breadcrumb("WasOnBacklog (suppressed): " + ex.Message);
        }

        return false;
    }

    private static void ShowCompletionToast(CompletedGame game, Window owner)
    {
        try
        {
            var mainWindow = owner as MainWindow ?? System.Windows.Application.Current.MainWindow as MainWindow;
            if (mainWindow?.MainContentGrid != null)
            {
                // 100% completions get a trophy and gold accent, and ordinary completions a check
                // mark and green.
                var emoji = game.HundredPercent ? "🏆" : "✅";
                var title = game.HundredPercent ? LocalizationManager.Tr("100% COMPLETED!") : LocalizationManager.Tr("GAME COMPLETED!");
                var msg = string.Format(LocalizationManager.Tr("{0} on {1}"), game.GameTitle, game.System);
                var accentHex = game.HundredPercent ? "#FFD700" : "#00C853"; // Gold for 100%, Green for completed

                // Pass the game's cover to the toast.
                AchievementToast.ShowAchievementToast(mainWindow.MainContentGrid, emoji, title, msg, accentHex,
                    0, 0, LocalizationManager.Tr("COMPLETION RECORDED"), 0, "", "",
                    EvmeRen.Helpers.Achievements.AchievementIconMapper.FirstUsableCover(new[] { game.CoverImagePath }));
            }
        }
        catch { }
    }

    /// <summary>
    /// Clears the library game's completion mark (IsCompleted + DateCompleted) in
    /// memory and persists it right away, so a removed completion doesn't come
    /// back from the library's own IsCompleted flag.
    /// </summary>
    private static void UnstampLibraryCompletion(string sourceGameId, Window owner)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(sourceGameId)) return;

            var mainWindow = owner as MainWindow ?? System.Windows.Application.Current.MainWindow as MainWindow;
            if (mainWindow?.ViewModel == null) return;
            var changed = false;
            foreach (var gd in mainWindow.ViewModel.Games)
            {
                if (string.Equals(gd.ID, sourceGameId, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(gd.AppId, sourceGameId, StringComparison.OrdinalIgnoreCase))
                    if (ClearCompletedMark(gd)) changed = true;
            }
            PersistStamps(mainWindow, changed);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Mirrors a just-created CompletedGame onto the in-memory library game
    /// (IsCompleted + DateCompleted) and persists it to disk immediately.
    /// </summary>
    private static void StampLibraryCompletion(CompletedGame game, Window owner)
    {
        try
        {
            // Games without a source id are left to promotion in the mark-complete flow.
            if (string.IsNullOrWhiteSpace(game.SourceGameId)) return;

            var mainWindow = owner as MainWindow ?? System.Windows.Application.Current.MainWindow as MainWindow;
            if (mainWindow?.ViewModel == null) return;

            // An unset CompletedDate becomes an empty string here, so such a game is marked
            // completed but keeps a blank date.
            var stampDate = StoredDate(game.CompletedDate);
            var changed = false;
            foreach (var gd in mainWindow.ViewModel.Games)
            {
                if (string.Equals(gd.ID, game.SourceGameId, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(gd.AppId, game.SourceGameId, StringComparison.OrdinalIgnoreCase))
                    if (StampCompletedDate(gd, stampDate)) changed = true;
            }

            PersistStamps(mainWindow, changed);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Overwrites the library game's completion DATE with the CompletedGames
    /// record's date. Unlike StampCompletedDate (which only fills a BLANK date),
    /// this realigns a game whose library date differs from the record.
    /// Idempotent; persists only on change.
    /// </summary>
    public static void RestampLibraryCompletionDate(CompletedGame game, Window owner)
    {
        try
        {
            if (game == null || string.IsNullOrWhiteSpace(game.SourceGameId)) return;
            var mainWindow = owner as MainWindow ?? System.Windows.Application.Current.MainWindow as MainWindow;
            if (mainWindow?.ViewModel == null) return;

            var stampDate = StoredDate(game.CompletedDate);
            // An unset date never overwrites an existing library date.
            if (stampDate.Length == 0) return;

            var changed = false;
            foreach (var gd in mainWindow.ViewModel.Games)
            {
                if (string.Equals(gd.ID, game.SourceGameId, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(gd.AppId, game.SourceGameId, StringComparison.OrdinalIgnoreCase))
                {
                    if (!gd.IsCompleted) { gd.IsCompleted = true; changed = true; }
                    if (!string.Equals(gd.DateCompleted, stampDate, StringComparison.Ordinal))
                    {
                        gd.DateCompleted = stampDate;
                        changed = true;
                    }
                }
            }
            PersistStamps(mainWindow, changed);
        }
        catch
        {
        }
    }

    private static void PersistStamps(MainWindow mainWindow, bool changed)
    {
        // Skipping the save when nothing changed keeps repeated stamps cheap and idempotent.
        if (!changed) return; // nothing to persist -- no point re-serialising the library

        // Same write path the regular saves use, then flush so the change is
        // durable right away.
        mainWindow.SaveGamesAsync();
        // Neither call is awaited, so this method returns before the write finishes.
        mainWindow.FlushPendingSavesAsync();
    }

    /// <summary>Date format used when stamping completions; empty for an unset date.</summary>
    private static string StoredDate(DateTime date) => date.Year > 1 ? date.ToString("yyyy-MM-dd") : string.Empty;

    internal static void LogCompletionFlow(string msg)
    {
        try
        {
            // Logging failures are swallowed so they never break the flow being logged.
            DebugLog.WriteToDebugFiles("MarkComplete-Debug.txt", $"{DateTime.Now:HH:mm:ss.fff}  {msg}{Environment.NewLine}");
        }
        catch
        {
        }
    }

    /// <summary>
    /// Returns true only when a field actually changed, so callers persist only on a real change.
    /// </summary>
    internal static bool ClearCompletedMark(GameData gd)
    {
        var changed = false;
        if (gd.IsCompleted)
        {
            gd.IsCompleted = false;
            changed = true;
        }

        if (!string.IsNullOrWhiteSpace(gd.DateCompleted))
        {
            gd.DateCompleted = string.Empty;
            changed = true;
        }

        return changed;
    }

    /// <summary>
    /// An existing library DateCompleted is kept. Only a blank date is filled from the completion.
    /// </summary>
    private static bool StampCompletedDate(GameData gd, string stampDate)
    {
        var changed = false;
        if (!gd.IsCompleted) { gd.IsCompleted = true; changed = true; }
        if (string.IsNullOrWhiteSpace(gd.DateCompleted)) { gd.DateCompleted = stampDate; changed = true; }
        return changed;
    }
}
