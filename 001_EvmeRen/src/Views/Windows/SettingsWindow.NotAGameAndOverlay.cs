/*
 * Handles several panels of the settings window: the task icon, backup, reset, about, "not a
 * game", overlay, premium store and performance sections. Each navigation handler highlights its
 * button, hides every panel and shows its own, and some then fill the panel from stored
 * preferences or local data. Loading flags (_ovLoading, _performanceLoading) are raised while
 * controls are filled from stored values, so change handlers that check them do not write those
 * values back. Language-change hooks are registered once per window and repaint the visible text.
 * Unlock requests check the wallet, confirm with the user, spend credits through the gatekeeper
 * service and log the unlock in the background.
 */
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using EvmeRen.Services.Platform;
using EvmeRen.Services.Core;
using EvmeRen.Views.Dialogs;
using EvmeRen.Services.Economy;
using EvmeRen.Models;
using EvmeRen.Services.Career;

namespace EvmeRen.Views.Windows
{
    public partial class SettingsWindow : Window
    {
        // Settings panel handlers
        private void Taskicon_Click(object sender, RoutedEventArgs e)
        {
            // Same three steps as every panel handler here: highlight the nav button, collapse all
            // panels, then show this one, so only one panel is ever visible afterwards.
            HighlightButton(TaskiconButton);
            HideAllContentPanels();
            TaskiconContent.Visibility = Visibility.Visible;
        }

        private void Backup_Click(object sender, RoutedEventArgs e)
        {
            HighlightButton(BackupButton);
            HideAllContentPanels();
            BackupContent.Visibility = Visibility.Visible;
            // The history load is not awaited, so the panel appears at once and its list fills in
            // when loading finishes; it reloads every time the panel is opened.
            LoadBackupHistoryAsync();
        }

        private void Reset_Click(object sender, RoutedEventArgs e)
        {
            HighlightButton(ResetButton);
            HideAllContentPanels();
            ResetContent.Visibility = Visibility.Visible;
        }

