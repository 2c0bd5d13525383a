/*
 * Keyboard shortcuts, command dispatch, the overlay cards and the lazy page hosts for the main
 * window all route through this code. Command ids map to actions in one case-insensitive table.
 * RebuildInputBindings turns that table into key bindings using the gestures in KeybindingStore
 * and the power-user gate state, and rebuilds whenever either of them raises Changed.
 * RunCommandById runs an action from the same table directly. Each overlay is created and mounted
 * on first property access and then cached. StartOverlayWarmUp touches those properties one per
 * timer tick while the user is idle, so later opens find them ready.
 */
using EvmeRen.Commands;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Social;
using EvmeRen.Models;
using EvmeRen.Models.Profile;
using EvmeRen.Services;
using EvmeRen.Services.Career;
using EvmeRen.Services.Core;
using EvmeRen.Services.Economy;
using EvmeRen.Services.Profile;
using EvmeRen.Services.Social;
using EvmeRen.ViewModels;
using EvmeRen.Views;
using EvmeRen.Views.Pages;
using EvmeRen.Views.Retro;
using Microsoft.Toolkit.Uwp.Notifications;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;

namespace EvmeRen
{
    /// <summary>
    /// Main window for the EvmeRen application.
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Finds the game a library context-menu item was opened for. It expects the clicked item
        /// to sit one level down inside a parent MenuItem, which itself sits in a ContextMenu. The
        /// game is the DataContext of the ContextMenu's PlacementTarget. Any other shape gives
        /// null, including an item placed directly in the ContextMenu.
        /// </summary>
        private EvmeRen.Models.GameData? GetGameFromContextMenu(object sender)
        {
            if (sender is System.Windows.Controls.MenuItem mi)
            {
                // Walks item → parent item → ContextMenu → placement target, and returns null at
                // the first link that doesn't match.
                return (mi.Parent as System.Windows.Controls.MenuItem)?.Parent
                    is System.Windows.Controls.ContextMenu cm && cm.PlacementTarget is FrameworkElement fe
                    ? fe.DataContext as EvmeRen.Models.GameData
                    : null;
            }
            return null;
        }

