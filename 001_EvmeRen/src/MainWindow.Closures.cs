/*
 * Holds the small helper objects that MainWindow callbacks close over, each pairing the owning
 * window with the values one callback needs. The Valdemex sync machine runs a session step, then
 * an achievement sync, then a playtime sync, swallowing each step's errors so a later step still
 * runs. Hero reel scopes decode bitmaps off the UI thread and post each result through the
 * Dispatcher, dropping it once the owner's _heroReelGeneration has moved on. Game close scopes
 * keep _gameCloseSecondsRemaining in step with worker progress and post one notice per outcome.
 * Tray, hover, tracking and lookup scopes forward events and searches to MainWindow methods.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Controls;
using EvmeRen.Controls.PublicProfile;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models;
using EvmeRen.Models.Platform;
using EvmeRen.Models.Pulse;
using EvmeRen.Services;
using EvmeRen.Services.Pulse;
using EvmeRen.Services.Core;
using EvmeRen.Services.Platform;
using EvmeRen.Services.Platform.Epic;
using EvmeRen.Services.Platform.Valdemex;
using EvmeRen.Services.Completion;
using EvmeRen.ViewModels;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using System.Windows.Threading;

namespace EvmeRen
{
    public partial class MainWindow : Window
    {
        private sealed partial class ValdemexSyncScope
        {
            internal sealed partial class SyncStateMachine : global::System.Runtime.CompilerServices.IAsyncStateMachine
            {
                /// <summary>
                /// Each call resumes from resumePoint and runs until an await is not yet complete
                /// or all three steps have ended. A step that is resumed takes its awaiter from
                /// pendingAwaiter, which is reset to default so the finished task is not held.
                /// </summary>
                void global::System.Runtime.CompilerServices.IAsyncStateMachine.MoveNext()
                {
                    // resumePoint is -1 while running, 0, 1 or 2 for the await it is parked on, and
                    // -2 once finished.
                    int state = this.resumePoint;
                    try
                    {
                        global::System.Runtime.CompilerServices.TaskAwaiter awaiter;
                        MainWindow.ValdemexSyncScope.SyncStateMachine stateMachine;

                        // Resuming at 1 or 2 skips the session block entirely, so readCredentials
                        // keeps the delegate set on the first pass through it.
                        if (state != 1 && state != 2)
                        {
                            try
                            {
                                if (state == 0)
                                {
                                    // Resuming after the session await: take the stored awaiter
                                    // and mark the machine as running again before reading the
                                    // result.
                                    awaiter = this.pendingAwaiter;
                                    this.pendingAwaiter = default(global::System.Runtime.CompilerServices.TaskAwaiter);
                                    state = (this.resumePoint = -1);
                                }
                                else
                                {
                                    // First pass: start the session step for the owner; if it
                                    // completes at once, the machine carries on without yielding.
                                    awaiter = EvmeRen.Services.Platform.Valdemex.ValdemexSessionKeeper.EnsureAndApplyAsync(this.scope.owner).GetAwaiter();
                                    if (!awaiter.IsCompleted)
                                    {
                                        // Park on await 0: store the awaiter and register this
                                        // machine so that MoveNext runs again when the session
                                        // task completes.
                                        state = (this.resumePoint = 0);
                                        this.pendingAwaiter = awaiter;
                                        stateMachine = this;
                                        this.builder.AwaitUnsafeOnCompleted(ref awaiter, ref stateMachine);
                                        return;
                                    }
                                }
                                // GetResult rethrows any session failure, and the empty catch
                                // below discards it, so both syncs still run.
                                awaiter.GetResult();
                            }
                            catch
                            {
                            }
                            // readCredentials is built once, after the session step, and the same
                            // delegate is handed to both syncs. The readValdemexCredsDelegate cache on
                            // scope means repeat runs reuse one instance.
                            this.readCredentials = (this.scope.readValdemexCredsDelegate ?? (this.scope.readValdemexCredsDelegate = new global::System.Func<global::System.ValueTuple<string, string>>(this.scope.ReadValdemexCreds)));
                        }

                        // Skipped only when resuming at 2, because the achievement step already
                        // ended on an earlier pass.
                        if (state != 2)
                        {
                            try
                            {
                                if (state == 1)
                                {
                                    awaiter = this.pendingAwaiter;
                                    this.pendingAwaiter = default(global::System.Runtime.CompilerServices.TaskAwaiter);
                                    state = (this.resumePoint = -1);
                                    awaiter.GetResult();
                                }
                                else
                                {
                                    // The service is resolved from the app container; if none is
                                    // registered, the achievement step is skipped without error
                                    // and the machine moves on to playtime.
                                    this.achievementSyncService = global::EvmeRen.App.Services.GetService<EvmeRen.Services.Completion.ValdemexAchievementSyncService>();
                                    if (this.achievementSyncService != null)
                                    {
                                        EvmeRen.Services.Completion.ValdemexAchievementSyncService achievementSync = this.achievementSyncService;
                                        global::System.Func<global::System.Collections.Generic.IReadOnlyList<EvmeRen.Models.GameData>> gamesSnapshot = this.scope.gamesSnapshot;
                                        // The counter callback is cached on scope in
                                        // saveAfterAchievementsDelegate, so each run passes the
                                        // same delegate instance.
                                        global::System.Func<global::System.Threading.Tasks.Task> updateCounter = this.scope.saveAfterAchievementsDelegate ?? (this.scope.saveAfterAchievementsDelegate = new global::System.Func<global::System.Threading.Tasks.Task>(this.scope.SaveAfterAchievements));
                                        // Hands over the shared games snapshot, the counter
                                        // callback and the credentials reader; the literal 0 is
                                        // passed the same way to the playtime sync.
                                        awaiter = achievementSync.TriggerAsync(gamesSnapshot, updateCounter, this.readCredentials, 0).GetAwaiter();
                                        if (!awaiter.IsCompleted)
                                        {
                                            // Park on await 1, so the next MoveNext goes straight
                                            // to the achievement result and then on to the
                                            // playtime step.
                                            state = (this.resumePoint = 1);
                                            this.pendingAwaiter = awaiter;
                                            stateMachine = this;
                                            this.builder.AwaitUnsafeOnCompleted(ref awaiter, ref stateMachine);
                                            return;
                                        }
                                        awaiter.GetResult();
                                    }
                                }
                                // Cleared only when the step ends without throwing; on a throw the
                                // catch skips this line.
                                this.achievementSyncService = null;
                            }
                            catch
                            {
                            }
                        }

                        try
                        {
                            // Resuming at 2 is the last await, so after its result only cleanup
                            // and SetResult remain.
                            if (state == 2)
                            {
                                awaiter = this.pendingAwaiter;
                                this.pendingAwaiter = default(global::System.Runtime.CompilerServices.TaskAwaiter);
                                state = (this.resumePoint = -1);
                                awaiter.GetResult();
                            }
                            else
                            {
                                // Resolved the same way as the achievement service; a missing
                                // service skips this step, and the machine still completes
                                // normally.
                                this.playtimeSyncService = global::EvmeRen.App.Services.GetService<EvmeRen.Services.Completion.ValdemexPlaytimeSyncService>();
                                if (this.playtimeSyncService != null)
                                {
                                    EvmeRen.Services.Completion.ValdemexPlaytimeSyncService playtimeSync = this.playtimeSyncService;
                                    global::System.Func<global::System.Collections.Generic.IReadOnlyList<EvmeRen.Models.GameData>> gamesSnapshot = this.scope.gamesSnapshot;
                                    // The playtime counter callback is cached separately in
                                    // saveAfterPlaytimeDelegate, so it does not reuse the
                                    // achievement one.
                                    global::System.Func<global::System.Threading.Tasks.Task> updateCounter = this.scope.saveAfterPlaytimeDelegate ?? (this.scope.saveAfterPlaytimeDelegate = new global::System.Func<global::System.Threading.Tasks.Task>(this.scope.SaveAfterPlaytime));
                                    awaiter = playtimeSync.TriggerAsync(gamesSnapshot, updateCounter, this.readCredentials, 0).GetAwaiter();
                                    if (!awaiter.IsCompleted)
                                    {
                                        // Park on await 2; the whole sync finishes on the MoveNext
                                        // that follows.
                                        state = (this.resumePoint = 2);
                                        this.pendingAwaiter = awaiter;
                                        stateMachine = this;
                                        this.builder.AwaitUnsafeOnCompleted(ref awaiter, ref stateMachine);
                                        return;
                                    }
                                    awaiter.GetResult();
                                }
                            }
                            this.playtimeSyncService = null;
                        }
                        catch
                        {
                        }
                    }
                    catch (global::System.Exception ex)
                    {
                        // Each step swallows its own errors, so only a failure outside them ends
                        // here. readCredentials is cleared on both exit paths.
                        this.resumePoint = -2;
                        this.readCredentials = null;
                        this.builder.SetException(ex);
                        return;
                    }
                    // On success, readCredentials is also cleared so the finished machine holds no delegate.
                    this.resumePoint = -2;
                    this.readCredentials = null;
                    this.builder.SetResult();
                }

                /// <summary>
                /// Nothing is stored here: the machine is a class, so the builder already holds
                /// this same instance.
                /// </summary>
                [global::System.Diagnostics.DebuggerHidden]
                void global::System.Runtime.CompilerServices.IAsyncStateMachine.SetStateMachine(global::System.Runtime.CompilerServices.IAsyncStateMachine stateMachine)
                {
                }
            }
        }

        /// <summary>
        /// Keeps the orchestrator, provider list and cancellation source for one game-adding run,
        /// so that RunAsync can be handed off as a parameterless delegate.
        /// </summary>
        private sealed class GameAddingRunScope
        {
            public EvmeRen.Services.GameAdding.GameAddingOrchestrator orchestrator;
            public global::System.Collections.Generic.List<EvmeRen.Services.GameAdding.IPlatformGameProvider> providers;
            public CancellationTokenSource cts;
            internal async Task RunAsync()
            {
                // Cancelling cts stops the run through its token. cts must still be undisposed
                // when Token is read, or reading it throws. The two trailing nulls are passed as
                // given.
                await this.orchestrator.RunAsync(this.providers, this.cts.Token, null, null);
            }
        }

        /// <summary>
        /// Builds the tray context menu for the owner. Each navigation entry gets its own
        /// TrayMenuItemScope, while Open, Settings and Exit are wired straight to this scope's
        /// handlers.
        /// </summary>
        private sealed class TrayMenuScope
        {
            public MainWindow owner;
            public global::System.Windows.Controls.ContextMenu menu;
            internal void AddNavigationItem(string header, global::System.Action navigate)
            {
                // A new item scope for each entry keeps each Click handler tied to its own
                // navigate action. Items appear in the menu in the order AddNavigationItem is
                // called.
                TrayMenuItemScope item = new TrayMenuItemScope();
                item.menuScope = this;
                item.navigate = navigate;
                global::System.Windows.Controls.MenuItem menuItem = new global::System.Windows.Controls.MenuItem { Header = header };
                menuItem.Click += item.OnClicked;
                ((global::System.Windows.Controls.ItemsControl)menu).Items.Add(menuItem);
            }

            /// <summary>
            /// Open only restores the window, without switching views.
            /// </summary>
            internal void OnOpenClicked(object s, RoutedEventArgs e) => owner.RestoreFromSystemTray();
            internal void ShowPCGames() => owner.NavigateToPCGamesSplitView();
            /// <summary>
            /// Most Show methods call the window's click handlers with a null sender and null args,
            /// so those handlers must not rely on either. PC games go through its own navigation
            /// method instead.
            /// </summary>
            internal void ShowRetro() => owner.Retro_Click(null, null);
            internal void ShowBacklog() => owner.Backlog_Click(null, null);
            internal void ShowCompleted() => owner.Completed_Click(null, null);
            internal void ShowHistory() => owner.History_Click(null, null);
            internal void ShowJournal() => owner.Journal_Click(null, null);
            internal void ShowSpotlight() => owner.Spotlight_Click(null, null);
            internal void ShowCareer() => owner.Career_Click(null, null);
            internal void ShowRankings() => owner.Rankings_Click(null, null);
            internal void ShowFriends() => owner.Friends_Click(null, null);
            internal void ShowPulse() => owner.Pulse_Click(null, null);
            internal void ShowSpeedrun() => owner.Speedrun_Click(null, null);
            internal void ShowStream() => owner.Stream_Click(null, null);
            internal void ShowStore() => owner.Store_Click(null, null);
            /// <summary>
            /// Restores first, so the settings view opens in a window that is already visible.
            /// </summary>
            internal void OnSettingsClicked(object s, RoutedEventArgs e) { owner.RestoreFromSystemTray(); owner.Settings_Click(null, null); }
            internal void OnExitClicked(object s, RoutedEventArgs e) => owner.ExitApplication();
        }

        /// <summary>
        /// Per-item state for one tray navigation entry, pointing back to the menu scope for access
        /// to the owner.
        /// </summary>
        private sealed class TrayMenuItemScope
        {
            public Action navigate;
            public TrayMenuScope menuScope;
            internal void OnClicked(object s, System.Windows.RoutedEventArgs e)
            {
                // Restore comes before navigate, so the target view is shown in a window that is
                // already out of the tray.
                menuScope.owner.RestoreFromSystemTray();
                navigate();
            }
        }

        /// <summary>
        /// Carries the search text st into one activity record.
        /// </summary>
        private sealed class SearchTrackingScope
        {
            public string st;
            public MainWindow owner;
            internal async Task TrackAsync()
            {
                // Records SearchPerformed with the search text as its detail; any failure from
                // Track surfaces on the returned task.
                await owner._activityTracker.Track(ActivityType.SearchPerformed, st, 0L, null, null);
            }
        }

        /// <summary>
        /// Each discovery tile gets its own scope, so a click selects the game that tile was built
        /// for.
        /// </summary>
        private sealed class DiscoveryTileScope
        {
            public MainWindow owner;
            public GameData game;
            internal void OnTileClicked(object _, System.Windows.Input.MouseButtonEventArgs __) => owner.SelectFromDiscovery(game);
        }

        /// <summary>
        /// Matches library games against one completed-game entry, and separately tests identity
        /// against one chosen game.
        /// </summary>
        private sealed class CompletedGameMatchScope
        {
            public CompletedGame cg;
            public StringComparison comparison;
            public GameData game;
            /// <summary>
            /// A game matches when the entry's non-empty SourceGameId equals its ID or AppId, or
            /// else when the entry's non-empty GameTitle equals its Name, all under comparison.
            /// Example: with SourceGameId empty, GameTitle "Foo" and OrdinalIgnoreCase, a game
            /// named "foo" matches. If both fields are empty, nothing matches.
            /// </summary>
            internal bool MatchesCompletedGame(GameData gd) =>
                                (!string.IsNullOrEmpty(cg.SourceGameId)
                                    && (string.Equals(gd.ID, cg.SourceGameId, comparison)
                                        || string.Equals(gd.AppId, cg.SourceGameId, comparison)))
                                || (!string.IsNullOrEmpty(cg.GameTitle)
                                    && string.Equals(gd.Name, cg.GameTitle, comparison));

            /// <summary>
            /// Identity test only: a different GameData object with equal fields does not count as
            /// the same game.
            /// </summary>
            internal bool IsSameGame(GameData g) => ReferenceEquals(g, game);
        }

        /// <summary>
        /// Shares the owner and the searched title with TitleMatchScope.
        /// </summary>
        private sealed class TitleLookupScope
        {
            public MainWindow owner;
            public string title;
        }

        private sealed class TitleMatchScope
        {
            public StringComparison comparison;
            public TitleLookupScope lookup;
            public Func<GameData, bool> gamesMatch;
            public Func<GameData, bool> historyMatch;
            /// <summary>
            /// Searches Games first and falls back to HistoricalGames only when no current game
            /// matches; a null ViewModel or null lists yield null. Each predicate is created on
            /// first use and cached in gamesMatch or historyMatch.
            /// </summary>
            internal GameData FindGame()
            {
                return this.lookup.owner.ViewModel?.Games?.FirstOrDefault(gamesMatch ??= MatchesTitle) ??
                                       this.lookup.owner.ViewModel?.HistoricalGames?.FirstOrDefault(historyMatch ??= MatchesHistoricalTitle);
            }

            /// <summary>
            /// Null entries never match. A null title matches only a game whose Name is also null,
            /// because string.Equals treats two nulls as equal.
            /// </summary>
            internal bool MatchesTitle(GameData g) => g != null && string.Equals(g.Name, this.lookup.title, comparison);
            /// <summary>
            /// Same test as MatchesTitle, kept as a separate delegate for the historical list.
            /// </summary>
            internal bool MatchesHistoricalTitle(GameData g) => g != null && string.Equals(g.Name, this.lookup.title, comparison);
        }

        private sealed class HeroReelPreloadScope
        {
            public List<KeyValuePair<int, string>> todo;
            public int generation;
            public MainWindow owner;

            internal async Task PreloadAsync()
            {
                try
                {
                    // The delay runs without the captured context, so the loop after it runs on
                    // the thread pool, and all UI work has to be posted through the Dispatcher.
                    await Task.Delay(HeroReelPreloadStartDelayMs).ConfigureAwait(false);
                }
                catch
                {
                }

                foreach (KeyValuePair<int, string> entry in this.todo)
                {
                    // Stops as soon as the owner bumps _heroReelGeneration, so a stale preload
                    // loads nothing further. Volatile.Read is used because this check runs on a
                    // pool thread.
                    if (this.generation != Volatile.Read(in this.owner._heroReelGeneration))
                        break;

                    BitmapImage bitmap = null;
                    try
                    {
                        // A failed load leaves bitmap null, and that entry is skipped rather than
                        // retried.
                        bitmap = EvmeRen.MainWindow.TryLoadBitmap(entry.Value, HeroReelDecodeWidth);
                    }
                    catch
                    {
                        bitmap = null;
                    }

                    if (bitmap != null)
                    {
                        // Each loaded bitmap gets its own scope, so the posted Apply writes the
                        // right index even after the loop has moved on.
                        HeroReelBitmapScope apply = new HeroReelBitmapScope();
                        apply.preload = this;
                        apply.index = entry.Key;
                        apply.ready = bitmap;
                        try
                        {
                            this.owner.Dispatcher.BeginInvoke(new System.Action(apply.Apply));
                        }
                        catch
                        {
                        }
                    }

                    try
                    {
                        // The gap between entries spaces the decodes out; cancellation or other
                        // failure of the delay is swallowed, and the loop goes on.
                        await Task.Delay(HeroReelPreloadGapMs).ConfigureAwait(false);
                    }
                    catch
                    {
                    }
                }

                try
                {
                    // FinishPreload is posted whether the loop ran to the end or broke early. If
                    // posting fails, the flag is cleared here instead, so it does not stay set.
                    this.owner.Dispatcher.BeginInvoke(new Action(FinishPreload));
                }
                catch
                {
                    this.owner._heroReelPreloading = false;
                }
            }

            internal void FinishPreload()
            {
                // The flag is cleared before the generation check, so a stale run still releases
                // it. Only a run that is still current trims the bitmaps and starts the next
                // preload window.
                owner._heroReelPreloading = false;
                if (generation != owner._heroReelGeneration)
                    return;
                owner.TrimHeroReelBitmaps();
                owner.BeginPreloadHeroReelWindow();
            }
        }

        private sealed class HeroReelBitmapScope
        {
            public int index;
            public BitmapImage ready;
            public HeroReelPreloadScope preload;
            internal void Apply()
            {
                // Dropped when the generation moved on while the post was queued, so a bitmap from
                // an older reel generation never enters _heroReelBitmaps.
                if (this.preload.generation != this.preload.owner._heroReelGeneration)
                    return;
                this.preload.owner._heroReelBitmaps[this.index] = this.ready;
                // Base sources are refreshed at once only when no transition is animating;
                // otherwise the new bitmap waits in the table.
                if (!this.preload.owner._heroReelAnimating)
                    this.preload.owner.ApplyHeroReelBaseSources();
            }
        }

        /// <summary>
        /// Carries one game's detail art between the background load and the UI thread.
        /// </summary>
        private sealed class DetailArtScope
        {
            public GameData game;
            public string absolutePath;
            public MainWindow owner;
            public BitmapImage picture;
            /// <summary>
            /// Decoded at the hero reel width, the same width the reel preload uses.
            /// </summary>
            internal BitmapImage LoadPicture() => EvmeRen.MainWindow.TryLoadBitmap(this.absolutePath, HeroReelDecodeWidth);

            internal void ApplyPicture()
            {
                // Shows the art and hides the fallback, then starts the reel for this game and
                // records the path as the current one.
                owner.ViewModel.DetailGameArtSource = picture;
                owner.ViewModel.IsDetailGameArtVisible = true;
                owner.ViewModel.IsDetailGameArtFallbackVisible = false;
                owner.BeginLoadHeroReel(game);
                owner.SetHeroReelCurrentPath(game, absolutePath);
            }

            /// <summary>
            /// Runs when the art transition ends. The animating flag is cleared even if the panel
            /// now shows another game, but the picture is applied only while this game is still the
            /// one shown.
            /// </summary>
            internal void OnTransitionCompleted(object s, EventArgs args)
            {
                owner._heroReelAnimating = false;
                if (!ReferenceEquals(owner._lastDetailPanelGame, game))
                    return;
                ApplyPicture();
                // The incoming layer is cleared only after the base picture has been set.
                EvmeRen.MainWindow.ClearHeroReelIncomingLayer(owner.DetailHeroArtIncoming);
            }
        }

        /// <summary>
        /// Tears down one inline hero video when its player stops, and logs the stage's layout
        /// afterwards.
        /// </summary>
        private sealed class HeroVideoScope
        {
            public ProfileInlineVideo player;
            public MainWindow owner;
            internal void OnPlayerStopped()
            {
                // Both player handlers are detached first, so a later Stopped raise does not run
                // the teardown a second time.
                player.Stopped -= OnPlayerStopped;

                player.VideoRightClicked -= owner.OnHeroVideoRightClicked;
                try
                {
                    // The stage tag is cleared only if it still refers to this player, so a newer
                    // video that replaced it keeps its tag.
                    if (ReferenceEquals(owner.DetailHeroVideoStage.Tag, player))
                        owner.DetailHeroVideoStage.Tag = null;
                    owner.DetailHeroVideoStage.Visibility = Visibility.Collapsed;
                    if (owner.GameDetailPanel != null)
                        owner.GameDetailPanel.LayoutUpdated -= owner.OnDetailHeroVideoLayoutUpdated;
                    owner.PreviewKeyDown -= owner.OnHeroVideoKeyDown;
                    // Restores buttons and overlays, resumes the hero reel and clears the active
                    // video kind. Any failure is swallowed, so the stop handler does not throw.
                    owner.RestoreHeroVideoButtonsToPanel();
                    owner.RestoreHeroOverlaysAfterVideo();
                    owner.SetDetailHeroReelSuspendedForVideo(false);
                    owner._detailHeroActiveVideoKind = null;
                    owner.RefreshDetailHeroVideoButtonStyles();
                }
                catch { }
            }

            internal void LogPostLayout()
            {
                // Logs the stage's laid-out size, its visibility and whether a video is still
                // tagged, as one mark string.
                EvmeRen.Helpers.Diagnostics.UiStallProbe.Mark(
                              "HeroVideo.PostLayout"
                              + " stageActualW=" + owner.DetailHeroVideoStage.ActualWidth
                              + " stageActualH=" + owner.DetailHeroVideoStage.ActualHeight
                              + " isVisible=" + owner.DetailHeroVideoStage.IsVisible
                              + " stillTagged=" + (owner.DetailHeroVideoStage.Tag is ProfileInlineVideo));
            }
        }

        // Wires one trigger button of the hero video stage to the video picker.
        private sealed class HeroVideoTriggerScope
        {
            public MainWindow owner;
            public System.Windows.Controls.Button button;
            public PulseVideoKind kind;
            internal void OnPickerRequested(object s, System.Windows.Input.MouseButtonEventArgs e)
            {
                // Marked handled, so the mouse event goes no further once the picker opens.
                e.Handled = true;
                this.owner.OpenHeroVideoPicker(this.button, this.kind);
            }

            /// <summary>
            /// A press starts a long press, and releasing or leaving the button cancels it, so the
            /// long press can only complete while the button is held and under the pointer.
            /// </summary>
            internal void OnPressStarted(object _, System.Windows.Input.MouseButtonEventArgs __) => this.owner.BeginHeroVideoLongPress(this.button, this.kind);
            internal void OnPressReleased(object _, System.Windows.Input.MouseButtonEventArgs __) => this.owner.CancelHeroVideoLongPress();
            internal void OnPointerLeft(object _, System.Windows.Input.MouseEventArgs __) => this.owner.CancelHeroVideoLongPress();
            internal void OnKeyDown(object s, System.Windows.Input.KeyEventArgs e)
            {
                // The picker opens from the keyboard with the Apps key or Shift+F10; any other key
                // is left unhandled.
                bool open = e.Key == Key.Apps
                                || (e.Key == Key.F10 && (Keyboard.Modifiers & ModifierKeys.Shift) != 0);
                if (!open) return;
                e.Handled = true;
                this.owner.OpenHeroVideoPicker(this.button, this.kind);
            }
        }

        /// <summary>
        /// Applies one close-progress tick from the close worker to the owner's countdown map.
        /// </summary>
        private sealed class GameCloseProgressScope
        {
            public GameCloseProgress progress;
            public MainWindow owner;
            internal void Apply()
            {
                try
                {
                    // NotClosing removes the game's countdown; any other state stores
                    // SecondsRemaining under GameId, overwriting the previous tick. Example: ticks
                    // of 5, 4 and 3 leave 3 stored, and a NotClosing tick then removes the entry.
                    if (progress.State == GameCloseState.NotClosing)
                    {
                        int _;
                        owner._gameCloseSecondsRemaining.TryRemove(progress.GameId, out _);
                    }
                    else
                    {
                        owner._gameCloseSecondsRemaining[progress.GameId] = progress.SecondsRemaining;
                    }

                    // The action button is refreshed after each change, so it reflects the stored
                    // countdown.
                    owner.RefreshShownGameActionButton();
                }
                catch
                {
                    // A UI update failing must not unwind the close worker.
                }
            }
        }

        /// <summary>
        /// Reports how a close attempt ended, once the close worker is done.
        /// </summary>
        private sealed class GameCloseOutcomeScope
        {
            public MainWindow owner;
            public string gameId;
            public string displayName;
            public GameCloseOutcome outcome;
            internal void Report()
            {
                // Release exactly once, on whichever path the close took.
                GamePerformanceMode.EndGameClose();
                try
                {
                    // A late tick can have added it back after the worker finished.
                    owner._gameCloseSecondsRemaining.TryRemove(gameId ?? string.Empty, out _);

                    // A blank display name falls back to the localized "This game", so each notice
                    // still reads as a sentence.
                    string name = string.IsNullOrWhiteSpace(displayName)
                        ? LocalizationManager.Tr("This game")
                        : displayName;

                    // Each listed outcome posts its own localized notice. An outcome not listed
                    // here posts nothing, but the action button is still refreshed.
                    switch (outcome)
                    {
                        case GameCloseOutcome.ClosedGracefully:
                            owner.ShowNotificationText(string.Format(LocalizationManager.Tr("{0} ended."), name));
                            break;
                        case GameCloseOutcome.ForceClosed:
                            owner.ShowNotificationText(string.Format(LocalizationManager.Tr("{0} was force ended."), name));
                            break;
                        case GameCloseOutcome.GaveUp:
                            owner.ShowNotificationText(string.Format(LocalizationManager.Tr("{0} is still running. Nothing was forced."), name));
                            break;
                        case GameCloseOutcome.Failed:
                            owner.ShowNotificationText(string.Format(LocalizationManager.Tr("Could not end {0}."), name));
                            break;
                        case GameCloseOutcome.NotRunning:
                            owner.ShowNotificationText(string.Format(LocalizationManager.Tr("{0} is no longer running."), name));
                            break;
                    }

                    owner.RefreshShownGameActionButton();
                }
                catch
                {
                    // The outcome notice must not unwind the worker.
                }
            }
        }

        private sealed class NewsLinkTrackingScope
        {
            public MainWindow owner;
            public global::System.Windows.Navigation.RequestNavigateEventArgs e;
            internal async Task TrackAsync()
            {
                // Records the link's absolute URI as a NewsLinkClicked activity, so e.Uri must be
                // non-null.
                await this.owner._activityTracker.Track(ActivityType.NewsLinkClicked, this.e.Uri.AbsoluteUri, 0L, null, null);
            }
        }

        private sealed class NewsHeadlineTrackingScope
        {
            public MainWindow owner;
            public global::System.Windows.Navigation.RequestNavigateEventArgs e;
            internal async Task TrackAsync()
            {
                // Headline clicks are recorded under the same NewsLinkClicked type, so headline
                // and link clicks are not told apart by type.
                await this.owner._activityTracker.Track(ActivityType.NewsLinkClicked, this.e.Uri.AbsoluteUri, 0L, null, null);
            }
        }

        /// <summary>
        /// Runs the hover effect of one Add Games tile. running guards against a double start or
        /// stop, and the owner's _addGamesStopHover points at the Stop of the tile that is
        /// animating.
        /// </summary>
        private sealed class AddGamesTileHoverScope
        {
            public bool running;
            public System.Windows.Controls.Border tile;
            public System.Windows.Shapes.Rectangle wash;
            public System.Windows.Shapes.Rectangle sheen;
            public System.Windows.Media.TranslateTransform sheenSlide;
            public System.Windows.Media.ScaleTransform artScale;
            public System.Windows.Media.TranslateTransform artDrift;
            public System.Windows.Controls.Image hoverArt;
            public MainWindow owner;
            public Action selfStop;
            public System.Windows.Media.SolidColorBrush brandEdge;
            internal void Stop()
            {
                if (!running) return;
                running = false;
                // Passing null to BeginAnimation removes the running animation, so each property
                // returns to its base value.
                tile.BorderBrush = CardEdge();
                wash.BeginAnimation(System.Windows.UIElement.OpacityProperty, null);
                sheen.BeginAnimation(System.Windows.UIElement.OpacityProperty, null);
                sheenSlide.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, null);
                artScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, null);
                artScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, null);
                artDrift.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, null);
                artDrift.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, null);
                hoverArt?.BeginAnimation(System.Windows.UIElement.OpacityProperty, null);
                // Clears the owner's slot only if it still holds this tile's stop, so a newer
                // tile's registration is kept.
                if (ReferenceEquals(owner._addGamesStopHover, selfStop)) owner._addGamesStopHover = null;
            }

            internal void Start()
            {
                // Stops whichever tile is registered first. If that is this tile, its Stop clears
                // running, so the start below goes ahead and restarts the effect.
                try { owner._addGamesStopHover?.Invoke(); } catch { }
                if (running) return;
                running = true;
                tile.BorderBrush = brandEdge;
                // Lift and Breathe build the animations; the scale and drift pairs share the value
                // 3.1, so their X and Y parts stay in step.
                wash.BeginAnimation(System.Windows.UIElement.OpacityProperty, Lift(1.0, 0.28));
                hoverArt?.BeginAnimation(System.Windows.UIElement.OpacityProperty, Lift(0.34, 0.28));
                artScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, Breathe(1.0, 1.13, 3.1));
                artScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, Breathe(1.0, 1.13, 3.1));
                artDrift.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, Breathe(0, -20, 3.1));
                artDrift.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, Breathe(0, -12, 3.1));
                sheen.BeginAnimation(System.Windows.UIElement.OpacityProperty, Lift(1.0, 0.22));
                sheenSlide.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, SheenSweep());
                // selfStop is created once and reused, which is what lets the reference check in
                // Stop recognise this tile's registration.
                selfStop ??= Stop;
                owner._addGamesStopHover = selfStop;
            }

            internal void OnMouseEnter(object _, System.Windows.Input.MouseEventArgs __) => Start();
            internal void OnMouseLeave(object _, System.Windows.Input.MouseEventArgs __) => Stop();
        }

        private sealed partial class LogoSweepScope
        {
            /// <summary>
            /// Holds the games and callback for one logo sweep, and starts that sweep on the thread
            /// pool.
            /// </summary>
            public List<EvmeRen.Models.GameData> logoSweepGames;
            public MainWindow owner;
            public Action onLogosChanged;
            public Func<Task> sweepAsyncDelegate;

            /// <summary>
            /// Task.Run starts SweepAsync on the thread pool and the returned task is not awaited
            /// here. The sweepAsyncDelegate cache keeps one delegate.
            /// </summary>
            internal void StartSweep() => Task.Run(sweepAsyncDelegate ?? (sweepAsyncDelegate = SweepAsync));

            [System.Runtime.CompilerServices.AsyncStateMachine(typeof(LogoSweepStateMachine))]
            [System.Diagnostics.DebuggerStepThrough]
            internal Task SweepAsync()
            {
                // resumePoint starts at -1, meaning not yet started.
                LogoSweepStateMachine stateMachine = new LogoSweepStateMachine();
                // resumePoint -1 with a fresh builder means the machine has not yet run; Start
                // then runs it at once until its first pending await, and the builder's task is
                // returned.
                stateMachine.builder = System.Runtime.CompilerServices.AsyncTaskMethodBuilder.Create();
                stateMachine.scope = this;
                stateMachine.resumePoint = -1;
                stateMachine.builder.Start(ref stateMachine);
                return stateMachine.builder.Task;
            }

            internal void SaveGames()
            {
                // Returns without waiting for SaveGamesAsync to finish.
                this.owner.SaveGamesAsync();
            }

            internal void SaveTitleArray()
            {
                // Any failure while saving the title array is swallowed, so the caller continues.
                try
                {
                    owner.SaveTitleArray();
                }
                catch { }
            }
        }
    }
}
