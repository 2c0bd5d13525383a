/*
 * Runs the backlog area of the main window: the yearly goal card, the pledge card, per-game
 * deadlines, the backlog detail panel and the backlog stats panels. Click handlers get a service
 * from App.Services, change its state, then call the matching Refresh method, which writes the
 * results into named controls and ViewModel properties. NotifyBacklogGameBeaten is the entry point
 * after a game is completed; it reloads the goal card and then passes the event on to the pledge
 * streak. Deadline edits change the GameData, save the games, then refresh the detail panel, the
 * board and the deadlines list. The bottom-panel refresh has a flag that stops it from running
 * again while it is already running.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using EvmeRen.Services.Data;
using EvmeRen.Services.Platform;
using EvmeRen.Views.Dialogs;
using EvmeRen.Models;
using EvmeRen.Services.Core;
using EvmeRen.Services.Server;
using EvmeRen.ViewModels;
using EvmeRen.Helpers;
using EvmeRen.Controls;
using EvmeRen.Services.Career;
using EvmeRen.Services.Economy;
using EvmeRen.Services.Retro;
using EvmeRen.Helpers.Achievements;
using EvmeRen.Helpers.Localization;
using EvmeRen.Services.Social;
using Path = System.IO.Path;
using EvmeRen.Models.Retro;
using Microsoft.Win32;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using SkiaSharp;

namespace EvmeRen
{
    public partial class MainWindow : Window
    {
        private System.Collections.Generic.IEnumerable<EvmeRen.Models.GameData> GauntletBeatenSource()
        {
            // Library games count only if they carry a BacklogType; when ViewModel or LibraryGames
            // is null this side falls back to an empty sequence, so a null never reaches Concat.
            var libraryGames = ViewModel?.LibraryGames?.Where(g => g != null && !string.IsNullOrEmpty(g.BacklogType))
                ?? System.Linq.Enumerable.Empty<EvmeRen.Models.GameData>();
            // Starts empty so that a failure in the retro branch still leaves a usable sequence
            // for the final Concat.
            var beatenRetro = System.Linq.Enumerable.Empty<EvmeRen.Models.GameData>();
            try
            {
                var retroGames = RomLib?.Games;
                if (retroGames != null)
                {
                    // Only completed retro backlog entries are mapped, whereas library games are
                    // not filtered on completion here. ToList runs the query inside the try, so an
                    // error thrown while enumerating or mapping is caught here and not later by
                    // the caller.
                    beatenRetro = retroGames
                        .Where(r => r != null && !string.IsNullOrEmpty(r.BacklogType) && r.BacklogCompleted)
                        .Select(EvmeRen.Helpers.RetroBacklogMapper.ToBacklogGameData)
                        .ToList();
                }
            }
            catch (Exception ex)
            {
                // A retro failure is only logged; the method still returns the library games
                // alone.
                EvmeRen.Helpers.CrashLogger.Breadcrumb($"GauntletBeatenSource retro (suppressed): {ex.Message}");
            }
            return libraryGames.Concat(beatenRetro);
        }

        private void RefreshGauntletCard()
        {
            // GauntletProgressText is treated as the marker that the card's controls exist; the
            // other controls are still null-checked one by one.
            if (GauntletProgressText == null) return;
            var svc = App.Services.GetService<EvmeRen.Services.Data.BacklogChallengeService>();
            int year = CurrentBacklogYear;
            var ch = svc?.GetForYear(year);
            // Beaten games come from the combined library and retro source; with no service the
            // count is 0.
            int beaten = svc?.CountBeatenThisYear(GauntletBeatenSource(), year) ?? 0;
            if (GauntletYearText != null)
                GauntletYearText.Text = string.Format(EvmeRen.Helpers.Localization.LocalizationManager.Instance["THE GAUNTLET · {0}"], year);
            // A missing challenge and a target of zero or less both show the empty state: the bar
            // is reset to 0 of 1 and the claim button is hidden.
            if (ch == null || ch.TargetCount <= 0)
            {
                GauntletProgressText.Text = EvmeRen.Helpers.Localization.LocalizationManager.Tr("No goal set yet.");
                if (GauntletProgressBar != null) { GauntletProgressBar.Maximum = 1; GauntletProgressBar.Value = 0; }
                if (GauntletClaimButton != null) GauntletClaimButton.Visibility = Visibility.Collapsed;
            }
            else
            {
                // For example, 15 beaten against a target of 12 on a goal already claimed reads
                // "15 / 12 beaten this year  ·  CLAIMED".
                GauntletProgressText.Text = string.Format(EvmeRen.Helpers.Localization.LocalizationManager.Instance["{0} / {1} beaten this year"], beaten, ch.TargetCount) + (ch.ClaimedUtc.HasValue ? "  ·  " + EvmeRen.Helpers.Localization.LocalizationManager.Instance["CLAIMED"] : "");
                // The bar value is clamped to the target, so in the 15 of 12 case the bar shows 12
                // and never overflows Maximum.
                if (GauntletProgressBar != null) { GauntletProgressBar.Maximum = ch.TargetCount; GauntletProgressBar.Value = Math.Min(beaten, ch.TargetCount); }
                // The claim button appears only when the goal is reached and has not been claimed
                // yet; after a claim it stays hidden even if more games are beaten.
                if (GauntletClaimButton != null) GauntletClaimButton.Visibility = (beaten >= ch.TargetCount && !ch.ClaimedUtc.HasValue) ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        private async void GauntletSetGoal_Click(object sender, RoutedEventArgs e)
        {
            var svc = App.Services.GetService<EvmeRen.Services.Data.BacklogChallengeService>();
            if (svc == null) return;
            int year = CurrentBacklogYear;
            var existing = svc.GetForYear(year);
            // When existing is null, the lifted comparison existing?.TargetCount > 0 is false, so
            // the dialog is prefilled with "12"; otherwise it shows the current target.
            string cur = existing?.TargetCount > 0 ? existing.TargetCount.ToString() : "12";
            var dlg = new EvmeRen.Views.Dialogs.TextInputDialog(EvmeRen.Helpers.Localization.LocalizationManager.Tr("SET GOAL"), string.Format(EvmeRen.Helpers.Localization.LocalizationManager.Instance["Games to beat in {0}:"], year), cur, false) { Owner = this };
            // Nothing is saved if the dialog is cancelled, if the input is not a number, or if the
            // number is 0 or less. Input is trimmed first, so " 15 " is read as 15.
            if (dlg.ShowDialog() == true && int.TryParse((dlg.InputValue ?? "").Trim(), out int target) && target > 0)
            {
                // The year and the new target go to GetOrCreateForYearAsync; the card is refreshed
                // only after that call finishes, so it reads the stored value.
                await svc.GetOrCreateForYearAsync(year, target);
                RefreshGauntletCard();
            }
        }

        private async void GauntletClaim_Click(object sender, RoutedEventArgs e)
        {
            var svc = App.Services.GetService<EvmeRen.Services.Data.BacklogChallengeService>();
            if (svc == null) return;
            int year = CurrentBacklogYear;
            // The same beaten source used for the progress text is passed in, so the claim is
            // judged on the numbers the card showed.
            var result = await svc.TryCompleteAsync(GauntletBeatenSource(), year);
            if (result != null && result.Ok)
            {
                // The awarded amounts are cast to int for the toast.
                EvmeRen.Controls.AchievementToast.ShowGoalToast(EvmeRen.Helpers.Localization.LocalizationManager.Tr("THE GAUNTLET"), EvmeRen.Helpers.Localization.LocalizationManager.Tr("Yearly backlog goal complete!"), (int)result.AwardedCr, (int)result.AwardedGs, (int)result.AwardedXp, "GOAL COMPLETE!", "");
            }
            // Runs whether or not the claim succeeded, so a successful claim hides the claim
            // button and adds the CLAIMED tag.
            RefreshGauntletCard();
        }

        /// <summary>
        /// Call when a library backlog game is marked completed (Mark as Played, finish minigame, etc.).
        /// Refreshes the Gauntlet progress and the pledge streak.
        /// </summary>
        public async void NotifyBacklogGameBeaten()
        {
            // The goal card and the pledge streak are in separate try blocks, so a failure in one
            // still lets the other run; both swallow errors.
            try
            {
                var challenge = App.Services.GetService<EvmeRen.Services.Data.BacklogChallengeService>();
                // The challenge data is loaded before the card reads it, because
                // RefreshGauntletCard calls the service's methods without awaiting anything
                // itself.
                if (challenge != null) await challenge.EnsureLoadedAsync();
                RefreshGauntletCard();
            }
            catch { /* best-effort */ }
            // No Buy 2026: a beaten library backlog game keeps the streak alive.
            try { await NotifyPledgeGameBeatenAsync(); } catch { /* best-effort */ }
        }

        // ----- No Buy 2026 card -----
        private void RefreshNoBuyCard()
        {
            // NoBuyStateText acts as the marker for the card; the tally text and the toggle button
            // are checked for null on their own.
            if (NoBuyStateText == null) return;
            var svc = App.Services.GetService<EvmeRen.Services.Data.BacklogPledgeService>();
            bool active = svc?.IsActive ?? false;
            int kept = svc?.TimesKept ?? 0;
            NoBuyStateText.Text = active ? EvmeRen.Helpers.Localization.LocalizationManager.Tr("ACTIVE — beat a game to keep it") : EvmeRen.Helpers.Localization.LocalizationManager.Tr("Inactive");
            // Green text marks an active pledge and white an inactive one.
            NoBuyStateText.Foreground = new SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString(active ? "#FF4CAF50" : "#FFFFFFFF"));
            if (NoBuyTallyText != null)
                NoBuyTallyText.Text = string.Format(EvmeRen.Helpers.Localization.LocalizationManager.Tr(kept == 1 ? "Kept {0} time" : "Kept {0} times"), kept);
            if (NoBuyToggleButton != null)
                NoBuyToggleButton.Content = active
                    ? EvmeRen.Helpers.Localization.LocalizationManager.Tr("CANCEL PLEDGE")
                    : EvmeRen.Helpers.Localization.LocalizationManager.Tr("START PLEDGE");
        }

        private async void NoBuyToggle_Click(object sender, RoutedEventArgs e)
        {
            var svc = App.Services.GetService<EvmeRen.Services.Data.BacklogPledgeService>();
            if (svc == null) return;
            // The button flips the state: an active pledge is broken and an inactive one is
            // started; the card is redrawn after either await.
            if (svc.IsActive) await svc.BreakPledgeAsync();
            else await svc.StartPledgeAsync();
            RefreshNoBuyCard();
        }

        /// <summary>
        /// Keep the streak alive when a library backlog game is beaten.
        /// </summary>
        private async System.Threading.Tasks.Task NotifyPledgeGameBeatenAsync()
        {
            var svc = App.Services.GetService<EvmeRen.Services.Data.BacklogPledgeService>();
            if (svc == null) return;
            // The card is redrawn only when the service reports the streak as kept; otherwise its
            // text stays unchanged.
            var kept = await svc.NotifyGameBeatenAsync();
            if (kept) RefreshNoBuyCard();
        }

        // ----- Deadlines list -----
        private void RefreshDeadlinesList()
        {
            if (DeadlinesList == null) return;
            // Only games with a deadline are listed, soonest first. A new list is built on each
            // call and replaces ItemsSource.
            var withDeadline = _backlogViewModel.AllBacklogGames()
                .Where(g => g != null && g.BacklogDeadline.HasValue)
                .OrderBy(g => g.BacklogDeadline!.Value)
                .ToList();
            DeadlinesList.ItemsSource = withDeadline;
        }

        private void BacklogSetDeadline_Click(object sender, RoutedEventArgs e)
        {
            // A game from the context menu wins; when there is none, the last game selected in a
            // backlog list is used, and SetDeadlineForGame ignores a null.
            var game = GetGameFromMenuItem(sender) ?? _lastSelectedBacklogGame;
            SetDeadlineForGame(game);
        }

        private void BacklogClearDeadline_Click(object sender, RoutedEventArgs e)
        {
            var game = GetGameFromMenuItem(sender) ?? _lastSelectedBacklogGame;
            ClearDeadlineForGame(game);
        }

        private void BoardDrawerSetDeadline_Click(object sender, RoutedEventArgs e)
            => SetDeadlineForGame(_backlogBoardViewModel?.SelectedBoardGame);

        private void SetDeadlineForGame(EvmeRen.Models.GameData game)
        {
            if (game == null) return;
            // The dialog shows the game's name, or a localized "this game" when the name is blank,
            // and is prefilled with the current deadline.
            var dlg = new DeadlineDialog(string.IsNullOrWhiteSpace(game.Name) ? EvmeRen.Helpers.Localization.LocalizationManager.Tr("this game") : game.Name, game.BacklogDeadline) { Owner = this };
            // Only a confirmed dialog that returns a date changes anything; clearing is done
            // through ClearDeadlineForGame and never here.
            if (dlg.ShowDialog() == true && dlg.ResultDate.HasValue)
            {
                game.BacklogDeadline = dlg.ResultDate;
                SaveGamesAsync();
                // The detail panel is rebuilt only when it is showing this game, so it does not
                // jump to another game.
                if (_lastSelectedBacklogGame == game) PopulateBacklogDetailPanel(game);
                if (ViewModel.IsBacklogBoardView) RefreshBacklogBoard();
                RefreshDeadlinesList();
            }
        }

        private void ClearDeadlineForGame(EvmeRen.Models.GameData game)
        {
            // A game without a deadline returns early, with no save and no refresh.
            if (game == null || !game.BacklogDeadline.HasValue) return;
            game.BacklogDeadline = null;
            SaveGamesAsync();
            if (_lastSelectedBacklogGame == game) PopulateBacklogDetailPanel(game);
            if (ViewModel.IsBacklogBoardView) RefreshBacklogBoard();
            RefreshDeadlinesList();
        }

        /// <summary>
        /// Call when a library backlog game is marked completed. If it had a deadline set and
        /// beating it was on or before that day, asks the server for the deadline-met reward.
        /// </summary>
        private async Task CheckDeadlineMetOnBeatenAsync(EvmeRen.Models.GameData game)
        {
            if (game == null || !game.BacklogDeadline.HasValue) return;
            // Comparing only the date parts means a game beaten on the deadline day itself still
            // qualifies; only a later day stops the request.
            if (System.DateTime.Now.Date > game.BacklogDeadline.Value.Date) return;
            // The server id falls back from ID to AppId to Name; when all are null the result is
            // "" and nothing is sent.
            string gameId = game.ID ?? game.AppId ?? game.Name ?? "";
            if (string.IsNullOrEmpty(gameId)) return;
            var client = App.Services.GetService<EvmeRen.Services.Server.ServerEconomyClient>();
            if (client == null) return;
            var form = new Dictionary<string, string>
            {
                ["gameId"] = gameId,
                ["deadline"] = game.BacklogDeadline.Value.ToString("yyyy-MM-dd")
            };
            // The third argument is a key string built from the same game id as the form.
            var result = await client.PostActionAsync(
                "/api/actions/backlog-deadline-met",
                form,
                "backlog-deadline:" + gameId);
            // The toast shows only when the server accepts and grants at least one positive
            // reward; an accepted request with all zero rewards shows nothing.
            if (result != null && result.Ok && (result.AwardedCr > 0 || result.AwardedXp > 0 || result.AwardedGs > 0))
            {
                EvmeRen.Controls.AchievementToast.ShowGoalToast(EvmeRen.Helpers.Localization.LocalizationManager.Tr("DEADLINE MET"), string.Format(EvmeRen.Helpers.Localization.LocalizationManager.Tr("Beat {0} before its deadline!"), game.Name), (int)result.AwardedCr, (int)result.AwardedGs, (int)result.AwardedXp, "GOAL COMPLETE!", EvmeRen.Helpers.Achievements.AchievementIconMapper.FirstUsableCover(game.RowThumbnailPath, game.CoverImagePath, game.CustomCoverImagePath, game.HeaderImagePath, game.CapsuleImagePath));
            }
            // Recorded after the request whatever its result, as long as a client and an id were
            // found above.
            EvmeRen.Services.Server.ActivityEvents.RecordBacklogDeadlineMet(gameId);
        }

        private void BacklogListControl_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Only the first added item is used; a selection being cleared, with nothing added,
            // leaves the panel and _lastSelectedBacklogGame as they are.
            if (e.AddedItems.Count > 0 && e.AddedItems[0] is GameData game)
            {
                _lastSelectedBacklogGame = game;
                if (sender is System.Windows.Controls.ListBox lb)
                {
                    // Clearing the other list keeps just one of the single-player and multiplayer
                    // lists showing a selection. Setting SelectedItem to null raises that list's
                    // SelectionChanged with no added items, and the check above ignores it.
                    if (lb == SinglePlayerBacklogListControl)
                        MultiPlayerBacklogListControl.SelectedItem = null;
                    else if (lb == MultiPlayerBacklogListControl)
                        SinglePlayerBacklogListControl.SelectedItem = null;
                }
                PopulateBacklogDetailPanel(game);
                // Tracking is skipped when no tracker exists or when
                // GameDetailsViewGuard.TryMarkViewedToday returns false for this game's name.
                if (_activityTracker != null && GameDetailsViewGuard.TryMarkViewedToday(game.Name))
                    _activityTracker.TrackChallengeOnly(ActivityType.GameDetailsViewed, game.Name);
            }
        }

        internal void OnGameStatusChanged(object sender, EvmeRen.Models.GameStatusChangedEventArgs e)
        {
            try
            {
                // Install counts are saved only for Steam games, using the new status. Any
                // exception in this handler is swallowed, so the regrouping may also be skipped.
                if (e.Game.IsSteamGame)
                    EvmeRen.Services.Core.SettingsService.SaveSteamInstallCounts(e.NewStatus);
                QueueGroupedRefilter();
            }
            catch { }
        }

        public void PopulateBacklogDetailPanel(GameData? game)
        {
            // Returning early leaves the ViewModel visibility flags as they were when the panel is
            // not built.
            if (BacklogDetailContainer == null) return;

            if (game == null)
            {
                // A null game shows the placeholder and hides the content, with nothing else
                // touched.
                ViewModel.IsBacklogDetailContentVisible = false;
                ViewModel.IsBacklogDetailPlaceholderVisible = true;
                return;
            }

            ViewModel.IsBacklogDetailContentVisible = true;
            ViewModel.IsBacklogDetailPlaceholderVisible = false;

            // Images load first; LoadBacklogGameImages also decides whether the logo text or the
            // logo image is visible, and the text filled in below only matters in the text case.
            LoadBacklogGameImages(game);

            // The upper-cased name is used for the ViewModel, the logo text and the stats-card
            // name.
            string gameName = (game.Name ?? string.Empty).ToUpper();

            // Placeholder blurbs are ignored so the detail panel can fall through to LongDescription.
            var effectiveDescription =
                EvmeRen.Services.Platform.InstalledGamesMetadataEnricher.IsBlankOrPlaceholderDescription(game.BlurbDescription)
                    ? (EvmeRen.Services.Platform.InstalledGamesMetadataEnricher.IsBlankOrPlaceholderDescription(game.LongDescription)
                        ? string.Empty
                        : game.LongDescription ?? string.Empty)
                    : game.BlurbDescription;
            // Ends up empty when both the blurb and the long description are blank or
            // placeholders.
            string gameDescription = effectiveDescription;
            string notes = string.IsNullOrEmpty(game.BacklogNotes) ? string.Empty : game.BacklogNotes;

            ViewModel.BacklogGameName = gameName;
            ViewModel.BacklogDescription = gameDescription;
            ViewModel.BacklogGenre = string.IsNullOrWhiteSpace(game.Genre) ? string.Empty : game.Genre.ToUpper();
            // A GameMode that is blank or the literal "N/A" falls back to BacklogType, and that
            // falls back to an empty string; the result is upper-cased before lookup in
            // LocalizationManager.Tr.
            string modeRaw = string.IsNullOrWhiteSpace(game.GameMode) || game.GameMode == "N/A" ? (game.BacklogType ?? string.Empty) : game.GameMode;
            ViewModel.BacklogMode = LocalizationManager.Tr((modeRaw ?? string.Empty).ToUpper());
            ViewModel.BacklogPlatform = PlatformDisplayNameConverter.ToDisplayName(game.Platform).ToUpperInvariant();
            ViewModel.BacklogPriority = string.Format(EvmeRen.Helpers.Localization.LocalizationManager.Tr("PRIORITY: {0}"), game.BacklogPriorityLabelLocalized);
            // Case-insensitive, so "installed" also gives INSTALLED; null or any other status
            // gives NOT INSTALLED.
            ViewModel.BacklogStatus = string.Equals(game.Status, "INSTALLED", StringComparison.OrdinalIgnoreCase)
                ? "INSTALLED"
                : "NOT INSTALLED";
            ViewModel.BacklogNotes = notes;
            BacklogDetailLogoText.Text = gameName;
            BacklogDetailDescription.Text = gameDescription;
            BacklogDetailNotesText.Text = notes;
            // Stats card
            if (BacklogDetailGameName != null)
                BacklogDetailGameName.Text = gameName;
            if (BacklogDetailGenreText != null) BacklogDetailGenreText.Text = ViewModel.BacklogGenre;
            if (BacklogDetailModeText != null)
                BacklogDetailModeText.Text = ViewModel.BacklogMode;
            if (BacklogDetailPlatformText != null) BacklogDetailPlatformText.Text = ViewModel.BacklogPlatform;
            if (BacklogDetailPriorityText != null) BacklogDetailPriorityText.Text = game.BacklogPriorityLabelLocalized;
            if (BacklogDetailPriorityDot != null)
            {
                // A priority colour string that ColorConverter cannot parse makes the dot
                // transparent and does not throw.
                try { BacklogDetailPriorityDot.Fill = new SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString(game.BacklogPriorityColor)); }
                catch { BacklogDetailPriorityDot.Fill = Brushes.Transparent; }
            }
            if (BacklogDetailTimelineText != null) BacklogDetailTimelineText.Text = game.BacklogTimelineLabel;
            // Main story shows EffectiveHoursLabel but only when MainStoryHours has a value;
            // completionist goes through FormatHours. Either one shows a dash when its hours are
            // missing.
            if (BacklogDetailMainStoryText != null) BacklogDetailMainStoryText.Text = game.MainStoryHours.HasValue ? game.EffectiveHoursLabel : "—";
            if (BacklogDetailCompletionistText != null) BacklogDetailCompletionistText.Text = game.CompletionistHours.HasValue ? FormatHours(game.CompletionistHours.Value) : "—";
            if (BacklogDetailStatusText != null) BacklogDetailStatusText.Text = BacklogStatusCatalog.LabelFor(game.BacklogStatus);
            if (BacklogDetailProgressBorder != null && BacklogDetailProgressText != null)
            {
                // The progress and deadline badges collapse completely when their value is absent,
                // and their text is cleared so nothing stale is left behind.
                if (game.BacklogProgressPercent.HasValue)
                {
                    BacklogDetailProgressText.Text = game.BacklogProgressPercent.Value + "%";
                    BacklogDetailProgressBorder.Visibility = Visibility.Visible;
                }
                else
                {
                    BacklogDetailProgressText.Text = string.Empty;
                    BacklogDetailProgressBorder.Visibility = Visibility.Collapsed;
                }
            }
            if (BacklogDetailDeadlineBorder != null && BacklogDetailDeadlineText != null)
            {
                if (game.BacklogDeadline.HasValue)
                {
                    BacklogDetailDeadlineText.Text = EvmeRen.Helpers.DateDisplayHelper.Date(game.BacklogDeadline.Value);
                    BacklogDetailDeadlineBorder.Visibility = Visibility.Visible;
                }
                else
                {
                    BacklogDetailDeadlineText.Text = string.Empty;
                    BacklogDetailDeadlineBorder.Visibility = Visibility.Collapsed;
                }
            }

            // The buttons carry the game in Tag, so their click handlers act on the game shown
            // here.
            if (BacklogDetailRemoveButton != null)
                BacklogDetailRemoveButton.Tag = game;
            if (BacklogDetailMarkPlayedButton != null)
            {
                BacklogDetailMarkPlayedButton.Tag = game;
                // The Mark as Played label includes the ActionFeeService.MarkComplete amount;
                // RefreshBacklogBottomPanelCore sets the same label again.
                BacklogDetailMarkPlayedButton.Content = string.Format(EvmeRen.Helpers.Localization.LocalizationManager.Instance["MainWindow_MarkAsPlayedCrFormat"], EvmeRen.Services.Economy.ActionFeeService.MarkComplete);
            }
        }

        private static string FormatHours(double hours)
        {
            // Whole numbers drop the decimals and others keep at most one: 12 gives "12h", 7.5
            // gives "7.5h", and 12.04 gives "12h" through the "0.#" format. The decimal separator
            // follows the current culture.
            string numeric = hours % 1 == 0 ? ((int)hours).ToString() : hours.ToString("0.#");
            return numeric + "h";
        }

        private void LoadBacklogGameImages(GameData game)
        {
            string exeDir = AppDomain.CurrentDomain.BaseDirectory;
            // Local art is read from Data/img/<safe game name> under the executable's folder.
            string imgDir = System.IO.Path.Combine(exeDir, "Data", "img", GetSafeGameName(game.Name));

            // Hero: user custom background first, then the game's image folder, then header/hero/landscape art.
            string? customBg = ResolveExistingFullPath(game.CustomBackgroundImagePath);
            BitmapImage? backgroundBitmap = customBg != null ? TryLoadBitmap(customBg, HeroReelDecodeWidth) : null;
            if (backgroundBitmap == null)
            {
                // The first file that loads wins, in this order: background.jpg, background.png,
                // wide.jpg, wide.png.
                backgroundBitmap = TryLoadBitmap(System.IO.Path.Combine(imgDir, "background.jpg"), HeroReelDecodeWidth)
                    ?? TryLoadBitmap(System.IO.Path.Combine(imgDir, "background.png"), HeroReelDecodeWidth)
                    ?? TryLoadBitmap(System.IO.Path.Combine(imgDir, "wide.jpg"), HeroReelDecodeWidth)
                    ?? TryLoadBitmap(System.IO.Path.Combine(imgDir, "wide.png"), HeroReelDecodeWidth);
            }
            if (backgroundBitmap == null)
            {
                // This is the last fallback: header, hero, landscape, background and then cover
                // paths. Paths that do not resolve to an existing file are skipped, and the loop
                // stops at the first bitmap that loads.
                string?[] heroPaths = { game.HeaderImagePath, game.HeroImagePath, game.LandscapeImagePath,
                                         game.BackgroundImagePath, game.CoverImagePath };
                foreach (var path in heroPaths)
                {
                    string? resolved = ResolveExistingFullPath(path);
                    if (resolved == null) continue;
                    backgroundBitmap = TryLoadBitmap(resolved, HeroReelDecodeWidth);
                    if (backgroundBitmap != null) break;
                }
            }
            // When no image loads at all, the fallback element is shown in its place, so the hero
            // area is never left empty.
            if (backgroundBitmap != null)
            {
                BacklogDetailBackgroundImage.Source = backgroundBitmap;
                BacklogDetailBackgroundImage.Visibility = Visibility.Visible;
                BacklogDetailBackgroundFallback.Visibility = Visibility.Collapsed;
            }
            else
            {
                BacklogDetailBackgroundImage.Visibility = Visibility.Collapsed;
                BacklogDetailBackgroundFallback.Visibility = Visibility.Visible;
            }

            // Hero reel.
            SetupBacklogImageCycling(game);

            // Logo from the game's image folder.
            string? logoPath = ResolveLogoImagePath(imgDir);
            // The logo is looked up only in the game's image folder. When none loads, the
            // upper-cased name text is shown instead.
            BitmapImage? logoBitmap = logoPath != null ? TryLoadBitmap(logoPath, 0) : null;
            if (logoBitmap != null)
            {
                BacklogDetailLogoImage.Source = logoBitmap;
                BacklogDetailLogoImage.Visibility = Visibility.Visible;
                BacklogDetailLogoText.Visibility = Visibility.Collapsed;
            }
            else
            {
                BacklogDetailLogoImage.Visibility = Visibility.Collapsed;
                BacklogDetailLogoText.Visibility = Visibility.Visible;
            }
        }

        public void RefreshBacklogStatsView()
        {
            // Notifies the stats view model and then rebuilds the panels;
            // RefreshBacklogBottomPanelCore notifies it again on its own.
            _backlogViewModel.NotifyStatsChanged();
            RefreshBacklogBottomPanel();
        }
        
		/// <summary>
		/// Set only while RefreshBacklogBottomPanelCore runs, on the UI thread.
		/// </summary>
		private bool _refreshingBacklogBottomPanel;

		public void RefreshBacklogBottomPanel()
		{
			// A call made while a refresh is already running on the stack returns at once, with no
			// work done. The finally block clears the flag even when the core throws, so later
			// refreshes are not blocked.
			if (_refreshingBacklogBottomPanel) return;
			_refreshingBacklogBottomPanel = true;
			try
			{
				RefreshBacklogBottomPanelCore();
			}
			finally
			{
				_refreshingBacklogBottomPanel = false;
			}
		}

		private void RefreshBacklogBottomPanelCore()
		{
			_backlogViewModel.NotifyStatsChanged();
			// Estimated hours show "N/A" when the view model has no total, and one decimal place
			// otherwise.
			ViewModel.BacklogEstimatedHours = _backlogViewModel.TotalEstimatedHours?.ToString("0.#") ?? "N/A";
            // An average age of zero or less shows "0"; larger values are rounded to whole days,
            // so 12.6 shows "13".
            ViewModel.BacklogAvgAge = _backlogViewModel.AverageBacklogAgeDays <= 0 ? "0" : Math.Round(_backlogViewModel.AverageBacklogAgeDays, 0).ToString();
            ViewModel.BacklogHealthScore = _backlogViewModel.BacklogHealthScore.ToString("0");

            // Backlog panel (bottom)
            if (BacklogStatsEstimatedHoursText != null) BacklogStatsEstimatedHoursText.Text = ViewModel.BacklogEstimatedHours ?? string.Empty;
            if (BacklogStatsAvgAgeText != null) BacklogStatsAvgAgeText.Text = ViewModel.BacklogAvgAge ?? string.Empty;
            if (BacklogHealthScoreText != null) BacklogHealthScoreText.Text = ViewModel.BacklogHealthScore ?? "0";
            // Stats page
            if (BacklogStatsTotalText != null) BacklogStatsTotalText.Text = _backlogViewModel.TotalBacklogGames.ToString();
            if (BacklogStatsInstalledText != null) BacklogStatsInstalledText.Text = _backlogViewModel.InstalledBacklogGames.ToString();
            if (BacklogStatsSinglePlayerText != null) BacklogStatsSinglePlayerText.Text = _backlogViewModel.SinglePlayerCount.ToString();
            if (BacklogStatsMultiPlayerText != null) BacklogStatsMultiPlayerText.Text = _backlogViewModel.MultiPlayerCount.ToString();
            if (BacklogStatsHighPriorityText != null) BacklogStatsHighPriorityText.Text = _backlogViewModel.HighPriorityCount.ToString();
            if (BacklogStatsNotInstalledText != null) BacklogStatsNotInstalledText.Text = _backlogViewModel.NotInstalledBacklogGames.ToString();

            if (BacklogHealthDonut != null)
            {
                // The score is read as a percentage, with bands of 70 and up green, 40 to just
                // under 70 amber, and anything lower red.
                double score = _backlogViewModel.BacklogHealthScore;
                // Colour the donut ring by health band (green / amber / red).
                BacklogHealthDonut.Stroke = score >= 70 ? new SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString("#FF4CAF50"))
                    : score >= 40 ? new SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString("#FFFFC107"))
                    : new SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString("#FFF44336"));
                // Ring = circle (r=55 -> circumference 2*pi*55 ≈ 345.58), dasharray as stroke-thickness units.
                const double CircleCircumference = 345.57519189487726;
                // For example, a score of 75 gives an arc of about 259.18 out of 345.58, and with
                // StrokeThickness 10 the dash array becomes about {25.92, 8.64}. WPF measures dash
                // lengths in multiples of the stroke thickness.
                double arc = CircleCircumference * (score / 100.0);
                // A thickness of zero or less is treated as 1, so the dash lengths are never
                // divided by zero.
                double unit = BacklogHealthDonut.StrokeThickness <= 0 ? 1 : BacklogHealthDonut.StrokeThickness;
                BacklogHealthDonut.StrokeDashArray = new DoubleCollection { arc / unit, (CircleCircumference - arc) / unit };
            }

            // Library detail panel: keep Mark as Played + coin count in sync
            if (BacklogDetailMarkPlayedButton != null)
            {
                BacklogDetailMarkPlayedButton.Content = string.Format(EvmeRen.Helpers.Localization.LocalizationManager.Instance["MainWindow_MarkAsPlayedCrFormat"], EvmeRen.Services.Economy.ActionFeeService.MarkComplete);
            }

            // The priority queue and the finish-first list both come from _backlogViewModel; the
            // genre bars are rebuilt only when their panel exists, and the trend is redrawn last.
            if (BacklogPriorityQueueList != null) BacklogPriorityQueueList.ItemsSource = _backlogViewModel.PriorityQueue;
            if (BacklogGenreBreakdownPanel != null) BuildGenreBars();
            RefreshFinishTheseFirst();
            RefreshBacklogTrend();
        }

        private void RefreshFinishTheseFirst()
        {
            if (BacklogFinishFirstList == null) return;
            var rec   = App.Services.GetService<EvmeRen.Services.Data.BacklogRecommendationService>();
            var games = _backlogViewModel.AllBacklogGames().ToList();
            // Asks for at most 5 recommendations; without the recommendation service the list is
            // bound to an empty array.
            var top   = rec?.FinishTheseFirst(games, 5) ?? System.Array.Empty<GameData>();
            BacklogFinishFirstList.ItemsSource = top;
        }
    }
}