        private void About_Click(object sender, RoutedEventArgs e)
        {
            HighlightButton(AboutButton);
            HideAllContentPanels();
            // The version label is rebuilt on each open, so it picks up the current language and
            // the update service's current version.
            AboutVersionText.Text = LocalizationManager.Tr("Version ") + _vm.UpdateService.GetCurrentVersion();
            AboutContent.Visibility = Visibility.Visible;
        }

        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            try
            {
                // UseShellExecute = true makes the shell open the URI with the user's default
                // handler; without it Process.Start would try to run the URL as an executable and
                // fail.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                CrashLogger.Breadcrumb("SettingsWindow Hyperlink_RequestNavigate (suppressed): " + ex.Message);
                // The warning dialog has its own try so a failure while showing it cannot escape
                // the event handler.
                try
                {
                    DarkMessageBox.Show(
                        LocalizationManager.Tr("Couldn't open the link in your browser."),
                        LocalizationManager.Tr("Open Link"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }
                catch { }
            }
            // Marking the event handled stops WPF from also trying to navigate the hyperlink
            // itself, whether the launch worked or not.
            e.Handled = true;
        }

        // Not a game section
        private void NotAGame_Click(object sender, RoutedEventArgs e)
        {
            HighlightButton(NotAGameButton);
            HideAllContentPanels();
            NotAGameContent.Visibility = Visibility.Visible;
            LoadNotAGameEntries();
            // Called on every open, but the flag inside makes the language hook register only once
            // per window.
            EnsureNotAGameLanguageHook();
        }

        // Refresh visible tile titles/details if the user switches language in this window.
        private void EnsureNotAGameLanguageHook()
        {
            // Without this guard each visit to the panel would add another callback, and one
            // language switch would rebuild the list several times.
            if (_notAGameLanguageHooked) return;
            _notAGameLanguageHooked = true;
            EvmeRen.Helpers.Localization.LocalizationRefresh.OnLanguageChanged(this, RebuildNotAGameLocalizedText);
        }

        private void RebuildNotAGameLocalizedText()
        {
            // Skips the rebuild while the panel is hidden or not yet created; the next
            // NotAGame_Click reloads the list with the new language anyway.
            if (NotAGameContent == null || NotAGameContent.Visibility != Visibility.Visible) return;
            LoadNotAGameEntries();
        }

        // Builds the read-only "not a game you play" list - read locally, nothing fetched.
        private void LoadNotAGameEntries()
        {
            try
            {
                var rows = new System.Collections.Generic.List<NotAGameRow>();
                foreach (var entry in EvmeRen.Helpers.LocalNonGameStore.GetEntries())
                {
                    // Null entries are skipped and blank or whitespace titles fall back to a
                    // translated placeholder, so every row shown has a readable title.
                    if (entry == null) continue;
                    var title = (entry.Title ?? string.Empty).Trim();
                    if (title.Length == 0) title = EvmeRen.Helpers.Localization.LocalizationManager.Tr("Unnamed entry");

                    rows.Add(new NotAGameRow
                    {
                        Title = title,
                        Details = BuildDetails(entry),
                        Thumbnail = LoadThumbnail(entry),
                        Entry = entry,
                    });
                }

                // A fresh list is assigned on each load, replacing the old rows rather than adding
                // to them; if anything above throws, the old ItemsSource stays and the error is
                // only logged.
                NotAGameList.ItemsSource = rows;
                // The empty-state text shows only when no usable entries were found, for example
                // when the store returns nothing or only nulls.
                NotAGameEmptyText.Visibility = (rows.Count == 0) ? Visibility.Visible : Visibility.Collapsed;
            }
            catch (Exception exU)
            {
                EvmeRen.Helpers.CrashLogger.Breadcrumb("LoadNotAGameEntries (suppressed): " + exU.Message);
            }
        }

        // Thumbnail from the stored game snapshot's cover image.
        private static ImageSource LoadThumbnail(EvmeRen.Helpers.LocalNonGameStore.Entry entry)
        {
            try
            {
                // Each failure path returns null, so the row simply has no image; a malformed
                // GameJson makes Deserialize throw and lands in the catch below.
                if (entry == null || string.IsNullOrWhiteSpace(entry.GameJson)) return null;
                var game = JsonSerializer.Deserialize<GameData>(entry.GameJson);
                if (game == null) return null;

                // Falls back to the cover image when no row thumbnail path was stored, so a
                // snapshot with only a cover still gets a picture.
                if (string.IsNullOrWhiteSpace(game.RowThumbnailPath) && !string.IsNullOrWhiteSpace(game.CoverImagePath))
                    game.RowThumbnailPath = game.CoverImagePath;

                if (string.IsNullOrWhiteSpace(game.RowThumbnailPath)) return null;

                // The image service works on the deserialized copy; the method returns whatever
                // RowThumbnail holds after that call, which may still be null.
                EvmeRen.Services.Platform.ImageStorageService.LoadCoverImageForRow(game);
                return game.RowThumbnail;
            }
            catch (Exception exU)
            {
                EvmeRen.Helpers.CrashLogger.Breadcrumb("NotAGame thumbnail (suppressed): " + exU.Message);
                return null;
            }
        }

        // Small subtitle: platform + when you reported it.
        private static string BuildDetails(EvmeRen.Helpers.LocalNonGameStore.Entry entry)
        {
            var parts = new System.Collections.Generic.List<string>();

            try
            {
                // Each part is built in its own try so a bad platform value cannot stop the
                // reported date from showing, and the reverse.
                var platform = (entry.Platform ?? string.Empty).Trim();
                if (platform.Length > 0)
                {
                    var converted = EvmeRen.Helpers.PlatformDisplayNameConverter.ToDisplayName(platform);
                    parts.Add(EvmeRen.Helpers.Localization.LocalizationManager.Tr(converted));
                }
            }
            catch { }

            try
            {
                // RoundtripKind keeps a trailing "Z" or offset, so ToLocalTime converts a UTC
                // stamp to the user's zone; an unparsable string just leaves the date out.
                if (!string.IsNullOrWhiteSpace(entry.ReportedUtc) &&
                    System.DateTime.TryParse(entry.ReportedUtc,
                        System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.RoundtripKind,
                        out var reported))
                {
                    // The date format is fixed to month/day/year with invariant digits whatever
                    // language is chosen; only the "Reported {0}" wrapper is translated.
                    parts.Add(string.Format(EvmeRen.Helpers.Localization.LocalizationManager.Tr("Reported {0}"), reported.ToLocalTime().ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture)));
                }
            }
            catch { }

            // Parts are joined with two spaces, a dash and two spaces; with one part there is no
            // separator and with none the subtitle is empty.
            return string.Join("  -  ", parts);
        }

