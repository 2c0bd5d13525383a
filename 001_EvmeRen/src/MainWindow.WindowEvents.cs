/*
 * Handles the main window's events and the background jobs tied to it. It merges server-stored
 * per-game preferences into the local library, runs a time-limited pass that fills in missing game
 * videos, and keeps the view-as banner in step with its service. It also covers fullscreen
 * toggling, top-bar dragging and double-click maximize, resizing, DPI changes, closing, focus
 * changes and keyboard nudging of containers. Several fields carry state between handlers:
 * _isFullScreen, _lastObservedWindowState and the _savedNormal* geometry are written by the size,
 * location and state handlers and read back when the window is restored from maximized. Game
 * sessions, app activation and window-state changes all lead into UpdateRenderModeForFocus, which
 * picks software or default rendering; closing the window removes most of those subscriptions. The
 * fullscreen gesture can reach ToggleFullscreen through the message hook, OnKeyDown, a command and
 * a button, and a tick gate turns one gesture into one toggle.
 */
using EvmeRen.Helpers;
using EvmeRen.Helpers.Achievements;
using EvmeRen.Helpers.Input;
using EvmeRen.Models;
using EvmeRen.Services.Core;
using EvmeRen.Services.Retro;
using EvmeRen.Services.Social;
using EvmeRen.ViewModels;
using EvmeRen.Views.Windows;
using Microsoft.Win32;
using Microsoft.Toolkit.Uwp.Notifications;
using System;
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Point = System.Windows.Point;
using DiscordRPC;
using Rect = System.Windows.Rect;
using Cursors = System.Windows.Input.Cursors;
using CheckBox = System.Windows.Controls.CheckBox;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Screen = System.Windows.Forms.Screen;
using ToolTip = System.Windows.Controls.ToolTip;
using WpfColor = System.Windows.Media.Color;
using WpfColorConverter = System.Windows.Media.ColorConverter;
using Button = System.Windows.Controls.Button;
using EvmeRen.Models.Server;
using EvmeRen.Services.Achievements;
using EvmeRen.Services.Server;
using Windows.UI.Notifications;
using Windows.Data.Xml.Dom;
using EvmeRen.Services.Platform;

namespace EvmeRen;

public partial class MainWindow : Window, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector {
        /// <summary>
        /// Returns without doing anything when no auth bridge is registered, the user is not signed
        /// in, the fetch gives null or an empty list, or any step throws. The merge is matched by
        /// (platform, appId) in lower case, so a server entry "Steam"/"ABC" matches a local game
        /// "steam"/"abc".
        /// </summary>
        internal async System.Threading.Tasks.Task PullUserGamePrefsAsync() {
            try {
                var authBridge = App.Services?.GetService<EvmeRen.Services.Server.ServerAuthBridge>();
                if (authBridge == null || !authBridge.IsSignedIn) return;

                var client = new EvmeRen.Services.Server.UserGamePrefsClient(authBridge);
                var prefs = await client.FetchAllAsync().ConfigureAwait(false);
                if (prefs == null || prefs.Count == 0) return;

                // Index by normalized key for a cheap reverse lookup.
                var byKey = new System.Collections.Generic.Dictionary<(string Platform, string AppId), EvmeRen.Models.Server.UserGamePref>(prefs.Count);
                // Entries without a platform or app id are skipped. If two server entries share a
                // key after lowercasing, the later one overwrites the earlier in the dictionary.
                foreach (var p in prefs) {
                    if (string.IsNullOrWhiteSpace(p.Platform) || string.IsNullOrWhiteSpace(p.AppId)) continue;
                    byKey[(p.Platform.ToLowerInvariant(), p.AppId.ToLowerInvariant())] = p;
                }
                // Reached when every fetched entry lacked a platform or app id, so there is
                // nothing to match.
                if (byKey.Count == 0) return;

                // The flag is set inside the dispatcher lambda and read after the await. Awaiting
                // InvokeAsync means the lambda has finished before the check below runs.
                bool anyApplied = false;

                // ConfigureAwait(false) above can leave this method on a thread-pool thread. For
                // that reason the game list and game properties are only read and written inside
                // this dispatcher call.
                await Dispatcher.InvokeAsync(() => {
                    var games = ViewModel.Games;
                    if (games == null) return;

                    foreach (var g in games) {
                        if (g == null) continue;
                        if (string.IsNullOrWhiteSpace(g.Platform) || string.IsNullOrWhiteSpace(g.AppId)) continue;

                        EvmeRen.Models.Server.UserGamePref pref;
                        if (!byKey.TryGetValue((g.Platform.ToLowerInvariant(), g.AppId.ToLowerInvariant()), out pref)) continue;

                        // Additive only. Never clear a local flag from the server
                        // blob - clearing must stay an explicit local action.
                        if (pref.IsPinned && !g.IsPinned) {
                            g.IsPinned = true;
                            anyApplied = true;
                        }
                        if (pref.IsHidden && !g.IsHidden) {
                            g.IsHidden = true;
                            anyApplied = true;
                        }
                        // The server's IsFavorite flag maps onto the local IsHallOfFame flag.
                        if (pref.IsFavorite && !g.IsHallOfFame) {
                            g.IsHallOfFame = true;
                            anyApplied = true;
                        }
                        // Text fields are copied only when the local value is blank, so local text
                        // always wins. For example, local Notes "x" and server Notes "y" leaves
                        // "x".
                        if (string.IsNullOrWhiteSpace(g.CustomTags) && !string.IsNullOrWhiteSpace(pref.CustomTags)) {
                            g.CustomTags = pref.CustomTags;
                            anyApplied = true;
                        }
                        if (string.IsNullOrWhiteSpace(g.Notes) && !string.IsNullOrWhiteSpace(pref.Notes)) {
                            g.Notes = pref.Notes;
                            anyApplied = true;
                        }
                        if (string.IsNullOrWhiteSpace(g.PersonalReview) && !string.IsNullOrWhiteSpace(pref.PersonalReview)) {
                            g.PersonalReview = pref.PersonalReview;
                            anyApplied = true;
                        }
                    }
                });

                // Saves only when at least one flag or text field changed, so a sync with nothing
                // new writes nothing. A failed save is ignored.
                if (anyApplied) {
                    // Persist the adds into the library save like a local edit.
                    try { await SaveGamesAsync(); } catch { }
                }
            } catch { }
        }

