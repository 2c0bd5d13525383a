/*
 * Handles a set of dashboard interactions on the main window: a right-click menu for the hero game
 * video (pause, download at a chosen quality, open channel, copy link, stop), the History page's
 * launch, replay, backlog, remove, completion, edit and detail handlers, deferred invite-banner
 * preloading, the Invite Friend side button and its periodic game publishing, global hotkey
 * wiring, and Journal navigation behind an entitlement check. Hero-video downloads share one
 * lazily created progress card whose handlers are attached once and then driven by
 * VideoDownloadService.Current's queue events. Background work is deferred with RunWhenAppSettled
 * and background-priority DispatcherTimers. Many handlers swallow exceptions or leave a
 * CrashLogger breadcrumb, so a failure in one feature does not escape into the window's event
 * loop. History handlers save through SaveGamesAsync or SaveHistoricalGamesAsync and then reload
 * the History page from ViewModel.HistoricalGames and ViewModel.Games.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using DiscordRPC;
using EvmeRen.Helpers;
using EvmeRen.Services.Overlay;
using EvmeRen.Services.Social;
using EvmeRen.Models;
using EvmeRen.ViewModels;
using EvmeRen.Views.Dialogs;
using EvmeRen.Views.Pages;
using System.Text.Json;
using Microsoft.Win32;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView.Painting;
using LiveChartsCore.SkiaSharpView.WPF;
using EvmeRen.Services.Profile;
using EvmeRen.Services.Core;
using EvmeRen.Services.Career;
using EvmeRen.Services.Data;
using EvmeRen.Services.Platform;
using WF = System.Windows.Forms;
using System.Windows.Shapes;
using Application = System.Windows.Application;
using EvmeRen.Models.Pulse;
using EvmeRen.Models.Career;
using EvmeRen.Models.Video;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Animations;
using EvmeRen.Helpers.Localization;
using EvmeRen.Services.Economy;
using EvmeRen.Services.Server;
using EvmeRen.Services.Data;
using EvmeRen.Services.Data;
using EvmeRen.Controls;
using EvmeRen.Controls.Games;
using EvmeRen.Controls.PublicProfile;
using EvmeRen.Helpers.Imaging;
using EvmeRen.Models.Speedrun;
using Microsoft.Extensions.DependencyInjection;
using ScreenRecorderLib;
using EvmeRen.Views.Pages;

namespace EvmeRen
{
    public partial class MainWindow
    {
        /// <summary>
        /// Builds a new menu on every right-click, so the quality list and its loaded flag belong
        /// to this one menu. The player's pause state is awaited first, so the top item reads
        /// RESUME or PAUSE to match the current state.
        /// </summary>
        private async void ShowHeroVideoRightClickMenu(
            PulseGameVideo video,
            ProfileInlineVideo player,
            Point screenPoint)
        {
            bool paused = await player.IsPausedAsync();
            // With Absolute placement the two offsets are read as screen coordinates, so
            // screenPoint must already be in screen space, not window space.
            ContextMenu menu = new() { Placement = PlacementMode.Absolute, HorizontalOffset = screenPoint.X, VerticalOffset = screenPoint.Y };

            MenuItem pauseItem = new() { Header = paused ? Tr("RESUME VIDEO") : Tr("PAUSE VIDEO") };
            // The toggle task is discarded and the label is not updated afterwards; the next
            // right-click builds a new menu with the correct label.
            pauseItem.Click += (_, _) => _ = player.TogglePauseAsync();
            menu.Items.Add(pauseItem);

            MenuItem downloadItem = new() { Header = Tr("DOWNLOAD VIDEO") };
            // A disabled placeholder child makes WPF draw the submenu arrow and raise
            // SubmenuOpened. The loaded qualities replace it.
            downloadItem.Items.Add(new MenuItem { Header = Tr("Finding available qualities..."), IsEnabled = false });
            bool qualitiesLoaded = false;
            downloadItem.SubmenuOpened += async (_, _) =>
            {
                // The flag is set before the await, so reopening the submenu while the fetch is
                // still running starts no second request. A failed fetch is not retried until a
                // new menu is built.
                if (qualitiesLoaded) return;
                qualitiesLoaded = true;
                try
                {
                    List<VideoQualityOption> options = await GameVideoMetadataService.GetVideoQualityOptionsAsync(video.YouTubeId);
                    // Removes the placeholder before the real entries or the empty message are
                    // added.
                    downloadItem.Items.Clear();
                    if (options.Count == 0)
                    {
                        downloadItem.Items.Add(new MenuItem { Header = "No downloadable qualities available", IsEnabled = false });
                        return;
                    }
                    foreach (VideoQualityOption option in options)
                    {
                        MenuItem qualityItem = new() { Header = option.Label };
                        // Each menu entry captures its own option, so clicking an entry downloads
                        // the quality shown on that entry.
                        VideoQualityOption localOption = option;
                        qualityItem.Click += (_, _) =>
                        {
                            // Disabling the entry after one click stops the same quality from
                            // being queued twice from this menu.
                            qualityItem.IsEnabled = false;
                            StartHeroVideoDownload(video, localOption);
                        };
                        downloadItem.Items.Add(qualityItem);
                    }
                }
                catch (Exception ex)
                {
                    // A failure shows the same disabled entry as an empty result. The reason goes
                    // only to debug output.
                    downloadItem.Items.Clear();
                    downloadItem.Items.Add(new MenuItem { Header = "No downloadable qualities available", IsEnabled = false });
                    Debug.WriteLine($"[PulseVideoOverlay] Quality fetch failed: {ex.Message}");
                }
            };
            menu.Items.Add(downloadItem);

            MenuItem channelItem = new() { Header = Tr("VISIT CHANNEL ON YOUTUBE") };
            channelItem.Click += (_, _) => OpenHeroVideoChannel(video);
            menu.Items.Add(channelItem);

            MenuItem copyItem = new() { Header = Tr("COPY VIDEO LINK") };
            copyItem.Click += (_, _) =>
            {
                // The link is rebuilt from YouTubeId and does not depend on what the player is
                // showing.
                string link = "https://www.youtube.com/watch?v=" + video.YouTubeId;
                System.Windows.Clipboard.SetText(link);
                ShowNotificationText(Tr("Video link copied!"));
            };
            menu.Items.Add(copyItem);

            MenuItem stopItem = new() { Header = Tr("STOP VIDEO") };
            stopItem.Click += (_, _) => _ = player.StopAsync();
            menu.Items.Add(stopItem);

            menu.IsOpen = true;
        }

        private void OpenHeroVideoChannel(PulseGameVideo video)
        {
            string url = !string.IsNullOrWhiteSpace(video.ChannelName)
                ? "https://www.youtube.com/@" + Uri.EscapeDataString(video.ChannelName.Replace(" ", string.Empty))
                : "https://www.youtube.com/watch?v=" + video.YouTubeId;
            // When the in-app browser cannot open the URL, the user gets a notification instead of
            // a silent failure.
            if (!TryOpenLinkInPulseBrowser(url))
                ShowNotificationText(Tr("Couldn't open that link"));
        }

        /// <summary>
        /// Queues one download on the shared VideoDownloadService and shows it on a single progress
        /// card that is reused for every hero-video download.
        /// </summary>
        private void StartHeroVideoDownload(PulseGameVideo video, VideoQualityOption quality)
        {
            // The card is created on first use and kept in the field, so later downloads reuse the
            // same instance.
            _heroVideoDownloadCard ??= new VideoDownloadProgressCard();
            VideoDownloadProgressCard card = _heroVideoDownloadCard;

            // Without this flag, each download would attach another set of handlers to the card
            // and to the service, and every event would run once per earlier download.
            if (!_heroVideoDownloadCardWired)
            {
                _heroVideoDownloadCardWired = true;

                card.PauseRequested += (_, _) =>
                {
                    VideoDownloadService.Current.PauseCurrent();
                    card.SetPaused(true);
                };
                card.ResumeRequested += (_, _) =>
                {
                    VideoDownloadService.Current.ResumeCurrent();
                    card.SetPaused(false);
                };
                card.DismissRequested += (_, _) =>
                {
                    // Dismissing first marks the cancel as user-requested, then clears the queue
                    // and cancels the current item. Each call has its own try, so a failed clear
                    // still attempts the cancel. The card is hidden later, when the service
                    // reports that no item is current.
                    _heroVideoCancelRequested = true;
                    try { VideoDownloadService.Current.ClearQueue(); } catch { }
                    try { VideoDownloadService.Current.CancelCurrent(); } catch { }
                };

                // Dispatcher.Invoke runs the card updates on the UI thread, whichever thread
                // raises the service event.
                VideoDownloadService.Current.CurrentItemChanged += item => Dispatcher.Invoke(() =>
                {
                    // A null item means nothing is downloading. The card is hidden only after a
                    // dismiss; otherwise it stays showing its last state. The cancel flag is reset
                    // in both cases.
                    if (item == null)
                    {
                        if (_heroVideoCancelRequested) card.Hide();
                        _heroVideoCancelRequested = false;
                        return;
                    }
                    _heroVideoCancelRequested = false;
                    // The card is mounted again when the next queued item becomes current, because
                    // a dismiss may have hidden it. If mounting fails, that item is not shown.
                    if (!OverlayHost.Mount(card, HeroVideoDownloadCardZIndex)) return;
                    card.StartFor(item.Title, item.ThumbnailUrl);
                });
                // Keeps the card's queued badge in step with the service whenever the queue
                // changes.
                VideoDownloadService.Current.QueueChanged += () => Dispatcher.Invoke(
                    () => card.SetQueuedCount(VideoDownloadService.Current.QueuedCount));
            }

            // If the card cannot be mounted, the method returns before queueing, so no download
            // starts without a visible card.
            if (!OverlayHost.Mount(card, HeroVideoDownloadCardZIndex)) return;

            // An empty video title falls back to the hero game's name, and to "" when no hero game
            // is set.
            string title = string.IsNullOrWhiteSpace(video.Title) ? _heroVideoGame?.Name ?? "" : video.Title;
            string thumbnail = GameVideoMetadataService.ThumbnailUrlFor(video.YouTubeId);

            // Idle and nothing queued → it starts right away, so the card shows it now;
            // otherwise the user is told it was queued.
            if (VideoDownloadService.Current.QueuedCount == 0 && !VideoDownloadService.Current.IsBusy)
                card.StartFor(title, thumbnail);
            else
                ShowNotificationText(Tr("Added to the download queue"));

            // Progress<T> captures the synchronization context in effect when it is created, here
            // the UI thread's, so each Report is posted back to the UI thread before it reaches
            // the card.
            Progress<VideoDownloadProgress> progress = new(p => card.Report(p));
            VideoDownloadService.Current.QueueDownload(video.YouTubeId, quality, title, thumbnail, progress);
            // Refreshes the badge with the queue count as it stands after this item was added.
            card.SetQueuedCount(VideoDownloadService.Current.QueuedCount);
        }
        #region History Page

        public void LoadHistoryThumbnailsAsync()
        {
            // No-op: thumbnails load per card. Kept for the existing call sites.
        }

        public void DisposeHistoryThumbnails()
        {
            // The column layout is saved before the page data is released, then cover art used
            // only by History is dropped.
            HistoryPageViewControl?.SaveColumnSettings();
            HistoryPageViewControl?.DisposeData();
            ReleaseHistoryOnlyRowArt();
        }

        /// <summary>
        /// Releases the cached cover art (RowThumbnail) of every history game that is not
        /// currently shown by the library or backlog pages. Called when History is left.
        /// </summary>
        private void ReleaseHistoryOnlyRowArt()
        {
            try
            {
                // Leaves immediately when there is no history list, so there is nothing to
                // release.
                if (ViewModel?.HistoricalGames == null) return;

                // Keep the sweep narrow: just the games the other flat pages are showing
                // right now (library + backlog).
                HashSet<object> keep = new(ReferenceEqualityComparer.Instance);
                // The set compares by reference. A history entry keeps its art only if the same
                // GameData instance appears in the library or a backlog list; a separate object
                // with equal fields does not protect it.
                SweepKeepCandidates(ViewModel.LibraryGames, keep);
                SweepKeepCandidates(_backlogViewModel?.SinglePlayerBacklogGames, keep);
                SweepKeepCandidates(_backlogViewModel?.MultiPlayerBacklogGames, keep);

                // Iterates a copy, so the loop is unaffected if HistoricalGames changes while
                // thumbnails are cleared.
                GameData[] history = ViewModel.HistoricalGames.ToArray();
                foreach (var game in history)
                {
                    if (game == null || game.RowThumbnail == null) continue;
                    if (keep.Contains(game)) continue;
                    // Clearing the reference lets the bitmap be collected once nothing else holds
                    // it.
                    game.RowThumbnail = null;
                }
            }
            catch (Exception ex)
            {
                // Errors become a breadcrumb and are not rethrown, so leaving History is never
                // interrupted.
                CrashLogger.Breadcrumb("ReleaseHistoryOnlyRowArt (suppressed): " + ex.Message);
            }
        }

        private void OnHistoryGameLaunch(object? sender, GameData game)
        {
            LaunchGameNow(game);
        }

        private void OnHistoryGameReplay(object? sender, GameData game)
        {
            // Matches by AppId when the library entry has one, or by exact, case-sensitive name.
            // Because of the OR, an entry with the same name matches even when the AppIds differ.
            // A match has its status reset in place; otherwise the history object itself is added
            // to the library.
            GameData? existing = ViewModel.Games.FirstOrDefault(g =>
                (!string.IsNullOrEmpty(g.AppId) && g.AppId == game.AppId) ||
                g.Name == game.Name);

            if (existing != null)
            {
                existing.Status = "INSTALLED";
                existing.DeletedOn = string.Empty;
                existing.IsRemovedFromLibrary = false;
            }
            else
            {
                game.Status = "INSTALLED";
                game.DeletedOn = string.Empty;
                TryAddGameDeduped(game);
            }

            try
            {
                // The install is recorded on whichever object is now in the library. A failure
                // here is ignored, so saving and refreshing still happen.
                GameHistoryEventStore.RecordInstall(existing ?? game, forceReinstall: true);
            }
            catch { }

            SaveGamesAsync();
            ApplyGamesFilter();
            // The History page is reloaded with both lists, so the replayed game shows its new
            // installed state.
            HistoryPageViewControl.LoadData(ViewModel.HistoricalGames, ViewModel.Games);
        }

        /// <summary>
        /// async void: every failure, including from the awaited backlog add, is caught inside and
        /// recorded as a breadcrumb.
        /// </summary>
        private async void OnHistoryMoveToBacklog(object? sender, GameData game)
        {
            if (game == null) return;
            try
            {
                // Both backlog lists are checked with IsSameGame's looser matching, so a game
                // already in either list is not added again.
                bool alreadyInBacklog =
                    _backlogViewModel.SinglePlayerBacklogGames.Any(g => IsSameGame(g, game)) ||
                    _backlogViewModel.MultiPlayerBacklogGames.Any(g => IsSameGame(g, game));
                if (alreadyInBacklog) return;

                await AddGameToBacklog(game);

                // After the add, history is persisted and the backlog statistics are refreshed.
                SaveHistoricalGamesAsync();
                _backlogViewModel.NotifyStatsChanged();
            }
            catch (Exception ex)
            {
                CrashLogger.Breadcrumb("OnHistoryMoveToBacklog (suppressed): " + ex.Message);
            }
        }

        /// <summary>
        /// Checks run from strongest to weakest. An InternalHistoryId match counts only when a's id
        /// is non-empty. AppIds must both be non-empty and are compared ignoring case, so "ABC" and
        /// "abc" are the same game. Names are compared last, also ignoring case. A differing
        /// history id does not prevent a later AppId or name match.
        /// </summary>
        private static bool IsSameGame(GameData? a, GameData? b)
        {
            if (a == null || b == null) return false;
            if (ReferenceEquals(a, b)) return true;
            if (!string.IsNullOrEmpty(a.InternalHistoryId) && a.InternalHistoryId == b.InternalHistoryId) return true;
            if (!string.IsNullOrEmpty(a.AppId) && !string.IsNullOrEmpty(b.AppId) &&
                string.Equals(a.AppId, b.AppId, StringComparison.OrdinalIgnoreCase)) return true;
            return !string.IsNullOrEmpty(a.Name) && !string.IsNullOrEmpty(b.Name) &&
                   string.Equals(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
        }

        private void OnHistoryRemoveGame(object? sender, GameData game)
        {
            if (game == null) return;
            // Removes the game from the library list only; it stays in HistoricalGames.
            ViewModel.Games.Remove(game);
            SaveGamesAsync();
            ApplyGamesFilter();
            HistoryPageViewControl.LoadData(ViewModel.HistoricalGames, ViewModel.Games);
        }

        private void OnHistoryGameCompleted(object? sender, GameData game)
        {
            // Each completion event adds one to the 100% counter. Listeners are notified, and the
            // stats are saved without awaiting the task.
            ViewModel.CareerStats.GamesFinished100Percent++;
            CareerStatsService.NotifyAllCareerStatsPropertiesChanged(ViewModel.CareerStats);
            _ = CareerStatsService.SaveCareerStatsAsync(ViewModel.CareerStats, CareerStatsService.CareerStatsFilePath);

            SaveHistoricalGamesAsync();
        }

        private void OnHistoryGameEdited(object? sender, GameData game)
        {
            // An edit can touch data kept in both stores, so both are saved.
            SaveHistoricalGamesAsync();
            SaveGamesAsync();
        }

        private void OnHistoryGameSelected(object? sender, GameData game)
        {
            if (game == null) return;
            try
            {
                // Opens details in a modal dialog owned by this window; a failure is logged rather
                // than shown.
                var dlg = new Views.Dialogs.GameDetailsDialog(game) { Owner = this };
                dlg.ShowDialog();
            }
            catch (Exception ex)
            {
                CrashLogger.Breadcrumb("OnHistoryGameSelected (suppressed): " + ex.Message);
            }
        }
        #endregion

        private void PreloadBannerImages()
        {
            // Defer preloading until after startup has settled, then warm the invite banners
            // one at a time on a background-priority timer, skipping ticks while the user is active.
            RunWhenAppSettled(new Action(() =>
                {
                    // With no user activity, one banner loads per 200 ms tick: four ticks load
                    // inv1 to inv4, and the fifth finds the queue empty and stops the timer.
                    Queue<string> pending = new(new[] { "inv1", "inv2", "inv3", "inv4" });
                    DispatcherTimer timer = new(DispatcherPriority.Background, Dispatcher)
                    {
                        Interval = TimeSpan.FromMilliseconds(200),
                    };
                    timer.Tick += (_, _) =>
                    {
                        try
                        {
                            if (pending.Count == 0) { timer.Stop(); return; }
                            // The return comes before Dequeue, so a skipped tick leaves the same
                            // banner first in line.
                            if (IsUserRecentlyActive()) return; // busy window - retry next tick
                            string name = pending.Dequeue();
                            try
                            {
                                // A null result from the decode gate is not cached.
                                BitmapImage? banner = ImageDecodeGate.Run(() =>
                                {
                                    BitmapImage image = new();
                                    image.BeginInit();
                                    // IgnoreColorProfile skips the colour-profile step. OnLoad
                                    // decodes the whole file during EndInit. Freeze makes the
                                    // bitmap immutable and usable from any thread.
                                    image.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                                    image.CacheOption = BitmapCacheOption.OnLoad;
                                    image.UriSource = new Uri("pack://application:,,,/img/" + name + ".png");
                                    image.EndInit();
                                    image.Freeze();
                                    return image;
                                });
                                if (banner != null)
                                    _preloadedBanners.Add(banner);
                            }
                            catch { }
                        }
                        catch { }
                    };
                    timer.Start();
                }));
        }

        #region Invite Friend button
        /// <summary>
        /// Plays the same expanding-pill reveal animation as the dashboard nav buttons:
        /// the icon shrinks, the text slides in. There's no real "page" to navigate to -
        /// the click just opens the invite overlay - but the visual is identical
        /// so the gold side button doesn't feel like a different control.
        /// </summary>
        private void InviteFriendButton_MouseEnter(object? sender, MouseEventArgs e) =>
            AnimateNavReveal(InviteFriendButton, show: true);

        /// <summary>
        /// The matching MouseEnter handler always expands the pill; only leaving the button can be
        /// blocked by the open sheet.
        /// </summary>
        private void InviteFriendButton_MouseLeave(object? sender, MouseEventArgs e)
        {
            // When the overlay is open the button stays expanded so the
            // user keeps a clear anchor point while sharing a code.
            if (_inviteModalOpen) return;
            AnimateNavReveal(InviteFriendButton, show: false);
        }

        internal void InviteFriend_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Sfx.Navigation();

                // The control is OverlayHost-mounted, so fall back to the mount
                // when the backing field is null.
                var sheet = InviteFriendOverlay ?? InviteFriendOverlay.Current;
                // If the sheet is not available yet, the click does nothing and shows no message.
                if (sheet == null)
                {
                    return;
                }
                sheet.Show(InviteFriendButton);
            }
            catch (Exception ex)
            {
                // Failures are logged to the dev-only nav log, and the user is asked to try again.
                LogNavCrash("InviteFriend_Click", ex);
                try { ShowNotificationText(LocalizationManager.Tr("Invite A Friend failed to open. Please try again.")); } catch { }
            }
        }

        /// <summary>
        /// Wires the sheet's open/close events into the gold-button visual state.
        /// </summary>
        internal void InitInviteUi()
        {
            // The done flag is set only after both handlers are attached. A call made before the
            // sheet exists returns early and can safely be repeated.
            if (_inviteUiInited) return;
            // Resolve through the mount when the backing field is null.
            var sheet = InviteFriendOverlay ?? InviteFriendOverlay.Current;
            if (sheet == null) return;   // not mounted/created yet - caller runs again
            // These handlers set _inviteModalOpen, which MouseLeave reads to keep the pill
            // expanded while the sheet is open.
            sheet.Opened += (_, __) => { _inviteModalOpen = true; UpdateInviteGlow(active: true); };
            sheet.Closed += (_, __) => { _inviteModalOpen = false; UpdateInviteGlow(active: false); };
            _inviteUiInited = true;
        }

        private void UpdateInviteGlow(bool active)
        {
            // The named parts live inside the button's ControlTemplate, so name lookups
            // go through the template's scope rather than the visual tree from the outside.
            var template = InviteFriendButton?.Template;
            if (template == null) return;

            // ??= keeps each template part once it has been found. A lookup that returns null
            // stays null and is tried again on the next call.
            _inviteIcon       ??= template.FindName("InviteIcon",       InviteFriendButton) as System.Windows.Shapes.Path;
            _inviteIconGlow   ??= template.FindName("InviteIconGlow",   InviteFriendButton) as DropShadowEffect;
            _inviteLabel      ??= template.FindName("NavPillLabel",     InviteFriendButton) as TextBlock;

            if (active)
            {
                // Bright gold text + a pulsing icon halo while the sheet is up.
                var goldBrush = TryFindResource("GsMetalGoldTextBrush") as Brush
                                ?? new SolidColorBrush(Color.FromRgb(0xFF, 0xD5, 0x4A));
                if (InviteFriendButton != null)
                    InviteFriendButton.Foreground = goldBrush;
                AnimateNavReveal(InviteFriendButton, show: true);

                // Pulse on the icon halo: 900 ms each way, sine in/out.
                // We animate the DropShadowEffect's BlurRadius and Opacity independently of
                // AnimateNavReveal so the reveal animation doesn't fight the halo.
                if (_inviteIconGlow != null)
                {
                    var sinEase = new SineEase { EasingMode = EasingMode.EaseInOut };
                    // The blur runs 8 to 18 and back, with opacity 0.5 to 0.95 and back. Each leg
                    // takes 900 ms, so one full pulse lasts 1.8 s and repeats until it is removed.
                    var blurAnim = new DoubleAnimation(8, 18, TimeSpan.FromMilliseconds(900))
                    {
                        AutoReverse    = true,
                        RepeatBehavior = RepeatBehavior.Forever,
                        EasingFunction = sinEase,
                    };
                    var alphaAnim = new DoubleAnimation(0.5, 0.95, TimeSpan.FromMilliseconds(900))
                    {
                        AutoReverse    = true,
                        RepeatBehavior = RepeatBehavior.Forever,
                        EasingFunction = sinEase,
                    };
                    _inviteIconGlow.BeginAnimation(DropShadowEffect.BlurRadiusProperty, blurAnim);
                    _inviteIconGlow.BeginAnimation(DropShadowEffect.OpacityProperty, alphaAnim);
                }
            }
            else
            {
                // Stop the pulse and put the halo back to its idle state, then revert the
                // local foreground so the style takes over again.
                if (_inviteIconGlow != null)
                {
                    // Passing null removes the running animation. Without that, the Opacity = 0
                    // set below would be hidden behind the animated value.
                    _inviteIconGlow.BeginAnimation(DropShadowEffect.BlurRadiusProperty, null);
                    _inviteIconGlow.BeginAnimation(DropShadowEffect.OpacityProperty, null);
                    _inviteIconGlow.Opacity = 0;
                }
                // ClearValue removes the local gold brush instead of setting another one, so the
                // button's style and triggers control the foreground again.
                InviteFriendButton?.ClearValue(Control.ForegroundProperty);
                // When the button isn't hovered, retract back to circle form. Without this
                // the label would stay open after the user closes the sheet.
                if (InviteFriendButton != null && !InviteFriendButton.IsMouseOver)
                    AnimateNavReveal(InviteFriendButton, show: false);
            }
        }
        #endregion

        #region Invite games publisher
        /// <summary>
        /// Once the app has settled, pumps ViewModel.Games into InviteGamesPublisher
        /// and then repeats it on a slow timer so the invite list stays fresh.
        /// </summary>
        private void StartInviteGamesPublishing()
        {
            try
            {
                // The flag is set before the deferred callback runs, so a second call made during
                // startup cannot create a second timer.
                if (_inviteGamesStarted) return;
                _inviteGamesStarted = true;
                RunWhenAppSettled(new Action(() =>
                {
                    try
                    {
                        PublishInviteGamesNow();
                        // A DispatcherTimer built without a dispatcher attaches to the dispatcher
                        // of the thread running this callback. Background priority keeps its ticks
                        // behind input and rendering.
                        _inviteGamesTimer = new DispatcherTimer(DispatcherPriority.Background)
                        {
                            Interval = InviteGamesRefresh,
                        };
                        _inviteGamesTimer.Tick += (_, _) => PublishInviteGamesNow();
                        _inviteGamesTimer.Start();
                    }
                    catch { }
                }));
            }
            catch { /* never block startup */ }
        }

        /// <summary>
        /// Returns quietly when the publisher is not registered or the game list is missing.
        /// </summary>
        private void PublishInviteGamesNow()
        {
            try
            {
                var publisher = App.Services?.GetService<InviteGamesPublisher>();
                if (publisher == null) return;
                var gamesLive = ViewModel?.Games;
                if (gamesLive == null) return;
                // Snapshot on UI thread (cheap copy), let the publisher
                // do the rest asynchronously.
                var snap = new System.Collections.Generic.List<GameData>(gamesLive);
                // The publish task is discarded. Exceptions thrown after its first await are not
                // caught by this try.
                _ = publisher.PublishAsync(snap);
            }
            catch { /* never block UI */ }
        }
        #endregion

        #region Global Hotkeys & Invite Scanner
        internal void InitializeGlobalHotkeys()
        {
            // The field is assigned before any handlers are wired. If a later step throws, the
            // service object stays in place and this method will not run setup again.
            if (_globalHotkeyService != null) return;
            try
            {
                _globalHotkeyService = new GlobalHotkeyService();
                _globalHotkeyService.QuickNoteRequested += async (s, e) =>
                {
                    await Dispatcher.InvokeAsync(async () =>
                    {
                        var stickyService = App.Services.GetService<StickyNoteService>();
                        var windowManager = App.Services.GetService<StickyNoteWindowManager>();
                        if (stickyService == null || windowManager == null) return;
                        // The hotkey runs the same cap gate as the button.
                        if (!ProContentLimitGate.EnsureCanAdd((await stickyService.LoadAsync()).Notes.Count)) return;
                        // The hotkey goes through the same create fee as the button.
                        // The charge sits before creation: a declined or failed charge
                        // never creates a note.
                        if (!await ActionFeeService.TryChargeAsync(
                                ActionFeeService.CreateStickyNote, "sticky_create",
                                "Created sticky note")) return;
                        // The note starts empty. It is positioned and saved before its window
                        // opens, so it opens in the new spot.
                        var note = await stickyService.AddNoteAsync("");
                        // Position near the bottom right of the work area
                        note.X = SystemParameters.WorkArea.Width - 260; 
                        // With a 1920 × 1040 work area, the note is placed at X = 1660 and Y =
                        // 760.
                        note.Y = SystemParameters.WorkArea.Height - 280;
                        await stickyService.UpdateNoteAsync(note);
                        await windowManager.OpenNoteAsync(note, false);
                    });
                };

                _globalHotkeyService.MuteToggleRequested += (s, e) =>
                {
                    try
                    {
                        // Sfx.ToggleMute returns the new state, which decides which message is
                        // shown.
                        Dispatcher.InvokeAsync(() =>
                        {
                            try
                            {
                                bool muted = Helpers.Sfx.ToggleMute();
                                ShowMuteNotification(muted);
                            }
                            catch (Exception) { }
                        });
                    }
                    catch (Exception) { }
                };

                // In-game stats overlay hotkey: inert when OverlayPreferences.Enabled is off.
                _globalHotkeyService.OverlayToggleRequested += (s, e) =>
                {
                    try
                    {
                        if (!OverlayPreferences.Enabled) return;
                        var overlay = App.Services.GetService<OverlayWindowController>();
                        if (overlay == null) return;
                        // The toggle runs only when the overlay is enabled and CanShowForSpotlight
                        // allows it; the reason it gives is discarded.
                        if (overlay.CanShowForSpotlight(out _)) overlay.Toggle();
                    }
                    catch (Exception) { }
                };

                // Launcher hotkey: hop to the UI dispatcher before touching any control.
                _globalHotkeyService.LauncherToggleRequested += (s, e) =>
                {
                    Dispatcher.InvokeAsync(() =>
                    {
                        try
                        {
                            App.Services.GetService<GSLauncherWindowController>()?.Toggle();
                        }
                        catch (Exception) { }
                    });
                };

                // Basic overlay (lightweight FPS / GPU panel), routed through BasicOverlayController.
                _globalHotkeyService.BasicOverlayToggleRequested += (s, e) =>
                {
                    try
                    {
                        App.Services.GetService<BasicOverlayController>()?.Toggle();
                    }
                    catch (Exception) { }
                };

                // Crosshair overlay toggle.
                _globalHotkeyService.CrosshairToggleRequested += (s, e) =>
                {
                    try
                    {
                        App.Services.GetService<CrosshairOverlayController>()?.Toggle();
                    }
                    catch (Exception) { }
                };

                _globalHotkeyService.RecordToggleRequested += (s, e) =>
                {
                    try
                    {
                        RecordHotkeyRouter.Toggle();
                    }
                    catch (Exception) { }
                };

                WireGsLauncherActiveIndicator();

                // All handlers are attached before Register, so a hotkey pressed right after
                // registration already has a handler.
                _globalHotkeyService.Register(this);

                // Apply the persisted basic-overlay state after the hotkeys are registered.
                try { App.Services.GetService<BasicOverlayController>()?.ApplyState(); } catch { }

                // The speedrun timer hotkeys also need the window that Register() attaches to.
                try { App.Services.GetService<EvmeRen.Services.Speedrun.SpeedrunHotkeyService>()?.Register(this); } catch { }
            }
            catch { }
        }

        private void ShowMuteNotification(bool muted)
        {
            try
            {
                // Does nothing when either notification element is missing, for example before the
                // template exists.
                if (NotificationText == null || NotificationTextInner == null) return;

                var mutedMsg = EvmeRen.Helpers.Localization.LocalizationManager.Tr("SOUND MUTED");
                var unmutedMsg = EvmeRen.Helpers.Localization.LocalizationManager.Tr("SOUND UNMUTED");
                NotificationTextInner.Text = muted ? mutedMsg : unmutedMsg;
                NotificationText.Visibility = Visibility.Visible;
                // Opacity is forced to 1, so the text shows whatever value it had before.
                NotificationText.Opacity = 1;

                // Hide after a short time
                var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1400) };
                // Each call uses its own one-shot 1400 ms timer that collapses the banner and then
                // stops itself.
                timer.Tick += (s, e) =>
                {
                    NotificationText.Visibility = Visibility.Collapsed;
                    timer.Stop();
                };
                timer.Start();
            }
            catch { }
        }
        #endregion

        #region Navigation - Journal & History

        internal void EnsureJournalPageLoaded()
        {
            // Lazy-build the Journal view: only construct it when the page is actually
            // opened. A prebuilt instance is used when one is ready.
            if (JournalPageContent != null) return;
            JournalPageContent = _prebuiltJournalPage ?? new Views.JournalPage();
            // The prebuilt page is handed over once; clearing the field ensures it is not inserted
            // again later.
            _prebuiltJournalPage = null;
            InsertPageContent(JournalPageGrid, JournalPageContent);
        }

        internal async void Journal_Click(object sender, RoutedEventArgs e)
        {
            try
            {
            Sfx.Navigation();

            if (FeatureBlocked("feature.journal", "Journal")) return;

            // The previous page is recorded before any switch, on both the locked and unlocked
            // paths.
            _previousPage = ViewModel.ActivePage;

            // Release History card artwork before the page switch.
            if (ViewModel.ActivePage == "History")
                DisposeHistoryThumbnails();

            // Ask the entitlements service directly. Only a loaded snapshot can
            // lock the page; an unloaded snapshot or a fault lets the page work.
            var _ents = App.Services.GetService<EntitlementsService>();
            // Defaults to unlocked, so a missing service or an unloaded snapshot leaves the
            // Journal usable.
            bool unlocked = true;
            if (_ents != null && _ents.IsSnapshotLoaded)
            {
                // An exception from the ownership check also counts as unlocked.
                try { unlocked = await _ents.IsOwnedAsync("journal_page_unlocked"); }
                catch { unlocked = true; }
            }

            if (!unlocked)
            {
                // Locked: build the page now so the paywall can blur it.
                EnsureJournalPageLoaded();
                ViewModel.IsJournalPaywallActive = true;
                if (JournalPageContent != null)
                    JournalPageContent.Effect = new System.Windows.Media.Effects.BlurEffect { Radius = 25 };
                ViewModel.ActivePage = "Journal";
                return;
            }

            // Unlocked path - show the real page.
            ViewModel.CurrentDisplayMode = string.Empty;
            EnsureJournalPageLoaded();
            ViewModel.IsJournalPaywallActive = false;
            // Clear any blur from the locked path.
            if (JournalPageContent != null)
                JournalPageContent.Effect = null;
            ViewModel.ActivePage = "Journal";
            AnimatePageIn(JournalPageGrid, PageMotion.Direction.FadeUp);

            // First-open coach marks for the Journal page.
            ShowPageTourIfNeeded("JOURNAL", BuildJournalSteps);
            } catch (Exception ex)
            {
                LogNavCrash("Journal_Click", ex);
                try { ShowNotificationText(EvmeRen.Helpers.Localization.LocalizationManager.Tr("Journal page failed to open. Please try again.")); } catch { }
            }
        }

        /// <summary>
        /// Appends to the nav-crash debug file - dev machines only, so it stays silent on release builds.
        /// </summary>
        internal static void LogNavCrash(string source, Exception ex)
        {
            // Returns at once on any machine that is not a dev machine.
            if (!DebugLog.IsDevMachine) return;
            try
            {
                // Each entry has a timestamp, the source name and the full exception text,
                // followed by a blank line. Write errors are ignored.
                System.IO.File.AppendAllText(
                    "P:\\Windsurf Projects\\DEBUG FILES\\nav-crash.txt",
                    $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {source}: {ex}{Environment.NewLine}{Environment.NewLine}");
            }
            catch { }
        }

        /// <summary>
        /// Toggles enabled state of the journal context menu items based on
        /// whether the user owns the journal page.
        /// </summary>
        private void JournalCtx_SubmenuOpening(object sender, RoutedEventArgs e)
        {
            // Only a MenuItem sender is handled; any other sender leaves the menu as it is.
            if (!(sender is MenuItem root)) return;
            var _ents = App.Services.GetService<EntitlementsService>();
            // This uses the synchronous IsOwned check. If the service is missing, the items count
            // as locked, which is the opposite of Journal_Click's default.
            bool unlocked = _ents?.IsOwned("journal_page_unlocked") ?? false;
            foreach (var item in root.Items)
            {
                // Only direct MenuItem children are changed; separators and other entries are left
                // alone.
                if (item is MenuItem mi)
                {
                    mi.IsEnabled = unlocked;
                    // Enabled items get light grey (170) and locked items get a darker grey (102).
                    // The brush is set locally and is not restored by the style.
                    mi.Foreground = new System.Windows.Media.SolidColorBrush(unlocked
                        ? System.Windows.Media.Color.FromRgb(170, 170, 170)
                        : System.Windows.Media.Color.FromRgb(102, 102, 102));
                }
            }
        }

        #endregion
    }
}
