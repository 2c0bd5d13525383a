using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Toolkit.Uwp.Notifications;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models;
using EvmeRen.Models.Retro;
using EvmeRen.Services.Career;
using EvmeRen.Services.Core;
using EvmeRen.Services.Data;
using EvmeRen.Services.Platform;
using EvmeRen.Services.Retro;
using EvmeRen.Services.Server;
using EvmeRen.Services.Social;
using EvmeRen.ViewModels;
using EvmeRen.Views.Dialogs;
using EvmeRen.Views.Windows;
using WpfApp = System.Windows.Application;
using WpfButton = System.Windows.Controls.Button;
using WpfCheckBox = System.Windows.Controls.CheckBox;
using WpfComboBox = System.Windows.Controls.ComboBox;
using WpfComboBoxItem = System.Windows.Controls.ComboBoxItem;
using WpfControls = System.Windows.Controls;
using WpfImage = System.Windows.Controls.Image;
using WpfLabel = System.Windows.Controls.Label;
using WpfListBox = System.Windows.Controls.ListBox;
using WpfListBoxItem = System.Windows.Controls.ListBoxItem;
using WpfMessageBox = System.Windows.MessageBox;

namespace EvmeRen
{
    public partial class MainWindow : Window, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector
    {
        internal void WireLoadedEvent()
        {
            Loaded += (s, e) =>
            {
                // Only MainWindow arms the hitch probe.
                EvmeRen.Helpers.Diagnostics.UiStallProbe.Start();

                // Per-monitor DPI scaling: initialize monitor tracking and apply initial scaling
                Services.Core.ResolutionScalingService.InitializeMonitorTracking(this);
                // The scale-changed handler added below is never removed, so this Loaded code must
                // run only once per window. A second Loaded would subscribe again.
                Services.Core.ResolutionScalingService.ApplyScaling(this, RootScaleTransform);
                // Re-apply when the user changes the UI scale percentage.
                Services.Core.UiScaleService.Instance.ScaleChanged += () =>
                {
                    try
                    {
                        // The window is made able to hold the new scale before the scale is
                        // applied.
                        Services.Core.ResolutionScalingService.EnsureWindowSupportsDesiredScale(this);
                        Services.Core.ResolutionScalingService.ApplyScalingNow(this, RootScaleTransform);
                    }
                    catch { }
                };
                // Window-level Loaded initialisation
                WindowInitializationService.InitializeLoadedEvent(this, ViewModel, _gameImageManager, _steamProgressState);
                // Window constraints
                try { MinWidth = CompactDefaultHeight; MinHeight = 400; } catch { }
                // Edge/corner resize for the borderless window.
                try { ResizeBorderHook.Attach(this, 8, null); } catch { }
                // Apply compact/expanded topbar visibility based on the loaded window height.
                try { InitCompactMode(); } catch { }
                // This depends on InitCompactMode running first. The two are wrapped separately so
                // a failure in one doesn't skip the other.
                try { UpdateCompactStateFromSize(); } catch { }
                HookPaywallActivation();
                try { InitFeatureGates(); } catch { }

                // Initialise the Stats page's provider-insights UI shell.
                try { InitStatsInsightsUi(); } catch { }

                // Register modal popups that block clicks from reaching the EvmeRen ancestors
                // underneath them (see RegisterPopupBlockers).
                try { RegisterPopupBlockers(); } catch { }

                // Arm the post-reveal first-layout gate.
                try { UiSettleGate.Arm(); } catch { }

                // One-time background warm-up of the pages the sidebar opens.
                try { SchedulePreloadHeavyPages(); } catch { }

                // Build display-dependent collections after the window is laid out:
                // posted at Background priority so they run once the Loaded work has finished.
                try
                {
                    // Background priority lets the Loaded work and the first layout finish before
                    // these collections are built. Each step has its own try, so one failure
                    // doesn't stop the rest.
                    Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
                    {
                        try { ViewModel.PopulateBacklogFromGames(_backlogViewModel); } catch { }
                        try { RefreshBacklogBottomPanel(); } catch { }
                        try { ViewModel.UpdateBacklogButtonStatesAsync(); } catch { }
                        try { InitFriendsUi(); } catch { }
                        try { InitMessagesUi(); } catch { }
                        try { InitInviteUi(); } catch { }
                        try { InitEasterEggs(); } catch { }
                        try { InitAfterActionChip(); } catch { }
                    }));
                }
                catch { }

