/*
 * Offers newly found local game folders to the user, keeps local-game playtime in step with the
 * server, upgrades missing or placeholder logos, drives the messages inbox and its glowing icon,
 * and shows the Metacritic badge. At launch, RunLaunchNewGamesCheckAsync starts a local folder
 * scan and runs the owned-games sync with announcements deferred. It then passes the scan task and
 * the deferred store and copy lists to a single offer on the UI thread, which can end in
 * PresentLocalGamesOfferAsync showing one combined card. Several fields are shared across calls:
 * _localOfferBusy, _logoHealRunning, _inboxOpen, _metacriticBadgeHooked, and the deferred-add
 * lists, which are taken exactly once through Interlocked.Exchange.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.Windows.Markup;
using EvmeRen.Controls;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Imaging;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models;
using EvmeRen.Models.Platform;
using EvmeRen.Services.GameAdding;
using EvmeRen.Services.Data;
using EvmeRen.Services.Core;
using System.Windows.Automation;
using EvmeRen.Services.Platform;
using EvmeRen.ViewModels;
using EvmeRen.ViewModels.Windows;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Web.WebView2.Core;

namespace EvmeRen
{
    // MainWindow partial — local game offers, local playtime sync, logo healing,
    // messages inbox, Metacritic badge, launch-time new-games check.
    public partial class MainWindow
    {
        /// <summary>
        /// Shows the combined new-games card and imports the offered candidates if the user picks
        /// Add. Whatever happens, the finally block reports (addedCount, choice) to onDecision and
        /// releases _localOfferBusy.
        /// </summary>
        private async Task PresentLocalGamesOfferAsync(
            IReadOnlyList<LocalScanCandidate> candidates,
            IReadOnlyList<GameData> alreadyAdded,
            IReadOnlyList<NewPlatformCopy> newCopies,
            Action<int, NewGamesCardChoice> onDecision)
        {
            // These defaults are what onDecision receives when the card is never shown or
            // something throws: 0 added and Later.
            int addedCount = 0;
            NewGamesCardChoice choice = NewGamesCardChoice.Later;
            try
            {
                var preview = new List<GameData>(candidates?.Count ?? 0);
                if (candidates != null)
                    foreach (var c in candidates)
                    {
                        if (c == null) continue;
                        // A candidate's PreparedGame is used when present; otherwise a bare
                        // preview is built from its scan fields.
                        preview.Add(c.PreparedGame ?? PreviewGameFromCandidate(c));
                    }

                // This return still runs the finally block, so onDecision gets (0, Later) and the
                // busy flag is cleared even when there is nothing to show.
                if (preview.Count == 0 && (alreadyAdded?.Count ?? 0) == 0 && (newCopies?.Count ?? 0) == 0) return;

                LocalDetectLog(
                    $"CARD handed to the popup queue — {preview.Count} to offer, " +
                    $"{alreadyAdded?.Count ?? 0} store add(s), {newCopies?.Count ?? 0} new copy/copies. " +
                    "It waits for the app to be the foreground window before it appears.");

                // Completes only when the user answers the card, which may be long after this call
                // starts.
                choice = await NewGamesOverlay.PresentCombinedAsync(alreadyAdded, newCopies, preview);

                LocalDetectLog($"CARD closed — the user answered {choice}");

                // Only Add imports. The import uses the original candidates, not the preview
                // objects, and adds each game without navigating to the installed page.
                if (choice == NewGamesCardChoice.Add && candidates != null && candidates.Count > 0)
                {
                    var persistence = new GamePersistenceService(this);
                    var service = new LocalGameImportService();
                    IReadOnlyList<GameData> imported = await service.ImportAsEvmeRenAsync(
                        candidates,
                        g => persistence.AddGameAsync(g, navigateToInstalled: false));
                    // A null import result counts as zero games added.
                    addedCount = imported?.Count ?? 0;
                    LocalDetectLog($"CARD Add — imported {addedCount} of {candidates.Count} offered game(s)");
                }
            }
            catch (Exception ex)
            {
                // The logger sits in its own try so a failure while logging cannot escape into the
                // finally block.
                try { LogNavCrash("PresentLocalGamesOfferAsync", ex); } catch { }
            }
            finally
            {
                // A throwing callback is logged but cannot stop the busy-flag reset on the next
                // line.
                try { onDecision(addedCount, choice); } catch (Exception ex) { try { LogNavCrash("PresentLocalGamesOfferAsync", ex); } catch { } }
                Interlocked.Exchange(ref _localOfferBusy, 0);
            }
        }

        /// <summary>
        /// Builds a display-only GameData for the card. Null scan fields become empty strings, and
        /// the game is marked as an installed EvmeRen game.
        /// </summary>
        private static GameData PreviewGameFromCandidate(LocalScanCandidate c) => new GameData
        {
            Name = c.Name ?? "",
            Platform = "EvmeRen",
            Status = "INSTALLED",
            Path = c.FolderPath ?? "",
            CoverImagePath = c.CoverImagePath ?? "",
            PrimaryExecutablePath = c.BestExePath ?? "",
        };

        private void ShowLocalGamesAddedToast(int count)
        {
            try
            {
                // Uses a separate singular string for exactly one game; any other count, including
                // 0, uses the formatted plural.
                string message = count == 1
                    ? LocalizationManager.Tr("Added 1 local game to your library.")
                    : string.Format(LocalizationManager.Tr("Added {0} local games to your library."), count);
                this.ShowNotificationText(message);
            }
            catch { }
        }

        /// <summary>
        /// Removes scan results the library already has, matching either by normalized name or by
        /// normalized folder. Library folder keys come from both the game's Path and its
        /// executable's directory. For example, a library exe at C:\Games\Foo\foo.exe yields
        /// c:\games\foo, so a candidate folder "C:\Games\Foo\" is dropped.
        /// </summary>
        private static IReadOnlyList<LocalScanCandidate> FilterAlreadyOwned(
            IReadOnlyList<LocalScanCandidate> found,
            IReadOnlyList<GameData> library)
        {
            // Returns an empty array, never null, so callers can read Count directly.
            if (found == null || found.Count == 0) return Array.Empty<LocalScanCandidate>();

            var knownNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var knownPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (library != null)
                foreach (var g in library)
                {
                    if (g == null) continue;
                    string key = EvmeRen.Services.GameAdding.GOGGameAdder.NormalizeGameName(g.Name ?? "");
                    // Blank keys are skipped so that two unnamed games never count as the same
                    // game.
                    if (!string.IsNullOrWhiteSpace(key)) knownNames.Add(key);
                    if (!string.IsNullOrWhiteSpace(g.Path)) knownPaths.Add(NormFolderPath(g.Path));
                    if (!string.IsNullOrWhiteSpace(g.PrimaryExecutablePath))
                        knownPaths.Add(NormFolderPath(Path.GetDirectoryName(g.PrimaryExecutablePath) ?? ""));
                }

            var fresh = new List<LocalScanCandidate>();
            foreach (var c in found)
            {
                if (c == null) continue;
                string nameKey = EvmeRen.Services.GameAdding.GOGGameAdder.NormalizeGameName(c.Name ?? "");
                // A candidate whose name normalizes to blank skips the name test and can only be
                // excluded by its path.
                if (!string.IsNullOrWhiteSpace(nameKey) && knownNames.Contains(nameKey)) continue;

                string pathKey = NormFolderPath(c.FolderPath);
                if (!string.IsNullOrWhiteSpace(pathKey) && knownPaths.Contains(pathKey)) continue;

                fresh.Add(c);
            }

            return fresh;
        }

        /// <summary>
        /// Normalizes a folder by taking its full path, trimming trailing separators and
        /// lowercasing. If GetFullPath throws, for example on invalid characters, the trimmed raw
        /// text is used instead. "D:\Games\Bar\" becomes "d:\games\bar", and a bare root "C:\"
        /// becomes "c:".
        /// </summary>
        private static string NormFolderPath(string p)
        {
            if (string.IsNullOrWhiteSpace(p)) return "";
            try { return Path.GetFullPath(p).TrimEnd('\\', '/').ToLowerInvariant(); }
            catch { return p.Trim().TrimEnd('\\', '/').ToLowerInvariant(); }
        }

        /// <summary>
        /// Builds a key from a candidate's folder with the same normalization as NormFolderPath. A
        /// null candidate or a blank folder gives "".
        /// </summary>
        private static string LocalGameKey(LocalScanCandidate? c)
        {
            string p = c?.FolderPath ?? "";
            if (string.IsNullOrWhiteSpace(p)) return "";
            try { return Path.GetFullPath(p).TrimEnd('\\', '/').ToLowerInvariant(); }
            catch { return p.Trim().TrimEnd('\\', '/').ToLowerInvariant(); }
        }

        /// <summary>
        /// Pulls this account's local-game playtimes from the server and merges them into the local
        /// sync store. It then asks the store which library games need new minute values, applies
        /// those on the UI thread and saves. Returns quietly when not signed in or when the server
        /// gives no answer.
        /// </summary>
        internal async Task PullLocalGamePlaytimeAsync()
        {
            try
            {
                var auth = App.Services?.GetService<EvmeRen.Services.Server.ServerAuthBridge>();
                if (auth == null || !auth.IsSignedIn) return;

                var client = new EvmeRen.Services.Server.LocalPlaytimeReadClient(auth);
                // ConfigureAwait(false) means the rest can run off the UI thread. That is why
                // every later library access goes through the Dispatcher.
                var fromServer = await client.FetchAsync(CancellationToken.None).ConfigureAwait(false);
                if (fromServer == null)
                {
                    LocalPlaytimeDiag("pull: no answer from the server -- keeping what this device already had");
                    return;
                }

                string owner = client.CurrentAccountId();
                // The merge result is keyed by the current account id. The learned count is only
                // used in the log lines.
                int learned = EvmeRen.Services.Career.LocalPlaytimeSyncStore.Merge(owner, fromServer);

                System.Collections.Generic.List<GameData> snapshot;
                try
                {
                    // Copies the library on the dispatcher so the bound collection is never
                    // enumerated from a background thread. If this fails, the pull stops without
                    // saving.
                    snapshot = await Dispatcher.InvokeAsync(
                        () => new System.Collections.Generic.List<GameData>(ViewModel.LibraryGames),
                        System.Windows.Threading.DispatcherPriority.Background);
                }
                catch { return; }

                // Each fixup pairs a library game with the minutes value to assign to it. An empty
                // plan skips both the assignment and the save.
                var fixups = EvmeRen.Services.Career.LocalPlaytimeSyncStore.PlanFixups(snapshot);
                if (fixups.Count == 0)
                {
                    LocalPlaytimeDiag($"pull: {fromServer.Count} from server, {learned} new, nothing to raise");
                    return;
                }

                try
                {
                    // Assigns minutes on the UI thread because GameData instances are bound to the
                    // view. Each assignment is guarded so one failing game does not stop the
                    // others.
                    await Dispatcher.InvokeAsync(() =>
                    {
                        foreach (var (game, minutes) in fixups)
                        {
                            try { game.PlaytimeMinutes = minutes; } catch { }
                        }
                    }, System.Windows.Threading.DispatcherPriority.Background);
                }
                catch { return; }

                // Saves only after at least one fixup was applied. A save failure is ignored and
                // the success line is still logged.
                try { await SaveGamesAsync(); } catch { }

                LocalPlaytimeDiag($"pull: {fromServer.Count} from server, {learned} new, raised {fixups.Count} game(s)");
            }
            catch (Exception ex)
            {
                LocalPlaytimeDiag($"pull FAILED: {ex.GetType().Name}: {ex.Message}");
            }
        }

        /// <summary>
        /// Asks the playtime reporter to send local-game playtime now, with no deferral. It passes
        /// a delegate that snapshots the library synchronously on the UI thread whenever the
        /// reporter needs it. Requires both the reporter service and a signed-in session.
        /// </summary>
        internal async Task PushLocalGamePlaytimeAsync()
        {
            try
            {
                var reporter = App.Services?.GetService<EvmeRen.Services.Server.PlaytimeReportClient>();
                if (reporter == null) return;

                var auth = App.Services?.GetService<EvmeRen.Services.Server.ServerAuthBridge>();
                if (auth == null || !auth.IsSignedIn) return;

                await reporter.TriggerAsync(
                    () => Dispatcher.Invoke(
                        () => (IReadOnlyList<GameData>)new System.Collections.Generic.List<GameData>(ViewModel.LibraryGames),
                        System.Windows.Threading.DispatcherPriority.Background),
                    deferMs: 0).ConfigureAwait(false);

                // Logged once TriggerAsync completes without throwing.
                LocalPlaytimeDiag("push: reported");
            }
            catch (Exception ex)
            {
                LocalPlaytimeDiag($"push FAILED: {ex.GetType().Name}: {ex.Message}");
            }
        }

        /// <summary>
        /// Appends a timestamped line to the playtime sync debug file. Logging failures are
        /// swallowed so diagnostics can never break a sync.
        /// </summary>
        private static void LocalPlaytimeDiag(string line)
        {
            try
            {
                DebugLog.WriteToDebugFiles(
                    "Local-Game-Playtime-Sync.txt",
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + line + Environment.NewLine);
            }
            catch { }
        }

        /// <summary>
        /// Upgrades library games whose logo is missing or a generated placeholder:
        /// restores a preserved original instead of asking the network, fetches the
        /// rest, and leaves original art alone.
        /// </summary>
        private async Task<int> HealGameLogosAsync()
        {
            // Guards against re-entry: a second call while a heal is running returns 0
            // immediately. The finally block clears the flag, including on the early returns
            // inside the try.
            if (_logoHealRunning) return 0;
            _logoHealRunning = true;
            int added = 0;
            try
            {
                List<GameData>? candidates;
                try
                {
                    // Only games with a non-blank name are considered, because the logo file path
                    // is derived from the name.
                    var source = ViewModel.Games;
                    candidates = source?
                        .Where(g => g != null && !string.IsNullOrWhiteSpace(g.Name))
                        .ToList() ?? new List<GameData>();
                }
                catch { return 0; }

                if (candidates.Count == 0) return 0;

                // Puts visible games first so they are healed before the time budget runs out. If
                // reordering fails, the original order is kept.
                try { candidates = OrderVisibleFirst(candidates); } catch { }

                // One stopwatch spans both the local survey and the network phase, so
                // LogoHealBudget bounds the whole run.
                var clock = Stopwatch.StartNew();
                bool ranOutOfTime = false;
                var surveyToken = LibraryRefreshToken;
                bool stoppedByUser = false;
                ViewModel.RefreshStatusText = LocalizationManager.Tr("Checking logos");

                var needFetch = new List<GameData>();
                int restoredLocally = 0;
                try
                {
                    // The file checks run on the thread pool. needFetch is filled inside the task
                    // and read only after the await, which orders the two.
                    restoredLocally = await Task.Run(() =>
                    {
                        int restored = 0;
                        foreach (var game in candidates)
                        {
                            if (clock.Elapsed >= LogoHealBudget) break;
                            if (surveyToken.IsCancellationRequested) break;
                            try
                            {
                                string rootPath = Path.Combine(
                                    AppDomain.CurrentDomain.BaseDirectory,
                                    ImageStorageService.RootLogoRelativePath(game.Name));
                                // A generated placeholder on disk counts as missing art, so it
                                // falls through to restore or fetch.
                                bool generated = File.Exists(rootPath)
                                    && EvmeRen.Services.Platform.GeneratedGameArtService.IsGenerated(rootPath);
                                bool hasOriginalRootLogo = File.Exists(rootPath) && !generated;
                                if (hasOriginalRootLogo)
                                {
                                    // A placeholder may be cached as a failed fetch. Once
                                    // original art exists, leave that flag clear so a manual
                                    // Refresh can never reopen this path and overwrite it.
                                    game.LogoFetchAttempted = false;
                                    continue;
                                }
                                // Prefer the preserved original to the network.
                                if (ImageStorageService.HasPreservedOriginalLogo(game.Name)
                                    && ImageStorageService.TryRestoreOriginalRootLogo(game.Name))
                                {
                                    game.LogoImagePath = ImageStorageService.RootLogoRelativePath(game.Name);
                                    game.LogoFetchAttempted = false;
                                    restored++;
                                    continue;
                                }
                                // Games whose earlier fetch failed keep LogoFetchAttempted set and
                                // are not queued again here.
                                if (!game.LogoFetchAttempted) needFetch.Add(game);
                            }
                            catch { }
                        }
                        return restored;
                    }).ConfigureAwait(true);
                }
                catch
                {
                    // If the survey task itself throws, no restores are counted, and needFetch
                    // keeps whatever was queued before the failure.
                    restoredLocally = 0;
                }
                added += restoredLocally;

                // Catches a budget that ran out during the survey, even when needFetch is empty.
                if (clock.Elapsed >= LogoHealBudget) ranOutOfTime = true;

                // Fetched logos appear as they arrive; the rest stay bounded by the
                // remaining budget.
                ReportRefreshStage(7, 0.15);
                var runToken = surveyToken;
                int examined = 0;
                foreach (var game in needFetch)
                {
                    if (clock.Elapsed >= LogoHealBudget) { ranOutOfTime = true; break; }
                    // Cancellation is told apart from running out of time so the status message
                    // can be skipped later.
                    if (runToken.IsCancellationRequested) { stoppedByUser = true; break; }

                    examined++;
                    ViewModel.RefreshStatusText = string.Format(
                        LocalizationManager.Tr("Fetching logos  {0} / {1}  -  {2}"),
                        examined,
                        needFetch.Count,
                        ClampName(game.Name, 30));
                    ReportRefreshStage(7, 0.15 + 0.85 * (needFetch.Count > 0 ? (double)examined / needFetch.Count : 1d));

                    bool got = false;
                    try
                    {
                        // An AppId is passed only if it parses as a positive integer; anything
                        // else sends null.
                        int? appId = int.TryParse(game.AppId, out int parsed) && parsed > 0
                            ? parsed : (int?)null;
                        got = await GameImageFetcher
                            .FetchTransparentLogoAsync(game.Name, appId)
                            .ConfigureAwait(true);
                    }
                    catch { }

                    // Set on failure so later heal runs skip this game; cleared on success.
                    game.LogoFetchAttempted = !got;
                    if (got)
                    {
                        added++;
                        game.LogoImagePath = ImageStorageService.RootLogoRelativePath(game.Name);
                        // Repaint the detail panel only when it shows this game.
                        if (ReferenceEquals(_lastDetailPanelGame, game))
                        {
                            try
                            {
                                var abs = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, game.LogoImagePath);
                                var bmp = GatedBitmap.FromUri(abs);
                                if (DetailTransparentLogo != null && bmp != null)
                                {
                                    DetailTransparentLogo.Source = bmp;
                                    ViewModel.IsDetailLogoVisible = true;
                                    ApplyDetailLogoVisibility(game);
                                }
                            }
                            catch { }
                        }
                    }

                    // Waits 300 ms between fetches, which also counts against the budget.
                    try { await Task.Delay(300).ConfigureAwait(true); } catch { }
                }

                // Saves after the loop whether it finished, ran out of time or was cancelled, so
                // restored paths and fetch flags persist.
                try { await SaveGamesAsync(); }
                catch { }

                // Flush the download ledger before reporting the result.
                try { EvmeRen.Services.Platform.ImageDownloadLedger.FlushNow(); }
                catch { }

                if (stoppedByUser)
                {
                    // Cancelled: leave the status text alone.
                    return added;
                }
                // When nothing was added but time ran out, the message reads "Logos up to date"
                // followed by the hint to press Refresh again. The message is then held for 1800
                // ms before returning.
                if (added > 0 || ranOutOfTime)
                {
                    string message = added > 0
                        ? string.Format(
                            LocalizationManager.Tr(added == 1 ? "Added a logo for {0} game" : "Added logos for {0} games"),
                            added)
                        : LocalizationManager.Tr("Logos up to date");
                    if (ranOutOfTime) message += "  -  " + LocalizationManager.Tr("Press Refresh again to continue");
                    ViewModel.RefreshStatusText = message;
                    try { await Task.Delay(1800).ConfigureAwait(true); } catch { }
                }
            }
            catch { }
            finally
            {
                _logoHealRunning = false;
            }
            // Returns the total of logos restored locally plus logos fetched; any exception leaves
            // the count reached so far.
            return added;
        }

        /// <summary>
        /// Creates the badge and inbox view models once. _messagesBadge marks that this is done. If
        /// the message service is not yet registered, nothing is stored and a later call can try
        /// again.
        /// </summary>
        internal void InitMessagesUi()
        {
            if (_messagesBadge != null)
            {
                return;
            }

            var svc = App.Services?.GetService<EvmeRen.Services.Server.ISystemMessageService>();
            if (svc == null)
            {
                return;
            }

            _systemMessageService = svc;
            _messagesBadge = new EvmeRen.ViewModels.Messaging.SystemMessagesBadgeViewModel(svc);
            if (MessagesBadgeContainer != null)
            {
                MessagesBadgeContainer.DataContext = _messagesBadge;
            }

            _messagesInbox = new EvmeRen.ViewModels.Messaging.MessagesInboxViewModel(svc);
            _messagesInbox.OpenMessageRequested += OnOpenMessageRequested;
            if (MessagesPopup != null)
            {
                MessagesPopup.DataContext = _messagesInbox;
                // The popup's open state drives _inboxOpen, which UpdateMailboxGlow combines with
                // _overlayOpen.
                MessagesPopup.Opened += (_, _) =>
                {
                    _inboxOpen = true;
                    UpdateMailboxGlow();
                };
                MessagesPopup.Closed += (_, _) =>
                {
                    _inboxOpen = false;
                    UpdateMailboxGlow();
                };
            }
        }

        /// <summary>
        /// While the inbox or another overlay is open, the icon turns gold and its drop shadow
        /// pulses. The blur goes between 8 and 18 and the opacity between 0.5 and 0.95, 900 ms each
        /// way, forever. Otherwise the animations are removed and the foreground reverts.
        /// </summary>
        private void UpdateMailboxGlow()
        {
            if (MessagesIcon == null || MessagesIconGlow == null)
            {
                return;
            }

            bool anyOverlayOpen = _inboxOpen || _overlayOpen;
            if (anyOverlayOpen)
            {
                var gold = TryFindResource("GsMetalGoldTextBrush") as Brush
                    ?? new SolidColorBrush(Color.FromRgb(0xff, 0xd5, 0x4a));
                MessagesButton?.SetValue(Control.ForegroundProperty, gold);

                var ease = new SineEase { EasingMode = EasingMode.EaseInOut };

                var blurAnim = new DoubleAnimation(8, 18, TimeSpan.FromMilliseconds(900))
                {
                    AutoReverse = true,
                    RepeatBehavior = RepeatBehavior.Forever,
                    EasingFunction = ease
                };
                var opacityAnim = new DoubleAnimation(0.5, 0.95, TimeSpan.FromMilliseconds(900))
                {
                    AutoReverse = true,
                    RepeatBehavior = RepeatBehavior.Forever,
                    EasingFunction = ease
                };

                MessagesIconGlow.BeginAnimation(DropShadowEffect.BlurRadiusProperty, blurAnim);
                MessagesIconGlow.BeginAnimation(DropShadowEffect.OpacityProperty, opacityAnim);
            }
            else
            {
                // Passing null removes the running animation. Opacity is then set to 0 so the glow
                // is hidden rather than left at its base value.
                MessagesIconGlow.BeginAnimation(DropShadowEffect.BlurRadiusProperty, null);
                MessagesIconGlow.BeginAnimation(DropShadowEffect.OpacityProperty, null);
                MessagesIconGlow.Opacity = 0;
                MessagesButton?.ClearValue(Control.ForegroundProperty);
            }
        }

        /// <summary>
        /// Toggles the inbox popup and refreshes messages only when it opens. If InitMessagesUi has
        /// not stored a service, the service is looked up again here.
        /// </summary>
        internal void Messages_Click(object sender, RoutedEventArgs e)
        {
            if (MessagesPopup == null)
            {
                return;
            }

            bool willOpen = !MessagesPopup.IsOpen;
            MessagesPopup.IsOpen = willOpen;
            if (willOpen)
            {
                (_systemMessageService
                 ?? App.Services?.GetService<EvmeRen.Services.Server.ISystemMessageService>())?.RefreshAsync();
            }
        }

        /// <summary>Opens the inbox popup.</summary>
        internal void OpenMessagesInbox()
        {
            if (MessagesPopup == null)
            {
                return;
            }

            MessagesPopup.IsOpen = true;
            (_systemMessageService
             ?? App.Services?.GetService<EvmeRen.Services.Server.ISystemMessageService>())?.RefreshAsync();
        }

        /// <summary>
        /// Closes the popup before showing the detail overlay, even when the row is null. The
        /// overlay is anchored to the messages button.
        /// </summary>
        private void OnOpenMessageRequested(EvmeRen.ViewModels.Messaging.MessageRowViewModel row)
        {
            if (MessagesPopup != null)
            {
                MessagesPopup.IsOpen = false;
            }

            if (row == null)
            {
                return;
            }

            try
            {
                (MessageDetailOverlay ?? EvmeRen.Controls.MessageDetailOverlay.Current)?
                    .ShowFor(row, MessagesButton);
            }
            catch { }
        }

        /// <summary>
        /// Chooses the game for the Metacritic badge in this order: the detail panel's game, the
        /// list control's selection, the last list-view selection, then the first game flagged
        /// IsSelected.
        /// </summary>
        private GameData? ResolveMetacriticGame()
            => _lastDetailPanelGame
            ?? GamesListControl?.SelectedItem as GameData
            ?? _lastSelectedGameInListView
            ?? ViewModel?.Games?.FirstOrDefault(g => g.IsSelected);

        /// <summary>
        /// Does nothing when there is no game or no resolvable URL; otherwise opens the page in the
        /// in-app browser titled with the game name.
        /// </summary>
        internal void OpenMetacriticForGame(GameData? game)
        {
            if (game == null) return;
            string url = MetacriticHelper.ResolveUrl(game);
            if (string.IsNullOrWhiteSpace(url)) return;
            OpenInPulseBrowser(url, string.Format(LocalizationManager.Tr("{0} — Metacritic"), game.Name));
        }

        /// <summary>
        /// Shows the badge only when the visibility service allows it for this game and a score can
        /// be read; otherwise it collapses the badge. It hooks the badge's events on first use.
        /// </summary>
        private void ApplyMetacriticBadge(GameData? game)
        {
            try
            {
                if (DetailMetacriticBadge == null) return;
                HookMetacriticBadge();

                if (!MetacriticVisibilityService.ShouldShowFor(game) ||
                    !MetacriticHelper.TryGetScore(game, out int score))
                {
                    DetailMetacriticBadge.Visibility = Visibility.Collapsed;
                    return;
                }

                DetailMetacriticBadge.SetScore(score);
                DetailMetacriticBadge.Visibility = Visibility.Visible;
            }
            catch { }
        }

        /// <summary>
        /// _metacriticBadgeHooked ensures the handlers and the Changed subscription are attached
        /// exactly once. Each handler resolves the game at click time, not at hook time.
        /// </summary>
        private void HookMetacriticBadge()
        {
            if (_metacriticBadgeHooked || DetailMetacriticBadge == null) return;
            _metacriticBadgeHooked = true;
            DetailMetacriticBadge.OpenRequested += (_, _) => OpenMetacriticForGame(ResolveMetacriticGame());
            DetailMetacriticBadge.HideForGameRequested += (_, _) =>
            {
                var g = ResolveMetacriticGame();
                MetacriticVisibilityService.SetHiddenForGame(g, true);
            };
            DetailMetacriticBadge.HideForAllRequested += (_, _) =>
            {
                MetacriticVisibilityService.SetHiddenForAll(true);
            };
            MetacriticVisibilityService.Changed += OnMetacriticVisibilityChanged;
        }

        /// <summary>
        /// The visibility service may raise Changed from any thread, so the handler re-posts itself
        /// to the dispatcher before touching the badge.
        /// </summary>
        private void OnMetacriticVisibilityChanged()
        {
            try
            {
                if (!Dispatcher.CheckAccess())
                {
                    Dispatcher.BeginInvoke(new Action(OnMetacriticVisibilityChanged));
                    return;
                }
                ApplyMetacriticBadge(ResolveMetacriticGame());
            }
            catch { }
        }

        /// <summary>
        /// Reads the flag with Volatile.Read so a value written on another thread is seen; any
        /// nonzero value means true.
        /// </summary>
        private bool OwnedSyncMayNarrate
        {
            get
            {
                try { return Volatile.Read(ref _ownedSyncNarrates) != 0; }
                catch { return false; }
            }
        }

        internal bool ServerOwnsPsnToken => _serverOwnsPsnToken;

        /// <summary>
        /// True only when the active page is "PCGAMES". If reading the page throws, it defaults to
        /// true.
        /// </summary>
        private bool IsOnGamesPageForVideoSweep()
        {
            try { return ViewModel?.ActivePage == "PCGAMES"; }
            catch { return true; }
        }

        /// <summary>
        /// Runs the non-interactive owned-games sync and swallows any failure so launch work
        /// continues.
        /// </summary>
        internal async Task SyncOwnedGamesAtLaunchAsync(string reason = "launch", bool deferAnnounce = false)
        {
            try
            {
                await SyncOwnedGamesFromLinkedPlatformsAsync(
                    interactive: false,
                    deferAnnounce: deferAnnounce);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Starts the local folder scan first, only if auto-add is enabled, so it runs alongside
        /// the delay and the store sync. It then waits the delay and runs the store sync with
        /// announcements deferred. Finally it hands the scan task and the deferred adds to one
        /// offer on the UI thread.
        /// </summary>
        internal async Task RunLaunchNewGamesCheckAsync(TimeSpan storeSweepDelay)
        {
            try
            {
                Task<IReadOnlyList<LocalScanCandidate>>? localScan = null;
                try
                {
                    if (EvmeRen.Services.Core.SettingsService.GetLocalGamesAutoAddEnabled())
                    {
                        // The library snapshot is taken on the UI thread. A failure leaves
                        // localScan null, and the offer still runs with the store results.
                        List<GameData> snapshot = await Dispatcher.InvokeAsync(
                            () => new List<GameData>(ViewModel.Games));
                        localScan = ScanLocalCandidatesAsync(snapshot);
                    }
                }
                catch { }

                if (storeSweepDelay > TimeSpan.Zero)
                {
                    try { await Task.Delay(storeSweepDelay).ConfigureAwait(false); }
                    catch { }
                }

                // deferAnnounce holds newly found store games and copies in the deferred lists
                // instead of announcing them, so they can join the local-games card.
                try { await SyncOwnedGamesAtLaunchAsync("launch", deferAnnounce: true).ConfigureAwait(false); }
                catch { }

                try
                {
                    // InvokeAsync with an async lambda yields an operation whose result is the
                    // inner Task. The first await gets that task and the second waits for the
                    // offer to finish.
                    await await Dispatcher.InvokeAsync(async () =>
                    {
                        try
                        {
                            // The deferred lists are taken here, after the store sync has
                            // completed, so its additions are included.
                            await OfferNewLocalGamesIfEnabledAsync(false, localScan, TakeDeferredAnnounceAdds(), TakeDeferredNewCopyAdds());
                        }
                        catch { }
                    });
                }
                catch { }
            }
            catch { }
        }

        /// <summary>
        /// Interlocked.Exchange takes the pending list and clears it in one step, so each deferred
        /// batch is handed out at most once. No pending list gives an empty array.
        /// </summary>
        private IReadOnlyList<GameData> TakeDeferredAnnounceAdds()
        {
            var d = Interlocked.Exchange(ref _deferredAnnounceAdds, null);
            return (IReadOnlyList<GameData>?)d ?? Array.Empty<GameData>();
        }

        private IReadOnlyList<NewPlatformCopy> TakeDeferredNewCopyAdds()
        {
            var d = Interlocked.Exchange(ref _deferredNewCopyAdds, null);
            return (IReadOnlyList<NewPlatformCopy>?)d ?? Array.Empty<NewPlatformCopy>();
        }
    }
}