        /// <summary>
        /// One pass of the gallery video backfill: re-search games still missing videos (visible ones
        /// first) within a time budget, then save. Returns how many games were brought up to complete.
        /// </summary>
        private async System.Threading.Tasks.Task<int> HealGameVideosAsync() {
            // Re-entrancy guard: a call made while another pass is running returns 0 at once. The
            // finally below clears the flag on every exit path, including early returns and
            // exceptions.
            if (_videoHealRunning) return 0;
            _videoHealRunning = true;
            try {
                var service = EvmeRen.Services.Platform.GameVideoMetadataService.Current;
                // The library refresh token is captured once. Cancelling it stops the sweep
                // through the linked source and also cuts short the closing delay.
                var runToken = LibraryRefreshToken;
                List<EvmeRen.Models.GameData> candidates;
                try {
                    candidates = ViewModel.Games?
                        .Where(g => g != null && !string.IsNullOrWhiteSpace(g.Name))
                        .ToList() ?? new List<EvmeRen.Models.GameData>();
                } catch { return 0; }
                if (candidates.Count == 0) return 0;
                // If ordering throws, the candidates keep their original order.
                try { candidates = OrderVisibleFirst(candidates); } catch { }

                // Both counts are taken before the sweep. The healed count is the rise in fully
                // filled games: for example 10 before and 14 after gives 4. A drop is clamped to 0
                // further down.
                int outstandingBefore = CountGamesNeedingVideos(service, candidates);
                int completeBefore = CountGamesFullyFilled(service, candidates);
                // When no game needs videos, the pass ends without a status message and without
                // saving.
                if (outstandingBefore == 0) return 0;

                ViewModel.RefreshStatusText = EvmeRen.Helpers.Localization.LocalizationManager.Tr("Checking videos");
                // The linked source cancels when either the refresh token is cancelled or
                // VideoHealBudget elapses. The using declaration disposes it when the method
                // exits.
                using var budget = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(runToken);
                budget.CancelAfter(VideoHealBudget);
                bool ran;
                try {
                    ran = await service.RunBackfillSweepAsync(
                        candidates,
                        outstandingBefore,
                        budget.Token,
                        (done, total, name) => {
                            // Progress updates are posted to the dispatcher with BeginInvoke and
                            // not awaited, so the sweep does not wait on the UI. A total of 0
                            // reports the stage as complete; otherwise 3 of 12 reports 0.25.
                            try {
                                base.Dispatcher.BeginInvoke(new System.Action(() => {
                                    try {
                                        ViewModel.RefreshStatusText = string.Format(
                                            EvmeRen.Helpers.Localization.LocalizationManager.Tr("Fetching videos  {0} / {1}  -  {2}"),
                                            done, total, ClampName(name, 30));
                                        ReportRefreshStage(8, total > 0 ? done / (double)total : 1);
                                    } catch { }
                                }));
                            } catch { }
                        },
                        VideoSweepTurnWait,
                        default(System.TimeSpan),
                        null);
                } catch { ran = false; }
                // Saves even after cancellation or a thrown sweep, so videos found before the stop
                // are kept.
                try { await SaveGamesAsync(); } catch { }
                int healed = CountGamesFullyFilled(service, candidates) - completeBefore;
                if (healed < 0) healed = 0;
                // After a refresh cancellation the final status message and its delay are skipped.
                if (runToken.IsCancellationRequested) return healed;
                if (!ran) return healed; // cheap early exit: nothing reprocessable this run
                bool moreLeft = CountGamesNeedingVideos(service, candidates) > 0;
                // Picks the singular or plural text by count. The "press Refresh again" hint is
                // added only while some candidate still needs videos.
                string message = healed > 0
                    ? string.Format(EvmeRen.Helpers.Localization.LocalizationManager.Tr(healed == 1 ? "Added videos for {0} game" : "Added videos for {0} games"), healed)
                    : EvmeRen.Helpers.Localization.LocalizationManager.Tr("Videos up to date");
                if (moreLeft) message += "  -  " + EvmeRen.Helpers.Localization.LocalizationManager.Tr("Press Refresh again to continue");
                ViewModel.RefreshStatusText = message;
                // Keeps the summary visible for 1.8 seconds before returning. Cancelling the run
                // token ends the wait early, and the resulting exception is ignored.
                try { await System.Threading.Tasks.Task.Delay(1800, runToken); } catch { }
                return healed;
            } catch { return 0; } finally { _videoHealRunning = false; }
        }

        /// <summary>
        /// If the service throws partway through, the loop stops and the count gathered so far is
        /// returned.
        /// </summary>
        private static int CountGamesNeedingVideos(EvmeRen.Services.Platform.GameVideoMetadataService service, System.Collections.Generic.List<EvmeRen.Models.GameData> games) {
            int n = 0;
            try { foreach (var g in games) if (service.NeedsVideoFill(g)) n++; } catch { }
            return n;
        }

