/*
 * Applies the server's per-feature switches to the launcher window, and also handles several other
 * jobs for it. It collapses gated nav buttons and moves the user off a gated page. It renames
 * foreign-titled Steam games in the background and keeps their backup folders in step. It wires
 * the friends badge, dock and message toasts. It switches the window between fullscreen, maximized
 * and normal bounds through Win32 calls in physical pixels. The fullscreen helpers share
 * _isFullScreen, the saved normal bounds and one settle timer: entering fullscreen starts the
 * timer, and every restore path stops it first.
 */
using CoreServices = EvmeRen.Services.Core;
using DataServices = EvmeRen.Services.Data;
using PlatformServices = EvmeRen.Services.Platform;
using RetroCoreServices = EvmeRen.Services.Retro;
using SocialServices = EvmeRen.Services.Social;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;

using EvmeRen.Helpers;
using EvmeRen.Helpers.Achievements;
using EvmeRen.Helpers.Localization;
using EvmeRen.Helpers.Overlay;
using EvmeRen.Helpers.SaveBackup;
using EvmeRen.Models;
using EvmeRen.Models.Overlay;
using EvmeRen.Models.Playtime;
using EvmeRen.Services;
using EvmeRen.Services.Achievements;
using EvmeRen.Services.Core;
using EvmeRen.Services.Data;
using EvmeRen.Services.Overlay;
using EvmeRen.Services.Platform;
using EvmeRen.Services.Retro;
using EvmeRen.Services.Server;
using EvmeRen.Services.Social;
using EvmeRen.Views.Dialogs;
using EvmeRen.Views.Retro;
using EvmeRen.Views.Windows;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using ScreenRecorderLib;

