/*
 * Handles a group of settings-window actions: performance toggles, tip replays, a settings reset,
 * a factory reset, retro ROM library upkeep, row-wide click toggling and the save-backups panel.
 * Panel buttons all follow one pattern: highlight the button, hide every content panel, then show
 * one. Destructive actions ask for confirmation in a modal dialog owned by this window and report
 * the outcome in a second dialog. The settings reset rewrites the stores in place and refreshes
 * the controls. The factory reset hands its work to a detached PowerShell script and shuts the app
 * down, so the Data folder is no longer held open when it is deleted.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models.SaveBackup;
using EvmeRen.Services.Data.SaveBackup;

namespace EvmeRen.Views.Windows;

public partial class SettingsWindow
{
    private void PerformanceRow_Toggled(object sender, RoutedEventArgs e)
    {
        // Setting IsChecked from code raises the same Checked and Unchecked events, so while
        // _performanceLoading is set a change is ignored instead of being written back to
        // PerformanceSettings.
        if (_performanceLoading) return;
        // The checkbox Tag names the setting; a sender without a string Tag is ignored.
        if (sender is not CheckBox checkbox || checkbox.Tag is not string tile) return;

        // A null IsChecked (indeterminate) counts as off.
        bool on = checkbox.IsChecked == true;

        // Each change is saved as soon as it happens; a Tag that matches none of the cases falls
        // through and saves nothing.
        switch (tile)
        {
            case "DisableAnimations": PerformanceSettings.SetDisableAnimations(on); break;
            case "DisableVideos":     PerformanceSettings.SetDisableVideos(on); break;
            case "ReduceEffects":     PerformanceSettings.SetReduceEffects(on); break;
            case "FasterImages":      PerformanceSettings.SetFasterImages(on); break;
            case "ReduceBackground":  PerformanceSettings.SetReduceBackground(on); break;
            case "GameArtBackdrop":   PerformanceSettings.SetGameArtBackdropEnabled(on); break;
        }
    }

    private void ProTips_Click(object sender, RoutedEventArgs e)
    {
        HighlightButton(ProTipsButton);
        HideAllContentPanels();
        ProTipsContent.Visibility = Visibility.Visible;
    }

    private void ProTipsReplay_Click(object sender, RoutedEventArgs e)
    {
        // Stays null when no item is selected or the selected item has no string Tag, and that
        // leads to replaying every page below.
        string? pageId = null;
        try
        {
            if (ProTipsPageCombo?.SelectedItem is ComboBoxItem item && item.Tag is string tag) pageId = tag;
        }
        catch { }

        // The window closes before the replay is requested. Each step has its own try block, so a
        // failure while closing does not stop the request.
        try { Close(); } catch { }
        try
        {
            // "ALL" and an empty or missing selection both request a replay of every page; any
            // other tag replays only that page.
            if (string.IsNullOrEmpty(pageId) || pageId == "ALL")
                CoachMarkStore.RequestReplayAll();
            else
                CoachMarkStore.RequestReplay(pageId);
        }
        catch { }
    }

    private void ResetSettingsToDefault_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Views.Dialogs.ConfirmationDialog(
            "RESET SETTINGS TO DEFAULT",
            () => Tr("Are you sure you want to reset all settings to their default configuration? This will clear background selections, colors, launch preferences, filters, and all other saved application settings. Your game library data and configured directories will remain intact."),
            isConfirmation: true)
        {
            Owner = this,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        dialog.ShowDialog();
        // Result is false when the user cancels or closes the dialog, and then nothing is touched.
        if (!dialog.Result) return;

        try
        {
            // The directories are copied out before the settings file is deleted, because they are
            // read from that file and would be lost with it.
            var directories = new System.Collections.Generic.List<string>(EvmeRen.Services.Core.SettingsService.GetDirectoriesFromSettings());
            // Any exception from deleting the file or resetting a store lands in the catch below
            // and shows RESET FAILED; steps that already ran stay applied.
            ResetSettingsFilesToDefault();
            ApplyDefaultSettingsToControls();
            if (directories.Count > 0)
            {
                // Puts the captured directories back into the controls. StoreInitialValues runs
                // after this, so it sees the reset values together with the kept directories.
                ApplyDirectoriesFromSource(directories.ToArray(), updateInitialDirectories: false);
            }
            StoreInitialValues();
            // Cleared after the snapshot because putting the directories back is part of the
            // reset, not a change the user made.
            _vm.DirectoriesChanged = false;
            // Repaints open windows with the same defaults the controls were just given: GEAR
            // backgrounds on a solid color, without the app background.
            EvmeRen.Services.Core.ThemeSettings.ApplyBackgroundsToOpenWindows(
                "GEAR", "GEAR", useSolidColor: true, solidColor: null, useAppBackground: false);

            var complete = new EvmeRen.Views.Dialogs.ConfirmationDialog(
                "SETTINGS RESET COMPLETE",
                () => Tr("Application settings have been reset to their default configuration."),
                isConfirmation: false)
            {
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            complete.ShowDialog();
        }
        catch (Exception ex)
        {
            var failed = new EvmeRen.Views.Dialogs.ConfirmationDialog(
                "RESET FAILED",
                () => Tr("EvmeRen could not reset settings to default.") + " " + FriendlyError.For(ex),
                isConfirmation: false)
            {
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            failed.ShowDialog();
        }
    }

    private void ResetSettingsFilesToDefault()
    {
        string path = _vm.GetSettingsFilePath();
        if (File.Exists(path))
        {
            // File.Delete fails on a read-only file, so the attributes are reset to Normal first.
            File.SetAttributes(path, FileAttributes.Normal);
            File.Delete(path);
        }

        // Settings are sharded per feature: removing settings.json alone leaves every one of these intact,
        // so each store is cleared here as well.
        Helpers.AudioPreferences.ResetToDefaults();
        Helpers.ToastPreferences.ResetToDefaults();
        Helpers.OverlayPreferences.ResetToDefaults();
        Helpers.DiscordPreferences.ResetToDefaults();
        Helpers.SocialPreferences.ResetToDefaults();
        Helpers.ThemeColorPreferences.ResetToDefaults();
        Helpers.WindowStartupPreferences.ResetToDefaults();
        EvmeRen.Services.Core.SettingsService.ResetPerFeatureStoresToDefault();
        Helpers.SpeedrunPreferences.ResetToDefaults();
        Helpers.StatsInsightsPreferences.ResetToDefaults();
        Helpers.AccountPreferences.ResetToDefaults();
        Helpers.WindowStateStore.ResetToDefaults();
        Helpers.MainWindowPlacementStore.ResetToDefaults();
        Helpers.MiscFlagsStore.ResetToDefaults();
        Helpers.SpotlightPreferences.ResetToDefaults();

        // Theme and config stores
        EvmeRen.Services.Core.ThemeSettings.ResetThemeAndConfigStores();

        // The save-backup configuration is replaced with a newly built default. A failure here is
        // swallowed, so it does not turn the whole reset into a failure.
        try { SaveBackupStore.Save(new EvmeRen.Models.SaveBackup.SaveBackupConfig()); }
        catch { }
    }

    private void ApplyDefaultSettingsToControls()
    {
        SkipExitConfirmationCheckBox.IsChecked = false;

        // Selects the item tagged PCGAMES as the default start window; if no item has that tag,
        // the current selection stays.
        foreach (ComboBoxItem item in DefaultWindowComboBox.Items)
        {
            if (item.Tag != null && item.Tag.ToString() == "PCGAMES")
            {
                DefaultWindowComboBox.SelectedItem = item;
                break;
            }
        }

        // Selects the entry whose Id matches the machine's local time zone; if the list has no
        // such entry, the previous selection remains.
        foreach (object obj in TimezoneComboBox.Items)
        {
            if (obj is TimeZoneInfo tz && tz.Id == TimeZoneInfo.Local.Id)
            {
                TimezoneComboBox.SelectedItem = tz;
                break;
            }
        }

        // Empties the directory list; ResetSettingsToDefault puts the saved directories back
        // afterwards.
        ApplyDirectoriesFromSource(Array.Empty<string>(), updateInitialDirectories: false);
        SelectComboBoxItemByText(LoadingBackgroundComboBox, "GEAR");

        // These three values match the solid-color, no-app-background call in
        // ResetSettingsToDefault.
        AppBackgroundComboBox.SelectedItem = null;
        UseAppBackgroundCheckBox.IsChecked = false;
        UseSolidColorCheckBox.IsChecked = true;
        // Runs after the check boxes above are set, so it works from the default values.
        InitializeCheckboxStates();
    }

    private void ResetToFactoryDefault_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Views.Dialogs.ConfirmationDialog(
            "RESET TO FACTORY DEFAULT",
            () => Tr("Are you sure you want to reset EvmeRen back to factory default? All games will be removed, all settings will be reset to default, and all files in the Data folder will be permanently deleted. EvmeRen will close and restart automatically after the reset completes."),
            isConfirmation: true)
        {
            Owner = this,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        dialog.ShowDialog();
        // Cancelling leaves the games, settings and Data folder untouched.
        if (!dialog.Result) return;

        try
        {
            // The relaunch target is taken from the first source that yields a value. The last
            // fallback assumes the executable is named EvmeRen.exe in the base directory.
            string? programPath = Environment.ProcessPath
                ?? Process.GetCurrentProcess().MainModule?.FileName
                ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EvmeRen.exe");

            // Data is expected directly inside the folder the app runs from.
            string appFolder = AppDomain.CurrentDomain.BaseDirectory;
            string dataFolder = Path.Combine(appFolder, "Data");

            // A new GUID for each attempt gives every run its own script file in the temp folder.
            string scriptPath = Path.Combine(
                Path.GetTempPath(),
                $"EvmeRenFactoryReset_{Guid.NewGuid()}.ps1");

            // Both paths are placed inside single-quoted PowerShell strings, where a single quote
            // is written twice; for example C:\It's Apps becomes C:\It''s Apps.
            string safeDataFolder = dataFolder.Replace("'", "''");
            string safeProgramPath = programPath.Replace("'", "''");

            // Relaunch script run by a detached PowerShell after this process shuts down, so the
            // Data folder is no longer held open by the app. It waits up to 30 seconds for the
            // EvmeRen process to exit, force-stops any left over, deletes Data with up to 5
            // retries one second apart, then falls back to rd /s /q before starting the program
            // again.
            string script = $@"
# Wait for EvmeRen process to exit
$processName = 'EvmeRen'
$timeout = 30
$elapsed = 0
while ((Get-Process -Name $processName -ErrorAction SilentlyContinue) -and $elapsed -lt $timeout)
{{
    Start-Sleep -Seconds 1
    $elapsed++
}}

# Force kill any remaining EvmeRen processes
Get-Process -Name $processName -ErrorAction SilentlyContinue | Stop-Process -Force -ErrorAction SilentlyContinue
Start-Sleep -Seconds 2

# Delete Data folder with retries
# -LiteralPath everywhere: the folder sits under the install path, which can contain characters PowerShell
# would otherwise read as wildcards (square brackets especially) and then silently match nothing.
$dataPath = '{safeDataFolder}'
if (Test-Path -LiteralPath $dataPath)
{{
    Get-ChildItem -LiteralPath $dataPath -Recurse -Force | ForEach-Object {{
        try {{
            $_.Attributes = 'Normal'
        }} catch {{}}
    }}

    $maxRetries = 5
    $retryCount = 0
    $deleted = $false
    while (-not $deleted -and $retryCount -lt $maxRetries)
    {{
        try {{
            Remove-Item -LiteralPath $dataPath -Recurse -Force -ErrorAction Stop
            $deleted = $true
        }} catch {{
            $retryCount++
            Start-Sleep -Seconds 1
        }}
    }}

    if (-not $deleted)
    {{
        cmd /c 'rd /s /q ""{safeDataFolder}""' 2>$null
    }}
}}

Start-Sleep -Seconds 1
Start-Process -FilePath '{safeProgramPath}'

# Tidy up after ourselves: the script deletes its own file once the app has been relaunched, so a temp
# folder does not slowly fill with one leftover reset script per attempt. PowerShell has already read the
# whole file into memory by this point, so removing it mid-run is safe.
Remove-Item -LiteralPath $MyInvocation.MyCommand.Path -Force -ErrorAction SilentlyContinue
";

            // UTF8Encoding(true) writes a byte-order mark. Without it, Windows PowerShell reads a
            // script file in the system ANSI code page, and non-ASCII characters in the paths
            // would come out garbled.
            File.WriteAllText(scriptPath, script, new System.Text.UTF8Encoding(true));

            // -ExecutionPolicy Bypass stops the local policy from blocking the temp script. The
            // quotes around the path keep it whole when it has spaces. The hidden, windowless
            // start keeps the console out of sight.
            var psi = new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = $"-WindowStyle Hidden -ExecutionPolicy Bypass -File \"{scriptPath}\"",
                UseShellExecute = false,
                CreateNoWindow = true
            };
            // The started process is neither awaited nor kept, because the script has to outlive
            // this process.
            Process.Start(psi);

            // Shutdown lets the app exit, which ends the script's wait loop and frees the Data
            // folder. If anything above threw, the app keeps running and the error dialog appears
            // instead.
            Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            var failed = new EvmeRen.Views.Dialogs.ConfirmationDialog(
                "FACTORY RESET FAILED",
                () => Tr("EvmeRen could not complete the factory reset.") + " " + FriendlyError.For(ex),
                isConfirmation: false)
            {
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            failed.ShowDialog();
        }
    }

    private void DeleteDataFolderContentsPermanently()
    {
        // Only the contents are removed; the Data folder itself stays in place.
        string dataFolder = _vm.GetDataFolderPath();
        if (!Directory.Exists(dataFolder)) return;

        // Every file at every depth is set to Normal first, because one read-only file would make
        // the recursive directory delete below fail.
        foreach (string file in Directory.GetFiles(dataFolder, "*", SearchOption.AllDirectories))
        {
            File.SetAttributes(file, FileAttributes.Normal);
        }

        // Subfolders are removed recursively before the files left at the top level; any IO error
        // passes up to the caller.
        foreach (string directory in Directory.GetDirectories(dataFolder))
        {
            Directory.Delete(directory, recursive: true);
        }

        foreach (string file in Directory.GetFiles(dataFolder))
        {
            File.Delete(file);
        }
    }

    private void Retro_Click(object sender, RoutedEventArgs e)
    {
        HighlightButton(RetroButton);
        HideAllContentPanels();
        RetroContent.Visibility = Visibility.Visible;
    }

    private void ResetConsoleOrder_Click(object sender, RoutedEventArgs e)
    {
        var confirm = Views.Dialogs.DarkMessageBox.Show(
            LocalizationManager.Tr("Settings_Retro_ResetOrderConfirmBody"),
            LocalizationManager.Tr("Settings_Retro_ResetOrderConfirmTitle"),
            MessageBoxButton.YesNo, MessageBoxImage.Question, this);
        // Any answer other than Yes leaves the stored console order as it is.
        if (confirm != MessageBoxResult.Yes) return;

        RetroConsoleOrderStore.Clear();
        Views.Dialogs.DarkMessageBox.Show(
            LocalizationManager.Tr("Settings_Retro_ResetOrderDoneBody"),
            LocalizationManager.Tr("Settings_Retro_ResetOrderDoneTitle"),
            MessageBoxButton.OK, MessageBoxImage.Information, this);
    }

    private async void DeleteRomLibrary_Click(object sender, RoutedEventArgs e)
    {
        var confirm = Views.Dialogs.DarkMessageBox.Show(
            LocalizationManager.Tr("Settings_Retro_DeleteConfirmBody"),
            LocalizationManager.Tr("Settings_Retro_DeleteConfirmTitle"),
            MessageBoxButton.YesNo, MessageBoxImage.Warning, this);
        if (confirm != MessageBoxResult.Yes) return;

        // Starts at 0, so if the wipe throws, the completion message still appears with a count of
        // 0 and the error goes only to the crash-log breadcrumb.
        int removed = 0;
        try
        {
            // App.Services may be null; in that case null is passed on to WipeAsync.
            var library = App.Services?.GetService<EvmeRen.Services.Retro.IRomLibraryService>();
            removed = await EvmeRen.Helpers.Retro.RetroLibraryMaintenance.WipeAsync(library);
        }
        catch (Exception ex)
        {
            EvmeRen.Helpers.CrashLogger.Breadcrumb($"DeleteRomLibrary_Click failed: {ex.Message}");
        }

        Views.Dialogs.DarkMessageBox.Show(
            string.Format(LocalizationManager.Tr("Settings_Retro_DeleteDoneBody"), removed),
            LocalizationManager.Tr("Settings_Retro_DeleteDoneTitle"),
            MessageBoxButton.OK, MessageBoxImage.Information, this);
    }

    private async void CleanUpLibrary_Click(object sender, RoutedEventArgs e)
    {
        var library = App.Services?.GetService<EvmeRen.Services.Retro.IRomLibraryService>();
        // Returns without a message when no library service is registered.
        if (library == null) return;   // nothing loaded yet — nothing to clean up

        // Plan only works out what would change; nothing is modified until the user confirms
        // below.
        var (removeIds, relabel, result) =
            EvmeRen.Helpers.Retro.RetroLibraryCleanup.Plan(library.Games);

        // When there is nothing to remove or relabel, an information message takes the place of
        // the confirmation.
        if (!result.AnyChanges)
        {
            Views.Dialogs.DarkMessageBox.Show(
                LocalizationManager.Tr("Settings_Retro_CleanupNoneBody"),
                LocalizationManager.Tr("Settings_Retro_CleanupTitle"),
                MessageBoxButton.OK, MessageBoxImage.Information, this);
            return;
        }

        var confirm = Views.Dialogs.DarkMessageBox.Show(
            string.Format(LocalizationManager.Tr("Settings_Retro_CleanupConfirmBody"),
                          result.TracksRemoved, result.DuplicatesRemoved, result.Relabeled),
            LocalizationManager.Tr("Settings_Retro_CleanupConfirmTitle"),
            MessageBoxButton.YesNo, MessageBoxImage.Question, this);
        if (confirm != MessageBoxResult.Yes) return;

        try
        {
            // If this throws, the failure is only logged, and the completion message below still
            // appears.
            await EvmeRen.Helpers.Retro.RetroLibraryCleanup.ApplyAsync(library, removeIds, relabel);
        }
        catch (Exception ex)
        {
            EvmeRen.Helpers.CrashLogger.Breadcrumb($"CleanUpLibrary_Click failed: {ex.Message}");
        }

        // The counts come from the plan made earlier, not from what ApplyAsync actually did.
        Views.Dialogs.DarkMessageBox.Show(
            string.Format(LocalizationManager.Tr("Settings_Retro_CleanupDoneBody"),
                          result.TotalRemoved, result.Relabeled),
            LocalizationManager.Tr("Settings_Retro_CleanupTitle"),
            MessageBoxButton.OK, MessageBoxImage.Information, this);
    }

    private async void BackupRetroLibrary_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Filter = LocalizationManager.Tr("EvmeRen Retro Backup") + " (*.gsretro)|*.gsretro",
            Title = LocalizationManager.Tr("Settings_Retro_BackupTitle"),
            DefaultExt = "gsretro",
            FileName = "EvmeRen_" + LocalizedFileName.Part("Retro Backup", "EvmeRen") + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".gsretro"
        };
        // Any result other than true (cancel or close) aborts without writing a file.
        if (dlg.ShowDialog() != true) return;

        try
        {
            var library = App.Services?.GetService<EvmeRen.Services.Retro.IRomLibraryService>();
            // The returned count of entries goes into the success message; any exception shows the
            // failure message instead.
            int count = await EvmeRen.Helpers.Retro.RetroLibraryMaintenance.BackupAsync(library, dlg.FileName, DateTime.UtcNow);
            Views.Dialogs.DarkMessageBox.Show(
                string.Format(LocalizationManager.Tr("Settings_Retro_BackupDoneBody"), count),
                LocalizationManager.Tr("Settings_Retro_BackupDoneTitle"),
                MessageBoxButton.OK, MessageBoxImage.Information, this);
        }
        catch (Exception ex)
        {
            CrashLogger.Breadcrumb($"BackupRetroLibrary_Click failed: {ex.Message}");
            Views.Dialogs.DarkMessageBox.Show(
                LocalizationManager.Tr("Settings_Retro_BackupFailBody"),
                LocalizationManager.Tr("Settings_Retro_BackupFailTitle"),
                MessageBoxButton.OK, MessageBoxImage.Warning, this);
        }
    }

    private async void RestoreRetroLibrary_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "EvmeRen Retro Backup (*.gsretro)|*.gsretro|All files (*.*)|*.*",
            Title = LocalizationManager.Tr("Settings_Retro_RestoreTitle"),
            CheckFileExists = true
        };
        if (dlg.ShowDialog() != true) return;

        // result is set on both paths, so an exception from the call and a failure reported in the
        // result share the single message below.
        EvmeRen.Models.Retro.RetroRestoreResult result;
        try
        {
            var library = App.Services?.GetService<EvmeRen.Services.Retro.IRomLibraryService>();
            result = await EvmeRen.Helpers.Retro.RetroLibraryMaintenance.RestoreAsync(library, dlg.FileName);
        }
        catch (Exception ex)
        {
            CrashLogger.Breadcrumb($"RestoreRetroLibrary_Click failed: {ex.Message}");
            result = new EvmeRen.Models.Retro.RetroRestoreResult { Failed = true };
        }

        if (result.Failed)
        {
            Views.Dialogs.DarkMessageBox.Show(
                LocalizationManager.Tr("Settings_Retro_RestoreFailBody"),
                LocalizationManager.Tr("Settings_Retro_RestoreFailTitle"),
                MessageBoxButton.OK, MessageBoxImage.Warning, this);
            return;
        }

        string title = LocalizationManager.Tr("Settings_Retro_RestoreDoneTitle");
        string body;
        // With nothing missing, the plain count is shown; otherwise the message lists the entries
        // that were not found.
        if (result.Missing.Count == 0)
        {
            body = string.Format(LocalizationManager.Tr("Settings_Retro_RestoreDoneBody"), result.Restored);
        }
        else
        {
            // At most 15 missing entries are listed; with 18 missing, 15 names are shown, followed
            // by a line for the 3 more.
            var shown = result.Missing.Take(15);
            string list = string.Join("\n", shown);
            if (result.Missing.Count > 15) list += "\n" + string.Format(LocalizationManager.Tr("Settings_Retro_RestoreMissingMore"), result.Missing.Count - 15);
            body = string.Format(LocalizationManager.Tr("Settings_Retro_RestoreMissingBody"), result.Restored, result.Missing.Count)
                   + "\n\n" + list;
        }
        Views.Dialogs.DarkMessageBox.Show(body, title, MessageBoxButton.OK, MessageBoxImage.Information, this);
    }

    // Makes the whole settings row a click target, not just the small switch on its right.
    //
    // Does nothing while the row's switch is disabled or not hit-testable.
    // Skips the click when it started on actual controls (the switch / a combo-box / a button in the row) so
    // (a) clicking the switch doesn't toggle twice, and (b) the combo-box & round back button keep working.
    private void SettingsRow_ClickToggle(object sender, MouseButtonEventArgs e)
    {
        if (e.Handled) return;                                              // already handled
        if (sender is not FrameworkElement row) return;

        // Walks up from the element actually clicked toward the row and stops at the row itself,
        // so controls outside the row are never examined.
        for (DependencyObject? d = e.OriginalSource as DependencyObject;
             d != null && !ReferenceEquals(d, row);
             d = GetParentSafe(d))
        {
            if (d is ButtonBase || d is ComboBox || d is TextBoxBase || d is RangeBase || d is Thumb
                || d is PasswordBox)
                return;   // interacting with a control in the row — let that control do its own thing
        }

        var toggle = FindToggle(row);
        // A null IsChecked counts as false, so an indeterminate switch becomes checked.
        if (toggle != null && toggle.IsEnabled && toggle.IsHitTestVisible)
            toggle.IsChecked = !toggle.IsChecked.GetValueOrDefault();
    }

    // Parent lookup that stays safe for synthesized / non-visual OriginalSource values.
    private static DependencyObject? GetParentSafe(DependencyObject d)
    {
        try
        {
            // VisualTreeHelper.GetParent throws for elements that are neither Visual nor Visual3D,
            // such as text content elements. Those elements, and any failure, fall back to the
            // logical parent, and a null result ends the caller's walk.
            if (d is Visual || d is System.Windows.Media.Media3D.Visual3D) return VisualTreeHelper.GetParent(d);
        }
        catch { }
        return LogicalTreeHelper.GetParent(d);
    }

    // First ToggleButton inside `root`. Skips ComboBoxes entirely, so the drop-down toggle inside a
    // combo-box is never taken for the row's switch.
    private static ToggleButton? FindToggle(DependencyObject root)
    {
        // Searches depth-first in child order, so a toggle nested inside an earlier child wins
        // over one in a later sibling.
        int n = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < n; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child is System.Windows.Controls.ComboBox) continue;   // not a valid toggle target for a row
            if (child is ToggleButton tb) return tb;
            var nested = FindToggle(child);
            if (nested != null) return nested;
        }
        return null;
    }

    // ===== Save Backups panel =====

    // Resolved on first use, falling back to a new instance when none is registered.
    private SaveBackupSettingsStore SaveBackupStore =>
        _saveBackupStore ?? (_saveBackupStore = App.Services.GetService<SaveBackupSettingsStore>() ?? new SaveBackupSettingsStore());

    private void SaveBackups_Click(object sender, RoutedEventArgs e)
    {
        HighlightButton(SaveBackupsButton);
        HideAllContentPanels();
        SaveBackupsContent.Visibility = Visibility.Visible;
        // Cleared before the rebuild so the section opens without a status message from an earlier
        // visit.
        _saveBkStatusMessage = string.Empty;
        BuildSaveBackupsSection();
        // Called every time the panel opens; the flag inside keeps the language handler to a
        // single registration.
        EnsureSaveBackupsLanguageHook();
    }

    private void EnsureSaveBackupsLanguageHook()
    {
        if (_saveBackupsLanguageHooked) return;
        // Set once and never cleared, so this window registers the handler at most once.
        _saveBackupsLanguageHooked = true;
        Helpers.Localization.LocalizationRefresh.OnLanguageChanged(this, RebuildSaveBackupsLocalizedText);
    }

    private void RebuildSaveBackupsLocalizedText()
    {
        // A hidden panel is skipped; it gets rebuilt in the current language the next time
        // SaveBackups_Click opens it.
        if (SaveBackupsContent == null || SaveBackupsContent.Visibility != Visibility.Visible) return;
        BuildSaveBackupsSection();
    }
}