                // Pre-decode banners (fire-and-forget) while the window is on screen.
                try { RunWhenAppSettled(() => { try { PreloadBannerImages(); } catch { } }); } catch { }
            };
        }

        /// <summary>
        /// Applies a navbar button style ("Blue" or "Modern") to the global NavbarButtonStyle.
        /// Replaces the style and individual state brush resources at application scope.
        /// </summary>
        public void ApplyNavbarButtonStyle(string style)
        {
            var res = WpfApp.Current?.Resources;
            if (res == null) return;

            // Any value other than exactly "Modern", including null, falls back to the Blue
            // resources.
            string prefix = style == "Modern" ? "Modern" : "Blue";

            // Missing theme resources fall back to an empty Style and transparent brushes, so
            // bound controls never resolve to null.
            res["NavbarButtonStyle"] = (res[$"{prefix}NavbarButtonStyle"] as Style) ?? new Style();
            res["NormalBackground"]     = (res[$"{prefix}NormalBackground"]     as Brush) ?? new SolidColorBrush(Colors.Transparent);
            res["MouseOverBackground"]  = (res[$"{prefix}MouseOverBackground"]  as Brush) ?? new SolidColorBrush(Colors.Transparent);
            res["PressedBackground"]    = (res[$"{prefix}PressedBackground"]    as Brush) ?? new SolidColorBrush(Colors.Transparent);
            res["ActiveBackground"]     = (res[$"{prefix}ActiveBackground"]     as Brush) ?? new SolidColorBrush(Colors.Transparent);
        }

        public static void ApplyNavbarTextColor(Color color)
        {
            var res = WpfApp.Current?.Resources;
            if (res == null) return;
            res["NavbarButtonTextBrush"] = new SolidColorBrush(color);
        }

        public static void ApplyNavbarHoverTextColor(Color color)
        {
            var res = WpfApp.Current?.Resources;
            if (res == null) return;
            res["NavbarButtonHoverTextBrush"] = new SolidColorBrush(color);
        }

        public static void ApplyNavbarHoverBackgroundColor(Color color)
        {
            var res = WpfApp.Current?.Resources;
            if (res == null) return;
            res["NavbarButtonHoverBackgroundBrush"] = new SolidColorBrush(color);
        }

        public static void ApplyNavbarColorsFromSettings()
        {
            // While auto navbar colours are on, they take precedence over the
            // individual settings below.
            AutoNavbarColors.AttachToMainViewModel();
            // When auto colours are on, the saved text and hover colours are ignored entirely.
            if (AutoNavbarColors.IsEnabled)
            {
                AutoNavbarColors.Apply();
                return;
            }

            // Each colour has its own try, so an unparsable string skips only that colour and the
            // others are still applied.
            try
            {
                string? textColor = ThemeColorPreferences.Get("NavbarButtonTextColor");
                if (!string.IsNullOrWhiteSpace(textColor))
                    ApplyNavbarTextColor((Color)ColorConverter.ConvertFromString(textColor)!);
            }
            catch { }

            try
            {
                string? hoverColor = ThemeColorPreferences.Get("NavbarButtonHoverColor");
                if (!string.IsNullOrWhiteSpace(hoverColor))
                    ApplyNavbarHoverTextColor((Color)ColorConverter.ConvertFromString(hoverColor)!);
            }
            catch { }

            try
            {
                string? hoverBgColor = ThemeColorPreferences.Get("NavbarButtonHoverBgColor");
                if (!string.IsNullOrWhiteSpace(hoverBgColor))
                    ApplyNavbarHoverBackgroundColor((Color)ColorConverter.ConvertFromString(hoverBgColor)!);
            }
            catch { }
        }

        /// <summary>
        /// Runs <paramref name="show"/> now if the window is already frontmost and
        /// un-minimized, otherwise once the user activates + restores it. Used by the
        /// Welcome + Feature Spotlight post-update modals so they never open behind the
        /// app or against a minimized window.
        /// </summary>
        private void DeferUntilActiveAndRestored(Action show)
        {
            // Both conditions must hold for an immediate show. An active window that is minimized
            // still waits.
            if (IsActive && WindowState != WindowState.Minimized)
            {
                show();
                return;
            }

            // Both handlers remove both subscriptions before calling show, so show runs exactly
            // once, whichever event fires first.
            EventHandler? activatedHandler = null;
            EventHandler? stateChangedHandler = null;
            activatedHandler = (s2, e2) =>
            {
                Activated -= activatedHandler;
                StateChanged -= stateChangedHandler;
                show();
            };
            stateChangedHandler = (s2, e2) =>
            {
                // Restoring from minimized counts as enough even without activation. A
                // StateChanged to Minimized is ignored and the handlers stay attached.
                if (WindowState != WindowState.Minimized)
                {
                    Activated -= activatedHandler;
                    StateChanged -= stateChangedHandler;
                    show();
                }
            };
            Activated += activatedHandler;
            StateChanged += stateChangedHandler;
        }

        private void SetBetaVersionLabel()
        {
            try
            {
                if (BetaVersionLabel == null) return;

                var updateService = new EvmeRen.Services.Core.UpdateService();
                var ver = updateService.GetCurrentVersion();  // e.g. "0.5.0"
                // A null version becomes "0.0". A single-part version like "3" gives minor "0",
                // and any parts after minor are dropped, so "0.5.0" shows as "0.5".
                var parts = (ver ?? "0.0").Split('.');
                var major = parts.Length > 0 ? parts[0] : "0";
                var minor = parts.Length > 1 ? parts[1] : "0";

                var beta = EvmeRen.Helpers.Localization.LocalizationManager.Instance["BETA"];
                BetaVersionLabel.Text = $"{beta} {major}.{minor}".ToUpperInvariant();
            }
            catch { }
        }

        /// <summary>
        /// Shows the post-update Welcome modal at most ONCE per app session. Called from
        /// Installed_Click.
        /// </summary>
        internal void ShowWelcomeIfNeeded()
        {
            // The session flag is set only when the Welcome modal is actually scheduled. A
            // spotlight fallback leaves it unset, so later calls check the version again.
            if (_welcomeShownThisSession) return;

            // Account Restore in flight → suppress.
            if (Services.Core.AccountRestoreGate.ShouldSuppressOneTimeCelebrations()) return;

            try
            {
                var updateService = new EvmeRen.Services.Core.UpdateService();
                var current = updateService.GetCurrentVersion();
                var lastSeen = WelcomeGateStore.GetLastSeenVersion();
                // This sits inside the try, so if an earlier step throws, the force flag is never
                // consumed and it still applies on the next call.
                var forceShow = WelcomeGateStore.ConsumeForceShowAfterUpdate();
                // An empty or missing last-seen version counts as new, so a first run shows the
                // Welcome modal.
                if (!forceShow && !string.IsNullOrEmpty(lastSeen) && lastSeen == current)
                {
                    ShowFeatureSpotlightIfNeeded();
                    return;
                }
            }
            catch
            {
                ShowFeatureSpotlightIfNeeded();
                return;
            }

            _welcomeShownThisSession = true;
            DeferUntilActiveAndRestored(ShowWelcomeModal);
        }

        /// <summary>
        /// Opens the once-per-version Feature Spotlight overlay when the current release's
        /// spotlight id hasn't been dismissed. Called from ShowWelcomeIfNeeded when the
        /// Welcome modal is not due.
        /// </summary>
        internal void ShowFeatureSpotlightIfNeeded()
        {
            if (_featureSpotlightShownThisSession) return;

            // Account Restore in flight → suppress.
            if (Services.Core.AccountRestoreGate.ShouldSuppressOneTimeCelebrations()) return;

            var featureId = "artifacts-collection-2026-08";

            var dismissed = FeatureSpotlightGateStore.GetDismissedFeatureId();
            // Ordinal comparison: the dismissed id must match exactly, including case, or the
            // spotlight shows again.
            if (string.Equals(dismissed, featureId, StringComparison.Ordinal)) return;

            // The flag is set before the deferred show runs, so a spotlight waiting for activation
            // isn't queued twice.
            _featureSpotlightShownThisSession = true;
            DeferUntilActiveAndRestored(() =>
            {
                try
                {
                    var overlay = FeatureSpotlightOverlay;
                    if (overlay != null)
                    {
                        overlay.Show(featureId);
                    }
                }
                catch
                {
                    // Swallow so the main window stays usable.
                }
            });
        }

        private void StartActivationBackgroundVerification()
        {
            var activation = App.ActivationService;
            if (activation != null)
            {
                _activationCts = new CancellationTokenSource();
                activation.AccessLocked += OnAccessLocked;
                activation.StartBackgroundVerification(_activationCts.Token);
            }
            SubscribeToLiveLockPushes();
        }

        // Hooks the server's pending-action pushes (ban, suspension, sign-out, wipe,
        // email change, re-verify, avatar) once.
        private void SubscribeToLiveLockPushes()
        {
            // The flag makes this idempotent. A second call would otherwise add every handler
            // again and show each push twice.
            if (_accountLockSubscribed) return;
            var applier = App.Services?.GetService<PendingActionsApplier>();
            if (applier == null) return;
            applier.Banned += OnLiveBanned;
            applier.Suspended += OnLiveSuspended;
            applier.ForceLoggedOut += OnLiveForceLoggedOut;
            applier.AccountWiped += OnLiveAccountWiped;
            applier.EmailChanged += OnLiveEmailChanged;
            applier.ForceReverify += OnLiveForceReverify;
            applier.AvatarDisabled += OnLiveAvatarDisabled;
            _accountLockSubscribed = true;
        }

        // A pending avatar moderation strike — a plain dark info modal, no account lock.
        private void OnLiveAvatarDisabled(System.Text.Json.JsonElement payload)
        {
            Dispatcher.Invoke(() =>
            {
                try
                {
                    DarkMessageBox.Show(
                        LocalizationManager.Instance["Avatar_Disabled_Body"],
                        LocalizationManager.Instance["Avatar_Disabled_Title"],
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.None);
                }
                catch { }
            });
        }

        private void OnLiveBanned(System.Text.Json.JsonElement payload)
        {
            string? reason = TryGetString(payload, "reason");
            Dispatcher.Invoke(() => ShowAccountLock(AccountLockModalFactory.Ban(reason)));
        }

        private void OnLiveSuspended(System.Text.Json.JsonElement payload)
        {
            string? reason = TryGetString(payload, "reason");
            DateTime? until = null;
            // untilUtc is used only when it is a JSON string that DateTime parses. If it is
            // missing or malformed, until stays null and the suspension is shown with no end time.
            if (payload.ValueKind == System.Text.Json.JsonValueKind.Object
                && payload.TryGetProperty("untilUtc", out var u)
                && u.ValueKind == System.Text.Json.JsonValueKind.String
                && DateTime.TryParse(u.GetString(), out var parsed))
            {
                // DateTime.TryParse gives Local or Unspecified kind for text with no offset, and
                // ToUniversalTime then treats it as local time. A value like "2025-01-01T10:00:00"
                // is therefore shifted by the machine's UTC offset.
                until = parsed.ToUniversalTime();
            }
            Dispatcher.Invoke(() => ShowAccountLock(AccountLockModalFactory.Suspend(until, reason)));
        }

        // The server revoked this device's session — sign out and relaunch to the login.
        private void OnLiveForceLoggedOut(System.Text.Json.JsonElement payload)
        {
            Dispatcher.Invoke(() =>
            {
                try { AccountSignOutService.SignOutAndRelaunch(); } catch { }
            });
        }

        // Account deletion: wipe the local account identity, then sign out and relaunch.
        private void OnLiveAccountWiped(System.Text.Json.JsonElement payload)
        {
            // wipeId stays null unless the payload holds it as a string. The wipe is still
            // performed in that case.
            string? wipeId = null;
            if (payload.ValueKind == System.Text.Json.JsonValueKind.Object
                && payload.TryGetProperty("wipeId", out var w)
                && w.ValueKind == System.Text.Json.JsonValueKind.String)
            {
                wipeId = w.GetString();
            }
            Dispatcher.Invoke(() =>
            {
                try { AccountSignOutService.WipeLocalAccountAndRelaunch(wipeId); } catch { }
            });
        }

        // Owner changed their account email: show an actionable toast that
        // re-checks the account with the server when tapped.
        private void OnLiveEmailChanged(System.Text.Json.JsonElement payload)
        {
            // "email" takes precedence over "newEmail". If neither is a string, the generic
            // wording without an address is used.
            string? newEmail = TryGetString(payload, "email") ?? TryGetString(payload, "newEmail");
            Dispatcher.Invoke(() =>
            {
                try
                {
                    if (MainContentGrid != null)
                        EvmeRen.Controls.AchievementToast.ShowActionableToast(
                            MainContentGrid,
                            "✉",
                            LocalizationManager.Tr("Verify your new email"),
                            string.IsNullOrEmpty(newEmail)
                                ? LocalizationManager.Tr("Your account email changed. Tap to re-verify.")
                                : string.Format(LocalizationManager.Tr("Tap to verify {0}."), newEmail),
                            "#0C140C",
                            LocalizationManager.Tr("EMAIL CHANGED"),
                            () => { try { App.ActivationService?.PeekServerAsync(); } catch { } },
                            "",
                            "EVMEREN",
                            0,
                            "Reminders");
                }
                catch { }
            });
        }

        // The server asked for an immediate re-verify; lock the account if the
        // outcome is no longer activated.
        private void OnLiveForceReverify(System.Text.Json.JsonElement payload)
        {
            // The server check runs off the UI thread, and only the lock itself is marshalled back
            // through Dispatcher.Invoke.
            _ = Task.Run(async () =>
            {
                try
                {
                    var act = App.ActivationService;
                    if (act == null) return;
                    var outcome = await act.PeekServerAsync().ConfigureAwait(false);
                    // Unknown is treated like Activated here. A check that can't be decided never
                    // locks the account, and only a definite non-activated state does.
                    if (outcome.State != Services.Core.ActivationState.Activated
                        && outcome.State != Services.Core.ActivationState.Unknown)
                    {
                        // Revoked — raise the lock.
                        Dispatcher.Invoke(() => ShowAccountLock(
                            AccountLockModalFactory.FromOutcome(outcome)));
                    }
                }
                catch { }
            });
        }

        /// <summary>
        /// This returns null for a payload that isn't an object, for a missing property and for a
        /// non-string value, so callers never throw on a bad payload.
        /// </summary>
        private static string? TryGetString(System.Text.Json.JsonElement payload, string prop)
        {
            if (payload.ValueKind == System.Text.Json.JsonValueKind.Object
                && payload.TryGetProperty(prop, out var v)
                && v.ValueKind == System.Text.Json.JsonValueKind.String)
            {
                return v.GetString();
            }
            return null;
        }

        private void OnAccessLocked(Services.Core.VerifyOutcome outcome)
        {
            Dispatcher.Invoke(() => ShowAccountLock(AccountLockModalFactory.FromOutcome(outcome)));
        }

        private void ShowAccountLock(GeneralInformationModalOptions options)
        {
            try
            {
                // The pending flag is set before the modal is built and is cleared only by
                // ClearAccountLock. While a lock is up, later lock pushes, even with a different
                // reason, are dropped rather than stacked.
                if (_accountLockPending) return;
                if (_accountLockModal != null && _accountLockModal.IsVisible) return;
                _accountLockPending = true;
                // The main window is hidden before the modal opens, so ClearAccountLock is the
                // only path in this code that brings it back.
                try { Hide(); } catch { }
                _accountLockModal = new GeneralInformationDarkModal(options);
                _accountLockModal.Show();
                _accountLockModal.Activate();
                // Poll until the account is activated again, then re-show MainWindow.
                StartLockRecoveryPoll();
            }
            catch { }
        }

        // Poll while a lock modal is up: the moment the server reports the account activated
        // again, dismiss the modal and bring MainWindow back.
        // Low cadence (15s) + cancelled the instant the lock clears.
        private void StartLockRecoveryPoll()
        {
            var act = App.ActivationService;
            if (act == null) return;
            // Cancelling the previous poll first means at most one recovery loop runs at a time.
            try { _accountLockRecoveryCts?.Cancel(); } catch { }
            _accountLockRecoveryCts = new CancellationTokenSource();
            var ct = _accountLockRecoveryCts.Token;
            _ = Task.Run(async () =>
            {
                while (!ct.IsCancellationRequested)
                {
                    // The delay comes before the first check, so recovery is noticed 15 s at the
                    // earliest. Cancelling the token during the delay throws, and the catch turns
                    // that into an exit from the loop.
                    try { await Task.Delay(TimeSpan.FromSeconds(15), ct); } catch { break; }
                    if (ct.IsCancellationRequested) break;

                    Services.Core.VerifyOutcome outcome;
                    // A failed server check is retried on the next 15 s tick. Any state other than
                    // Activated, including Unknown, keeps the lock up.
                    try { outcome = await act.PeekServerAsync().ConfigureAwait(false); }
                    catch { continue; }

                    if (outcome.State == Services.Core.ActivationState.Activated)
                    {
                        // ClearAccountLock touches the window and the modal, so it must run on the
                        // UI thread.
                        Dispatcher.Invoke(ClearAccountLock);
                        break;
                    }
                }
            }, ct);
        }

        private void ClearAccountLock()
        {
            try { _accountLockRecoveryCts?.Cancel(); } catch { }
            try
            {
                if (_accountLockModal != null)
                {
                    _accountLockModal.ForceClose();
                    _accountLockModal = null;
                }
            }
            catch { }
            _accountLockPending = false;
            try
            {
                Show();
                WindowState = WindowState.Normal; // restore a minimized window, not just un-hide
                Activate();
            }
            catch { }
            try { App.Services?.GetService<ServerMeFetcher>()?.FetchAsync(); } catch { }
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                InitializeGlobalHotkeys();
                InitializeKeybindings(); // In-app rebindable keyboard shortcuts
                InitializeShareDialog(); // Preload share dialog list to avoid dragging lag when opening
                StartOverlayWarmUp(); // Pre-warm overlay viewmodels + controls in background
                StartActivationBackgroundVerification();
                SetBetaVersionLabel();
                StartInviteGamesPublishing();
                StartReleaseDateHeal();
                GameDataService.LoadTitleArray(ViewModel);
                // The title array is written only when the data file is absent, so an existing
                // file is never overwritten here.
                if (!File.Exists(Path.Combine(EvmeRen.Services.Core.SettingsService.GetDataFolderPath(), "TA34J.sysdat")))
                    SaveTitleArray();
                ViewModel.IsSteamAccountVisible = true;
                ViewModel.IsGogAccountVisible = true;
                ViewModel.IsEpicAccountVisible = true;
                UpdateNavbarButtonsVisibility();

                // Subscribe to games collection changes to update navbar buttons and enqueue RowArt extraction
                if (ViewModel.Games != null)
                {
                    ViewModel.Games.CollectionChanged += (s, args) =>
                    {
                        // During a bulk load the navbar refresh is skipped for each item, so the
                        // bulk-load code has to call UpdateNavbarButtonsVisibility itself once it
                        // finishes.
                        if (!_bulkGamesLoad) UpdateNavbarButtonsVisibility();

                        // Enqueue new games for background RowArt extraction
                        if (args.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add && args.NewItems != null)
                        {
                            foreach (var item in args.NewItems)
                            {
                                if (item is GameData newGame)
                                    RowArtQueue.Enqueue(newGame, Dispatcher);
                            }
                        }
                    };
                }
                
                // Subscribe to ROM library changes for navbar visibility
                var romLibrary = App.Services.GetService<IRomLibraryService>();
                if (romLibrary != null)
                {
                    romLibrary.LibraryChanged += OnRomLibraryChangedForNavbar;
                }

                // Subscribe to retro import activity for navbar button visibility
                var retroImportActivity = App.Services.GetService<RetroImportActivity>();
                if (retroImportActivity != null)
                {
                    retroImportActivity.Changed += (_, _) =>
                        Dispatcher.BeginInvoke(() => ViewModel.IsAddingRetro = retroImportActivity.IsActive);
                }

                // Applies None/Left/Right/Top Game Detail Position Changer
                if (PositionTracker.PositionsFileExists())
                {
                    var containers = BuildContainerDict();
                    PositionTracker.LoadPositions(containers);
                    ApplyDisplayMode(ViewModel.CurrentDisplayMode);
                }

            }
            catch { }

            // Skip heavy post-load work when window was preloaded
            if (_isPreloaded)
            {
                _isPreloaded = false;
                return;
            }

            if (!PositionTracker.PositionsFileExists())
                ApplyDisplayMode(ViewModel.CurrentDisplayMode);

            if (ViewModel.CurrentDisplayMode == "SplitDetail")
            {
                await Task.Run(async () =>
                {
                    try
                    {
                        // This polls every 50 ms with no timeout. If Games stays null or empty,
                        // the loop never ends and Window_Loaded never completes.
                        while (ViewModel.Games == null || ViewModel.Games.Count == 0)
                        {
                            await Task.Delay(50);
                        }

                        await Dispatcher.InvokeAsync(() =>
                        {
                            if (_lastSelectedGameInListView != null)
                            {
                                PopulateDetailPanel(_lastSelectedGameInListView);
                            }
                        });
                    }
                    catch { }
                });
            }
        }

    

        public async void Installed_Click(object sender, RoutedEventArgs e)
        {
            try
            {
            Helpers.Sfx.Navigation();
            // Dispose history thumbnails when leaving history page to free resources
            if (ViewModel.ActivePage == "History")
            {
                DisposeHistoryThumbnails();
            }
            ViewModel.CareerStats.InstalledPageViews++;
            // Hide HomePageGrid opacity immediately (visibility switch deferred until pill completes)
            HomePageGrid.Opacity = 0;
            HomePageGrid.IsHitTestVisible = false;
            ViewModel.ActivePage = "PCGAMES";
            ViewModel.CurrentDisplayMode = "SplitDetail";
            // Mark as forward navigation
            AnimatePageIn(GamesListContainer, Helpers.Animations.PageMotion.Direction.Forward);
            ApplyDisplayMode(ViewModel.CurrentDisplayMode);
            
            // Focus the game list and select the first item if sender is null (indicates automatic/programmatic navigation)
            if (sender == null)
            {
                // A null sender means the navigation was programmatic. Selection and focus are
                // posted at Background priority so the list has time to generate its item
                // containers.
                Dispatcher.BeginInvoke(() =>
                {
                    try
                    {
                        // Select the first game if none is selected and list is not empty
                        if (GamesListControl.Items.Count > 0 && GamesListControl.SelectedIndex < 0)
                        {
                            GamesListControl.SelectedIndex = 0;
                        }
                        
                        // Focus the selected list item so Ctrl+F applies to it (only valid if it is visible)
                        if (GamesListControl.SelectedItem != null)
                        {
                            var container = GamesListControl.ItemContainerGenerator.ContainerFromItem(GamesListControl.SelectedItem) as ListBoxItem;
                            if (container != null)
                            {
                                container.Focus();
                                Keyboard.Focus(container);
                            }
                            else
                            {
                                // Fallback to list focus if container is not realized
                                GamesListControl.Focus();
                            }
                        }
                        else
                        {
                            GamesListControl.Focus();
                        }
                    }
                    catch { }
                }, System.Windows.Threading.DispatcherPriority.Background);
            }
            
            // For last selected game in detail panel
            if (_lastSelectedGameInListView != null)
            {
                PopulateDetailPanel(_lastSelectedGameInListView);
            }
        
            // Show loading notification if games are still being enumerated
            if (!_isInitialLoadingComplete)
            {
                // Show the loading message and keep it until enumeration completes
                ViewModel.StatusMessageText = LocalizationManager.Tr("LOADING LIBRARY...");

                // Monitor for completion and update the message
                _ = Task.Run(async () =>
                {
                    try
                    {
                        // Wait for initial loading to complete
                        while (!_isInitialLoadingComplete)
                        {
                            await Task.Delay(100);
                        }

                        // Clear the loading message when enumeration finishes
                        await Dispatcher.InvokeAsync(() =>
                        {
                            ViewModel.StatusMessageText = "";

                            // Auto-select first game if available
                            if (_lastSelectedGameInListView != null)
                            {
                                PopulateDetailPanel(_lastSelectedGameInListView);
                            }
                        });
                    }
                    catch { }
                });
            }
        
            // Launch the post-update Welcome modal + Feature Spotlight when the user opens
            // the Installed/library page, unless onboarding is still locked.
            // Coach marks below are NOT gated.
            bool onboardingLockedForWelcome;
            try
            {
                onboardingLockedForWelcome = App.Services?.GetService<OnboardingLockService>()?.IsLocked ?? false;
            }
            catch
            {
                onboardingLockedForWelcome = false;
            }
            // Coach marks are not gated on onboarding. If the lock lookup throws, that is treated
            // as unlocked, so the Welcome modal can still show.
            if (!onboardingLockedForWelcome)
            {
                ShowWelcomeIfNeeded();
            }
            ShowCoachMarksIfNeeded();
            }
            catch (Exception ex)
            {
                LogNavCrash("Installed_Click", ex);
                try
                {
                    ShowNotificationText(LocalizationManager.Tr("Games page failed to open. Please try again."));
                }
                catch { }
            }

        }


        internal async void MainWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Early exit if already canceled
            if (e?.Cancel == true) return;

            // Close floating sticky notes first.
            App.Services.GetService<StickyNoteWindowManager>()?.CloseAll();

            // Unregister global hotkey and dispose the service
            _globalHotkeyService?.Dispose();

            // Stop folder monitoring timers
            foreach (var timer in folderMonitoringTimers.Values)
            {
                timer.Stop();
            }
            folderMonitoringTimers.Clear();

            // Stop the fullscreen-notification text timer.
            NotificationTimerService.FullscreenNotificationTextTimer?.Stop();

            // Stop process monitoring
            App.Services.GetService<ProcessWatcherService>()?.Stop();
            App.Services.GetService<GameSessionCoordinator>()?.Stop();
            NowPlayingVm?.Dispose();
            App.Services.GetService<DiscordRichPresenceService>()?.Dispose();
            App.Services.GetService<SessionCheerService>()?.Dispose();
            App.Services.GetService<BackToAppRecapService>()?.Dispose();
            // Cancel a still-pending After Action Report chip before the report service below disposes.
            try { DisposeAfterActionChip(); } catch { }
            App.Services.GetService<AfterActionReportService>()?.Dispose();
            App.Services.GetService<GoalCoachingService>()?.Dispose();

            // Signal shutdown to any background save operations
            _shutdownCancellationTokenSource.Cancel();
            // Drain the coalesced writes.
            try { await _saveCoalescer.FlushAllAsync(); } catch { }

            // Wait for pending save operations to complete
            int pendingSaves;
            lock (_saveLock)
            {
                pendingSaves = _pendingSaveOperations;
            }

            if (pendingSaves > 0)
            {
                ShowNotificationText(LocalizationManager.Tr("Saving final data..."));

                // Wait up to 10 seconds for saves to complete
                var maxWaitTime = DateTime.Now.AddSeconds(10);
                while (pendingSaves > 0 && DateTime.Now < maxWaitTime)
                {
                    await Task.Delay(100);
                    lock (_saveLock)
                    {
                        pendingSaves = _pendingSaveOperations;
                    }
                }
            }

            // Final save to preserve positions
            try
            {
                PositionTracker.SavePositions(BuildContainerDict());
            }
            catch { }

            // Flush career stats
            try
            {
                // The pending count is passed by value at this point, not as a live reference.
                await CareerStatsService.SaveCareerStatsAsync(
                    ViewModel.CareerStats,
                    CareerStatsService.CareerStatsFilePath,
                    _saveLock,
                    _pendingSaveOperations);
            }
            catch (Exception ex) { CrashLogger.Breadcrumb("MainWindow_Closing SaveCareerStats (suppressed): " + ex.Message); }

            // Flush per-game playtime.
            var gamePlaytimeService = App.Services.GetService<GamePlaytimeService>();
            if (gamePlaytimeService != null)
            {
                try { await gamePlaytimeService.FlushAsync(); }
                catch { }
            }

            // The token source is disposed only after every save that might watch it has finished
            // or timed out.
            _shutdownCancellationTokenSource.Dispose();

            WpfApp.Current.Shutdown();
        }

        private Dictionary<string, FrameworkElement> BuildContainerDict() => new()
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

        /// <summary>
        /// Controls visibility of navbar buttons based on games being present and on the onboarding lock
        /// </summary>
        private void UpdateNavbarButtonsVisibility()
        {
            try
            {
                // Ensure the stack panel itself exists
                if (NavbarButtonsStackPanel == null)
                    return;

                // Show navbar buttons only when games are loaded
                bool gamesAvailable = ViewModel.LibraryGameCount > 0;

                // Also show navbar buttons when a ROM library exists.
                bool romGamesAvailable = App.Services.GetService<IRomLibraryService>()?.Games.Count > 0;

                // The panel shows if either PC games or ROM games exist. A missing ROM service
                // gives null > 0, which is false.
                NavbarButtonsStackPanel.Visibility = (gamesAvailable || romGamesAvailable)
                    ? Visibility.Visible
                    : Visibility.Collapsed;

                // While onboarding is locked, hide the topbar controls and show only the
                // onboarding language button.
                bool onboardingLocked = App.Services.GetService<OnboardingLockService>()?.IsLocked ?? false;
                Visibility onboardingVisibility = onboardingLocked ? Visibility.Collapsed : Visibility.Visible;
                if (AccountDisplayContainer != null)
                    AccountDisplayContainer.Visibility = onboardingVisibility;
                if (MaximizeButton != null)
                    MaximizeButton.Visibility = onboardingVisibility;
                if (MessagesButton != null)
                    MessagesButton.Visibility = onboardingVisibility;
                if (GsFocusButton != null)
                    GsFocusButton.Visibility = onboardingVisibility;
                if (CrosshairButton != null)
                    CrosshairButton.Visibility = onboardingVisibility;
                if (InviteFriendButton != null)
                    InviteFriendButton.Visibility = onboardingVisibility;
                if (FriendsButton != null)
                    FriendsButton.Visibility = onboardingVisibility;
                if (BugReportButton != null)
                    BugReportButton.Visibility = onboardingVisibility;
                if (RefreshLibraryButton != null)
                    RefreshLibraryButton.Visibility = onboardingVisibility;
                if (BtnFullscreen != null)
                    BtnFullscreen.Visibility = onboardingVisibility;
                if (SettingsButton != null)
                    SettingsButton.Visibility = onboardingVisibility;
                if (HelpTopButton != null)
                    HelpTopButton.Visibility = onboardingVisibility;
                if (ProTopButton != null)
                    ProTopButton.Visibility = onboardingVisibility;
                // GS Setup nav button — same gate as the others above.
                if (GsLauncherNavButton != null)
                    GsLauncherNavButton.Visibility = onboardingVisibility;
                // The language button is the inverse of the other topbar controls and is visible
                // only while onboarding is locked.
                if (OnboardingLanguageButton != null)
                    OnboardingLanguageButton.Visibility = onboardingLocked
                        ? Visibility.Visible
                        : Visibility.Collapsed;

            }
            catch { }
        }
    }
}