        // Async void event handler: failures are caught and logged so they
        // don't escape to the dispatcher.
        private async void JournalCtx_NewEntry_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Gates run cheapest first, and the fee is charged only after every earlier gate
                // passes. A refused unlock or a full content limit therefore costs nothing.
                var game = GetGameFromContextMenu(sender); if (game == null) return;
                if (!await JournalAccessGate.EnsureUnlockedAsync()) return;
                var journalSvcCap = App.Services.GetService<EvmeRen.Services.Career.JournalService>();
                // The limit check uses the current entry count from a fresh load. If the service
                // can't be resolved, the check is skipped rather than blocking.
                if (journalSvcCap != null && !EvmeRen.Helpers.ProContentLimitGate.EnsureCanAdd((await journalSvcCap.LoadAsync()).Entries.Count)) return;
                if (!await EvmeRen.Services.Economy.ActionFeeService.TryChargeAsync(
                        EvmeRen.Services.Economy.ActionFeeService.CreateJournalEntry,
                        "create_journal_entry",
                        "New journal entry for " + game.Name))
                    return;
                // Navigates to the journal before the entry exists. EnsureJournalPageLoaded then
                // guarantees JournalPageContent is built, so the new entry can be opened in it.
                Journal_Click(sender, e);
                EnsureJournalPageLoaded();
                var journalService = App.Services.GetService<EvmeRen.Services.Career.JournalService>();
                if (journalService != null && JournalPageContent != null)
                {
                    // A game with no cover path is passed an empty string rather than null.
                    var entry = await journalService.AddEntryAsync(game.Name, game.CoverImagePath ?? "");
                    await JournalPageContent.OpenNewEntryFromLibraryAsync(entry);
                }
            }
            catch (Exception ex)
            {
                EvmeRen.Helpers.CrashLogger.Breadcrumb(
                    $"JournalCtx_NewEntry_Click (suppressed): {ex.Message}");
            }
        }

        /// <summary>
        /// Same flow as a new journal entry, except the sticky-note service is required up front.
        /// Its note count is also what the Pro content limit is checked against.
        /// </summary>
        private async void JournalCtx_NewSticky_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var game = GetGameFromContextMenu(sender); if (game == null) return;
                var stickyService = App.Services.GetService<EvmeRen.Services.Social.StickyNoteService>(); if (stickyService == null) return;
                if (!await JournalAccessGate.EnsureUnlockedAsync()) return;
                if (!EvmeRen.Helpers.ProContentLimitGate.EnsureCanAdd((await stickyService.LoadAsync()).Notes.Count)) return;
                if (!await EvmeRen.Services.Economy.ActionFeeService.TryChargeAsync(
                        EvmeRen.Services.Economy.ActionFeeService.CreateStickyNote,
                        "sticky_create",
                        "Created sticky note for " + game.Name))
                    return;
                Journal_Click(sender, e);
                EnsureJournalPageLoaded();
                // The note is created even if JournalPageContent turns out to be null. Only the
                // step that opens it in the editor is skipped.
                var note = await stickyService.AddNoteAsync(game.Name);
                if (JournalPageContent != null)
                {
                    await JournalPageContent.OpenNewStickyFromLibraryAsync(note);
                }
            }
            catch (Exception ex)
            {
                EvmeRen.Helpers.CrashLogger.Breadcrumb(
                    $"JournalCtx_NewSticky_Click (suppressed): {ex.Message}");
            }
        }

        /// <summary>
        /// Links each command id from CommandRegistry to the action it runs. The comparer ignores
        /// case, so "Nav.Home" and "nav.home" resolve to the same handler. Navigation handlers are
        /// called with null sender and args, so they must not depend on either. Ids in the registry
        /// with no entry here get no key binding and can't be run by id.
        /// </summary>
        private System.Collections.Generic.Dictionary<string, System.Action> BuildCommandHandlerMap()
            => new System.Collections.Generic.Dictionary<string, System.Action>(System.StringComparer.OrdinalIgnoreCase)
            {
                ["nav.home"] = () => Home_Click(null, null),
                ["nav.pcgames"] = () => Installed_Click(null, null),
                ["nav.retro"] = () => Retro_Click(null, null),
                ["nav.career"] = () => Career_Click(null, null),
                ["nav.rankings"] = () => Rankings_Click(null, null),
                ["nav.store"] = () => Store_Click(null, null),
                ["nav.backlog"] = () => Backlog_Click(null, null),
                ["nav.completed"] = () => Completed_Click(null, null),
                ["nav.history"] = () => History_Click(null, null),
                ["nav.journal"] = () => Journal_Click(null, null),
                ["nav.friends"] = () => Friends_Click(null, null),
                ["nav.spotlight"] = () => Spotlight_Click(null, null),
                ["nav.pulse"] = () => Pulse_Click(null, null),
                ["nav.speedrun"] = () => Speedrun_Click(null, null),
                ["nav.settings"] = () => Settings_Click(null, null),
                ["window.fullscreen"] = ToggleFullscreen,
                ["window.help"] = OpenHelpWindow,
                ["window.palette"] = OpenCommandPalette,
                ["window.cheatsheet"] = OpenShortcutCheatsheet,
                ["search.focus"] = FocusActivePageSearch,
                ["bulk.toggle"] = ToggleBulkOnActivePage
            };

        /// <summary>
        /// Safe to call more than once. The flag keeps the event subscriptions from being added
        /// twice, which would otherwise rebuild the bindings twice per change.
        /// </summary>
        internal void InitializeKeybindings()
        {
            if (_keybindingsWired) return;
            _keybindingsWired = true;
            RebuildInputBindings();
            // Both gesture edits and power-user state changes feed the same rebuild, because
            // either one can change which bindings should exist.
            EvmeRen.Helpers.KeybindingStore.Changed += OnKeybindingDependencyChanged;
            var gate = App.Services?.GetService<EvmeRen.Services.Economy.PowerUserGate>();
            if (gate != null)
            {
                gate.Changed += OnKeybindingDependencyChanged;
                gate.UnlockHintRequested += OnPowerUserUnlockHintRequested;
            }
        }

        /// <summary>
        /// Replaces every binding this method added earlier, and only those. Bindings declared
        /// elsewhere on the window are left alone, because removal walks _dynamicKeyBindings rather
        /// than clearing InputBindings.
        /// </summary>
        internal void RebuildInputBindings()
        {
            _commandHandlers ??= BuildCommandHandlerMap();
            foreach (var old in _dynamicKeyBindings)
                InputBindings.Remove(old);
            _dynamicKeyBindings.Clear();
            var gate = App.Services?.GetService<EvmeRen.Services.Economy.PowerUserGate>();
            // With no gate service, both flags are false. A power-user command then gets the hint
            // binding, not its real action.
            bool unlocked = gate?.IsUnlocked ?? false;
            bool active = gate?.IsActive ?? false;
            foreach (var d in EvmeRen.Services.Core.CommandRegistry.All)
            {
                // Commands with no handler in the map are skipped, and so are commands whose
                // stored gesture has Key.None, which is how an unbound shortcut is represented.
                if (!_commandHandlers.TryGetValue(d.Id, out var handler)) continue;
                var (mods, key) = EvmeRen.Helpers.KeybindingStore.GetGesture(d.Id);
                if (key == System.Windows.Input.Key.None) continue;
                System.Windows.Input.ICommand cmd;
                // Three cases. A command that doesn't need power-user access, or a user whose
                // power-user mode is active, gets the real action. Unlocked but inactive gets no
                // binding at all, so the key falls through to anything else listening. Locked gets
                // a binding that only asks the gate to show its unlock hint.
                if (!d.RequiresPowerUser || active)
                {
                    cmd = new EvmeRen.Commands.RelayCommand(handler);
                }
                else if (unlocked)
                {
                    continue;
                }
                else
                {
                    // Resolves the gate again when the key is pressed instead of capturing it, so
                    // the binding holds no reference to a gate instance.
                    cmd = new EvmeRen.Commands.RelayCommand(() => (App.Services?.GetService<EvmeRen.Services.Economy.PowerUserGate>())?.ShowUnlockHintOnce());
                }
                var gesture = new System.Windows.Input.KeyGesture(key, mods);
                var binding = new System.Windows.Input.KeyBinding(cmd, gesture);
                InputBindings.Add(binding);
                _dynamicKeyBindings.Add(binding);
            }
            // Runs after every rebuild, so the displayed fullscreen shortcut follows gesture
            // edits.
            RefreshFullscreenHotkeyText();
        }

        private void RefreshFullscreenHotkeyText()
        {
            try
            {
                var app = System.Windows.Application.Current;
                // Stored as an application-level resource under "FullscreenHotkeyText", so
                // anything reading that key gets the current gesture text.
                if (app != null) app.Resources["FullscreenHotkeyText"] = FullscreenGestureText();
            }
            catch { }
        }

        /// <summary>
        /// Change events may arrive off the UI thread, and InputBindings may only be touched on the
        /// dispatcher thread. Off-thread calls are queued with BeginInvoke and don't wait for the
        /// rebuild.
        /// </summary>
        private void OnKeybindingDependencyChanged()
        {
            if (Dispatcher.CheckAccess()) RebuildInputBindings();
            else Dispatcher.BeginInvoke(new System.Action(RebuildInputBindings));
        }

        private void OnPowerUserUnlockHintRequested()
        {
            if (Dispatcher.CheckAccess()) ShowPowerUserUnlockHint();
            else Dispatcher.BeginInvoke(new System.Action(ShowPowerUserUnlockHint));
        }

        /// <summary>
        /// The unlock hint is shown as the paywall overlay for the power-user keybinding feature.
        /// </summary>
        private void ShowPowerUserUnlockHint()
        {
            try
            {
                ShowPaywallOverlay(
                    featureId: "poweruser_kb_control_unlocked",
                    title: Tr("PowerUser_Unlock_Title"),
                    description: Tr("PowerUser_Unlock_Desc"),
                    previewImagePath: "img/Demo_Feature_PowerUserKB.jpg");
            }
            catch { }
        }

        /// <summary>
        /// Does nothing while onboarding holds its lock. That check has its own try, so a failure
        /// while checking the lock lets the palette open anyway. The palette receives the current
        /// game list, a callback that launches a game, and a callback that runs a command id
        /// through RunCommandById.
        /// </summary>
        internal void OpenCommandPalette()
        {
            try
            {
                if (App.Services?.GetService<EvmeRen.Services.Core.OnboardingLockService>()?.IsLocked ?? false) return;
            }
            catch { }
            try
            {
                // If there is no view model, the palette gets an empty sequence rather than null.
                var games = ViewModel?.Games ?? System.Linq.Enumerable.Empty<EvmeRen.Models.GameData>();
                EvmeRen.Views.Windows.CommandPaletteWindow.ToggleInstance(
                    games,
                    g => LaunchGameNow(g),
                    id => RunCommandById(id));
            }
            catch { }
        }

        /// <summary>
        /// Uses the same onboarding-lock rule as the command palette. Reading
        /// ShortcutCheatsheetHost creates and mounts the overlay if it doesn't exist yet.
        /// </summary>
        internal void OpenShortcutCheatsheet()
        {
            try
            {
                if (App.Services?.GetService<EvmeRen.Services.Core.OnboardingLockService>()?.IsLocked ?? false) return;
            }
            catch { }
            try { ShortcutCheatsheetHost?.Toggle(); } catch { }
        }

        /// <summary>
        /// Null, empty and unknown ids are ignored silently. The map is built lazily here too,
        /// because this can run before RebuildInputBindings ever has.
        /// </summary>
        internal void RunCommandById(string id)
        {
            if (string.IsNullOrEmpty(id)) return;
            _commandHandlers ??= BuildCommandHandlerMap();
            if (_commandHandlers.TryGetValue(id, out var handler)) handler();
        }

        /// <summary>
        /// Each page with a search field is listed by name. The Friends page uses a differently
        /// named box, and Backlog chooses among its three boxes by visibility. Any other page does
        /// nothing.
        /// </summary>
        internal void FocusActivePageSearch()
        {
            try
            {
                System.Windows.Controls.TextBox? box = ViewModel?.ActivePage switch
                {
                    "Completed" => FindSearchBoxIn(GetActivePageContainer(), "SearchBox"),
                    "Retro" => FindSearchBoxIn(GetActivePageContainer(), "SearchBox"),
                    "Store" => FindSearchBoxIn(GetActivePageContainer(), "SearchBox"),
                    "Friends" => FindSearchBoxIn(GetActivePageContainer(), "AddFriendSearchBox"),
                    "Speedrun" => FindSearchBoxIn(GetActivePageContainer(), "SearchBox"),
                    "Backlog" => CurrentBacklogSearchBox(),
                    _ => null
                };
                if (box != null)
                {
                    // Sets both logical and keyboard focus, then selects the existing text so the
                    // next keystroke replaces it.
                    box.Focus();
                    System.Windows.Input.Keyboard.Focus(box);
                    box.SelectAll();
                }
            }
            catch { }
        }

        /// <summary>
        /// Checks the board, multiplayer and single-player boxes in that order and returns the
        /// first visible one. If none is visible, it returns null.
        /// </summary>
        private System.Windows.Controls.TextBox? CurrentBacklogSearchBox()
        {
            if (BacklogBoardSearchBox != null && BacklogBoardSearchBox.IsVisible) return BacklogBoardSearchBox;
            if (MultiPlayerBacklogSearchBox != null && MultiPlayerBacklogSearchBox.IsVisible) return MultiPlayerBacklogSearchBox;
            if (SinglePlayerBacklogSearchBox != null && SinglePlayerBacklogSearchBox.IsVisible) return SinglePlayerBacklogSearchBox;
            return null;
        }

        internal void ToggleBulkOnActivePage()
        {
            try
            {
                switch (ViewModel?.ActivePage)
                {
                    case "Backlog":
                        // The backlog's bulk mode is kept on the shell's view model, not on a page
                        // control. Entering it also moves focus to the visible backlog list.
                        if (ViewModel.IsBacklogBulkMode) ExitBulkMode(); else { EnterBulkMode(); FocusVisibleBacklogList(); }
                        break;
                    case "History":
                        // The other pages own their bulk mode. The page control is found in the
                        // active container's visual tree, and if none is found nothing happens.
                        FindVisualChild<EvmeRen.Views.HistoryPageView>(GetActivePageContainer())?.ToggleBulkMode();
                        break;
                    case "Completed":
                        FindVisualChild<EvmeRen.Views.Pages.CompletedPage>(GetActivePageContainer())?.ToggleBulkMode();
                        break;
                    case "Retro":
                        FindVisualChild<EvmeRen.Views.Retro.RetroPage>(GetActivePageContainer())?.ToggleBulkMode();
                        break;
                }
            }
            catch { }
        }

        /// <summary>
        /// Depth-first, pre-order search that returns the first element of type T. The root itself
        /// counts, and children are visited in visual order. It recurses once per nesting level, so
        /// cost grows with tree size.
        /// </summary>
        private static T? FindVisualChild<T>(System.Windows.DependencyObject? root) where T : System.Windows.DependencyObject
        {
            if (root == null) return null;
            if (root is T match) return match;
            int n = System.Windows.Media.VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < n; i++)
            {
                var c = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
                var f = FindVisualChild<T>(c);
                if (f != null) return f;
            }
            return null;
        }

        /// <summary>
        /// Same walk as FindVisualChild, but it matches a TextBox by its exact, case-sensitive
        /// Name. When several match, the first found in visual order wins.
        /// </summary>
        private static System.Windows.Controls.TextBox? FindSearchBoxIn(System.Windows.DependencyObject? root, string name)
        {
            if (root == null) return null;
            if (root is System.Windows.Controls.TextBox tb && tb.Name == name) return tb;
            int n = System.Windows.Media.VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < n; i++)
            {
                var child = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
                var found = FindSearchBoxIn(child, name);
                if (found != null) return found;
            }
            return null;
        }

        // Launcher-missing install gate.
        public void ShowLauncherRequired(string launcherName, string downloadUrl, string gameName, string platform)
        {
            // Callers on worker threads are sent to the UI thread with a blocking Invoke. The call
            // re-enters this method and takes the direct path. Exceptions from the marshalled call
            // are swallowed.
            if (!Dispatcher.CheckAccess())
            {
                try { Dispatcher.Invoke(() => ShowLauncherRequired(launcherName, downloadUrl, gameName, platform)); }
                catch { }
                return;
            }
            try { LauncherRequiredCard?.Show(launcherName, downloadUrl, gameName, platform); }
            catch (Exception ex)
            {
                EvmeRen.Helpers.CrashLogger.Breadcrumb($"ShowLauncherRequired (suppressed): {ex.Message}");
            }
        }

        /// <summary>
        /// Each overlay property creates its card on first read, mounts it at its z-index, and
        /// caches it in its field. Later reads return the same instance. MountOverlay returns the
        /// card even if mounting threw, so the card is cached either way.
        /// </summary>
        internal EvmeRen.Controls.Social.ShareOverlay ShareDialogOverlay => _shareDialogOverlay ??= MountOverlay(CreateShareOverlay(), ZShareDialog);
        internal EvmeRen.Controls.AchievementDetailOverlay AchievementDetailOverlay => _achievementDetailOverlay ??= MountOverlay(new EvmeRen.Controls.AchievementDetailOverlay(), ZAchievementDetail);
        internal EvmeRen.Controls.MessageDetailOverlay MessageDetailOverlay => _messageDetailOverlay ??= MountOverlay(WireMessageDetailOverlay(new EvmeRen.Controls.MessageDetailOverlay()), ZMessageDetail);
        internal EvmeRen.Controls.InviteFriendOverlay InviteFriendOverlay => _inviteFriendOverlay ??= MountOverlay(new EvmeRen.Controls.InviteFriendOverlay(), ZInviteFriend);
        internal EvmeRen.Controls.Social.TapbackBar TapbackBar => _tapbackBar ??= MountOverlay(new EvmeRen.Controls.Social.TapbackBar(), ZTapbackBar);
        internal EvmeRen.Controls.Social.EmojiPicker EmojiPicker => _emojiPicker ??= MountOverlay(new EvmeRen.Controls.Social.EmojiPicker(), ZEmojiPicker);
        internal EvmeRen.Controls.WelcomeOverlay WelcomeOverlay => _welcomeOverlay ??= MountOverlay(new EvmeRen.Controls.WelcomeOverlay(), ZWelcome);
        /// <summary>
        /// FeatureSpotlightOverlay and PlayToAddOverlay share one z-index value, and the next three
        /// overlays share another. Their relative stacking is therefore decided by OverlayHost, not
        /// by these numbers.
        /// </summary>
        internal EvmeRen.Controls.FeatureSpotlightOverlay FeatureSpotlightOverlay => _featureSpotlightOverlay ??= MountOverlay(new EvmeRen.Controls.FeatureSpotlightOverlay(), 99004);
        internal EvmeRen.Controls.PlayToAddOverlay PlayToAddOverlay => _playToAddOverlay ??= MountOverlay(new EvmeRen.Controls.PlayToAddOverlay(), 99004);
        internal EvmeRen.Controls.NotAGameReportOverlay NotAGameReportOverlay => _notAGameReportOverlay ??= MountOverlay(new EvmeRen.Controls.NotAGameReportOverlay(), 99005);
        internal EvmeRen.Controls.LevelUpOverlay LevelUpOverlay => _levelUpOverlay ??= MountOverlay(new EvmeRen.Controls.LevelUpOverlay(), 99005);
        internal EvmeRen.Controls.PrestigeUpOverlay PrestigeUpOverlay => _prestigeUpOverlay ??= MountOverlay(new EvmeRen.Controls.PrestigeUpOverlay(), 99005);
        internal EvmeRen.Controls.GameCompletedOverlay GameCompletedOverlay => _gameCompletedOverlay ??= MountOverlay(new EvmeRen.Controls.GameCompletedOverlay(), ZGameCompleted);
        internal EvmeRen.Controls.ExportCompleteOverlay ExportCompleteOverlay => _exportCompleteOverlay ??= MountOverlay(new EvmeRen.Controls.ExportCompleteOverlay(), ZExportComplete);
        internal EvmeRen.Controls.LibrarySyncResultsOverlay LibrarySyncResultsOverlay => _librarySyncResultsOverlay ??= MountOverlay(new EvmeRen.Controls.LibrarySyncResultsOverlay(), ZLibrarySyncResults);
        internal EvmeRen.Controls.Onboarding.CoachMarkOverlay CoachMarkHost => _coachMarkHost ??= MountOverlay(new EvmeRen.Controls.Onboarding.CoachMarkOverlay(), ZCoachMark);
        internal EvmeRen.Controls.ShortcutCheatsheetOverlay ShortcutCheatsheetHost => _shortcutCheatsheetHost ??= MountOverlay(new EvmeRen.Controls.ShortcutCheatsheetOverlay(), ZShortcutCheatsheet);
        /// <summary>
        /// The profile video overlay is not in the warm-up list, so it is created only when first
        /// shown.
        /// </summary>
        internal EvmeRen.Controls.PublicProfile.ProfileVideoOverlay ProfileVideoOverlayHost => _profileVideoOverlay ??= MountOverlay(new EvmeRen.Controls.PublicProfile.ProfileVideoOverlay(), ZProfileVideo);

        // Opens a profile embed in the shared video overlay.
        internal void ShowProfileVideo(EvmeRen.Models.Profile.ProfileEmbed embed)
        {
            // A null embed is ignored. The first call creates the overlay, and any failure is
            // logged as a navigation crash.
            if (embed == null) return;
            try { ProfileVideoOverlayHost.Show(embed); }
            catch (Exception ex) { LogNavCrash("ShowProfileVideo", ex); }
        }

        // Peeks for checks that must not materialize the overlay.
        internal EvmeRen.Controls.Social.ShareOverlay? ShareDialogOverlayPeek => _shareDialogOverlay;
        /// <summary>
        /// Peek properties return the cached field, or null if the overlay was never created.
        /// Unlike the main properties, reading them never builds or mounts a card.
        /// </summary>
        internal EvmeRen.Controls.AchievementDetailOverlay? AchievementDetailOverlayPeek => _achievementDetailOverlay;
        internal EvmeRen.Controls.MessageDetailOverlay? MessageDetailOverlayPeek => _messageDetailOverlay;
        internal EvmeRen.Controls.InviteFriendOverlay? InviteFriendOverlayPeek => _inviteFriendOverlay;
        internal EvmeRen.Controls.WelcomeOverlay? WelcomeOverlayPeek => _welcomeOverlay;
        internal EvmeRen.Controls.FeatureSpotlightOverlay? FeatureSpotlightOverlayPeek => _featureSpotlightOverlay;
        internal EvmeRen.Controls.PlayToAddOverlay? PlayToAddOverlayPeek => _playToAddOverlay;
        internal EvmeRen.Controls.NotAGameReportOverlay? NotAGameReportOverlayPeek => _notAGameReportOverlay;
        internal EvmeRen.Controls.LevelUpOverlay? LevelUpOverlayPeek => _levelUpOverlay;
        internal EvmeRen.Controls.GameCompletedOverlay? GameCompletedOverlayPeek => _gameCompletedOverlay;
        internal EvmeRen.Controls.ExportCompleteOverlay? ExportCompleteOverlayPeek => _exportCompleteOverlay;
        internal EvmeRen.Controls.LibrarySyncResultsOverlay? LibrarySyncResultsOverlayPeek => _librarySyncResultsOverlay;
        internal EvmeRen.Controls.Onboarding.CoachMarkOverlay? CoachMarkHostPeek => _coachMarkHost;
        internal EvmeRen.Controls.ShortcutCheatsheetOverlay? ShortcutCheatsheetHostPeek => _shortcutCheatsheetHost;

        /// <summary>
        /// Mount failures are swallowed, so callers always get the card back.
        /// </summary>
        private T MountOverlay<T>(T card, int zIndex) where T : FrameworkElement
        {
            try { EvmeRen.Controls.OverlayHost.Mount(card, zIndex); } catch { }
            return card;
        }

        private EvmeRen.Controls.MessageDetailOverlay WireMessageDetailOverlay(EvmeRen.Controls.MessageDetailOverlay card)
        {
            try
            {
                // Opening and closing the message card sets _overlayOpen and refreshes the mailbox
                // glow, keeping the glow in step with the card.
                card.Opened += (_, _) => { _overlayOpen = true; UpdateMailboxGlow(); };
                card.Closed += (_, _) => { _overlayOpen = false; UpdateMailboxGlow(); };
                // Links inside a message are split two ways: deep links go to the window's
                // deep-link handler, and web links go to DirectMessageLinkOpener.
                card.DeepLinkRequested += uri => HandleDeepLink(uri);
                card.WebLinkRequested += uri => DirectMessageLinkOpener.Open(uri);
            }
            catch { }
            return card;
        }

        // Share dialog binds its visibility and data context to the shell's view model.
        private EvmeRen.Controls.Social.ShareOverlay CreateShareOverlay()
        {
            var card = new EvmeRen.Controls.Social.ShareOverlay();
            try
            {
                // Source is the window itself, so "ViewModel..." paths resolve against
                // MainWindow.ViewModel whatever the card's own DataContext is. That matters here
                // because the card's DataContext is itself bound just below.
                var vis = new System.Windows.Data.Binding("ViewModel.IsShareOverlayActive")
                { Source = this };
                // The converter is attached only if the app-wide BoolToVisibilityConverter
                // resource is found. If it isn't, the visibility binding has no converter.
                if (System.Windows.Application.Current?.TryFindResource("BoolToVisibilityConverter") is System.Windows.Data.IValueConverter conv)
                    vis.Converter = conv;
                System.Windows.Data.BindingOperations.SetBinding(card, UIElement.VisibilityProperty, vis);
                // The card's DataContext follows ViewModel.ActiveShareDialog, so changing the
                // active dialog on the view model rebinds the card without creating a new one.
                System.Windows.Data.BindingOperations.SetBinding(card, FrameworkElement.DataContextProperty,
                    new System.Windows.Data.Binding("ViewModel.ActiveShareDialog") { Source = this });
            }
            catch { }
            return card;
        }

        internal void StartOverlayWarmUp()
        {
            try
            {
                // Runs once per window. Later calls return at once, even if the first run is still
                // in progress.
                if (_overlayWarmUpStarted) return;
                _overlayWarmUpStarted = true;
                // Each entry only reads an overlay property, which forces that overlay to be
                // created and mounted. The list order is the build order.
                var order = new System.Collections.Generic.List<System.Action>
                {
                    () => { _ = WelcomeOverlay; },
                    () => { _ = FeatureSpotlightOverlay; },
                    () => { _ = LibrarySyncResultsOverlay; },
                    () => { _ = LevelUpOverlay; },
                    () => { _ = GameCompletedOverlay; },
                    () => { _ = PrestigeUpOverlay; },
                    () => { _ = PlayToAddOverlay; },
                    () => { _ = AchievementDetailOverlay; },
                    () => { _ = MessageDetailOverlay; },
                    () => { _ = InviteFriendOverlay; },
                    () => { _ = ExportCompleteOverlay; },
                    () => { _ = NotAGameReportOverlay; },
                    () => { _ = ShareDialogOverlay; },
                    () => { _ = TapbackBar; },
                    () => { _ = EmojiPicker; },
                    () => { _ = CoachMarkHost; },
                    () => { _ = ShortcutCheatsheetHost; }
                };
                _overlayWarmUpIndex = 0;
                EnsureUserActivityTracked();
                // Background priority and a 200 ms interval let the dispatcher's higher-priority
                // work run between builds. With 17 entries, the last build happens on the 17th
                // tick at the earliest, about 3.4 s after start, and the 18th tick stops the
                // timer.
                _overlayWarmUpTimer = new System.Windows.Threading.DispatcherTimer(
                    System.Windows.Threading.DispatcherPriority.Background, Dispatcher)
                {
                    Interval = TimeSpan.FromMilliseconds(200)
                };
                _overlayWarmUpTimer.Tick += (_, _) =>
                {
                    try
                    {
                        if (_overlayWarmUpIndex >= order.Count)
                        {
                            _overlayWarmUpTimer?.Stop();
                            _overlayWarmUpTimer = null;
                            return;
                        }
                        // A tick that finds the user recently active skips without advancing the
                        // index. The same overlay is tried again on the next idle tick, so warm-up
                        // pauses rather than losing entries.
                        if (IsUserRecentlyActive()) return;
                        // The index is advanced before the property is read. An overlay whose
                        // creation throws is therefore not retried.
                        order[_overlayWarmUpIndex++]();
                    }
                    catch { }
                };
                // The timer is created here but started only once the app has settled.
                RunWhenAppSettled(() => { try { _overlayWarmUpTimer?.Start(); } catch { } });
            }
            catch { }
        }

        /// <summary>
        /// Puts the page at index 1, or at index 0 if the panel is empty. An existing first child
        /// stays first and the page goes ahead of any later children. For example, a host holding
        /// [header, spinner] becomes [header, page, spinner].
        /// </summary>
        private static void InsertPageContent(System.Windows.Controls.Panel host, System.Windows.UIElement content)
            => host.Children.Insert(Math.Min(1, host.Children.Count), content);

        internal void EnsureHistoryPageLoaded()
        {
            // Once the page exists, this returns at once, so repeated navigation adds nothing to
            // the panel.
            if (HistoryPageViewControl != null) return;
            // A prebuilt instance is used if one exists, and the field is cleared right after, so
            // that instance is handed over only once.
            HistoryPageViewControl = _prebuiltHistoryPage ?? new EvmeRen.Views.HistoryPageView();
            _prebuiltHistoryPage = null; InsertPageContent(HistoryPageGrid, HistoryPageViewControl);
        }

        internal void EnsureStorePageLoaded()
        {
            if (StorePageContent != null) return;
            StorePageContent = _prebuiltStorePage ?? new EvmeRen.Views.StorePage();
            _prebuiltStorePage = null; InsertPageContent(StorePageContainer, StorePageContent);
        }

        internal void EnsureRetroPageLoaded()
        {
            if (RetroPageContent != null) return;
            RetroPageContent = _prebuiltRetroPage ?? new EvmeRen.Views.Retro.RetroPage();
            // The dismissal handler is subscribed only on the path that first creates the page, so
            // it is attached once.
            _prebuiltRetroPage = null; RetroPageContent.RetroWelcomeDismissed += OnRetroWelcomeDismissed;
            InsertPageContent(RetroPageContainer, RetroPageContent);
        }

        internal void EnsureSpotlightPageLoaded()
        {
            if (SpotlightPageContent != null) return;
            SpotlightPageContent = _prebuiltSpotlightPage ?? new EvmeRen.Views.SpotlightPage();
            _prebuiltSpotlightPage = null; InsertPageContent(SpotlightPageGrid, SpotlightPageContent);
        }

        internal void EnsurePulsePageLoaded()
        {
            if (PulsePageContent != null) return;
            PulsePageContent = _prebuiltPulsePage ?? new EvmeRen.Views.PulsePage();
            _prebuiltPulsePage = null; InsertPageContent(PulsePageGrid, PulsePageContent);
        }

        /// <summary>
        /// Pre-constructs the Pulse page before its first visit and, after a
        /// 4 second delay, pre-warms its layout.
        /// </summary>
        internal void PrebuildPulsePageNow()
        {
            try
            {
                // Does nothing if the Pulse page is already live or already prebuilt.
                if (PulsePageContent != null || _prebuiltPulsePage != null) return;
                _prebuiltPulsePage = new EvmeRen.Views.PulsePage();

                // No dispatcher is passed, so the timer uses the dispatcher of the calling thread.
                // The tick stops it first, which makes it a one-shot.
                var layoutWarmup = new System.Windows.Threading.DispatcherTimer(
                    System.Windows.Threading.DispatcherPriority.Background)
                { Interval = TimeSpan.FromSeconds(4) };
                layoutWarmup.Tick += (timerSender, timerArgs) =>
                {
                    layoutWarmup.Stop();
                    // The field is read when the timer fires, not when it was set up. If
                    // EnsurePulsePageLoaded has consumed the prebuilt page within the 4 seconds,
                    // the field is null by then. Any failure in the prewarm is swallowed.
                    try { PrewarmPageLayout(_prebuiltPulsePage); } catch { }
                };
                layoutWarmup.Start();
            }
            catch { }
        }

        /// <summary>
        /// Follows the same load-once pattern as the other pages, using a prebuilt Speedrun page if
        /// one is waiting.
        /// </summary>
        internal void EnsureSpeedrunPageLoaded()
        {
            if (SpeedrunPageContent != null) return;
            SpeedrunPageContent = _prebuiltSpeedrunPage ?? new EvmeRen.Views.Pages.SpeedrunPage();
            _prebuiltSpeedrunPage = null; InsertPageContent(SpeedrunPageGrid, SpeedrunPageContent);
        }

        /// <summary>
        /// Loads the crosshair page the same way, inserted into its own container.
        /// </summary>
        internal void EnsureCrosshairPageLoaded()
        {
            if (CrosshairPageContent != null) return;
            CrosshairPageContent = _prebuiltCrosshairPage ?? new EvmeRen.Views.Pages.CrosshairPage();
            _prebuiltCrosshairPage = null; InsertPageContent(CrosshairPageContainer, CrosshairPageContent);
        }
    }
}