namespace EvmeRen
{
    public partial class MainWindow : Window
    {
        // ── Remote feature gate ─────────────────────────────
        // Every surface that exposes a feature reacts to the server's
        // per-feature availability (nav buttons hide, the page handler
        // checks the gate and falls back to a safe default).
        private void ApplyFeatureGates()
        {
            // Without a gate object nothing changes, so the buttons keep whatever visibility they
            // already had.
            var gate = App.FeatureGate;
            if (gate == null) return;

            // Respect onboarding lockdown — if the lock is active, the
            // navigation surface is already restricted to onboarding-only.
            try { if ((App.Services.GetService<OnboardingLockService>()?.IsLocked) == true) return; } catch { }

            // State is read once into a local, so every button below is set from the same object.
            var state = gate.State;
            try
            {
                // A disabled feature collapses its button, so the button takes no layout space,
                // and a null button is skipped. The Rankings button follows the leaderboards flag,
                // not a flag of its own name.
                SetNavVisibility(StoreButton, state.IsStoreEnabled);
                SetNavVisibility(RetroButton, state.IsRetroEnabled);
                SetNavVisibility(JournalTopNavButton, state.IsJournalEnabled);
                SetNavVisibility(SpotlightButton, state.IsSpotlightEnabled);
                SetNavVisibility(CompletedButton, state.IsCompletedEnabled);
                SetNavVisibility(HistoryButton, state.IsHistoryEnabled);
                SetNavVisibility(BacklogButton, state.IsBacklogEnabled);
                SetNavVisibility(RankingsButton, state.IsLeaderboardsEnabled);
                SetNavVisibility(FriendsButton, state.IsFriendsEnabled);

                // A parked feature can still be active on the page the user left
                // last session. Knock them back to PC Games + tell them once.
                if (!IsPageFeatureEnabled(ViewModel?.ActivePage))
                {
                    // IsPageFeatureEnabled returns true for a null or unrecognized page, so only
                    // the nine gated page keys can reach this branch.
                    try
                    {
                        var onboardingLock = App.Services.GetService<OnboardingLockService>();
                        // If onboarding is locked, the page is switched to the onboarding page
                        // with no message. Otherwise the user sees the maintenance dialog and is
                        // then sent to PC Games.
                        if (onboardingLock?.IsLocked == true)
                        {
                            ViewModel.ActivePage = OnboardingLockPageKey;
                        }
                        else
                        {
                            // The display name is taken from the current ActivePage before
                            // NavigateToPCGamesSplitView changes it, so the dialog names the page
                            // being left.
                            string friendlyName = GetPageDisplayName(ViewModel?.ActivePage);
                            EvmeRen.Views.Dialogs.DarkMessageBox.Show(
                                string.Format(EvmeRen.Helpers.Localization.LocalizationManager.Tr("{0} is temporarily unavailable due to scheduled maintenance."), friendlyName),
                                EvmeRen.Helpers.Localization.LocalizationManager.Tr("Maintenance"),
                                MessageBoxButton.OK, MessageBoxImage.None);
                            NavigateToPCGamesSplitView();
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// A null button is ignored, because some buttons may not exist when the gates are applied.
        /// </summary>
        private static void SetNavVisibility(Button button, bool enabled)
        {
            if (button == null) return;
            button.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>True if the feature backing activePage is enabled by the server.</summary>
        private bool IsPageFeatureEnabled(string pageName)
        {
            // With no gate, every page counts as enabled, which matches ApplyFeatureGates doing
            // nothing in that case.
            var gate = App.FeatureGate;
            if (gate == null) return true;
            // The page name is trimmed and upper-cased, so " retro " becomes "RETRO". A null name
            // becomes an empty string and falls to the default arm.
            string key = (pageName ?? string.Empty).Trim().ToUpperInvariant();
            // FRIENDS and SOCIAL share the friends flag. Any key not listed returns true, so pages
            // outside this table can never be gated here.
            return key switch
            {
                "STORE" => gate.State.IsStoreEnabled,
                "RETRO" => gate.State.IsRetroEnabled,
                "JOURNAL" => gate.State.IsJournalEnabled,
                "SPOTLIGHT" => gate.State.IsSpotlightEnabled,
                "COMPLETED" => gate.State.IsCompletedEnabled,
                "HISTORY" => gate.State.IsHistoryEnabled,
                "BACKLOG" => gate.State.IsBacklogEnabled,
                "RANKINGS" => gate.State.IsLeaderboardsEnabled,
                "FRIENDS" or "SOCIAL" => gate.State.IsFriendsEnabled,
                _ => true,
            };
        }

        /// <summary>True if the feature is parked (and tells the user); false if it is enabled.</summary>
        private bool FeatureBlocked(string featureKey, string featureLabel)
        {
            // A missing gate means nothing is blocked. The log line records the key, the label and
            // the outcome for every check, even when the result is "not blocked".
            var gate = App.FeatureGate;
            bool enabled = gate == null || gate.IsEnabled(featureKey);
            EvmeRen.Helpers.NavDiag.Log(
                $"FeatureBlocked check label='{featureLabel}' key='{featureKey}' gateNull={(gate == null)} enabled={enabled} -> blocked={(gate != null && !enabled)}");
            // The branch asks gate.IsEnabled again rather than reusing the enabled local.
            if (gate != null && !gate.IsEnabled(featureKey))
            {
                try
                {
                    // The notification is best-effort. If showing it throws, the method still
                    // returns true, so the caller still treats the feature as blocked.
                    ShowNotificationText(string.Format(
                        EvmeRen.Helpers.Localization.LocalizationManager.Tr("{0} is currently unavailable."), featureLabel));
                }
                catch { }
                return true;
            }
            return false;
        }

        /// <summary>
        /// The keys are normalized the same way as in IsPageFeatureEnabled. FRIENDS and SOCIAL get
        /// separate labels even though they share one gate flag, and any other key gets the generic
        /// "This page" text.
        /// </summary>
        private string GetPageDisplayName(string pageName)
        {
            string key = (pageName ?? string.Empty).Trim().ToUpperInvariant();
            return key switch
            {
                "STORE" => LocalizationManager.Tr("Store"),
                "RETRO" => LocalizationManager.Tr("Retro"),
                "JOURNAL" => LocalizationManager.Tr("Journal"),
                "SPOTLIGHT" => LocalizationManager.Tr("Spotlight"),
                "COMPLETED" => LocalizationManager.Tr("Completed"),
                "HISTORY" => LocalizationManager.Tr("History"),
                "BACKLOG" => LocalizationManager.Tr("Backlog"),
                "RANKINGS" => LocalizationManager.Tr("Rankings"),
                "FRIENDS" => LocalizationManager.Tr("Friends"),
                "SOCIAL" => LocalizationManager.Tr("Social"),
                _ => LocalizationManager.Tr("This page"),
            };
        }

        /// <summary>
        /// The service is resolved from the container on every read of this property, not cached in
        /// a field.
        /// </summary>
        public EvmeRen.Services.Speedrun.SpeedrunStateService SpeedrunStateService => App.Services.GetService<EvmeRen.Services.Speedrun.SpeedrunStateService>();

        /// <summary>
        /// Each of these data-file paths is rebuilt from SettingsService.GetDataFolderPath() on
        /// every access. If the data folder setting changes, the next read follows it.
        /// </summary>
        private string SaveFilePath => System.IO.Path.Combine(SettingsService.GetDataFolderPath(), "R4GM5.sysdat");
        private string CareerStatsFilePath => System.IO.Path.Combine(SettingsService.GetDataFolderPath(), "TJ4FS.sysdat");
        /// <summary>
        /// The two resume-state paths are public, unlike the other data-file paths, so code outside
        /// this window can reach them.
        /// </summary>
        public string ResumeStateFilePath => System.IO.Path.Combine(SettingsService.GetDataFolderPath(), "rsm070.sysdat");
        public string ResumeArrayFilePath => System.IO.Path.Combine(SettingsService.GetDataFolderPath(), "rsm071.sysdat");
        private string ProgressStateFilePath => System.IO.Path.Combine(SettingsService.GetDataFolderPath(), "SP2VT.sysdat");
        /// <summary>
        /// The backlog statistics context is exposed as a read-only view of the existing
        /// _backlogViewModel field.
        /// </summary>
        public EvmeRen.ViewModels.BacklogViewModel BacklogStatsContext => _backlogViewModel;
        public bool IsFullScreen => _isFullScreen;
        /// <summary>
        /// These panel references are plain settable properties. They stay null until some other
        /// code assigns them.
        /// </summary>
        public Border ScanForGamesWindow { get; set; }
        public Panel HistoryThumbnailsPanel { get; set; }
        public Border HistorySearchBoxBorder { get; set; }
        public Panel DirectoriesToScanForGamesContainer { get; set; }
        public Panel ThirdDetailThumbnailsPanel { get; set; }

        /// <summary>
        /// Self-heals non-English Steam game names one game at a time.
        /// </summary>
        private async Task<int> HealForeignGameNamesAsync()
        {
            // A call made while another heal is running returns 0 at once. The flag is cleared in
            // the finally block, so a later call can run again.
            if (_foreignNameHealRunning) return 0;
            _foreignNameHealRunning = true;
            int renamed = 0;
            try
            {
                // Only Steam games (carrying an AppId) can be healed; skip everything else up front.
                List<GameData> foreignNamed;
                try
                {
                    // A null Games collection is treated as empty. ToList builds a separate list,
                    // so the loop below iterates a copy that is not affected by changes to the
                    // bound collection during its awaits.
                    foreignNamed = (ViewModel.Games ?? new ObservableCollection<GameData>())
                        .Where(g => g != null
                            && !string.IsNullOrWhiteSpace(g.Name)
                            && IsSteamRowWithAppId(g)
                            && EvmeRen.Helpers.SteamEnglishTitleResolver.LooksForeign(g.Name))
                        .ToList();
                }
                catch { return 0; }
                // When nothing looks foreign, the method returns before touching the status text.
                if (foreignNamed.Count == 0) return 0;

                try { ViewModel.RefreshStatusText = EvmeRen.Helpers.Localization.LocalizationManager.Tr("Checking game names"); } catch { }

                foreach (var game in foreignNamed)
                {
                    // Stop is checked before each game. Games already renamed before the stop
                    // still count toward renamed, so they are still saved below.
                    if (IsLibraryRefreshStopped) break;
                    string current = game.Name ?? string.Empty;
                    // The resolver gets both the AppId and the current name. The paced delay that
                    // follows runs after every lookup, including lookups that change nothing.
                    string english = await EvmeRen.Helpers.SteamEnglishTitleResolver.ResolveAsync(game.AppId, current);
                    // Pace the lookups.
                    await Task.Delay(ForeignNameHealDelayMs);
                    // A blank result or an identical one skips the game. The comparison is
                    // ordinal, so a difference only in letter case still counts as a rename.
                    if (string.IsNullOrWhiteSpace(english) || string.Equals(english, current, StringComparison.Ordinal))
                        continue;

                    // Compute the backup folder name before and after the rename. If they
                    // differ, the on-disk backup folder has to follow, otherwise restores
                    // can't find it. Capture the old name before mutating the game.
                    string oldFolder = string.Empty;
                    // If computing the folder name throws, oldFolder stays empty and the folder
                    // rename below is skipped for this game.
                    try { oldFolder = EvmeRen.Helpers.SaveBackup.SavedGamesPaths.GetGameFolderName(game); } catch { }

                    // The name is assigned on the window's dispatcher, which owns the bound game
                    // list, and the loop awaits that assignment before computing the new folder
                    // name.
                    await Dispatcher.InvokeAsync(() =>
                    {
                        try { game.Name = english; } catch { }
                    });

                    try
                    {
                        string newFolder = EvmeRen.Helpers.SaveBackup.SavedGamesPaths.GetGameFolderName(game);
                        // The rename is attempted whenever both names are non-empty, including
                        // when they happen to be equal.
                        if (oldFolder.Length > 0 && newFolder.Length > 0)
                            EvmeRen.Helpers.SaveBackup.SavedGamesPaths.TryRenameGameFolder(oldFolder, newFolder);
                    }
                    catch { }

                    // The count goes up even if the folder rename failed, because it counts title
                    // changes only.
                    renamed++;
                }

                // Persist and refresh the list only when at least one game was renamed.
                if (renamed > 0)
                {
                    // SaveGamesAsync runs before FlushPendingSavesAsync. Each step swallows its
                    // own failure, so a failed save does not stop the list refresh.
                    try { await SaveGamesAsync(); } catch { }
                    try { await FlushPendingSavesAsync(); } catch { }
                    await Dispatcher.InvokeAsync(() =>
                    {
                        try { RefreshListItems(); } catch { }
                        // The detail panel is rebuilt for the last selected game, so an open panel
                        // shows the new English title without the user selecting the game again.
                        try { if (_lastSelectedGameInListView != null) PopulateDetailPanel(_lastSelectedGameInListView); } catch { }
                    });
                }
            }
            catch { }
            finally { _foreignNameHealRunning = false; }
            // Possible results: 0 when another run was active, when the list was empty, or when
            // filtering failed. An exception inside the loop ends the run and skips the save step,
            // but the count reached so far is still returned.
            return renamed;
        }

        private static bool IsSteamRowWithAppId(EvmeRen.Models.GameData game)
        {
            try
            {
                if (game == null) return false;
                // A game counts as Steam if its flag is set or its platform contains "steam" in
                // any letter case. For example, Platform "Steam (Family)" qualifies.
                bool isSteam = game.IsSteamGame || (game.Platform ?? string.Empty).IndexOf("steam", StringComparison.OrdinalIgnoreCase) >= 0;
                if (!isSteam) return false;
                // The AppId must parse as an int after trimming. For example, " 570 " passes,
                // while "", "abc" and a value beyond int range fail.
                return int.TryParse((game.AppId ?? string.Empty).Trim(), out _);
            }
            catch { return false; }
        }

        // ---- Friends badge + dock wiring ----
        private EvmeRen.ViewModels.Social.FriendsBadgeViewModel _friendsBadge;
        /// <summary>
        /// The dock and the saved friend-service reference are set together in InitFriendsUi. The
        /// service reference is later used to turn sender ids into display names for toasts.
        /// </summary>
        private EvmeRen.ViewModels.Social.FriendsDockViewModel _friendsDock;
        private EvmeRen.Services.Social.IFriendService _friendServiceRef;

        /// <summary>Wires the bottom-right badge + dock and subscribes the toasts.</summary>
        internal void InitFriendsUi()
        {
            // A non-null badge means the UI is already wired, so repeated calls do not add a
            // second dock panel or duplicate event subscriptions.
            if (_friendsBadge != null) return;
            var friendService = App.Services?.GetService<EvmeRen.Services.Social.IFriendService>();
            var messaging = App.Services?.GetService<EvmeRen.Services.Social.IMessagingService>();
            // If either service is missing, the method returns before any field is assigned, so a
            // later call can still wire everything.
            if (friendService == null || messaging == null) return;
            _friendServiceRef = friendService;

            _friendsBadge = new EvmeRen.ViewModels.Social.FriendsBadgeViewModel(friendService, messaging);
            // With no container, the badge view model is still created and kept, but nothing shows
            // it.
            if (FriendsBadgeContainer != null) FriendsBadgeContainer.DataContext = _friendsBadge;

            // The dock view model is given OnDockItemActivated as its callback, so clicking a dock
            // entry routes through OpenFriendsPage.
            _friendsDock = new EvmeRen.ViewModels.Social.FriendsDockViewModel(
                friendService, messaging, OnDockItemActivated);
            if (FriendsDockHostGrid != null)
            {
                // The dock panel is created in code and added to the host grid, aligned to the
                // top. If the host grid is missing, no panel is created.
                var dockPanel = new EvmeRen.Controls.Social.FriendsDockPanel
                {
                    DataContext = _friendsDock,
                    VerticalAlignment = VerticalAlignment.Top
                };
                FriendsDockHostGrid.Children.Add(dockPanel);
            }

            // Subscribe to events that should produce a toast.
            friendService.RequestReceived += OnFriendRequestToast;
            // Both toast handlers are attached only once, because the guard at the top of this
            // method stops a second run.
            messaging.NewMessageReceived += OnNewMessageToast;
        }

        /// <summary>Navigates to the Friends & Messages page from a UI control (dock/badge click).</summary>
        internal void OpenFriendsPage(string conversationPublicId = null, string tab = null)
        {
            try
            {
                // Navigation goes through the Friends click handler with null arguments. Tab
                // selection and opening a conversation follow, each only when its argument is
                // non-empty, and each is skipped if the page content is null.
                Friends_Click(null, null);
                if (!string.IsNullOrEmpty(tab)) FriendsPageContent?.SelectTab(tab);
                if (!string.IsNullOrEmpty(conversationPublicId)) FriendsPageContent?.OpenConversation(conversationPublicId);
            }
            catch { }
        }

        private void OnDockItemActivated(EvmeRen.ViewModels.Social.FriendsDockItemViewModel item)
        {
            if (item == null) return;
            // Only the exact, case-sensitive Kind "message" opens a conversation. Every other kind
            // opens the Requests tab.
            if (item.Kind == "message")
                OpenFriendsPage(conversationPublicId: item.PublicId);
            else
                OpenFriendsPage(tab: "Requests");
        }

        private void OnFriendRequestToast(EvmeRen.Models.Social.FriendEntry e)
        {
            if (e == null)
                return;
            // The request sound plays before the toast preference is checked, so turning off
            // request toasts does not silence the sound.
            EvmeRen.Helpers.Sfx.FriendRequest();
            if (!EvmeRen.Helpers.SocialPreferences.RequestToastsEnabled)
                return;
            try
            {
                // While a game is running with the overlay enabled, the alert goes to the overlay
                // card. Otherwise it appears as a clickable toast in the launcher that opens the
                // Requests tab.
                if (IsGameRunningForOverlay())
                {
                    EvmeRen.Views.Windows.OverlayLaunchToastWindow.ShowSocialAlert(
                        e.DisplayName + " sent you a friend request",
                        "Press " + EvmeRen.Helpers.OverlayShortcutText.Format() + " to respond in the overlay");
                }
                else
                {
                    EvmeRen.Controls.AchievementToast.ShowActionableToast(
                        MainContentGrid,
                        "👋",
                        e.DisplayName,
                        "wants to be your friend",
                        "#C9A84C",
                        "FRIEND REQUEST",
                        () => OpenFriendsPage(tab: "Requests"),
                        "",
                        "EVMEREN",
                        0,
                        "Social");
                }
            }
            catch { }
        }

        private void OnNewMessageToast(EvmeRen.Models.Social.DirectMessage m)
        {
            // Muted chats are checked before the chime, so a muted sender produces neither sound
            // nor toast. The toast preference is checked only after the chime.
            if (m == null)
                return;
            // Chats the user muted produce no in-app or OS toast.
            if (EvmeRen.Helpers.Social.ConversationStateRegistry.IsMuted(m.FromPublicId))
                return;
            // Inbox chime fires regardless of the toast preference — sound is governed separately.
            EvmeRen.Helpers.Sfx.MessageNotification();
            if (!EvmeRen.Helpers.SocialPreferences.MessageToastsEnabled)
                return;
            // The display name comes from the friend list when the sender is known. Otherwise it
            // is the raw sender id, or "Friend" when the id is empty; for example, an unknown
            // sender "abc123" is shown as "abc123".
            string name = _friendServiceRef?.TryGet(m.FromPublicId ?? "")?.DisplayName ?? (string.IsNullOrEmpty(m.FromPublicId) ? "Friend" : m.FromPublicId);
            string preview = m.Content ?? "";
            string convId = m.FromPublicId ?? "";
            try
            {
                if (IsGameRunningForOverlay())
                {
                    // On the overlay path a blank message shows the shortcut hint instead of a
                    // preview, and the method returns before any launcher toast is queued.
                    EvmeRen.Views.Windows.OverlayLaunchToastWindow.ShowSocialAlert(
                        name + " sent you a message",
                        string.IsNullOrWhiteSpace(preview) ? "Press " + EvmeRen.Helpers.OverlayShortcutText.Format() + " to read in the overlay" : preview);
                    return;
                }
                // Without an application dispatcher, for example during shutdown, the message is
                // dropped without a toast.
                var dispatcher = Application.Current?.Dispatcher;
                if (dispatcher == null)
                    return;
                // The window checks are queued to the UI thread and not awaited, because reading
                // WindowState and IsVisible must happen on the thread that owns the window.
                dispatcher.InvokeAsync(() =>
                {
                    try
                    {
                        // When the launcher window is missing, minimized or hidden, the in-app
                        // toast would have nothing visible to attach to, so the message goes
                        // to the system notifier instead.
                        var win = Application.Current?.MainWindow;
                        bool overlayUnavailable = win == null
                            || win.WindowState == WindowState.Minimized
                            || !win.IsVisible;
                        if (overlayUnavailable)
                        {
                            // The system notifier receives the sender id as the conversation id,
                            // the same id the in-app toast uses to open the chat.
                            EvmeRen.Services.Core.MessageToastNotifier.ShowNewMessage(name, preview, convId);
                            return;
                        }
                        // While the Insights chat sidebar is open, the floating toast is skipped;
                        // the Friends dock badge already shows the unread.
                        if (IsSocialInsightsShowing())
                            return;
                        // The in-app toast opens that sender's conversation when clicked. It
                        // passes 10 where the friend-request toast passes 0.
                        EvmeRen.Controls.AchievementToast.ShowActionableToast(
                            MainContentGrid,
                            "✉",
                            name,
                            preview,
                            "#00C853",
                            "NEW MESSAGE",
                            () => OpenFriendsPage(conversationPublicId: convId),
                            "",
                            "EVMEREN",
                            10,
                            "Social");
                    }
                    catch { }
                });
            }
            catch { }
        }

        /// <summary>Restores the launcher and opens the conversation.</summary>
        internal void RestoreAndOpenConversation(string conversationPublicId)
        {
            // A failed restore is ignored, so the conversation still opens in the launcher.
            try { RestoreFromSystemTray(); } catch { }
            OpenFriendsPage(conversationPublicId: conversationPublicId);
        }

        /// <summary>
        /// True when a game is currently running AND the user has the in-game overlay enabled —
        /// both are required for the social-alert overlay card to actually be presented. If the
        /// overlay is off, the caller falls through to the normal in-launcher toast.
        /// </summary>
        private static bool IsGameRunningForOverlay()
        {
            try
            {
                var coordinator = EvmeRen.App.Services?.GetService<EvmeRen.Services.Data.GameSessionCoordinator>();
                // A missing coordinator is treated as zero running games, so the in-launcher toast
                // is used.
                if ((coordinator?.RunningCount ?? 0) <= 0)
                    return false;
                return EvmeRen.Services.Core.OverlayWindowController.IsOverlayGloballyEnabled();
            }
            catch { return false; }
        }

        internal bool IsLeavingFullscreen => _leavingFullscreen;
        /// <summary>
        /// The flag is set synchronously when leaving fullscreen begins.
        /// </summary>
        internal void BeginFullscreenExit() => _leavingFullscreen = true;
        internal void EndFullscreenExit()
        {
            // Clearing the flag is queued at Loaded priority, so it stays true until the
            // dispatcher has processed pending work at that priority or above. If queuing fails,
            // the flag is cleared at once.
            try { Dispatcher.BeginInvoke(new Action(() => _leavingFullscreen = false), System.Windows.Threading.DispatcherPriority.Loaded); }
            catch { _leavingFullscreen = false; }
        }

        internal void ApplyMaximizedWorkAreaBounds()
        {
            try
            {
                // The saved normal position is used when known, so the work area comes from the
                // monitor the window was on before maximizing. NaN means no position was saved,
                // and the current Left and Top are used instead.
                double left = !double.IsNaN(_savedNormalLeft) ? _savedNormalLeft : Left;
                double top = !double.IsNaN(_savedNormalTop) ? _savedNormalTop : Top;
                Rect work = GetWorkAreaForWpfPoint(left, top);
                // The limits are 8 DIPs larger than the work area. For example, a 1920×1040 work
                // area gives MaxWidth 1928 and MaxHeight 1048, which matches the 4-DIP overflow on
                // each side in RestoreMaximizedWorkAreaBounds.
                MaxHeight = work.Height + 8;
                MaxWidth = work.Width + 8;
            }
            catch { }
        }

        internal void EnterFullscreenMonitorBounds()
        {
            try
            {
                // The size limits are removed first. Otherwise the work-area limits from
                // ApplyMaximizedWorkAreaBounds would hold the window below full monitor size.
                MaxWidth = double.PositiveInfinity;
                MaxHeight = double.PositiveInfinity;
                var hwnd = new WindowInteropHelper(this).Handle;
                if (hwnd == IntPtr.Zero) return;
                if (!TryGetMonitorRects(hwnd, out var mon, out _)) return;
                int width = mon.Right - mon.Left;
                int height = mon.Bottom - mon.Top;
                if (width <= 0 || height <= 0) return;
                // The topmost state and the taskbar fullscreen mark are applied before the move.
                // The move uses the monitor rectangle in physical pixels, so a 2560×1440 monitor
                // at 0,0 gives a window of exactly 2560×1440.
                SetFullscreenZOrder(true);
                const uint SWP_FRAMECHANGED = 0x0020;
                SetWindowPos(hwnd, HWND_TOPMOST, mon.Left, mon.Top, width, height,
                    SWP_FRAMECHANGED | SWP_NOACTIVATE);
                // A single check 400 ms later re-applies these bounds if something has moved the
                // window or cleared its topmost style.
                ScheduleFullscreenSettleCheck();
            }
            catch { }
        }

        private void SetWindowRectDips(double leftDip, double topDip, double widthDip, double heightDip)
        {
            try
            {
                // A NaN or non-positive input is ignored, which leaves the window unchanged.
                if (double.IsNaN(leftDip) || double.IsNaN(topDip) || double.IsNaN(widthDip) || double.IsNaN(heightDip)) return;
                if (widthDip <= 0 || heightDip <= 0) return;
                var hwnd = new WindowInteropHelper(this).Handle;
                // Without a native handle, the values are written to the WPF properties, which are
                // already in DIPs.
                if (hwnd == IntPtr.Zero)
                {
                    Width = widthDip;
                    Height = heightDip;
                    Left = leftDip;
                    Top = topDip;
                    return;
                }
                // DIPs are converted to device pixels. At a scale of 1.5, a rectangle of 100,50
                // with size 1280×720 becomes 150,75 with size 1920×1080.
                GetDeviceScale(out double scaleX, out double scaleY);
                int left = (int)Math.Round(leftDip * scaleX);
                int top = (int)Math.Round(topDip * scaleY);
                int width = (int)Math.Round(widthDip * scaleX);
                int height = (int)Math.Round(heightDip * scaleY);
                if (width <= 0 || height <= 0) return;
                // If every edge is already within one pixel of the target, no call is made. If
                // GetWindowRect fails, the move runs anyway.
                if (GetWindowRect(hwnd, out var current)
                    && Math.Abs(current.Left - left) <= 1
                    && Math.Abs(current.Top - top) <= 1
                    && Math.Abs((current.Right - current.Left) - width) <= 1
                    && Math.Abs((current.Bottom - current.Top) - height) <= 1)
                {
                    return;
                }
                // SWP_NOZORDER keeps the current stacking, so a topmost window is not demoted
                // here, and SWP_NOACTIVATE avoids taking focus.
                SetWindowPos(hwnd, IntPtr.Zero, left, top, width, height, SWP_NOZORDER | SWP_NOACTIVATE);
            }
            catch { }
        }

        internal void PrepareFullscreenRestoreBounds()
        {
            try
            {
                MaxWidth = double.PositiveInfinity;
                MaxHeight = double.PositiveInfinity;
                // Only a maximized window gets new restore values. The size limits are cleared
                // whatever the state.
                if (WindowState != WindowState.Maximized) return;
                var hwnd = new WindowInteropHelper(this).Handle;
                if (hwnd == IntPtr.Zero) return;
                if (!TryGetMonitorRects(hwnd, out var mon, out _)) return;
                GetDeviceScale(out double dpiX, out double dpiY);
                if (dpiX <= 0 || dpiY <= 0) return;
                // The monitor's pixel rectangle is converted to DIPs. For example, a 2560×1440
                // monitor at 0,0 with a scale of 1.25 gives Width 2048, Height 1152, Left 0 and
                // Top 0.
                Width = (mon.Right - mon.Left) / dpiX;
                Height = (mon.Bottom - mon.Top) / dpiY;
                Left = mon.Left / dpiX;
                Top = mon.Top / dpiY;
            }
            catch { }
        }

        internal void RestoreMaximizedWorkAreaBounds()
        {
            try
            {
                // The settle timer is stopped first, so its pending tick cannot push the window
                // back to topmost full-monitor bounds.
                StopFullscreenSettleCheck();
                ApplyMaximizedWorkAreaBounds();
                var hwnd = new WindowInteropHelper(this).Handle;
                if (hwnd == IntPtr.Zero) return;
                if (!TryGetMonitorRects(hwnd, out var mon, out var work)) return;
                GetDeviceScale(out double scaleX, out double scaleY);
                // The overflow is 4 DIPs converted to pixels. At scale 1.0 and a 1920×1040 work
                // area at 0,0, the window goes to -4,-4 with size 1928×1048. At scale 1.5 the
                // overflow is 6 pixels on each side.
                int overflowX = (int)Math.Round(4 * scaleX);
                int overflowY = (int)Math.Round(4 * scaleY);
                int width = (work.Right - work.Left) + (overflowX * 2);
                int height = (work.Bottom - work.Top) + (overflowY * 2);
                if (width <= 0 || height <= 0) return;
                const uint SWP_FRAMECHANGED = 0x0020;
                // HWND_NOTOPMOST takes the window out of the topmost band that fullscreen put it
                // in.
                SetWindowPos(hwnd, HWND_NOTOPMOST,
                    work.Left - overflowX, work.Top - overflowY, width, height,
                    SWP_FRAMECHANGED | SWP_NOACTIVATE);
            }
            catch { }
        }

        internal void RestoreNormalWindowedBounds()
        {
            try
            {
                StopFullscreenSettleCheck();
                MaxWidth = double.PositiveInfinity;
                MaxHeight = double.PositiveInfinity;
                // All four saved values must be real numbers, with positive size. Otherwise the
                // size limits are cleared but the window stays where it is.
                if (double.IsNaN(_savedNormalLeft) || double.IsNaN(_savedNormalTop)
                    || double.IsNaN(_savedNormalWidth) || double.IsNaN(_savedNormalHeight)
                    || _savedNormalWidth <= 0 || _savedNormalHeight <= 0)
                {
                    return;
                }
                SetWindowRectDips(_savedNormalLeft, _savedNormalTop, _savedNormalWidth, _savedNormalHeight);
            }
            catch { }
        }

        internal void SetFullscreenZOrder(bool fullscreen)
        {
            try
            {
                // Leaving the topmost state also cancels any pending settle check.
                if (!fullscreen)
                    StopFullscreenSettleCheck();
                // Topmost is written only when it differs, which avoids a redundant property
                // change.
                if (Topmost != fullscreen)
                    Topmost = fullscreen;
                var hwnd = new WindowInteropHelper(this).Handle;
                if (hwnd != IntPtr.Zero)
                {
                    IntPtr insertAfter = fullscreen ? HWND_TOPMOST : HWND_NOTOPMOST;
                    // SWP_NOMOVE and SWP_NOSIZE mean that only the window's Z-order band changes.
                    SetWindowPos(hwnd, insertAfter, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);
                }
                MarkShellFullscreen(fullscreen);
            }
            catch { }
        }

        internal void UpdateFullscreenZOrderForFocus()
        {
            try
            {
                if (!_isFullScreen)
                {
                    // Outside fullscreen, a leftover topmost state is dropped, and nothing else
                    // happens.
                    if (Topmost)
                        SetFullscreenZOrder(false);
                    return;
                }

                // In fullscreen the window stays topmost only while one of this application's
                // windows is active. Switching to another program removes the topmost state, so
                // that program can cover the launcher.
                bool anyAppActive = false;
                var app = Application.Current;
                if (app != null)
                {
                    foreach (Window window in app.Windows)
                    {
                        if (window != null && window.IsActive)
                        {
                            anyAppActive = true;
                            break;
                        }
                    }
                }

                SetFullscreenZOrder(anyAppActive);
            }
            catch { }
        }

        private void ScheduleFullscreenSettleCheck()
        {
            try
            {
                // Any earlier timer is stopped before a new one is created, so at most one running
                // timer is referenced by the field.
                _fullscreenSettleTimer?.Stop();
                _fullscreenSettleTimer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(400)
                };
                _fullscreenSettleTimer.Tick += OnFullscreenSettleTick;
                _fullscreenSettleTimer.Start();
            }
            catch { }
        }

        private void OnFullscreenSettleTick(object sender, EventArgs e)
        {
            try
            {
                // The timer is stopped on the first tick, so each scheduled check runs once.
                StopFullscreenSettleCheck();
                if (!_isFullScreen) return;
                var hwnd = new WindowInteropHelper(this).Handle;
                if (hwnd == IntPtr.Zero) return;
                if (!TryGetMonitorRects(hwnd, out var mon, out _)) return;
                int width = mon.Right - mon.Left;
                int height = mon.Bottom - mon.Top;
                if (width <= 0 || height <= 0) return;

                // The window rectangle and the extended style are both read, because either a
                // moved window or a lost WS_EX_TOPMOST bit causes a correction.
                GetWindowRect(hwnd, out var win);
                const long WS_EX_TOPMOST = 0x00000008L;
                var exStyle = GetWindowLongPtr(hwnd, GWL_EXSTYLE).ToInt64();
                // Any edge that differs from the monitor rectangle counts as outside. For example,
                // a window at 0,0 to 2560,1400 on a 2560×1440 monitor triggers a correction.
                bool outside = win.Left != mon.Left || win.Top != mon.Top
                    || win.Right != mon.Right || win.Bottom != mon.Bottom;
                bool missingTopmostFlag = (exStyle & WS_EX_TOPMOST) == 0L;

                if (outside || missingTopmostFlag)
                {
                    // Topmost is set on the WPF side as well, so the property agrees with the
                    // native style set by SetWindowPos.
                    if (!Topmost) Topmost = true;
                    const uint SWP_FRAMECHANGED = 0x0020;
                    SetWindowPos(hwnd, HWND_TOPMOST, mon.Left, mon.Top, width, height,
                        SWP_FRAMECHANGED | SWP_NOACTIVATE);
                }
            }
            catch { }
        }

        private void StopFullscreenSettleCheck()
        {
            try
            {
                // The handler is detached and the field cleared, so a later
                // ScheduleFullscreenSettleCheck starts from a fresh timer.
                if (_fullscreenSettleTimer == null) return;
                _fullscreenSettleTimer.Stop();
                _fullscreenSettleTimer.Tick -= OnFullscreenSettleTick;
                _fullscreenSettleTimer = null;
            }
            catch { }
        }

        private void MarkShellFullscreen(bool fullscreen)
        {
            object taskbarObj = null;
            try
            {
                var hwnd = new WindowInteropHelper(this).Handle;
                if (hwnd == IntPtr.Zero) return;
                // A new taskbar COM object is created on each call. HrInit is called before
                // MarkFullscreenWindow, as the ITaskbarList interface requires.
                Type classType = Type.GetTypeFromCLSID(CLSID_TaskbarList);
                if (classType == null) return;
                taskbarObj = Activator.CreateInstance(classType);
                if (!(taskbarObj is ITaskbarList2 taskbar)) return;
                taskbar.HrInit();
                taskbar.MarkFullscreenWindow(hwnd, fullscreen);
            }
            catch { }
            finally
            {
                // The COM object is released in finally, so it is released even after an early
                // return or a failed call once it exists.
                try { if (taskbarObj != null) Marshal.ReleaseComObject(taskbarObj); } catch { }
            }
        }

        private static bool TryGetMonitorRects(IntPtr hwnd, out NATIVERECT monitor, out NATIVERECT work)
        {
            monitor = default;
            work = default;
            try
            {
                // MONITOR_DEFAULTTONEAREST returns the closest monitor even when the window is off
                // screen.
                IntPtr monitorHandle = MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST);
                if (monitorHandle == IntPtr.Zero) return false;
                // cbSize must be set before GetMonitorInfo. rcMonitor is the full monitor, rcWork
                // leaves out the taskbar area, and both are in physical pixels.
                var mi = new NATIVEMONITORINFO { cbSize = (uint)Marshal.SizeOf(typeof(NATIVEMONITORINFO)) };
                if (!GetMonitorInfo(monitorHandle, ref mi)) return false;
                monitor = mi.rcMonitor;
                work = mi.rcWork;
                return true;
            }
            catch
            {
                // On failure both outputs keep their default zero rectangles, and callers return
                // without using them.
                return false;
            }
        }

        private void GetDeviceScale(out double dpiX, out double dpiY)
        {
            // The outputs are scale factors, not dots per inch: 144 DPI gives 1.5. They stay at
            // 1.0 when the window has no presentation source or when the transform reports a
            // non-positive value.
            dpiX = 1.0;
            dpiY = 1.0;
            try
            {
                var source = PresentationSource.FromVisual(this);
                double scaleX = source?.CompositionTarget?.TransformToDevice.M11 ?? 1.0;
                double scaleY = source?.CompositionTarget?.TransformToDevice.M22 ?? 1.0;
                if (scaleX > 0) dpiX = scaleX;
                if (scaleY > 0) dpiY = scaleY;
            }
            catch { }
        }

        /// <summary>Game-in-app fullscreen on the launcher window (overlay fallback).</summary>
        internal bool IsAppFullscreen => _isFullScreen;

        internal void SetAppFullscreen(bool on)
        {
            try
            {
                // A request for the state the window is already in does nothing, so the request
                // cannot flip fullscreen back.
                if (_isFullScreen == on) return;
                // The last-toggle tick is zeroed before ToggleFullscreen is called.
                _lastFullscreenToggleTick = 0;
                ToggleFullscreen();
            }
            catch { }
        }

        private void EnsureGameCloseWiring()
        {
            // The cheap read skips everything once the hooks are in place. The flag is set only
            // after both services are found, so missing services leave wiring possible on a later
            // call.
            if (Volatile.Read(ref _gameCloseHooked) == 1) return;
            try
            {
                var closer = App.Services?.GetService<EvmeRen.Services.Platform.GameCloseService>();
                var playtime = App.Services?.GetService<EvmeRen.Services.Data.GameSessionCoordinator>();
                if (closer == null || playtime == null) return;
                // Interlocked.Exchange lets only one of two racing callers subscribe, so no
                // handler is attached twice.
                if (Interlocked.Exchange(ref _gameCloseHooked, 1) == 1) return;

                closer.Progress += OnGameCloseProgress;
                closer.Completed += OnGameCloseCompleted;
                // Session start and session end share one handler, because either can change
                // whether the shown game is running.
                playtime.SessionStarted += OnGameCloseSessionChanged;
                playtime.SessionEnded += OnGameCloseSessionChanged;
            }
            catch { }
        }

        /// <summary>Any session start/end may add or remove cached running games; if the detail
        /// panel is showing a game, its Play/Stop label has to follow along.</summary>
        private void OnGameCloseSessionChanged(EvmeRen.Models.Playtime.GamePlaySession _)
        {
            // Each of these handlers runs inline on the UI thread and otherwise queues its work
            // with BeginInvoke, because events can arrive from other threads.
            if (Dispatcher.CheckAccess()) RefreshShownGameActionButton();
            else Dispatcher.BeginInvoke(new Action(RefreshShownGameActionButton));
        }

        private void OnGameCloseProgress(EvmeRen.Models.Platform.GameCloseProgress progress)
        {
            // Null progress is dropped before any marshaling to the UI thread.
            if (progress == null) return;
            if (Dispatcher.CheckAccess()) ApplyGameCloseProgress(progress);
            else Dispatcher.BeginInvoke(new Action(() => ApplyGameCloseProgress(progress)));
        }

        private void OnGameCloseCompleted(string gameId, EvmeRen.Models.Platform.GameCloseOutcome outcome, string displayName)
        {
            // The game id, outcome and name are captured in the closure, so the queued call works
            // on the values from the event.
            if (Dispatcher.CheckAccess()) ApplyGameCloseCompleted(gameId, outcome, displayName);
            else Dispatcher.BeginInvoke(new Action(() => ApplyGameCloseCompleted(gameId, outcome, displayName)));
        }

        /// <summary>Re-render the detail panel's action label/state when the shown game stops or
        /// starts, so the Play/Stop button reflects reality without needing a reselect.</summary>
        private void RefreshShownGameActionButton()
        {
            try
            {
                // With no game shown in the detail panel there is no label to update, so nothing
                // happens.
                var shown = _lastDetailPanelGame;
                if (shown != null) RefreshDetailGameActionLabel(shown);
            }
            catch { }
        }
    }
}
