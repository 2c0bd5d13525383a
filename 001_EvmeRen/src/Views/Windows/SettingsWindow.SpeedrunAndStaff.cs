/*
 * Backs the speedrun and staff sections of the settings window: streaming connections (OBS host,
 * port and password, Twitch and YouTube sign-in, YouTube stream key), speedrun.com sign-in,
 * speedrun toggles and hotkey rebinding, and a staff panel with view-as cards, quick-action
 * buttons and diagnostics. SeedStreamingAsync loads the stream store once and fills the controls
 * while _srStreamLoading is set, so the change handlers skip saving. After that, each handler
 * writes into the store's Current config and saves it. Status labels are recomputed from the
 * stored tokens after every connect or disconnect. On the staff side, InitStaffTools subscribes to
 * the view-as service and decides whether the Staff Tools button shows. StaffTools_Click rebuilds
 * the panel; buttons and cards carry their action or mode in Tag, and results are reported through
 * SetStaffActionStatus.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using EvmeRen.ViewModels;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;
using EvmeRen.Services.Core;
using EvmeRen.Services.Server;
using EvmeRen.Controls;
using EvmeRen.Models;
using EvmeRen.Services;
using EvmeRen.Views.Dialogs;

namespace EvmeRen.Views.Windows
{
    public partial class SettingsWindow : Window
    {
        // Map a combo index to a retention day count.
        private static int IndexToRetention(int i) => i switch { 0 => 7, 2 => 90, 3 => 365, _ => 30 };

        // Load the streaming connections.
        private async System.Threading.Tasks.Task SeedStreamingAsync()
        {
            try
            {
                // The store is resolved once and cached in the field. Every stream handler below
                // returns early while it is null, so if the service can't be resolved, the whole
                // streaming section stays inert.
                _streamStore ??= App.Services.GetService<Services.Speedrun.SpeedrunStreamStore>();
                if (_streamStore == null) return;
                await _streamStore.EnsureLoadedAsync();
                var cfg = _streamStore.Current;
                // Setting Text, Password and IsChecked raises the controls' change events. With
                // this flag set, those handlers return without saving. Otherwise
                // SaveStreamObsConfig could run while the port box is still empty and write the
                // 4455 fallback over the real port.
                _srStreamLoading = true;
                SrStreamObsHost.Text = cfg.ObsHost;
                // Formatted with the invariant culture, so the text does not depend on the user's
                // locale.
                SrStreamObsPort.Text = cfg.ObsPort.ToString(System.Globalization.CultureInfo.InvariantCulture);
                SrStreamObsPassword.Password = cfg.ObsPassword ?? string.Empty;
                SrStreamUseObs.IsChecked = cfg.UseObs;
                // Any stored overlay mode other than WindowCapture is rewritten and saved on load.
                // SaveStreamObsConfig also forces the same value, so from this window the mode
                // only ever stays WindowCapture.
                if (cfg.OverlaySourceMode != Models.Speedrun.OverlaySourceMode.WindowCapture)
                {
                    cfg.OverlaySourceMode = Models.Speedrun.OverlaySourceMode.WindowCapture;
                    _streamStore.SaveAsync(cfg);
                }

                // The flag is cleared here and again in the catch. If an exception left it true,
                // every stream change handler would keep returning without saving.
                _srStreamLoading = false;
                RefreshStreamStatusLabels();
                RefreshSubmitStatusLabels();
            }
            catch { _srStreamLoading = false; }
        }

        /// <summary>
        /// The Twitch reconnect flag overrides only the label, while the button follows token
        /// presence. With a token stored and the flag set, the label reads reconnect-needed and the
        /// button offers Disconnect. Without a token, the label says not connected and the button
        /// says Connect.
        /// </summary>
        private void RefreshStreamStatusLabels()
        {
            try
            {
                if (_streamStore == null) return;
                var cfg = _streamStore.Current;

                // Connected here only means a non-empty access token is stored; this code does not
                // check the token with the service.
                bool twitchOk = !string.IsNullOrEmpty(cfg.TwitchAccessToken);
                SrStreamTwitchStatus.Text = cfg.TwitchReconnectNeeded
                    ? SrL("Speedrun_Stream_ReconnectNeeded")
                    : twitchOk ? string.Format(System.Globalization.CultureInfo.CurrentCulture, SrL("Speedrun_Stream_ConnectedAs"), cfg.TwitchLogin ?? string.Empty)
                               : SrL("Speedrun_Stream_NotConnected");
                SrStreamTwitchButton.Content = twitchOk ? SrL("Speedrun_Stream_Disconnect") : SrL("Speedrun_Stream_Connect");

                bool ytOk = !string.IsNullOrEmpty(cfg.YouTubeAccessToken);
                // YouTube has no reconnect state in this method. The connected label shows the
                // channel title, or an empty name when the title is null.
                SrStreamYouTubeStatus.Text = ytOk ? string.Format(System.Globalization.CultureInfo.CurrentCulture, SrL("Speedrun_Stream_ConnectedAs"), cfg.YouTubeChannelTitle ?? string.Empty)
                                                  : SrL("Speedrun_Stream_NotConnected");
                SrStreamYouTubeButton.Content = ytOk ? SrL("Speedrun_Stream_Disconnect") : SrL("Speedrun_Stream_Connect");
            }
            catch { }
        }

        /// <summary>
        /// Toggles the Twitch connection. The store is reloaded first so the connected check reads
        /// loaded config. A stored token leads to a disconnect; otherwise the sign-in runs with
        /// this window passed in. The labels are refreshed after either path, whatever the outcome.
        /// </summary>
        private async void SpeedrunStreamTwitch_Click(object sender, RoutedEventArgs e)
        {
            var auth = App.Services.GetService<Services.Speedrun.TwitchStreamAuth>();
            if (auth == null || _streamStore == null) return;
            await _streamStore.EnsureLoadedAsync();
            bool connected = !string.IsNullOrEmpty(_streamStore.Current.TwitchAccessToken);
            if (connected) await auth.DisconnectAsync(); else await auth.ConnectAsync(this);
            RefreshStreamStatusLabels();
        }

        /// <summary>
        /// Same toggle as the Twitch handler, but driven by the YouTube token and the YouTube auth
        /// service.
        /// </summary>
        private async void SpeedrunStreamYouTube_Click(object sender, RoutedEventArgs e)
        {
            var auth = App.Services.GetService<Services.Speedrun.YouTubeStreamAuth>();
            if (auth == null || _streamStore == null) return;
            await _streamStore.EnsureLoadedAsync();
            bool connected = !string.IsNullOrEmpty(_streamStore.Current.YouTubeAccessToken);
            if (connected) await auth.DisconnectAsync(); else await auth.ConnectAsync(this);
            RefreshStreamStatusLabels();
        }

        // ── Stream key + toggles ─────────────────────
        private void SpeedrunStreamYouTubeKey_Changed(object sender, RoutedEventArgs e)
        {
            if (_srStreamLoading || _streamStore == null) return;
            try
            {
                var cfg = _streamStore.Current;
                // The key is trimmed, so a box holding only spaces clears the stored key (null)
                // instead of saving blanks.
                var key = (SrStreamYouTubeKey.Password ?? string.Empty).Trim();
                cfg.YouTubeStreamKey = string.IsNullOrEmpty(key) ? null : key;
                // A default ingest address is filled in only when a key is present and no URL is
                // stored yet. Clearing the key leaves any stored URL in place.
                if (!string.IsNullOrEmpty(key) && string.IsNullOrEmpty(cfg.YouTubeIngestUrl)) cfg.YouTubeIngestUrl = "rtmps://a.rtmps.youtube.com:443/live2";
                _streamStore.SaveAsync(cfg);
            }
            catch { }
        }

        private void SpeedrunStreamUseObs_Changed(object sender, RoutedEventArgs e)
        {
            if (_srStreamLoading || _streamStore == null) return;
            try
            {
                var cfg = _streamStore.Current;
                // Only an explicit true counts, so an indeterminate (null) check state saves as
                // false.
                cfg.UseObs = SrStreamUseObs.IsChecked == true;
                _streamStore.SaveAsync(cfg);
            }
            catch { }
        }

        /// <summary>
        /// The host, port and password boxes share this handler. Each change rewrites all three
        /// fields from the current control values.
        /// </summary>
        private void SpeedrunStreamObs_Changed(object sender, RoutedEventArgs e) => SaveStreamObsConfig();
        private void SaveStreamObsConfig()
        {
            if (_srStreamLoading || _streamStore == null) return;
            try
            {
                var cfg = _streamStore.Current;
                // An empty or whitespace host falls back to the loopback address; any other host
                // is saved trimmed.
                cfg.ObsHost = string.IsNullOrWhiteSpace(SrStreamObsHost.Text) ? "127.0.0.1" : SrStreamObsHost.Text.Trim();
                // Valid ports are 1 to 65535. For example, "4456" is kept, while "70000" fails the
                // range test and "abc" fails parsing, and both store 4455.
                cfg.ObsPort = int.TryParse(SrStreamObsPort.Text, out var p) && p > 0 && p < 65536 ? p : 4455;
                // Unlike the host, the password is not trimmed; only an empty box stores null.
                cfg.ObsPassword = string.IsNullOrEmpty(SrStreamObsPassword.Password) ? null : SrStreamObsPassword.Password;
                // Forced on every save, matching the rewrite done at load.
                cfg.OverlaySourceMode = Models.Speedrun.OverlaySourceMode.WindowCapture;
                _streamStore.SaveAsync(cfg);
            }
            catch { }
        }

        // ─────────────────────────────────────────────
        // Speedrun timer — upload (submit to speedrun.com)
        // ─────────────────────────────────────────────
        private void RefreshSubmitStatusLabels()
        {
            try
            {
                // Cached in the field and shared with the sign-in click handler, which resolves it
                // the same lazy way.
                _submissionService ??= App.Services.GetService<Services.Speedrun.SpeedrunSubmissionService>();
                if (_submissionService == null) return;
                // The label and the button both follow IsSpeedrunComConnected; a null login shows
                // as an empty name.
                bool src = _submissionService.IsSpeedrunComConnected;
                SrSubmitSrcomStatus.Text = src ? string.Format(System.Globalization.CultureInfo.CurrentCulture, SrL("Speedrun_Submit_ConnectedAs"), _submissionService.SpeedrunComLogin ?? string.Empty)
                                               : SrL("Speedrun_Submit_NotSignedIn");
                SrSubmitSrcomButton.Content = src ? SrL("Speedrun_Submit_SignOut") : SrL("Speedrun_Submit_Connect");
            }
            catch { }
        }

        /// <summary>
        /// Three paths. When already connected, it signs out. With no key typed, the key window
        /// handles sign-in. Otherwise the typed key goes straight to the service.
        /// </summary>
        private async void SpeedrunSubmitSrcom_Click(object sender, RoutedEventArgs e)
        {
            _submissionService ??= App.Services.GetService<Services.Speedrun.SpeedrunSubmissionService>();
            if (_submissionService == null) return;
            if (_submissionService.IsSpeedrunComConnected)
            {
                await _submissionService.DisconnectSpeedrunComAsync();
                // The key box is emptied after sign-out and after each successful sign-in, so it
                // only keeps a key that failed or was never sent.
                SrSubmitSrcomKey.Password = string.Empty;
                RefreshSubmitStatusLabels();
                return;
            }

            var key = (SrSubmitSrcomKey.Password ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(key))
            {
                // No key typed — let the key window handle the sign-in.
                var winLogin = await SpeedrunComKeyWindow.ConnectAsync(this);
                // A null result from the key window leaves the box and labels as they were.
                if (winLogin != null)
                {
                    SrSubmitSrcomKey.Password = string.Empty;
                    RefreshSubmitStatusLabels();
                }
                return;
            }

            // A null login counts as failure. The message box shows and the typed key stays in the
            // box for another try.
            var login = await _submissionService.ConnectSpeedrunComAsync(key);
            if (login == null)
            {
                DarkMessageBox.Show(SrL("Speedrun_Submit_SignInFailed"), SrL("Speedrun_Submit_SignInTitle"), MessageBoxButton.OK, MessageBoxImage.None);
                return;
            }
            SrSubmitSrcomKey.Password = string.Empty;
            RefreshSubmitStatusLabels();
        }

        /// <summary>
        /// Looks up by resource key, while the Tr calls elsewhere in this file are given full
        /// English phrases.
        /// </summary>
        private static string SrL(string key) => LocalizationManager.Instance[key];

        // My-run section: these toggles save straight through.
        private void SpeedrunToggle_Changed(object sender, RoutedEventArgs e)
        {
            // `_srLoading` guards changes made while the values are being loaded.
            if (_srLoading) return;
            // Only a CheckBox sender is handled, and the switch is on its control name. Any other
            // name falls through and saves nothing, so renaming a checkbox silently stops it
            // saving.
            if (sender is not CheckBox cb) return;
            bool on = cb.IsChecked == true;
            switch (cb.Name)
            {
                case "SpeedrunAffordancesCheck":
                    Helpers.SpeedrunPreferences.ShowSpeedrunAffordances = on;
                    break;
                case "SpeedrunAutoOverlayCheck":
                    Helpers.SpeedrunPreferences.AutoStartOverlay = on;
                    break;
            }
        }

        /// <summary>
        /// All five labels share one try block. If describing one binding throws, the labels after
        /// it keep their old text.
        /// </summary>
        private void RefreshSpeedrunHotkeyTexts()
        {
            try
            {
                SrHkSplitText.Text = Helpers.SpeedrunHotkeyText.Describe(Helpers.SpeedrunHotkeyPreferences.Get(Models.Speedrun.SpeedrunHotkeyAction.Split));
                SrHkPauseText.Text = Helpers.SpeedrunHotkeyText.Describe(Helpers.SpeedrunHotkeyPreferences.Get(Models.Speedrun.SpeedrunHotkeyAction.PauseResume));
                SrHkResetText.Text = Helpers.SpeedrunHotkeyText.Describe(Helpers.SpeedrunHotkeyPreferences.Get(Models.Speedrun.SpeedrunHotkeyAction.Reset));
                SrHkUndoText.Text = Helpers.SpeedrunHotkeyText.Describe(Helpers.SpeedrunHotkeyPreferences.Get(Models.Speedrun.SpeedrunHotkeyAction.UndoSplit));
                SrHkSkipText.Text = Helpers.SpeedrunHotkeyText.Describe(Helpers.SpeedrunHotkeyPreferences.Get(Models.Speedrun.SpeedrunHotkeyAction.SkipSplit));
            }
            catch { }
        }

        private void SpeedrunHotkeyRebind_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag must be a string naming a SpeedrunHotkeyAction member, such as
            // "Split"; any other tag does nothing.
            if (sender is not Button btn || btn.Tag is not string tag) return;
            if (!Enum.TryParse<Models.Speedrun.SpeedrunHotkeyAction>(tag, out var action)) return;
            try
            {
                // The dialog is modal and owned by this window. The texts below refresh once it
                // closes, whether or not a binding changed or the dialog threw.
                var win = new Views.Dialogs.SpeedrunHotkeyRebindDialog(action, SpeedrunHotkeyActionName(action)) { Owner = this };
                win.ShowDialog();
            }
            catch { }
            // Reflect the new binding.
            RefreshSpeedrunHotkeyTexts();
        }

        /// <summary>
        /// Each known action maps to its localized name; any other value falls back to a generic
        /// phrase.
        /// </summary>
        private static string SpeedrunHotkeyActionName(Models.Speedrun.SpeedrunHotkeyAction a) => a switch
        {
            Models.Speedrun.SpeedrunHotkeyAction.Split => LocalizationManager.Instance["Speedrun_Hotkey_Split"],
            Models.Speedrun.SpeedrunHotkeyAction.PauseResume => LocalizationManager.Instance["Speedrun_Hotkey_PauseResume"],
            Models.Speedrun.SpeedrunHotkeyAction.Reset => LocalizationManager.Instance["Speedrun_Hotkey_Reset"],
            Models.Speedrun.SpeedrunHotkeyAction.UndoSplit => LocalizationManager.Instance["Speedrun_Hotkey_UndoSplit"],
            Models.Speedrun.SpeedrunHotkeyAction.SkipSplit => LocalizationManager.Instance["Speedrun_Hotkey_SkipSplit"],
            _ => LocalizationManager.Tr("Speedrun action")
        };

        /// <summary>
        /// Runs on every open of the staff panel. Clearing first stops buttons from piling up. The
        /// Act names are used as case labels in StaffQuickAction_Click, so they are constant
        /// strings, and each button's Tag carries one of them.
        /// </summary>
        private void BuildStaffQuickActions()
        {
            if (StaffQuickActionsPanel == null) return;
            StaffQuickActionsPanel.Children.Clear();
            var actions = new[]
            {
                (ActReplayWhatsNew, LocalizationManager.Tr("Replay What's New")),
                (ActRefreshServer, LocalizationManager.Tr("Refresh from server")),
                (ActPreviewToast, LocalizationManager.Tr("Preview a toast")),
                (ActCopyAccount, LocalizationManager.Tr("Copy account snapshot")),
                (ActCopyReport, LocalizationManager.Tr("Copy full report")),
                (ActOpenDataFolder, LocalizationManager.Tr("Open my data folder")),
                (ActOpenLogFolder, LocalizationManager.Tr("Open crash-log folder"))
            };
            foreach (var a in actions)
            {
                var tag = a.Item1;
                var btn = new Button
                {
                    Content = a.Item2,
                    Tag = tag,
                    Style = TryFindResource("BacklogOutlineButtonStyle") as Style,
                    Height = 30,
                    Margin = new Thickness(0, 0, 8, 8),
                    Padding = new Thickness(12, 2, 12, 2)
                };
                btn.Click += StaffQuickAction_Click;
                StaffQuickActionsPanel.Children.Add(btn);
            }
        }

        private void StaffQuickAction_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button btn || btn.Tag is not string tag) return;
            // A failing navigation sound is ignored, so the action still runs.
            try { EvmeRen.Helpers.Sfx.Navigation(); } catch { }
            switch (tag)
            {
                case ActReplayWhatsNew: ReplayWhatsNew(); break;
                case ActRefreshServer: RefreshFromServer(); break;
                case ActPreviewToast: PreviewToast(); break;
                // Both reports are built at click time, so they reflect the current state.
                case ActCopyAccount: CopyToClipboard(StaffDiagnosticsService.BuildAccountReport(), LocalizationManager.Tr("Account snapshot")); break;
                case ActCopyReport: CopyToClipboard(StaffDiagnosticsService.BuildFullReport(), LocalizationManager.Tr("Full report")); break;
                case ActOpenDataFolder: OpenFolder(SafeDataFolder(), LocalizationManager.Tr("Opened your data folder."), LocalizationManager.Tr("Couldn't open your data folder.")); break;
                case ActOpenLogFolder: OpenFolder(SafeGlobalFolder(), LocalizationManager.Tr("Opened the crash-log folder."), LocalizationManager.Tr("Couldn't open the crash-log folder.")); break;
            }
        }

        // "See what's new" replay. Closes the Settings window first, then (on the next
        // UI pass) asks App to surface the release-notes dialog for the *current* version.
        private void ReplayWhatsNew()
        {
            string version;
            // If reading the current version throws, the fixed string in the catch is passed
            // instead.
            try { version = new EvmeRen.Services.Core.UpdateService().GetCurrentVersion(); }
            catch { version = "0.7.3.0"; }
            // The flag and the save come before Close because the window is gone afterwards. The
            // dialog call is queued on the application dispatcher, so it runs only after this
            // handler and the close have finished.
            _vm.OkWasClicked = true;
            SaveSettings();
            Close();
            try
            {
                System.Windows.Application.Current?.Dispatcher.BeginInvoke(
                    new Action(() => App.TryShowReleaseNotesDialog(version)));
            }
            catch { }
        }

        // Manual refetch of the account from the server.
        private void RefreshFromServer()
        {
            // The status shows at once; the result arrives later through the continuation.
            SetStaffActionStatus(LocalizationManager.Tr("Asking the server..."));
            try
            {
                var fetcher = App.Services.GetService<ServerMeFetcher>();
                if (fetcher == null)
                {
                    SetStaffActionStatus(LocalizationManager.Tr("The server connection isn't available."));
                    return;
                }
                // The continuation may run off the UI thread, so it goes back through
                // Dispatcher.BeginInvoke before touching any control.
                fetcher.FetchAsync(default(System.Threading.CancellationToken)).ContinueWith(t =>
                {
                    // t.Result on a faulted task rethrows — must use RanToCompletion guard.
                    var ok = t.Status == System.Threading.Tasks.TaskStatus.RanToCompletion && t.Result;
                    try
                    {
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            SetStaffActionStatus(ok
                                ? LocalizationManager.Tr("Updated from the server.")
                                : LocalizationManager.Tr("The server didn't answer. You may be offline or signed out."));
                            // Diagnostics are rebuilt only while the staff panel is still showing.
                            if (StaffToolsContent?.Visibility == Visibility.Visible) BuildStaffDiagnostics();
                        }));
                    }
                    catch { }
                });
            }
            catch (Exception ex)
            {
                // This catch only covers exceptions thrown while starting the fetch. A fetch that
                // fails later is reported through the ok=false message instead.
                SetStaffActionStatus(string.Format(LocalizationManager.Tr("Couldn't reach the server: {0}"), ex.Message));
            }
        }

        // Close Settings and surface a sample toast above it so the staff member
        // can see exactly what a toast looks like. No award is involved.
        private void PreviewToast()
        {
            // Uses the same order as ReplayWhatsNew (flag, save, close, then a queued call), so
            // the sample toast appears after Settings has closed.
            _vm.OkWasClicked = true;
            SaveSettings();
            Close();
            try
            {
                System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        EvmeRen.Controls.AchievementToast.ShowRecapToast(
                            LocalizationManager.Tr("Sample toast"),
                            LocalizationManager.Tr("This is what a toast looks like. Nothing was awarded."),
                            LocalizationManager.Tr("STAFF PREVIEW"),
                            "", null, "Recaps");
                    }
                    catch { }
                }));
            }
            catch { }
        }

        // Open a folder in Explorer, reporting success or failure.
        private void OpenFolder(string path, string okMessage, string failMessage)
        {
            // A null path from SafeDataFolder or SafeGlobalFolder lands here and is reported as
            // unknown, without trying to reveal anything.
            if (string.IsNullOrWhiteSpace(path)) { SetStaffActionStatus(LocalizationManager.Tr("Couldn't work out where that folder is.")); return; }
            bool ok = false;
            // The success message depends on Reveal's return value; an exception counts as false.
            try { ok = EvmeRen.Helpers.GameFolderOpener.Reveal(path); } catch { }
            SetStaffActionStatus(ok ? okMessage : failMessage);
        }

        private static string SafeDataFolder()
        {
            // Returns null instead of throwing, so OpenFolder can report the problem as a status
            // message.
            try { return EvmeRen.Services.Core.SettingsService.GetDataFolderPath(); } catch { return null; }
        }

        private static string SafeGlobalFolder()
        {
            try { return EvmeRen.Services.Core.SettingsService.GetGlobalDataFolderPath(); } catch { return null; }
        }

        // Clipboard.SetText throws if something else holds the clipboard at that instant
        // (a remote-desktop, an Office app) — it must never surface as a crash dialog for staff.
        private void CopyToClipboard(string text, string what)
        {
            // Null or empty text is reported, and the clipboard is left untouched.
            if (string.IsNullOrEmpty(text))
            {
                SetStaffActionStatus(LocalizationManager.Tr("There was nothing to copy."));
                return;
            }
            try
            {
                Clipboard.SetText(text);
                SetStaffActionStatus(string.Format(LocalizationManager.Tr("{0} copied to the clipboard."), what));
            }
            catch (Exception ex)
            {
                // The failure is recorded as a breadcrumb, then shown as a retry hint instead of
                // propagating.
                CrashLogger.Breadcrumb("StaffTools clipboard copy failed (suppressed): " + ex.Message);
                SetStaffActionStatus(LocalizationManager.Tr("Couldn't copy - something else is holding the clipboard. Try again."));
            }
        }

        private void SetStaffActionStatus(string message)
        {
            if (StaffActionStatusText == null) return;
            StaffActionStatusText.Text = message;
            // An empty message hides the line; StaffTools_Click passes "" to clear old status on
            // each open.
            StaffActionStatusText.Visibility = string.IsNullOrEmpty(message) ? Visibility.Collapsed : Visibility.Visible;
        }
        
        private void InitStaffTools()
        {
            // The service may be null. Visibility is refreshed before the null check, so a missing
            // service still hides the Staff Tools button.
            _viewAsService = App.Services.GetService<EvmeRen.Services.Economy.ViewAsService>();
            RefreshStaffToolsVisibility();
            if (_viewAsService == null) return;
            _viewAsService.Changed += OnViewAsChanged;
            // The service's event holds a reference to this window until the handler is removed,
            // so it is unsubscribed when the window closes.
            Closed += (s, e) => { try { _viewAsService.Changed -= OnViewAsChanged; } catch { } };
        }

        /// <summary>
        /// Uses the themed brush when the resource exists. Otherwise it builds a new brush from the
        /// hex string, where an invalid string would throw from ColorConverter.
        /// </summary>
        private System.Windows.Media.SolidColorBrush ResolveStaffToolsBrush(string resourceKey, string fallbackHex)
        {
            if (TryFindResource(resourceKey) is System.Windows.Media.SolidColorBrush b) return b;
            return new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(fallbackHex));
        }

        private void RefreshStaffToolsVisibility()
        {
            if (StaffToolsButton == null) return;
            // Available only when the service exists and reports IsAvailable as true.
            bool available = _viewAsService?.IsAvailable == true;
            StaffToolsButton.Visibility = available ? Visibility.Visible : Visibility.Collapsed;
            // If access is lost while the staff panel is open, the window switches back to the
            // General panel so hidden tools are not left on screen.
            if (!available && StaffToolsContent != null && StaffToolsContent.Visibility == Visibility.Visible)
            {
                HideAllContentPanels();
                GeneralContent.Visibility = Visibility.Visible;
                HighlightButton(GeneralButton);
            }
        }

        /// <summary>
        /// Each open rebuilds the view-as cards, preview combo, quick actions and diagnostics, so
        /// the panel reflects current state rather than what it showed last time.
        /// </summary>
        private void StaffTools_Click(object sender, RoutedEventArgs e)
        {
            HighlightButton(StaffToolsButton);
            HideAllContentPanels();
            StaffToolsContent.Visibility = Visibility.Visible;
            BuildStaffViewAsList();
            InitStaffPrestigePreviewCombo();
            BuildStaffQuickActions();
            BuildStaffDiagnostics();
            SetStaffActionStatus("");
        }

        private void BuildStaffViewAsList()
        {
            if (StaffViewAsListPanel == null) return;
            StaffViewAsListPanel.Children.Clear();
            // Each option is a mode, a title and a one-line description of what that view shows.
            var options = new[]
            {
                (EvmeRen.Services.Economy.ViewAsMode.Normal, LocalizationManager.Tr("My real account"), LocalizationManager.Tr("Everything you actually have. No preview.")),
                (EvmeRen.Services.Economy.ViewAsMode.FreeKeepPurchases, LocalizationManager.Tr("Free user"), LocalizationManager.Tr("Pro switched off. Anything you bought with CR is still yours.")),
                (EvmeRen.Services.Economy.ViewAsMode.FreeBrandNew, LocalizationManager.Tr("Brand-new account"), LocalizationManager.Tr("Pro off and nothing owned. Exactly what a first-time user sees."))
            };
            var cardBg = ResolveStaffToolsBrush("Brush_16181C", "#16181C");
            foreach (var (mode, label, sub) in options)
            {
                var t = new System.Windows.Controls.TextBlock { Text = label, Foreground = System.Windows.Media.Brushes.White,
                    FontWeight = System.Windows.FontWeights.Bold, FontSize = EvmeRen.Services.Core.FontScaleService.Scaled(13), FontFamily = new FontFamily("Segoe UI") };
                var s = new System.Windows.Controls.TextBlock { Text = sub, Foreground = ResolveStaffToolsBrush("Brush_B8B8B8", "#B8B8B8"),
                    FontSize = EvmeRen.Services.Core.FontScaleService.Scaled(11), FontFamily = new FontFamily("Segoe UI"),
                    TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new System.Windows.Thickness(0, 3, 0, 0) };
                var inner = new System.Windows.Controls.StackPanel { Orientation = Orientation.Vertical };
                inner.Children.Add(t); inner.Children.Add(s);
                // The mode in Tag drives both the click handler and the highlighting. The 1.5
                // border is always present and starts transparent, so highlighting only changes
                // its brush and the layout doesn't shift.
                var card = new System.Windows.Controls.Border
                {
                    Tag = mode, Child = inner, Background = cardBg, CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(14, 10, 14, 12), Margin = new Thickness(0, 0, 0, 8), Cursor = System.Windows.Input.Cursors.Hand,
                    BorderThickness = new Thickness(1.5), BorderBrush = System.Windows.Media.Brushes.Transparent
                };
                card.MouseLeftButtonUp += StaffViewAsOption_Click;
                StaffViewAsListPanel.Children.Add(card);
            }
            // Marks the service's current mode, or Normal when there is no service.
            HighlightStaffViewAs(_viewAsService?.Mode ?? EvmeRen.Services.Economy.ViewAsMode.Normal);
        }

        private void StaffViewAsOption_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (!(sender is System.Windows.Controls.Border border && border.Tag is EvmeRen.Services.Economy.ViewAsMode mode)) return;
            if (_viewAsService == null) return;
            // Clicking the card that is already active does nothing, not even the sound.
            if (_viewAsService.Mode == mode) return;
            _viewAsService.SetMode(mode);
            // The highlight is re-read from the service after SetMode rather than taken from the
            // clicked card, so the display follows the mode the service actually holds.
            HighlightStaffViewAs(_viewAsService.Mode);
            try { EvmeRen.Helpers.Sfx.Navigation(); } catch { }
        }

        private void HighlightStaffViewAs(EvmeRen.Services.Economy.ViewAsMode active)
        {
            if (StaffViewAsListPanel == null) return;
            var screenOnBrush = ResolveStaffToolsBrush("Brush_00C853", "#00C853");
            var cardBg = ResolveStaffToolsBrush("Brush_16181C", "#16181C");
            var cardBgActive = ResolveStaffToolsBrush("Brush_13301E", "#13301E");
            // Only Border children tagged with a ViewAsMode are restyled; anything else in the
            // panel is left alone.
            foreach (var child in StaffViewAsListPanel.Children)
            {
                if (child is System.Windows.Controls.Border card && card.Tag is EvmeRen.Services.Economy.ViewAsMode m)
                {
                    bool isActive = m == active;
                    card.BorderBrush = isActive ? screenOnBrush : System.Windows.Media.Brushes.Transparent;
                    card.Background = isActive ? cardBgActive : cardBg;
                }
            }
        }
    }
}