        /// <summary>
        /// Same pattern as the count above, for games the service reports as fully filled. It also
        /// returns a partial count if the service throws.
        /// </summary>
        private static int CountGamesFullyFilled(EvmeRen.Services.Platform.GameVideoMetadataService service, System.Collections.Generic.List<EvmeRen.Models.GameData> games) {
            int n = 0;
            try { foreach (var g in games) if (service.IsFullyFilled(g)) n++; } catch { }
            return n;
        }

        // ===== View-as banner =====
        //
        // The service holds the simulation; this just mirrors it onto the banner.
        private void InitViewAsBanner() {
            // If the service is not registered, nothing is subscribed and the banner keeps
            // whatever visibility it already had. Otherwise the handler is attached first and the
            // banner is refreshed once, so it matches the current mode from the start.
            _viewAsService = App.Services.GetService<EvmeRen.Services.Economy.ViewAsService>();
            if (_viewAsService == null) return;
            _viewAsService.Changed += OnViewAsChanged;
            RefreshViewAsBanner();
        }

        // Fires from whatever made the switch - so it can come off the UI thread, and either
        // way the banner is never touched from a background thread.
        private void OnViewAsChanged() {
            // BeginInvoke queues the refresh without blocking the thread that raised Changed.
            try { base.Dispatcher.BeginInvoke((System.Action)RefreshViewAsBanner); } catch { }
        }

        /// <summary>
        /// The banner is collapsed when there is no service or no simulation. Otherwise
        /// FreeBrandNew shows the brand-new text, and any other simulating mode shows the free-user
        /// text.
        /// </summary>
        private void RefreshViewAsBanner() {
            if (this.ViewAsBanner == null) return;
            EvmeRen.Services.Economy.ViewAsService vs = _viewAsService;
            if (vs == null || !vs.IsSimulating) {
                this.ViewAsBanner.Visibility = System.Windows.Visibility.Collapsed;
            } else {
                if (this.ViewAsBannerText != null) {
                    this.ViewAsBannerText.Text = vs.Mode == EvmeRen.Services.Economy.ViewAsMode.FreeBrandNew
                        ? EvmeRen.Helpers.Localization.LocalizationManager.Tr("VIEWING AS A BRAND-NEW ACCOUNT")
                        : EvmeRen.Helpers.Localization.LocalizationManager.Tr("VIEWING AS A FREE USER");
                }
                this.ViewAsBanner.Visibility = System.Windows.Visibility.Visible;
            }
        }

        private void ViewAsBannerExit_Click(object sender, System.Windows.RoutedEventArgs e) {
            // Only switches the service back to Normal and does not touch the banner here. Any
            // exception from the service is ignored.
            try { _viewAsService?.SetMode(EvmeRen.Services.Economy.ViewAsMode.Normal); } catch { }
        }

        private void Fullscreen_Click(object sender, RoutedEventArgs e) {
            ToggleFullscreen();
        }

        private void ToggleFullscreen_Executed(object? sender, ExecutedRoutedEventArgs e) {
            ToggleFullscreen();
        }