        // Un-mark so it can come back to the library.
        private async void NotAGameRestore_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The clicked button's DataContext is the NotAGameRow of its list item, which
                // carries the stored entry to restore.
                if (sender is FrameworkElement el && el.DataContext is NotAGameRow row && row.Entry != null)
                {
                    if (Application.Current?.MainWindow is MainWindow mainWindow)
                    {
                        // The main window does the actual unblocking; its result says whether the
                        // game was put straight back in the library or only unblocked.
                        var addedBack = await mainWindow.RestoreReportedNonGameAsync(row.Entry);

                        // The list is reloaded after the restore is awaited, so the restored
                        // entry's removal from the store is reflected in the panel.
                        LoadNotAGameEntries();

                        var message = addedBack
                            ? string.Format(EvmeRen.Helpers.Localization.LocalizationManager.Tr("{0} is back in your library."), row.Title)
                            : string.Format(EvmeRen.Helpers.Localization.LocalizationManager.Tr("{0} is unblocked. Refresh your library to add it back."), row.Title);
                        // A failure to show the notification is ignored because the restore itself
                        // has already finished.
                        try { mainWindow.ShowNotificationText(message); } catch { }
                    }
                }
            }
            catch (Exception lexu)
            {
                EvmeRen.Helpers.CrashLogger.Breadcrumb("NotAGameRestore_Click (suppressed): " + lexu.Message);
            }
        }

        // Overlay hotkey stuff
        private void EnsureOverlayLanguageHook()
        {
            // Registers once; the callback calls whatever repaint delegate is current at the time
            // of the language switch, not the one current at registration.
            if (_ovLanguageHooked) return;
            _ovLanguageHooked = true;
            EvmeRen.Helpers.Localization.LocalizationRefresh.OnLanguageChanged(this,
                () => _ovShortcutStateRebuild?.Invoke());
        }

        // Wraps an overlay-shortcut repaint so we remember how to redo it after a language switch.
        private void SetOverlayShortcutState(Action paint)
        {
            // Only the most recent paint is kept, so after a language switch the shortcut area
            // redraws the last state shown, such as "Press keys…" or an error hint, in the new
            // language.
            EnsureOverlayLanguageHook();
            _ovShortcutStateRebuild = paint;
            paint();
        }

        private void Overlay_Click(object sender, RoutedEventArgs e)
        {
            HighlightButton(OverlayButton);
            HideAllContentPanels();
            OverlayContent.Visibility = Visibility.Visible;
        }

        private void OverlayContent_Loaded(object sender, RoutedEventArgs e)
        {
            // Setting IsChecked below raises Checked/Unchecked, and SelectedIndex raises
            // SelectionChanged; the flag makes OverlayToggle_Changed and OverlayCorner_Changed
            // ignore those, so loading never writes preferences back.
            _ovLoading = true;
            try
            {
                OvEnabledCheck.IsChecked = EvmeRen.Helpers.OverlayPreferences.Enabled;
                OvToastCheck.IsChecked = EvmeRen.Helpers.OverlayPreferences.LaunchToastEnabled;
                OvRomCheck.IsChecked = EvmeRen.Helpers.OverlayPreferences.ShowForRetro;
                OvTimerCheck.IsChecked = EvmeRen.Helpers.OverlayPreferences.ShowTimer;
                OvRecordsCheck.IsChecked = EvmeRen.Helpers.OverlayPreferences.ShowRecords;
                OvCareerCheck.IsChecked = EvmeRen.Helpers.OverlayPreferences.ShowCareer;
                OvAchCheck.IsChecked = EvmeRen.Helpers.OverlayPreferences.ShowAchievements;
                OvDailyCheck.IsChecked = EvmeRen.Helpers.OverlayPreferences.ShowDaily;
                OvProfileCheck.IsChecked = EvmeRen.Helpers.OverlayPreferences.ShowProfile;
                OvActivityCheck.IsChecked = EvmeRen.Helpers.OverlayPreferences.ShowActivity;
                OvSocialCheck.IsChecked = EvmeRen.Helpers.OverlayPreferences.ShowSocialDiscord;
                OvMentionsCheck.IsChecked = EvmeRen.Helpers.OverlayPreferences.ShowDiscordMentions;
                OvFriendsCheck.IsChecked = EvmeRen.Helpers.OverlayPreferences.ShowFriends;
                OvActionsCheck.IsChecked = EvmeRen.Helpers.OverlayPreferences.ShowQuickActions;
                OvFunFactCheck.IsChecked = EvmeRen.Helpers.OverlayPreferences.ShowFunFact;
                SetCornerCombo(EvmeRen.Helpers.OverlayPreferences.CornerPreference);
                SetOverlayShortcutState(() =>
                {
                    OvShortcutText.Text = EvmeRen.Helpers.OverlayShortcutText.Format();
                    OvShortcutHint.Text = string.Empty;
                });
                // Opening the panel always cancels any unfinished shortcut capture, so stray key
                // presses are not taken as a new binding.
                _ovListening = false;
            }
            catch { }
            // Cleared outside the try, so an exception while seeding cannot leave the toggles
            // permanently ignored.
            _ovLoading = false;
            // Rebuild overlay content now so it's never empty / unwired when this panel opens (incl. first boot).
            try { BasicOverlay_Load(); } catch { }
        }

        private void OverlayToggle_Changed(object sender, RoutedEventArgs e)
        {
            if (_ovLoading) return;
            if (sender is not System.Windows.Controls.CheckBox cb) return;
            // An indeterminate checkbox (IsChecked null) counts as off.
            bool v = cb.IsChecked == true;
            // The preference is chosen by the control's XAML name; a checkbox wired to this
            // handler with any other name changes nothing.
            switch (cb.Name)
            {
                case "OvEnabledCheck": EvmeRen.Helpers.OverlayPreferences.Enabled = v; break;
                case "OvToastCheck": EvmeRen.Helpers.OverlayPreferences.LaunchToastEnabled = v; break;
                case "OvRomCheck": EvmeRen.Helpers.OverlayPreferences.ShowForRetro = v; break;
                case "OvTimerCheck": EvmeRen.Helpers.OverlayPreferences.ShowTimer = v; break;
                case "OvRecordsCheck": EvmeRen.Helpers.OverlayPreferences.ShowRecords = v; break;
                case "OvCareerCheck": EvmeRen.Helpers.OverlayPreferences.ShowCareer = v; break;
                case "OvAchCheck": EvmeRen.Helpers.OverlayPreferences.ShowAchievements = v; break;
                case "OvDailyCheck": EvmeRen.Helpers.OverlayPreferences.ShowDaily = v; break;
                case "OvProfileCheck": EvmeRen.Helpers.OverlayPreferences.ShowProfile = v; break;
                case "OvActivityCheck": EvmeRen.Helpers.OverlayPreferences.ShowActivity = v; break;
                case "OvSocialCheck": EvmeRen.Helpers.OverlayPreferences.ShowSocialDiscord = v; break;
                case "OvMentionsCheck": EvmeRen.Helpers.OverlayPreferences.ShowDiscordMentions = v; break;
                case "OvFriendsCheck": EvmeRen.Helpers.OverlayPreferences.ShowFriends = v; break;
                case "OvActionsCheck": EvmeRen.Helpers.OverlayPreferences.ShowQuickActions = v; break;
                case "OvFunFactCheck": EvmeRen.Helpers.OverlayPreferences.ShowFunFact = v; break;
            }
        }

        private void SetCornerCombo(string pref)
        {
            // Maps the stored text to a list position: "TopCenter" gives 1, "TopRight" gives 2,
            // and any other value, including null, gives 0, the top-left item.
            int idx = pref == "TopCenter" ? 1 : pref == "TopRight" ? 2 : 0;
            // The bounds check keeps an index from being set before the combo has that many items.
            if (OvCornerCombo.Items.Count > idx) OvCornerCombo.SelectedIndex = idx;
        }

        private void OverlayCorner_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (_ovLoading) return;
            // Inverse of SetCornerCombo: index 1 writes "TopCenter", 2 writes "TopRight", and 0 or
            // -1 (no selection) writes "TopLeft".
            string pref = OvCornerCombo.SelectedIndex switch { 1 => "TopCenter", 2 => "TopRight", _ => "TopLeft" };
            EvmeRen.Helpers.OverlayPreferences.CornerPreference = pref;
        }

        private void OvRebind_Click(object sender, RoutedEventArgs e)
        {
            // Arms capture; OvShortcut_PreviewKeyDown ignores every key until this flag is set.
            _ovListening = true;
            SetOverlayShortcutState(() =>
            {
                OvShortcutText.Text = EvmeRen.Helpers.Localization.LocalizationManager.Tr("Press keys…");
                OvShortcutHint.Text = string.Empty;
            });
            // Both calls move focus to the capture element so its PreviewKeyDown receives the next
            // key press.
            OvShortcutCapture.Focus();
            Keyboard.Focus(OvShortcutCapture);
        }
        private void OvShortcut_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (!_ovListening) return;
            // With Alt held, WPF reports Key.System and puts the real key in SystemKey, so Alt+O
            // reaches the checks below as Key.O.
            Key key = e.Key == Key.System ? e.SystemKey : e.Key;

            // skip bare Win / modifier keys
            if (key == Key.LWin || key == Key.RWin || key == Key.System ||
                key == Key.LeftCtrl || key == Key.RightCtrl || key == Key.LeftAlt || key == Key.RightAlt ||
                key == Key.LeftShift || key == Key.RightShift)
            { e.Handled = true; return; }

            // Modifiers are packed as Win32 hotkey flags; Ctrl+Shift+O, for example, gives 0x0002
            // | 0x0004 = 0x0006 with the virtual key of O.
            int mods = 0;
            var m = Keyboard.Modifiers;
            if ((m & ModifierKeys.Control) != 0) mods |= 0x0002; // MOD_CONTROL
            if ((m & ModifierKeys.Shift) != 0) mods |= 0x0004; // MOD_SHIFT
            if ((m & ModifierKeys.Alt) != 0) mods |= 0x0001; // MOD_ALT
            // A bare key is rejected and capture stays armed, so the user can simply press a new
            // combination.
            if (mods == 0) { SetOverlayShortcutState(() =>
            {
                OvShortcutText.Text = EvmeRen.Helpers.Localization.LocalizationManager.Tr("Need Ctrl, Alt or Shift");
                OvShortcutHint.Text = EvmeRen.Helpers.Localization.LocalizationManager.Tr("Pick a shortcut with a modifier");
            });
            e.Handled = true; return; }

            int vk = KeyInterop.VirtualKeyFromKey(key);
            // VirtualKeyFromKey returns 0 for keys with no virtual-key code; capture also stays
            // armed in this case.
            if (vk == 0) { SetOverlayShortcutState(() =>
            {
                OvShortcutText.Text = EvmeRen.Helpers.Localization.LocalizationManager.Tr("Key not supported");
                OvShortcutHint.Text = EvmeRen.Helpers.Localization.LocalizationManager.Tr("Pick a different key");
            });
            e.Handled = true; return; }

            // The current binding is saved first so it can be put back if the new one cannot be
            // registered.
            int prevMods = EvmeRen.Helpers.OverlayPreferences.ShortcutModifiers;
            int prevVk = EvmeRen.Helpers.OverlayPreferences.ShortcutVk;
            bool? registered = null;
            // Any OverlayRebindResult raised while the two preferences are assigned is recorded
            // here; if none is raised, registered stays null and the new combination is kept as if
            // it worked.
            void OnResult(bool ok) => registered = ok;
            GlobalHotkeyService.OverlayRebindResult += OnResult;
            try
            {
                EvmeRen.Helpers.OverlayPreferences.ShortcutModifiers = mods;
                EvmeRen.Helpers.OverlayPreferences.ShortcutVk = vk;
            }
            finally
            {
                // Unsubscribed in finally so the local handler never outlives this key press, even
                // if a preference setter throws.
                GlobalHotkeyService.OverlayRebindResult -= OnResult;
            }

            if (registered == false)
            {
                // Combo already in use elsewhere - restore the old one and tell the user.
                EvmeRen.Helpers.OverlayPreferences.ShortcutModifiers = prevMods;
                // Assigning the old values again puts the previous combination back in place.
                EvmeRen.Helpers.OverlayPreferences.ShortcutVk = prevVk;
                SetOverlayShortcutState(() =>
                {
                    OvShortcutText.Text = EvmeRen.Helpers.OverlayShortcutText.Format();
                    OvShortcutHint.Text = EvmeRen.Helpers.Localization.LocalizationManager.Tr("Already in use - pick another");
                });
            }
            else
            {
                SetOverlayShortcutState(() =>
                {
                    OvShortcutText.Text = EvmeRen.Helpers.OverlayShortcutText.Format();
                    OvShortcutHint.Text = EvmeRen.Helpers.Localization.LocalizationManager.Tr("Press this combination to open the overlay.");
                });
            }
            // Capture ends only after an accepted or reverted combination; the rejected key cases
            // above return earlier with capture still armed.
            _ovListening = false;
            e.Handled = true;
        }


        // STORE Premium
        private void ShowPremiumBackgroundsPaywall()
        {
            // The price stays 0 when the inventory service cannot be resolved, and that 0 is
            // passed to the dialog.
            int price = 0;
            var inventoryService = App.Services.GetService<StoreInventoryService>();
            if (inventoryService != null)
                price = inventoryService.GetPriceForFeatureFlagSnapshot("premium_backgrounds");
            EvmeRen.Helpers.SettingsPaywallPresenter.ShowFeaturePaywallDialog(this, "premium_backgrounds",
                EvmeRen.Helpers.Localization.LocalizationManager.Tr("Premium Backgrounds"),
                EvmeRen.Helpers.Localization.LocalizationManager.Tr("Unlock exclusive premium backgrounds to customize your EvmeRen experience with stunning visuals."),
                price);
        }

        // STORE Premium
        private void ShowThemeUpgradePaywall()
        {
            int price = 0;
            var inventoryService = App.Services.GetService<StoreInventoryService>();
            if (inventoryService != null)
                price = inventoryService.GetPriceForFeatureFlagSnapshot("theme_upgrade");
            // Unlike the other paywalls, title and description come from localization keys through
            // the indexer, not from translated English text.
            var L = EvmeRen.Helpers.Localization.LocalizationManager.Instance;
            EvmeRen.Helpers.SettingsPaywallPresenter.ShowFeaturePaywallDialog(this, "theme_upgrade",
                L["SettingsWindow_ThemeUpgradeTitle"],
                L["SettingsWindow_ThemeUpgradeDesc"],
                price);
        }

        // STORE Premium
        private void ShowLoadingWindowBackgroundPaywall()
        {
            // The loading-window background has no paywall of its own and shows the theme upgrade
            // offer under the "theme_upgrade" id.
            ShowThemeUpgradePaywall();
        }

        // STORE Premium
        private void ShowCustomStartupPagePaywall()
        {
            int price = 0;
            var inventoryService = App.Services.GetService<StoreInventoryService>();
            if (inventoryService != null)
                price = inventoryService.GetPriceForFeatureFlagSnapshot("custom_startup_page");
            EvmeRen.Helpers.SettingsPaywallPresenter.ShowFeaturePaywallDialog(this, "custom_startup_page",
                EvmeRen.Helpers.Localization.LocalizationManager.Tr("Custom Startup Page"),
                EvmeRen.Helpers.Localization.LocalizationManager.Tr("Unlock the ability to choose your default page on app launch."),
                price);
        }

        // STORE Premium
        private void ShowCustomColorsPaywall()
        {
            // Custom colors also reuse the theme upgrade offer and its "theme_upgrade" feature id.
            ShowThemeUpgradePaywall();
        }

        // STORE Premium
        private async Task HandleFeatureUnlockRequest(string featureId, string featureName, int price)
        {
            // No purchase flow runs while the view-as service is simulating; the method returns
            // before any dialog or wallet access.
            if (App.Services.GetService<ViewAsService>()?.IsSimulating == true) return;
            try
            {
                WalletService? walletService =
                    App.Services.GetService<WalletService>();
                WalletData wallet =
                    await walletService.LoadAsync();

                // needs more credits check
                if (wallet.CurrentCredits < price)
                {
                    DarkMessageBox.Show(
                        string.Format(LocalizationManager.Tr("Insufficient credits! You need {0} more credits."), (price - wallet.CurrentCredits).ToString("N0")),
                        LocalizationManager.Tr("Insufficient Credits"),
                        MessageBoxButton.OK,
                        MessageBoxImage.None
                    );
                    return;
                }

                // confirm purchase dialog
                MessageBoxResult confirmResult =
                    DarkMessageBox.Show(
                        string.Format(LocalizationManager.Tr("Unlock {0} for {1}c?"), featureName, price.ToString("N0")) +
                        "\n\n" + string.Format(LocalizationManager.Tr("Your balance after purchase: {0}c"), (wallet.CurrentCredits - price).ToString("N0")),
                        LocalizationManager.Tr("CONFIRM PURCHASE"),
                        MessageBoxButton.YesNo,
                        MessageBoxImage.None
                    );

                // Credits are spent only after an explicit Yes; No or closing the dialog ends the
                // method with nothing charged.
                if (confirmResult == MessageBoxResult.Yes)
                {
                    // debit credits for the feature unlock
                    PointsGatekeeperService? gatekeeper =
                        App.Services.GetService<PointsGatekeeperService>();
                    // A missing gatekeeper throws here, and the outer catch turns it into the
                    // "Unlock Error" dialog.
                    if (gatekeeper == null)
                        throw new InvalidOperationException("PointsGatekeeperService not available — DI not configured.");
                    // The reason string ties the charge to the feature id, for example
                    // "feature_unlock:theme_upgrade".
                    await gatekeeper.SpendCreditsAsync(price, "feature_unlock:" + featureId, "Feature unlock: " + featureName);

                    // unlock complete message
                    DarkMessageBox.Show(
                        string.Format(LocalizationManager.Tr("{0} unlocked successfully!"), featureName),
                        LocalizationManager.Tr("Purchase Complete"),
                        MessageBoxButton.OK,
                        MessageBoxImage.None
                    );

                    // log the activity
                    ActivityTracker? activityTracker =
                        App.Services.GetService<ActivityTracker>();
                    // Logging runs on the thread pool and is not awaited, so the success dialog is
                    // not delayed and a logging failure is only written to debug output.
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            await activityTracker.LogThemeUpdateAsync(
                                featureName,
                                null,
                                0,
                                null
                            );
                        }
                        catch (Exception ex)
                        {
                            System.Diagnostics.Debug.WriteLine("Activity logging failed (suppressed): " + ex.Message);
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                // Any failure in the steps above, including loading the wallet or spending
                // credits, ends here and is shown through FriendlyError.
                System.Diagnostics.Debug.WriteLine("Failed to handle feature unlock request: " + ex.Message);
                DarkMessageBox.Show(
                    string.Format(LocalizationManager.Tr("Failed to unlock feature: {0}"), FriendlyError.For(ex)),
                    LocalizationManager.Tr("Unlock Error"),
                    MessageBoxButton.OK,
                    MessageBoxImage.None
                );
            }
        }

        // STORE Premium
        private async Task HandlePremiumBackgroundsUnlockRequest(string featureId, string featureName, int price)
        {
            // Follows the same steps as HandleFeatureUnlockRequest: simulation guard, balance
            // check, confirmation, spend, success dialog, background log.
            if (App.Services.GetService<ViewAsService>()?.IsSimulating == true) return;
            try
            {
                WalletService? walletService =
                    App.Services.GetService<WalletService>();
                WalletData wallet =
                    await walletService.LoadAsync();

                // needs more credits check
                if (wallet.CurrentCredits < price)
                {
                    DarkMessageBox.Show(
                        string.Format(LocalizationManager.Tr("Insufficient credits! You need {0} more credits."), (price - wallet.CurrentCredits).ToString("N0")),
                        LocalizationManager.Tr("Insufficient Credits"),
                        MessageBoxButton.OK,
                        MessageBoxImage.None
                    );
                    return;
                }

                // confirm purchase dialog
                MessageBoxResult confirmResult =
                    DarkMessageBox.Show(
                        string.Format(LocalizationManager.Tr("Unlock {0} for {1}c?"), featureName, price.ToString("N0")) +
                        "\n\n" + string.Format(LocalizationManager.Tr("Your balance after purchase: {0}c"), (wallet.CurrentCredits - price).ToString("N0")),
                        LocalizationManager.Tr("CONFIRM PURCHASE"),
                        MessageBoxButton.YesNo,
                        MessageBoxImage.None
                    );

                // For example 1,000 credits and a price of 250 show a balance after purchase of
                // 750 before the user confirms.
                if (confirmResult == MessageBoxResult.Yes)
                {
                    // debit credits for the feature unlock
                    PointsGatekeeperService? gatekeeper =
                        App.Services.GetService<PointsGatekeeperService>();
                    if (gatekeeper == null)
                        throw new InvalidOperationException("PointsGatekeeperService not available — DI not configured.");
                    await gatekeeper.SpendCreditsAsync(price, "feature_unlock:" + featureId, "Feature unlock: " + featureName);

                    // unlock complete message
                    DarkMessageBox.Show(
                        string.Format(LocalizationManager.Tr("{0} unlocked successfully!"), featureName),
                        LocalizationManager.Tr("Purchase Complete"),
                        MessageBoxButton.OK,
                        MessageBoxImage.None
                    );

                    // log the activity
                    ActivityTracker? activityTracker =
                        App.Services.GetService<ActivityTracker>();
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            // Premium backgrounds are logged through the same theme-update
                            // activity, with only the feature name filled in.
                            await activityTracker.LogThemeUpdateAsync(
                                featureName,
                                null,
                                0,
                                null
                            );
                        }
                        catch (Exception ex)
                        {
                            System.Diagnostics.Debug.WriteLine("Activity logging failed (suppressed): " + ex.Message);
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                // Only this debug text differs from the generic handler; the user sees the same
                // "Unlock Error" dialog.
                System.Diagnostics.Debug.WriteLine("Failed to handle premium backgrounds unlock request: " + ex.Message);
                DarkMessageBox.Show(
                    string.Format(LocalizationManager.Tr("Failed to unlock feature: {0}"), FriendlyError.For(ex)),
                    LocalizationManager.Tr("Unlock Error"),
                    MessageBoxButton.OK,
                    MessageBoxImage.None
                );
            }
        }

        // Performance
        private void Performance_Click(object sender, RoutedEventArgs e)
        {
            HighlightButton(PerformanceButton);
            HideAllContentPanels();
            PerformanceContent.Visibility = Visibility.Visible;
            // Seeding again on each click keeps the checkboxes in step with settings that may have
            // changed since the panel was first loaded.
            SeedPerformanceControls();
        }

        /// <summary>
        /// Loaded also seeds the controls, so the values are right even when the panel is shown
        /// without going through Performance_Click.
        /// </summary>
        private void PerformanceContent_Loaded(object sender, RoutedEventArgs e) => SeedPerformanceControls();

        private void SeedPerformanceControls()
        {
            // Raised while the checkboxes are assigned so handlers that check the flag can tell
            // these programmatic changes from user clicks.
            _performanceLoading = true;
            try
            {
                PerfDisableAnimationsCheck.IsChecked = PerformanceSettings.DisableAnimationsUserChoice;
                PerfDisableVideosCheck.IsChecked = PerformanceSettings.DisableVideosUserChoice;
                PerfReduceEffectsCheck.IsChecked = PerformanceSettings.ReduceEffectsUserChoice;
                PerfFasterImagesCheck.IsChecked = PerformanceSettings.FasterImagesUserChoice;
                PerfReduceBackgroundCheck.IsChecked = PerformanceSettings.ReduceBackgroundUserChoice;
                PerfGameArtBackdropCheck.IsChecked = PerformanceSettings.GameArtBackdropEnabled;
            }
            catch { }
            // Cleared outside the try so an exception while seeding cannot leave the flag stuck
            // on.
            _performanceLoading = false;
        }
    }
}
