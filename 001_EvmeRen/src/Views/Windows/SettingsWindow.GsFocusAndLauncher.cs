/*
 * Backs several settings pages in the partial settings window: the friends profile-visibility
 * choice, the GS Focus page with its ownership lock overlay and per-app list, the GS Launcher
 * shortcut capture and four direction slots, and the heart-rate sidebar caption. Values are read
 * from and written to static preference stores. The loading flags (_friendsLoading, _gsfLoading,
 * _gslLoading) are raised while controls are filled from saved values, so change handlers don't
 * write those values straight back. The lock overlay must be refreshed before
 * UpdateGsfOptionsEnabled runs, because that method reads the overlay's visibility. Text that
 * depends on language is kept as replayable state (a paint closure or a key/bpm pair), so it can
 * be redrawn after a language switch.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Imaging;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models;
using EvmeRen.Models.GsFocus;
using EvmeRen.Models.Social;
using EvmeRen.Services.Core;
using EvmeRen.Services.Data;
using EvmeRen.Services.Social;
using EvmeRen.Views.Dialogs;
using Key = System.Windows.Input.Key;
using KeyInterop = System.Windows.Input.KeyInterop;

namespace EvmeRen.Views.Windows;

public partial class SettingsWindow
{
    // ---------- Friends ----------

    private void FriendsProfileVisibility_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Ignore selection changes made while the combo is being filled from saved preferences;
        // otherwise loading the page would save the value again and push it to the server.
        if (_friendsLoading) return;

        // The item's Tag holds the stored value. A cleared selection or an item without a tag
        // yields null and stops here.
        var tag = (FrProfileVisibilityCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString();
        if (string.IsNullOrEmpty(tag)) return;

        // Counts user edits, and is incremented before the preference changes.
        _friendsEditStamp++;
        SocialPreferences.ProfileVisibility = tag;
        // Fire-and-forget: the value is already stored locally, and SyncFriendsServerAsync catches
        // its own exceptions and reports failure itself.
        _ = SyncFriendsServerAsync();
    }

    /// <summary>Push the locally saved social preferences to the account; warn when that fails.</summary>
    private async Task SyncFriendsServerAsync()
    {
        // The early return below exits the method before the warning, so a missing API client is
        // silent. Only a save that returns false or throws shows the message.
        bool ok = false;
        try
        {
            var api = App.Services?.GetService(typeof(ISocialApiClient)) as ISocialApiClient;
            if (api == null) return;

            // All six social preferences are sent together rather than just the changed one, so
            // the account receives the full local state. The default token means the call can't be
            // cancelled from here.
            ok = await api.SaveSettingsAsync(new SocialSettings
            {
                EmailOnRequestSent     = SocialPreferences.EmailOnRequestSent,
                EmailOnRequestReceived = SocialPreferences.EmailOnRequestReceived,
                DefaultPresence        = SocialPreferences.DefaultPresence,
                AllowRequestsFrom      = SocialPreferences.AllowRequestsFrom,
                ProfileVisibility      = SocialPreferences.ProfileVisibility,
                MessageToastsEnabled   = SocialPreferences.MessageToastsEnabled,
            }, default);
        }
        catch
        {
            // Any exception from resolving or calling the client counts as a failed save.
            ok = false;
        }

        if (!ok)
        {
            // The method is started from a UI event handler, and await resumes on the WPF
            // synchronization context, so showing a dialog here runs on the UI thread.
            DarkMessageBox.Show(
                LocalizationManager.Tr("Your change was saved on this PC, but it could not be sent to your account. Please check your connection and try again."),
                LocalizationManager.Tr("Could Not Save"),
                MessageBoxButton.OK, MessageBoxImage.None);
        }
    }

    /// <summary>
    /// Matches the Tag text case-insensitively, and the first match wins, so "friends" selects an
    /// item tagged "Friends". With no match, for example an unknown saved value, it falls back to
    /// the first item. An empty combo is left unchanged.
    /// </summary>
    private static void SelectComboByTag(ComboBox combo, string tag)
    {
        foreach (var item in combo.Items)
        {
            if (item is ComboBoxItem cbi &&
                string.Equals(cbi.Tag?.ToString(), tag, StringComparison.OrdinalIgnoreCase))
            {
                combo.SelectedItem = cbi;
                return;
            }
        }
        if (combo.Items.Count > 0) combo.SelectedIndex = 0;
    }

    /// <summary>
    /// Short alias used when building row text in the GS Focus list.
    /// </summary>
    private static string Tr(string s) => LocalizationManager.Tr(s);

    // ---------- GS Focus: page navigation ----------

    private void GsFocus_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            HighlightButton(GsFocusSettingsButton);
            HideAllContentPanels();
            GsFocusContent.Visibility = Visibility.Visible;
            // The list is rebuilt every time the page opens, so the memory figures reflect the
            // processes running at that moment.
            RebuildGsfAppList();
            // Queued at Loaded priority so the relayout runs after the dispatcher has processed
            // higher-priority work, including the pending render of the newly visible panel.
            Dispatcher.BeginInvoke(
                new Action(ForceGsFocusRelayout),
                System.Windows.Threading.DispatcherPriority.Loaded);
        }
        catch (Exception ex)
        {
            // Navigation failures are only recorded as a breadcrumb; the window stays open on
            // whatever panel state was reached.
            CrashLogger.Breadcrumb("SettingsWindow GsFocus_Click (suppressed): " + ex.Message);
        }
    }

    /// <summary>
    /// Forces one layout pass after a panel visibility switch so the full Gs Focus form appears.
    /// </summary>
    private void ForceGsFocusRelayout()
    {
        try
        {
            // Measure and arrange are invalidated first so that the UpdateLayout call below really
            // recomputes the panel instead of returning early.
            this.GsFocusContent?.InvalidateMeasure();
            this.GsFocusContent?.InvalidateArrange();
            this.SettingsContentStack?.InvalidateMeasure();
            // UpdateLayout runs the pending layout pass synchronously.
            this.GsFocusContent?.UpdateLayout();
        }
        catch (Exception ex)
        {
            CrashLogger.Breadcrumb("ForceGsFocusRelayout (suppressed): " + ex.Message);
        }
    }

    private void GsFocusStoreButton_Click(object sender, RoutedEventArgs e)
    {
        // The settings window closes first. If no MainWindow is open, the store navigation is
        // skipped.
        Close();
        var main = Application.Current.Windows.OfType<MainWindow>().FirstOrDefault();
        main?.NavigateToStorePage("gs_focus");
    }

    // ---------- GS Focus: license-gated lock overlay ----------

    /// <summary>Wire the license gate once.</summary>
    private void InitGsFocusLock()
    {
        // The flag makes later calls no-ops, so the SnapshotChanged handler is never subscribed
        // twice for this window.
        if (_gsFocusLockWired) return;
        _gsFocusLockWired = true;

        // The current state is painted before subscribing, so the overlay is correct even when the
        // cache service is unavailable.
        RefreshGsFocusLock();

        try
        {
            // If resolving the service fails, the catch leaves the lock without live updates; it
            // only refreshes on the later calls from Loaded.
            _gsFocusCache = App.Services?.GetService(typeof(EvmeRen.Services.Server.L6DB2Cache))
                              as EvmeRen.Services.Server.L6DB2Cache;
            if (_gsFocusCache != null)
            {
                _gsFocusCache.SnapshotChanged += OnGsFocusSnapshotChanged;
                // Unsubscribing on Closed stops the cache's event from holding a reference to this
                // closed window and calling into it.
                Closed += (_, __) =>
                {
                    try { _gsFocusCache.SnapshotChanged -= OnGsFocusSnapshotChanged; }
                    catch { }
                };
            }
        }
        catch { }
    }

    /// <summary>
    /// The snapshot argument is not used; ownership is re-read through GsFocusAccess. The event may
    /// be raised off the UI thread, so the refresh is marshalled onto the dispatcher when needed.
    /// </summary>
    private void OnGsFocusSnapshotChanged(EvmeRen.Services.Server.L6DB2Cache.Snapshot snap)
    {
        if (Dispatcher.CheckAccess()) RefreshGsFocusLock();
        else Dispatcher.BeginInvoke(new Action(RefreshGsFocusLock));
    }

    private void RefreshGsFocusLock()
    {
        try
        {
            bool owned = GsFocusAccess.IsOwned();

            // Owned users don't see the "buy" overlay at all.
            if (GsfLockOverlay != null)
                GsfLockOverlay.Visibility = owned ? Visibility.Collapsed : Visibility.Visible;

            if (GsfLockableContent != null)
            {
                // A non-owner sees the content disabled and at half opacity beneath the overlay.
                GsfLockableContent.IsEnabled = owned;
                GsfLockableContent.Opacity = owned ? 1.0 : 0.5;
            }

            if (GsfLockPriceText != null)
                GsfLockPriceText.Text = GetGsFocusPriceLine();

            // Even for owners, the master Enabled gate is the source of truth.
            UpdateGsfOptionsEnabled();
        }
        catch (Exception ex)
        {
            CrashLogger.Breadcrumb("RefreshGsFocusLock (suppressed): " + ex.Message);
        }
    }

    private static string GetGsFocusPriceLine()
    {
        // Fallback price, used when the inventory service is missing, throws, or reports zero or a
        // negative price.
        int price = 5000;
        try
        {
            var inv = App.Services?.GetService(
                typeof(EvmeRen.Services.Economy.StoreInventoryService))
                as EvmeRen.Services.Economy.StoreInventoryService;
            if (inv != null)
            {
                int p = inv.GetPriceForFeatureFlagSnapshot("gs_focus");
                if (p > 0) price = p;
            }
        }
        catch { }
        try
        {
            // The localized template receives the price formatted with group separators. Under a
            // comma-grouping culture, 5000 becomes "5,000". If the lookup or the format throws,
            // the plain "5,000 CR" form is returned instead.
            var tpl = LocalizationManager.Instance["SettingsWindow_ThemeUpgradePrice"];
            return string.Format(tpl, price.ToString("N0"));
        }
        catch { return $"{price:N0} CR"; }
    }

    // ---------- GS Focus: content / events ----------

    private void GsFocusContent_Loaded(object sender, RoutedEventArgs e)
    {
        // Raised so that setting IsChecked below doesn't fire GsfToggle_Changed and write each
        // value back. It is reset after the try/catch, so an exception can't leave it stuck on.
        _gsfLoading = true;
        try
        {
            // The banner is loaded only when there is no source yet, so repeated Loaded events
            // don't reload it. A null result leaves it empty.
            if (GsfBannerImage != null && GsfBannerImage.Source == null)
            {
                var img = GatedBitmap.FromUri("pack://application:,,,/img/gsfocusStore1.png", 760);
                if (img != null) GsfBannerImage.Source = img;
            }

            GsfEnabledCheck.IsChecked      = GsFocusPreferences.Enabled;
            GsfFreezeAppsCheck.IsChecked   = GsFocusPreferences.FreezeApps;
            GsfPowerPlanCheck.IsChecked    = GsFocusPreferences.PowerPlan;
            GsfMuteToastsCheck.IsChecked   = GsFocusPreferences.MuteToasts;
            GsfGameDvrCheck.IsChecked      = GsFocusPreferences.DisableGameDvr;
            GsfCloseBrowsersCheck.IsChecked = GsFocusPreferences.CloseBrowsers;

            UpdateGsfOptionsEnabled();
            // RefreshGsFocusLock sets the overlay and then calls UpdateGsfOptionsEnabled again, so
            // the final enabled state accounts for the lock.
            RefreshGsFocusLock();
        }
        catch (Exception ex)
        {
            CrashLogger.Breadcrumb("GsFocusContent_Loaded (suppressed): " + ex.Message);
        }
        _gsfLoading = false;
    }

    /// <summary>Rebuild every row from the catalog, custom list, and live process snapshot.</summary>
    private void RebuildGsfAppList()
    {
        try
        {
            // The same collection is cleared and refilled. ItemsSource is assigned only while it
            // is still null, so the list stays bound to this one instance across rebuilds.
            _gsfRows.Clear();

            // Snapshot WorkingSet per process name — summed across processes sharing a
            // name, so e.g. Chrome's many processes show their combined total on one row.
            var memSnap = SnapshotRunningApps();

            // Catalog rows come first, in catalog order.
            foreach (var entry in GsFocusCatalog.All)
            {
                var row = new GsFocusAppRow
                {
                    ProcessName = entry.ProcessName,
                    AppName     = entry.DisplayName,
                    Why         = Tr(entry.Why),
                    IsCustom    = false,
                };
                // The catalog's DefaultOn is passed to IsAppEnabled. After ClearAppChoice removes
                // a stored choice, a rebuild shows this default again.
                row.LoadState(GsFocusPreferences.IsAppEnabled(entry.ProcessName, entry.DefaultOn));
                row.RefreshMemory(entry.TypicalMemoryMb, memSnap);
                _gsfRows.Add(row);
            }

            // Custom apps (added by user, not in catalog) appear after the catalog rows.
            foreach (var custom in GsFocusPreferences.CustomApps)
            {
                // Entries already covered by a catalog row or by the browsers option are skipped,
                // so a process name never gets a second row here.
                if (GsFocusCatalog.Find(custom) != null) continue;          // already in catalog list
                if (GsFocusBrowsers.IsBrowser(custom)) continue;            // shown via Close Browsers checkbox
                var row = new GsFocusAppRow
                {
                    ProcessName = custom,
                    AppName     = custom, // user-typed process name; no friendly mapping
                    Why         = Tr("You added this app"),
                    IsCustom    = true,
                };
                // Custom apps pass true as their default, and 1 as their typical memory figure,
                // since there is no catalog data for them.
                row.LoadState(GsFocusPreferences.IsAppEnabled(custom, true));
                row.RefreshMemory(1, memSnap);
                _gsfRows.Add(row);
            }

            if (GsfAppList.ItemsSource == null)
                GsfAppList.ItemsSource = _gsfRows;
        }
        catch (Exception ex)
        {
            CrashLogger.Breadcrumb("RebuildGsfAppList (suppressed): " + ex.Message);
        }
    }

    /// <summary>
    /// Sums WorkingSet64 per process name, compared case-insensitively. For example, three "chrome"
    /// processes using 100, 200 and 300 MB become one entry of 600 MB. A process whose properties
    /// throw, for example because it has exited or access is denied, is skipped. If enumeration
    /// itself throws, whatever was gathered so far is returned, possibly an empty dictionary.
    /// </summary>
    private static Dictionary<string, long> SnapshotRunningApps()
    {
        var d = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (var p in Process.GetProcesses())
            {
                try
                {
                    var name = p.ProcessName;
                    long mem = p.WorkingSet64;
                    // When the name is missing, TryGetValue leaves existing at 0, so the first
                    // process of a name simply stores its own value.
                    d.TryGetValue(name, out var existing);
                    d[name] = existing + mem;
                }
                catch { }
                finally
                {
                    // Each Process object is disposed whether or not reading it succeeded.
                    try { p.Dispose(); } catch { }
                }
            }
        }
        catch { }
        return d;
    }

    /// <summary>
    /// One handler serves all six checkboxes, dispatched on the control's Name; unknown names are
    /// ignored. An indeterminate (null) IsChecked counts as off.
    /// </summary>
    private void GsfToggle_Changed(object sender, RoutedEventArgs e)
    {
        if (_gsfLoading) return;
        if (sender is not CheckBox cb) return;
        bool on = cb.IsChecked == true;
        switch (cb.Name)
        {
            // Only the master toggle changes whether the options panel is enabled.
            case "GsfEnabledCheck":      GsFocusPreferences.Enabled             = on; UpdateGsfOptionsEnabled(); break;
            case "GsfFreezeAppsCheck":   GsFocusPreferences.FreezeApps          = on; break;
            case "GsfPowerPlanCheck":    GsFocusPreferences.PowerPlan           = on; break;
            case "GsfMuteToastsCheck":   GsFocusPreferences.MuteToasts          = on; break;
            case "GsfGameDvrCheck":      GsFocusPreferences.DisableGameDvr      = on; break;
            case "GsfCloseBrowsersCheck": GsFocusPreferences.CloseBrowsers       = on; break;
        }
    }

    private void UpdateGsfOptionsEnabled()
    {
        try
        {
            // If user lacks the license, the panel is dimmed at LockOverlay level —
            // don't override IsEnabled here, otherwise the unlock state stays stuck.
            bool lockActive = GsfLockOverlay != null &&
                              GsfLockOverlay.Visibility == Visibility.Visible;
            if (lockActive)
            {
                GsfOptionsPanel.IsEnabled = true;
                GsfOptionsPanel.Opacity   = 1.0;
                return;
            }
            // Without a lock, the master Enabled checkbox drives the panel, dimming it to 0.4 when
            // off.
            bool on = GsfEnabledCheck.IsChecked == true;
            GsfOptionsPanel.IsEnabled = on;
            GsfOptionsPanel.Opacity   = on ? 1.0 : 0.4;
        }
        catch { }
    }

    /// <summary>
    /// Only catalog apps are reset. Custom apps and their stored choices are kept.
    /// </summary>
    private void GsfResetDefaults_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Clear per-app overrides for catalog apps; defaults re-apply on rebuild.
            foreach (var entry in GsFocusCatalog.All)
                GsFocusPreferences.ClearAppChoice(entry.ProcessName);
            // Held true during the rebuild, as during the initial load. RebuildGsfAppList catches
            // its own exceptions, so the flag is reset.
            _gsfLoading = true;
            RebuildGsfAppList();
            _gsfLoading = false;
        }
        catch { }
    }

    private void GsfRemoveApp_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The Remove button sits in a row template, so its DataContext is the row being
            // removed.
            if (sender is not Button b || b.DataContext is not GsFocusAppRow row) return;
            GsFocusPreferences.RemoveCustomApp(row.ProcessName);
            // Clearing the stored choice as well means that re-adding the same app starts from its
            // default of enabled.
            GsFocusPreferences.ClearAppChoice(row.ProcessName);
            _gsfLoading = true;
            RebuildGsfAppList();
            _gsfLoading = false;
        }
        catch { }
    }

    private void GsfAddApp_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Existing process names — picker hides them so users can't double-add.
            var current = new HashSet<string>(
                _gsfRows.Select(r => r.ProcessName),
                StringComparer.OrdinalIgnoreCase);

            var picker = new GsFocusAppPickerDialog(current)
            {
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
            };
            // A cancelled or closed picker changes nothing.
            if (picker.ShowDialog() != true) return;

            var chosen = picker.SelectedProcessName;
            // A blank selection is ignored rather than added as an app.
            if (string.IsNullOrWhiteSpace(chosen)) return;

            GsFocusPreferences.AddCustomApp(chosen);
            _gsfLoading = true;
            RebuildGsfAppList();
            _gsfLoading = false;
        }
        catch (Exception ex)
        {
            try { CrashLogger.Breadcrumb("GsfAddApp_Click (suppressed): " + ex.Message); } catch { }
        }
    }

    // ---------- GS Launcher: page navigation ----------

    private void GSLauncher_Click(object sender, RoutedEventArgs e)
    {
        HighlightButton(GSLauncherButton);
        HideAllContentPanels();
        GSLauncherContent.Visibility = Visibility.Visible;
    }

    private void GSLauncherStoreButton_Click(object sender, RoutedEventArgs e)
    {
        Close();

        var main = Application.Current.Windows.OfType<MainWindow>().FirstOrDefault();
        main?.NavigateToStorePage("gs_launcher");
    }

    private void GSLauncherContent_Loaded(object sender, RoutedEventArgs e)
    {
        // Hooked before painting, so the first paint is already the replayable state.
        EnsureGSLauncherLanguageHook();

        _gslLoading = true;
        try
        {
            GslEnabledCheck.IsChecked = GSLauncherPreferences.Enabled;
            // The closure re-reads the saved shortcut and translates text each time it runs, so
            // replaying it after a language change gives fresh text.
            SetGslShortcutState(() =>
            {
                GslShortcutText.Text = FormatLauncherShortcut();
                GslShortcutHint.Text = string.Empty;
            });
            // Reloading the page cancels any shortcut capture that was in progress.
            _gslListening = false;
            RefreshSlotRows();
            UpdateGslOptionsEnabled();
        }
        catch { }
        _gslLoading = false;
    }

    /// <summary>
    /// Register for language changes exactly once per window instance so shortcut labels
    /// (and slot rows, which interpolate "Empty"/"(game)") repaint live without re-entering the window.
    /// </summary>
    private void EnsureGSLauncherLanguageHook()
    {
        // The guard keeps the language callback from being registered more than once per window.
        if (_gslLanguageHooked) return;
        _gslLanguageHooked = true;

        LocalizationRefresh.OnLanguageChanged(this, RebuildGSLauncherLocalizedText);
    }

    /// <summary>
    /// Stores the latest paint closure and runs it immediately. RebuildGSLauncherLocalizedText
    /// replays the last one, so a visible hint such as the missing-modifier warning is redrawn in
    /// the new language.
    /// </summary>
    private void SetGslShortcutState(Action paint)
    {
        _gslShortcutStateRebuild = paint;
        paint();
    }

    private void RebuildGSLauncherLocalizedText()
    {
        // While the page is hidden, a language change repaints nothing here.
        if (GSLauncherContent == null || GSLauncherContent.Visibility != Visibility.Visible) return;

        _gslShortcutStateRebuild?.Invoke();
        RefreshSlotRows();
    }

    // ---------- GS Launcher: welcome panel ----------

    private void GslToggle_Changed(object sender, RoutedEventArgs e)
    {
        if (_gslLoading) return;
        if (sender is not CheckBox cb) return;
        // Only the master checkbox is handled here.
        if (cb.Name != nameof(GslEnabledCheck)) return;

        bool on = cb.IsChecked == true;
        GSLauncherPreferences.Enabled = on;
        UpdateGslOptionsEnabled();
        if (!on)
        {
            // Turning the launcher off also closes its window if one is open; failures are
            // ignored.
            try { GSLauncherWindow.CloseInstanceIfOpen(); } catch { }
        }
    }

    private void UpdateGslOptionsEnabled()
    {
        try
        {
            bool on = GslEnabledCheck.IsChecked == true;
            GslOptionsPanel.IsEnabled = on;
            GslOptionsPanel.Opacity = on ? 1.0 : 0.4;
        }
        catch { }
    }

    // ---------- GS Launcher: shortcut capture ----------

    private void GslRebind_Click(object sender, RoutedEventArgs e)
    {
        // While this flag is set, PreviewKeyDown on the capture box records the next key
        // combination.
        _gslListening = true;
        SetGslShortcutState(() =>
        {
            GslShortcutText.Text = LocalizationManager.Tr("Press keys…");
            GslShortcutHint.Text = string.Empty;
        });
        // Give keyboard focus to the capture box so subsequent PreviewKeyDown events arrive.
        GslShortcutCapture.Focus();
        Keyboard.Focus(GslShortcutCapture);
    }

    private void GslShortcut_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (!_gslListening) return;

        // When Alt is held, WPF reports Key.System and puts the real key in SystemKey; for
        // example, Alt+L arrives as System with SystemKey L.
        Key key = e.Key == Key.System ? e.SystemKey : e.Key;

        bool isModifierOnly =
            key == Key.LeftCtrl    || key == Key.RightCtrl    ||
            key == Key.LeftShift   || key == Key.RightShift   ||
            key == Key.LeftAlt     || key == Key.RightAlt     ||
            key == Key.LWin        || key == Key.RWin         ||
            key == Key.System;
        // A bare modifier press is swallowed and listening continues, so the user can hold
        // modifiers before pressing the final key.
        if (isModifierOnly)
        {
            e.Handled = true;
            return;
        }

        // RegisterHotKey-style flags: Alt = 1, Ctrl = 2, Shift = 4.
        int modifiers = 0;
        ModifierKeys mods = Keyboard.Modifiers;
        // For example, Ctrl+Shift gives 2|4 = 6. The Windows key is not recorded, so Win+L counts
        // as having no modifier and is rejected below.
        if ((mods & ModifierKeys.Control) != 0) modifiers |= 2;
        if ((mods & ModifierKeys.Shift)   != 0) modifiers |= 4;
        if ((mods & ModifierKeys.Alt)     != 0) modifiers |= 1;

        if (modifiers == 0)
        {
            // Require a modifier upfront so the user gets clear feedback.
            SetGslShortcutState(() =>
            {
                GslShortcutText.Text = LocalizationManager.Tr("Press keys…");
                GslShortcutHint.Text = LocalizationManager.Tr("Use at least one modifier (Ctrl, Shift, or Alt) plus a key.");
            });
            e.Handled = true;
            return;
        }

        // A zero virtual key means the key has no Win32 mapping and can't be stored.
        int vk = KeyInterop.VirtualKeyFromKey(key);
        if (vk == 0)
        {
            SetGslShortcutState(() =>
            {
                GslShortcutText.Text = LocalizationManager.Tr("Press keys…");
                GslShortcutHint.Text = LocalizationManager.Tr("That key can't be used — try another.");
            });
            e.Handled = true;
            return;
        }

        // Saved immediately with no confirmation step; the previous shortcut is overwritten.
        GSLauncherPreferences.ShortcutModifiers = modifiers;
        GSLauncherPreferences.ShortcutVk        = vk;

        SetGslShortcutState(() =>
        {
            GslShortcutText.Text = FormatLauncherShortcut();
            GslShortcutHint.Text = string.Empty;
        });
        // Listening ends only after a successful capture. The rejected cases above keep listening
        // so the user can try again.
        _gslListening = false;
        e.Handled = true;
    }

    // ---------- GS Launcher: slot rows ----------

    private async void GslChange_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (sender is not Button btn) return;
            if (btn.Tag is not string tag) return;

            // An unrecognised tag maps to Up.
            var dir = ParseDir(tag);

            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = LocalizationManager.Instance["Choose a game's .exe"],
                Filter = "Programs (*.exe)|*.exe|All files (*.*)|*.*",
                CheckFileExists = true,
            };

            // Cancelling the file dialog leaves the slot unchanged.
            if (dlg.ShowDialog(this) != true) return;
            string chosen = dlg.FileName;

            // Try to resolve a cover thumbnail for this exe against the library snapshot.
            // When no match is found the exe path is still saved without a thumbnail.
            System.Collections.Generic.IEnumerable<GameData>? library = null;
            try
            {
                // Any failure, including the service provider or controller being unavailable,
                // leaves library null, and the resolver is then called without it.
                library = App.Services.GetService(typeof(EvmeRen.Services.Core.GSLauncherWindowController))
                    is EvmeRen.Services.Core.GSLauncherWindowController lc
                    ? lc.GetLibrarySnapshot()
                    : null;
            }
            catch { }

            GSLauncherSlot? slot;
            try
            {
                // Resolver exceptions are logged and treated the same as an unusable result.
                slot = await GSLauncherThumbnailResolver.ResolveFromExeAsync(chosen, dir, library);
            }
            catch (Exception exResolve)
            {
                try { CrashLogger.Breadcrumb("GslChange resolve failed, using raw exe: " + exResolve.Message); } catch { }
                slot = null;
            }

            // The fallback slot takes its label from the file name, so "C:\Games\Foo.exe" shows as
            // "Foo". It has no thumbnail, so the row image is cleared.
            if (slot == null || !slot.IsConfigured)
            {
                // Resolver gave nothing usable. Build a bare slot with just the exe path
                // so the launch flow still works.
                slot = new GSLauncherSlot
                {
                    Direction  = dir,
                    SourceKind = "exe",
                    ExePath    = chosen,
                    DisplayName = Path.GetFileNameWithoutExtension(chosen),
                };
            }

            // The slot carries its own Direction, and the rows are repainted from saved
            // preferences rather than from this object.
            GSLauncherPreferences.SetSlot(slot);
            RefreshSlotRows();
        }
        catch (Exception ex)
        {
            try { CrashLogger.Breadcrumb("GslChange_Click (suppressed): " + ex.Message); } catch { }
            try
            {
                DarkMessageBox.Show(
                    LocalizationManager.Tr("Couldn't set that game for the GS Launcher. Please try a different program file."),
                    LocalizationManager.Tr("GS Launcher"),
                    MessageBoxButton.OK, MessageBoxImage.None);
            }
            catch { }
        }
    }

    private void GslClear_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (sender is not Button btn) return;
            if (btn.Tag is not string tag) return;
            // Only the slot named by the button's Tag is cleared.
            GSLauncherPreferences.ClearSlot(ParseDir(tag));
            RefreshSlotRows();
        }
        catch { }
    }

    private void GslResetAll_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Clears each of the four directions in turn, then repaints once.
            GSLauncherPreferences.ClearSlot(LauncherSlotDirection.Up);
            GSLauncherPreferences.ClearSlot(LauncherSlotDirection.Down);
            GSLauncherPreferences.ClearSlot(LauncherSlotDirection.Left);
            GSLauncherPreferences.ClearSlot(LauncherSlotDirection.Right);
            RefreshSlotRows();
        }
        catch { }
    }

    /// <summary>Repaint the Up/Down/Left/Right rows to reflect current saved slots.</summary>
    private void RefreshSlotRows()
    {
        // Each direction is tied to its own pair of named text and image controls.
        ApplySlotRow(LauncherSlotDirection.Up,    GslUpName,    GslUpThumb);
        ApplySlotRow(LauncherSlotDirection.Down,  GslDownName,  GslDownThumb);
        ApplySlotRow(LauncherSlotDirection.Left,  GslLeftName,  GslLeftThumb);
        ApplySlotRow(LauncherSlotDirection.Right, GslRightName, GslRightThumb);
    }

    /// <summary>
    /// A configured slot with a blank name shows "(game)", and an unconfigured one shows "Empty". A
    /// relative thumbnail path is resolved against the application base directory, so
    /// "thumbs\x.png" becomes BaseDirectory\thumbs\x.png. An exception leaves the row partly
    /// updated.
    /// </summary>
    private void ApplySlotRow(LauncherSlotDirection dir, TextBlock nameBlock, Image thumb)
    {
        try
        {
            var slot = GSLauncherPreferences.GetSlot(dir);
            bool set = slot.IsConfigured;
            nameBlock.Text = set
                ? (string.IsNullOrWhiteSpace(slot.DisplayName) ? LocalizationManager.Tr("(game)") : slot.DisplayName)
                : LocalizationManager.Tr("Empty");

            if (set && !string.IsNullOrWhiteSpace(slot.ThumbnailPath))
            {
                string path = Path.IsPathRooted(slot.ThumbnailPath)
                    ? slot.ThumbnailPath
                    : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, slot.ThumbnailPath);
                thumb.Source = GatedBitmap.FromFile(path, 96);
            }
            else
            {
                thumb.Source = null;
            }
        }
        catch { }
    }

    /// <summary>
    /// Matching is exact and case-sensitive, so "down" or an empty tag falls through to Up.
    /// </summary>
    private static LauncherSlotDirection ParseDir(string tag) => tag switch
    {
        "Down"  => LauncherSlotDirection.Down,
        "Left"  => LauncherSlotDirection.Left,
        "Right" => LauncherSlotDirection.Right,
        _       => LauncherSlotDirection.Up,
    };

    // ---------- GS Launcher: shared helpers ----------

    /// <summary>
    /// Turn the saved (RegisterHotKey-style) modifier + virtual key pair back into a
    /// human-readable string like "Ctrl+Shift+L".
    /// </summary>
    private static string FormatLauncherShortcut()
    {
        try
        {
            // Names are always listed in the order Ctrl, Shift, Alt, whatever order they were
            // pressed in. For example, mods 5 (Alt|Shift) with the L key gives "Shift+Alt+L".
            int mods = GSLauncherPreferences.ShortcutModifiers;
            int vk   = GSLauncherPreferences.ShortcutVk;

            var parts = new System.Collections.Generic.List<string>();
            if ((mods & 2) != 0) parts.Add("Ctrl");
            if ((mods & 4) != 0) parts.Add("Shift");
            if ((mods & 1) != 0) parts.Add("Alt");

            Key key = KeyInterop.KeyFromVirtualKey(vk);
            // This uses the WPF Key enum name, so the digit keys appear as "D1" and similar, and a
            // vk of 0 maps to Key.None, which shows as "None".
            parts.Add(key.ToString());

            return string.Join("+", parts);
        }
        catch
        {
            // Text shown only when reading or formatting the saved shortcut throws.
            return "Ctrl+Shift+L";
        }
    }

    // ---------- Heart-rate status (sidebar caption) ----------

    /// <summary>
    /// Set the heart-rate status text and remember the state so the label can be
    /// re-drawn the next time the language changes. <paramref name="key"/> is the
    /// localization key; when <paramref name="bpm"/> is given it is formatted into it.
    /// </summary>
    private void SetHrStatusText(string key, int? bpm = null)
    {
        // The key and value are remembered so RefreshHeartRateLiveText can redraw the same caption
        // later.
        _hrStatusKey = key;
        _hrStatusBpm = bpm;
        var loc = LocalizationManager.Instance;
        // With a bpm such as 72, the number fills the localized template's first placeholder.
        // Without one, the template text is shown as it is.
        SrHrStatusText.Text = bpm is null
            ? loc[key]
            : string.Format(loc[key], bpm.Value);
    }

    /// <summary>
    /// Re-draw the heart-rate caption from the remembered state so a language switch
    /// updates the label immediately.
    /// </summary>
    private void RefreshHeartRateLiveText()
    {
        // Before any status has been set, a language change leaves the caption untouched.
        if (string.IsNullOrEmpty(_hrStatusKey)) return;
        var loc = LocalizationManager.Instance;
        SrHrStatusText.Text = _hrStatusBpm is null
            ? loc[_hrStatusKey]
            : string.Format(loc[_hrStatusKey], _hrStatusBpm.Value);
    }
}