        private void ToggleFullscreen() {
            // Several entry points (the WndProc key hook, OnKeyDown, the command binding, the
            // title-bar button) can fire for a single physical gesture, which would flip
            // fullscreen on and straight back off. Coalesce within 200ms, gated on tick-time;
            // the same gate owns the sound, so it plays exactly once.
            long nowTicks = System.Environment.TickCount64;
            // Example: last toggle at tick 10,000. A call at 10,150 gives a 150 ms gap, which is
            // under 200, so it is dropped. A call at 10,250 proceeds and becomes the new reference
            // tick.
            if (nowTicks - this._lastFullscreenToggleTick < 200) return;
            this._lastFullscreenToggleTick = nowTicks;

            EvmeRen.Helpers.Sfx.Window();

            // The fullscreen flag, the previous state and the previous style are passed by ref so
            // the service can update them. The callback lets it store a replacement notification
            // timer back on NotificationTimerService.
            WindowManagementService.ToggleFullscreen(
                this,
                NotificationText,
                NotificationTextInner,
                FullscreenIconPath,
                MaximizeButton,
                ref _isFullScreen,
                ref _previousWindowState,
                ref _previousWindowStyle,
                NotificationTimerService.FullscreenNotificationTextTimer,
                (DispatcherTimer timer) => NotificationTimerService.FullscreenNotificationTextTimer = timer);

            // _isFullScreen now holds the state after the toggle, so this branch is the "entered
            // fullscreen" case: maximize is disabled and its button dimmed.
            if (_isFullScreen) {
                ViewModel.IsMaximizeEnabled = false;
                MaximizeButton.Opacity = ProviderBuildRingShare;
                return;
            }

            ViewModel.IsMaximizeEnabled = true;
            MaximizeButton.Opacity = 1.0;
            // The window is still settling after the un-fullscreen restore. Clamp once it's
            // settled so it can't get stranded with its title bar off screen; a no-op when it
            // already fits.
            Dispatcher.BeginInvoke((Action)(() => {
                try {
                    // Checked again because another toggle may have put the window back into
                    // fullscreen before this deferred work runs at Loaded priority.
                    if (_isFullScreen) return;
                    EnsureWindowOnScreen();
                } catch { }
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }
        
        private void Window_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            // Every left press is counted in career stats, even in compact mode and before the
            // null check on the event args.
            ViewModel.CareerStats.TotalMouseClicks++;
            if (e == null) return;
            _accountBarPressed = false;
            // No top-bar drag in compact mode.
            if (ViewModel.IsCompactMode) return;

            var mousePos = e.GetPosition(this);
            // A scale that is NaN or not above 0.01 falls back to 1.0. The drag zone is 40 DIP
            // times the scale, for example 60 at 1.5.
            double scale = EvmeRen.Services.Core.ResolutionScalingService.CurrentScaleFactor;
            if (scale <= 0.01 || double.IsNaN(scale)) scale = 1.0;
            double topBarHeight = 40 * scale;

            // Account for scroll offset: when AppShellScroll is scrolled down, the top bar
            // visually moves up by the scroll amount. Subtracting the scroll offset keeps the
            // drag zone at the visual top bar position at any scroll state.
            try {
                double scrollOffset = AppShellScroll?.VerticalOffset ?? 0;
                // Example: a 60 DIP zone with a 25 DIP scroll leaves 35. A 70 DIP scroll makes the
                // zone negative, and the next check then turns off dragging entirely.
                if (scrollOffset > 0) topBarHeight -= scrollOffset;
            } catch { }
            if (topBarHeight <= 0) return;

            if (mousePos.Y <= topBarHeight && e.ChangedButton == System.Windows.Input.MouseButton.Left) {
                var inNavbar = false;
                DependencyObject? dependencyObject = e.OriginalSource as DependencyObject;
                // Walks up the visual tree from the clicked element. Reaching the navbar stack
                // panel, or any Button whose Grid column is 0 to 5, leaves the click to that
                // control. Grid.GetColumn returns 0 when no column is set, so a Button outside any
                // explicit column also stops the drag.
                while (dependencyObject != null) {
                    if(dependencyObject == NavbarButtonsStackPanel) {
                        inNavbar = true;
                        break;
                    }

                    var button = dependencyObject as Button;
                    if(button != null) {
                        // Column 0 is also the value for a button that has no column set, so such
                        // buttons count as navbar buttons here.
                        int column = Grid.GetColumn(button);
                        if (column >= 0 && column <= 5) {
                            inNavbar = true;
                            break;
                        }
                    }

                    dependencyObject = VisualTreeHelper.GetParent(dependencyObject);
                }

                if(inNavbar) {
                    return;
                }

                // A double-click switches between Normal and Maximized, and any state other than
                // Normal becomes Maximized. In fullscreen a double-click does nothing.
                if (e.ClickCount == 2) {
                    if (!_isFullScreen) {
                        if (this.WindowState == System.Windows.WindowState.Normal) {
                            this.WindowState = System.Windows.WindowState.Maximized;
                        } else {
                            this.WindowState = System.Windows.WindowState.Normal;
                        }
                        // The mouse-up for this second click may leak to the focused control
                        // and toggle again, so swallow it.
                        _swallowMouseUpAfterChromeToggle = true;
                    }
                } else {
                    // A single press starts a native window drag, which lasts until the left
                    // button is released.
                    this.DragMove();
                }
            }
        }
        
        private void Window_SizeChanged(object sender, SizeChangedEventArgs e) {
            // Any width or height change rescales container positions and content, then re-checks
            // whether compact mode applies.
            if (e.HeightChanged || e.WidthChanged) {
                ScaleContainerPositions();
                EvmeRen.Services.Core.ResolutionScalingService.ApplyScaling(this, RootScaleTransform);
                // Re-evaluate compact on any live resize.
                try { UpdateCompactStateFromSize(); } catch { }
            }

            // Capture the NORMAL (non-maximized/minimized/fullscreen) geometry so the next
            // launch can restore the explicit size. The actual write is debounced.
            if (this.WindowState == System.Windows.WindowState.Normal
                && _lastObservedWindowState == System.Windows.WindowState.Normal
                && !_isFullScreen && !_leavingFullscreen
                && !double.IsNaN(this.Width) && this.Width > 0
                && !double.IsNaN(this.Height) && this.Height > 0) {
                // The width and height are stored only when both the current and the last observed
                // state are Normal and no fullscreen transition is under way. Maximized or
                // fullscreen sizes therefore never overwrite the remembered normal size. A NaN
                // Width or Height is skipped too.
                _savedNormalWidth = this.Width;
                _savedNormalHeight = this.Height;
                SchedulePlacementSave();
            }
        }
        
        private void Window_DpiChanged(object sender, DpiChangedEventArgs e) {
            // Passes both the old and the new per-axis DPI scale so the scaling service can work
            // out how much to adjust.
            EvmeRen.Services.Core.ResolutionScalingService.HandleDpiChanged(
                this,
                RootScaleTransform,
                e.OldDpi.DpiScaleX, e.OldDpi.DpiScaleY,
                e.NewDpi.DpiScaleX, e.NewDpi.DpiScaleY);
        }

        private void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            // Flush the live background settings synchronously.
            try { EvmeRen.Services.Core.ThemeSettings.PersistLiveBackground(ViewModel); } catch { }
            // These flush, unhook, save and timer steps run before any decision to cancel, so they
            // also run when the close is cancelled below. Window_Activated calls
            // HookGameplayRenderGuard, which hooks the render guard again if the window stays
            // open.
            UnhookGameplayRenderGuard();

            // Persist any debounced position/size change before the process exits.
            try { SavePlacementNow(); } catch { }

            // Stop the search debounce timer before the window goes away.
            try { _searchDebounceTimer?.Stop(); } catch { }
            _searchDebounceTimer = null;

            try
            {
                // An exception anywhere in this block is caught and only logged. e.Cancel keeps
                // whatever value it had been given by then.
                if (_forceExit) {
                    // Explicit force-exit path.
                    bool skipForce = EvmeRen.Services.Core.SettingsService.LoadSkipExitConfirmationSetting();
                    // Force-exit ignores the minimize-to-tray preference and asks for confirmation
                    // only when the skip setting is off.
                    if (!skipForce)
                    {
                        var confirmWindow = new EvmeRen.Views.Windows.ExitConfirmationWindow();
                        confirmWindow.Owner = this;
                        confirmWindow.ShowDialog();

                        if (!confirmWindow.UserConfirmedExit)
                        {
                            e.Cancel = true;
                            // Clearing _forceExit after a declined confirmation means a later
                            // ordinary close follows the tray and confirmation path again.
                            this._forceExit = false;
                            return;
                        }
                    }

                    SaveContainerPositions();

                    var forceRomLibrary = App.Services.GetService<EvmeRen.Services.Retro.IRomLibraryService>();
                    if (forceRomLibrary != null) {
                        // Blocks the UI thread for at most 3 seconds. If the save takes longer,
                        // closing carries on anyway. A save that has already faulted throws from
                        // Wait and is caught and logged below.
                        var saveTask = forceRomLibrary.SaveAsync();
                        saveTask.Wait(TimeSpan.FromSeconds(3));
                    }
                    return;
                }

                // Close-to-tray: minimize instead of exiting.
                bool minimizeToTray = EvmeRen.Helpers.WindowStartupPreferences.MinimizeToTaskiconOnClose;

                if (minimizeToTray)
                {
                    e.Cancel = true;
                    // The close is cancelled and the window is minimized instead.
                    // Window_StateChanged then hides the window when MinimizeToTaskicon is set and
                    // shows the tray icon.
                    this.WindowState = System.Windows.WindowState.Minimized;
                }
                else
                {
                    // Only the SkipExitConfirmation flag suppresses the exit confirmation dialog.
                    bool skipConfirmation = EvmeRen.Services.Core.SettingsService.LoadSkipExitConfirmationSetting();
                    try { EvmeRen.Helpers.CrashLogger.Breadcrumb($"ExitConfirm gate read SkipExitConfirmation={skipConfirmation}"); } catch { }

                    if (!skipConfirmation)
                    {
                        var confirmWindow = new EvmeRen.Views.Windows.ExitConfirmationWindow();
                        confirmWindow.Owner = this;
                        confirmWindow.ShowDialog();

                        if (!confirmWindow.UserConfirmedExit)
                        {
                            e.Cancel = true;
                            return;
                        }
                    }

                    // Container positions and the ROM library are saved only after the exit is
                    // confirmed or the confirmation is skipped.
                    SaveContainerPositions();

                    var romLibrary = App.Services.GetService<EvmeRen.Services.Retro.IRomLibraryService>();
                    if (romLibrary != null) {
                        var saveTask = romLibrary.SaveAsync();
                        saveTask.Wait(TimeSpan.FromSeconds(3));
                    }
                }
            }
            catch (Exception ex)
            {
                // Suppress errors during shutdown
                Debug.WriteLine($"[Window_Closing] Error: {ex.Message}");
            }
        }
        
        private void Window_Activated(object? sender, EventArgs e) {
            // Activation updates the ambient animation gate, which depends on IsActive. It then
            // calls HookGameplayRenderGuard, which does nothing for subscriptions already in place
            // and re-subscribes any that closing removed.
            UpdateAmbientAnimationGate();
            HookGameplayRenderGuard();
            UpdateFullscreenZOrderForFocus();
        }

        private void Window_Deactivated(object? sender, EventArgs e) {
            UpdateAmbientAnimationGate();
            HookGameplayRenderGuard();
            // Defer at a low priority so focus has already moved to the new foreground
            // window by the time the z-order is decided.
            Dispatcher.BeginInvoke((Action)UpdateFullscreenZOrderForFocus,
                System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Looked up on every call instead of cached. Returns null when there is no service
        /// container or the lookup throws.
        /// </summary>
        private static EvmeRen.Services.Data.GameSessionCoordinator? RenderGuardCoordinator() {
            try { return App.Services?.GetService<EvmeRen.Services.Data.GameSessionCoordinator>(); }
            catch { return null; }
        }

        /// <summary>
        /// When no coordinator is available this reports false, so the render mode then depends
        /// only on whether the window is minimized.
        /// </summary>
        private static bool AnyGameRunning {
            get {
                try { return (RenderGuardCoordinator()?.RunningCount ?? 0) > 0; }
                catch { return false; }
            }
        }

        private void UpdateRenderModeForFocus() {
            try {
                // Software rendering while minimized or while a game is running.
                bool wantSoftware = base.WindowState == WindowState.Minimized || AnyGameRunning;
                // Returns when the wanted mode already matches _softwareRenderActive, so repeated
                // activation and session events are cheap. Example: a game starts while the window
                // is Normal, giving SoftwareOnly; once the game ends and the window is not
                // minimized, Default is restored.
                if (wantSoftware == _softwareRenderActive) return;

                var mode = wantSoftware
                    ? System.Windows.Interop.RenderMode.SoftwareOnly
                    : System.Windows.Interop.RenderMode.Default;
                // Sets both the process-wide render mode and this window's composition target.
                // Each assignment is wrapped on its own so a failure in one does not skip the
                // other.
                try { RenderOptions.ProcessRenderMode = mode; } catch { }
                if (PresentationSource.FromVisual(this) is HwndSource source && source.CompositionTarget != null) {
                    try { source.CompositionTarget.RenderMode = mode; } catch { }
                }
                _softwareRenderActive = wantSoftware;
            }
            catch {
            }
        }

        /// <summary>
        /// Called from both Activated and Deactivated. Each of the three subscriptions is guarded
        /// by its own flag, so repeated calls never attach a handler twice.
        /// </summary>
        private void HookGameplayRenderGuard() {
            if (!_renderGuardHooked) {
                try {
                    var coordinator = RenderGuardCoordinator();
                    if (coordinator != null) {
                        coordinator.SessionStarted += OnRenderGuardSessionChanged;
                        coordinator.SessionEnded += OnRenderGuardSessionChanged;
                        _renderGuardHooked = true;
                    }
                }
                catch {
                }
            }

            // Track app-level activation (fires once when the whole app enters or leaves the
            // foreground, not for in-app window changes).
            if (!_appActivationHooked) {
                // The handler does not decide the mode by itself. It only schedules a
                // re-evaluation.
                try {
                    var app = Application.Current;
                    if (app != null) {
                        app.Activated += OnAppActivationChanged;
                        app.Deactivated += OnAppActivationChanged;
                        _appActivationHooked = true;
                    }
                }
                catch {
                }
            }

            // Minimizing and restoring the window re-evaluates the render mode too.
            if (!_windowStateHooked) {
                try {
                    // The local function is subscribed once and kept for the window's lifetime.
                    // UnhookGameplayRenderGuard does not remove it and does not reset
                    // _windowStateHooked.
                    void OnWindowState(object? _, EventArgs _ea) {
                        UpdateRenderModeForFocus();
                        RestoreContentScaleAfterMinimize();
                    }
                    this.StateChanged += OnWindowState;
                    _windowStateHooked = true;
                }
                catch {
                }
            }

            // Evaluate the guard now, not only on the first session or window-state event.
            UpdateRenderModeForFocus();
        }

        /// <summary>
        /// The re-evaluation is queued at Background priority so it runs after the activation
        /// change has been processed.
        /// </summary>
        private void OnAppActivationChanged(object? sender, EventArgs e) {
            try { Dispatcher.BeginInvoke((Action)UpdateRenderModeForFocus, System.Windows.Threading.DispatcherPriority.Background); }
            catch {
            }
        }

        /// <summary>
        /// Removes the app activation and coordinator subscriptions. The coordinator flag is
        /// cleared even when the coordinator can no longer be resolved or unsubscribing throws.
        /// </summary>
        private void UnhookGameplayRenderGuard() {
            if (_appActivationHooked) {
                try {
                    var app = Application.Current;
                    if (app != null) {
                        app.Activated -= OnAppActivationChanged;
                        app.Deactivated -= OnAppActivationChanged;
                    }
                }
                catch {
                }
                _appActivationHooked = false;
            }

            if (!_renderGuardHooked) return;
            try {
                var coordinator = RenderGuardCoordinator();
                if (coordinator != null) {
                    coordinator.SessionStarted -= OnRenderGuardSessionChanged;
                    coordinator.SessionEnded -= OnRenderGuardSessionChanged;
                }
            }
            catch {
            }
            _renderGuardHooked = false;
        }

        /// <summary>
        /// Session events may arrive on any thread. CheckAccess picks a direct call on the UI
        /// thread and BeginInvoke everywhere else.
        /// </summary>
        private void OnRenderGuardSessionChanged(EvmeRen.Models.Playtime.GamePlaySession session) {
            try {
                if (Dispatcher.CheckAccess()) UpdateRenderModeForFocus();
                else Dispatcher.BeginInvoke((Action)UpdateRenderModeForFocus);
            }
            catch {
            }
        }

        private void UpdateAmbientAnimationGate() {
            try {
                var nowPlaying = NowPlayingVm;
                if (nowPlaying == null) return;
                // Ambient animations run only while this window is active and not minimized. The
                // gate is re-checked from Activated, Deactivated and StateChanged.
                nowPlaying.AmbientAnimationsActive = this.IsActive && this.WindowState != WindowState.Minimized;
            }
            catch {
            }
        }
        
        private void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e) {
            // Esc closes the shortcut cheatsheet when it is open.
            if (e.Key == Key.Escape
                && ShortcutCheatsheetHostPeek != null
                && ShortcutCheatsheetHostPeek.IsOpen) {
                // Esc is handled before anything else and marked handled so it goes no further
                // while the cheatsheet is open.
                ShortcutCheatsheetHostPeek.Close();
                e.Handled = true;
                return;
            }

            // Only nudge a focused container with the arrow keys on the PC games page, and not
            // while a text input or the games list holds keyboard focus.
            if (_focusedContainer != null && _focusedContainer != this.GamesListContainer
                && !IsTextInputFocused()
                && !IsGamesListKeyboardFocused()
                && ViewModel?.ActivePage == "PCGAMES"
                && _focusedContainer.IsVisible) {
                // Arrow keys move the focused container by 1 DIP on the canvas, for example Left
                // at 120 gives 119. The games list container is never nudged this way.
                var currentLeft = Canvas.GetLeft(_focusedContainer);
                var currentTop = Canvas.GetTop(_focusedContainer);

                // Any non-arrow key returns here without marking the event handled, so normal key
                // processing goes on.
                switch (e.Key) {
                case Key.Up:
                    Canvas.SetTop(_focusedContainer, currentTop - 1);
                    break;
                case Key.Down:
                    Canvas.SetTop(_focusedContainer, currentTop + 1);
                    break;
                case Key.Left:
                    Canvas.SetLeft(_focusedContainer, currentLeft - 1);
                    break;
                case Key.Right:
                    Canvas.SetLeft(_focusedContainer, currentLeft + 1);
                    break;
                default:
                    return;
                }

                // Reports the moved position the same way a mouse drag would, then marks the key
                // handled.
                DragAndResizeBehavior.NotifyContainerPositionChanged();
                e.Handled = true;
            }
        }

        private bool IsGamesListKeyboardFocused()
        {
            try
            {
                return GamesListControl != null && GamesListControl.IsKeyboardFocusWithin;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Text boxes, password boxes and editable combo boxes count as text input. A non-editable
        /// combo box does not.
        /// </summary>
        private static bool IsTextInputFocused()
        {
            return Keyboard.FocusedElement switch
            {
                System.Windows.Controls.Primitives.TextBoxBase => true,
                PasswordBox => true,
                ComboBox { IsEditable: true } => true,
                _ => false
            };
        }

        private void MainWindow_LocationChanged(object? sender, EventArgs e) {
            // Child windows are moved to follow the main window using their stored offsets, then a
            // move onto another monitor is checked for.
            WindowManagementService.UpdateChildWindowPositions(this, _childWindowOffsets);

            EvmeRen.Services.Core.ResolutionScalingService.CheckMonitorChange(this, RootScaleTransform);

            // Keep the remembered normal position in sync with position-only moves (Left/Top only
            // change here, not in SizeChanged). Guarded to Normal + not mid-fullscreen.
            if (this.WindowState == System.Windows.WindowState.Normal
                && _lastObservedWindowState == System.Windows.WindowState.Normal
                && !_isFullScreen && !_leavingFullscreen && this.IsVisible
                && !double.IsNaN(this.Left) && !double.IsNaN(this.Top)) {
                // Left and Top change only here and not in SizeChanged. The same Normal and
                // not-in-fullscreen guard applies, plus IsVisible, so a hidden window's position
                // is not recorded.
                _savedNormalLeft = this.Left;
                _savedNormalTop = this.Top;
                SchedulePlacementSave();
            }
        }
        
        private void Window_StateChanged(object sender, EventArgs e) {
            // Rescale controls to match content scaling
            ScaleContainerPositions();
            UpdateAmbientAnimationGate();
            EvmeRen.Helpers.PerformanceSettings.SetAppMinimized(this.WindowState == WindowState.Minimized);
            
            // Handle taskbar and maximized window bounds to prevent snapping
            if (this.WindowState == System.Windows.WindowState.Maximized && !_isFullScreen) {
                // Ensure the window doesn't extend beyond available screen area
                ApplyMaximizedWorkAreaBounds();
            } else if (this.WindowState == System.Windows.WindowState.Normal) {
                // Drop the maximize-only ceiling when we leave maximize so the normal size is
                // never clamped by it.
                this.MaxHeight = double.PositiveInfinity;
                this.MaxWidth = double.PositiveInfinity;
                // Coming back from maximized: put the window back at its saved normal geometry.
                if (_lastObservedWindowState == System.Windows.WindowState.Maximized
                    && !double.IsNaN(_savedNormalLeft) && !double.IsNaN(_savedNormalTop)
                    && !double.IsNaN(_savedNormalWidth) && _savedNormalWidth > 0
                    && !double.IsNaN(_savedNormalHeight) && _savedNormalHeight > 0) {
                    // Comparing with _lastObservedWindowState, which has not yet been updated,
                    // detects the change from Maximized to Normal. The saved normal rectangle is
                    // applied only when all four stored values are usable.
                    SetWindowRectDips(_savedNormalLeft, _savedNormalTop, _savedNormalWidth, _savedNormalHeight);
                }
            }

            // The last observed state is updated only after the restore check above, which needs
            // the old value. A minimize saves placement at once; every other state change uses the
            // debounced save.
            _lastObservedWindowState = this.WindowState;
            TrackNonMinimizedState();

            // Persist at the moment of minimize, since the debounced save may not fire before
            // the process ends; keep the deferred path for the rest.
            if (this.WindowState == System.Windows.WindowState.Minimized)
                SavePlacementNow();
            else
                SchedulePlacementSave();

            // Lock maximize button in fullscreen, unlock when not
            if (_isFullScreen) {
                // In fullscreen, maximize stays disabled and dimmed. Every branch below clears the
                // search box's explicit width.
                ViewModel.IsMaximizeEnabled = false;
                MaximizeButton.Opacity = ProviderBuildRingShare;
                // Clear explicit width in fullscreen so XAML can manage it
                if (SearchBoxContainer != null) {
                    SearchBoxContainer.ClearValue(FrameworkElement.WidthProperty);
                }
            } else {
                ViewModel.IsMaximizeEnabled = true;
                MaximizeButton.Opacity = 1.0;
                
                // Update maximize button icon for maximized state
                if(this.WindowState == System.Windows.WindowState.Maximized) {
                    // The icon shows the restore glyph while maximized and the maximize glyph
                    // otherwise.
                    ViewModel.MaximizeButtonIcon = "❐";
                    if (SearchBoxContainer != null) {
                        SearchBoxContainer.ClearValue(FrameworkElement.WidthProperty);
                    }
                } else {
                    ViewModel.MaximizeButtonIcon = "□";
                    // Clear explicit width in windowed mode to allow XAML binding to work
                    if (SearchBoxContainer != null) {
                        SearchBoxContainer.ClearValue(FrameworkElement.WidthProperty);
                    }
                }
            }
            
            // Control NotifyIcon visibility and sticky notes based on minimize state
            bool showSystemTrayIcon = WindowStartupPreferences.ShowSystemTrayIcon;
            // Both preferences are read each time the state changes, so changing them takes effect
            // on the next minimize or restore.
            bool minimizeToTaskicon = WindowStartupPreferences.MinimizeToTaskicon;

            // On minimize, sticky notes are hidden and the window is hidden only when
            // MinimizeToTaskicon is set. The tray icon is shown whatever ShowSystemTrayIcon says.
            // On restore, a hidden window is shown again and the tray icon follows the preference.
            if (this.WindowState == System.Windows.WindowState.Minimized) {
                // Hide sticky notes when main window is minimized
                App.Services.GetService<StickyNoteWindowManager>()?.HideAll();
                
                if (minimizeToTaskicon) {
                    this.Hide();
                }
                
                if (_notifyIcon != null) {
                    _notifyIcon.Visible = true;
                }
            } else {
                // Show sticky notes when main window is restored
                App.Services.GetService<StickyNoteWindowManager>()?.ShowAll();

                // Ensure window is visible when restored
                if (!this.IsVisible) {
                    this.Show();
                }
                
                if (_notifyIcon != null) {
                    // Keep tray icon visible when window is restored
                    _notifyIcon.Visible = showSystemTrayIcon;
                }
            }
        }


        /// <summary>
        /// An unbound gesture never matches. Otherwise the key must be equal and the held modifiers
        /// must match the binding exactly.
        /// </summary>
        private static bool MatchesFullscreenGesture(System.Windows.Input.Key key) {
            var gesture = EvmeRen.Helpers.KeybindingStore.GetGesture("window.fullscreen");
            var required = gesture.mods;
            var bind = gesture.key;
            if (bind == System.Windows.Input.Key.None || key != bind) return false;
            var mask = System.Windows.Input.ModifierKeys.Control | System.Windows.Input.ModifierKeys.Alt | System.Windows.Input.ModifierKeys.Shift | System.Windows.Input.ModifierKeys.Windows;
            // Example: binding F11 with no modifiers. Pressing Ctrl+F11 holds Control, which does
            // not equal None, so it does not match.
            var held = System.Windows.Input.Keyboard.Modifiers & mask;
            // Exact modifier match: Ctrl+F11 must not satisfy a plain F11 binding.
            return held == (required & mask);
        }

        // Display string for the current fullscreen binding ("F11" by default).
        internal static string FullscreenGestureText() {
            // Returns "F11" when the action has no key bound. Otherwise returns the described
            // gesture in upper case.
            var gesture = EvmeRen.Helpers.KeybindingStore.GetGesture("window.fullscreen");
            var bind = gesture.key;
            if (bind == System.Windows.Input.Key.None) return "F11";
            return EvmeRen.Helpers.Input.KeyGestureText.Describe(gesture.mods, bind).ToUpperInvariant();
        }

        protected override void OnKeyDown(System.Windows.Input.KeyEventArgs e) {
            base.OnKeyDown(e);
            // Alt+Enter counts whenever Alt is among the held modifiers, even if others are held
            // too.
            var altEnter = e.Key == System.Windows.Input.Key.Enter
                && (Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Alt) != 0;
            if (MatchesFullscreenGesture(e.Key) || altEnter) {
                e.Handled = true;
                ToggleFullscreen();
            }
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled) {
        // WM_KEYDOWN and WM_SYSKEYDOWN: Alt+Enter is only ever delivered as WM_SYSKEYDOWN.
        if (msg == 0x0100 || msg == 0x0104) {
                // The virtual-key code from wParam is turned into a WPF Key, so the same gesture
                // matcher is used here as in OnKeyDown.
                int vk = wParam.ToInt32();
                // Bit 29 of lParam is the Win32 context code, which is set when Alt is held down
                // during the key press.
                bool altDown = (lParam.ToInt32() & 0x20000000) != 0;
                Key k = System.Windows.Input.KeyInterop.KeyFromVirtualKey(vk);
                // 0x0D is the Enter virtual key. The fullscreen binding is matched against WPF's
                // current modifier state.
                if (MatchesFullscreenGesture(k) || (vk == 0x0D && altDown)) {
                    // Marking the message handled stops WPF from processing this key press
                    // further. The toggle is queued with InvokeAsync so it runs after the hook
                    // returns. The hook always returns zero.
                    handled = true;
                    base.Dispatcher.InvokeAsync(() => ToggleFullscreen());
                }
            }
            return IntPtr.Zero;
        }

        // Save positions using shared helper
        private void SaveContainerPositions()
        {
            try
            {
                // The dictionary key is the name each position is saved under. The
                // "AccountContainer" entry holds PlatformAccountContainer, so the key and the
                // field name differ.
                var containers = new Dictionary<string, FrameworkElement>
                {
                    { "SearchBoxContainer", SearchBoxContainer },
                    { "GamesListContainer", GamesListContainer },
                    { "GameDetailContainer", GameDetailContainer },
                    { "SettingsButton", SettingsButton },
                    { "RefreshLibraryButton", RefreshLibraryButton },
                    { "BtnFullscreen", BtnFullscreen },
                    { "AccountContainer", PlatformAccountContainer },
                    { "GameDetailsMiddleColumn", GameDetailsMiddleColumn },
                    { "StatsColumn", StatsColumn }
                };

                // Runs only on the two exit paths after confirmation. Any error is written to
                // debug output and does not stop the close.
                PositionTracker.SavePositions(containers);
            }
            catch (Exception)
            {
                // Suppress errors during shutdown
                Debug.WriteLine("Error saving container positions");
            }
        }

}
