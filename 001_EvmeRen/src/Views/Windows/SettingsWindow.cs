/*
 * Holds the save-backup, privacy and settings-loading parts of the settings window. The backup
 * helpers share caches keyed three ways: game folder paths by internal id in
 * _saveBkGameFolderPaths, snapshot folder lists by game folder in _saveBkSnapshotFolders, and file
 * counts and sizes by snapshot folder in _saveBkSnapshotSizes. Row building, the expand toggle and
 * restore read these caches and redraw one game row, or the whole section when that row can't be
 * found. LoadSettings copies stored preferences into the controls, and StoreInitialValues then
 * records what the controls show as the view model's baseline, so it must run after loading.
 */
#nullable disable
namespace EvmeRen.Views.Windows {
    using EvmeRen.Controls;
    using EvmeRen.Helpers;
    using EvmeRen.Helpers.Achievements;
    using EvmeRen.Helpers.Diagnostics;
    using EvmeRen.Helpers.Input;
    using EvmeRen.Helpers.Localization;
    using EvmeRen.Helpers.SaveBackup;
    using EvmeRen.Models;
    using EvmeRen.Models.SaveBackup;
    using EvmeRen.Services;
    using EvmeRen.Services.Core;
    using EvmeRen.Services.Data.SaveBackup;
    using EvmeRen.Services.Economy;
    using EvmeRen.ViewModels;
    using EvmeRen.Views.Dialogs;
    using EvmeRen.Views.Windows;
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Text.Json;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Controls;

    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// Walks every file under the snapshot folder recursively, skipping backup-info.json in any
        /// letter case. A file whose size can't be read is still counted, and if listing the folder
        /// fails the result is (0, 0). Example: backup-info.json plus files of 1,000 and 2,000
        /// bytes gives (2, 3000).
        /// </summary>
        private static (int Count, long Bytes) SaveBkMeasureSnapshot(string snapFolder) {
            int count = 0; long bytes = 0;
            try { foreach (var f in System.IO.Directory.GetFiles(snapFolder, "*", System.IO.SearchOption.AllDirectories)) { if (string.Equals(System.IO.Path.GetFileName(f), "backup-info.json", StringComparison.OrdinalIgnoreCase)) continue; count++; try { bytes += new System.IO.FileInfo(f).Length; } catch { } } }
            catch { }
            return (count, bytes);
        }

        /// <summary>
        /// Returns an empty string for a null game, a failing or empty internal id, or a failing
        /// folder lookup. None of these failures is cached, so they are retried on the next call. A
        /// successful lookup is cached by internal id exactly as GetGameFolder returned it.
        /// </summary>
        private string SaveBkGameFolder(GameData g) {
            if (g == null) return string.Empty;
            string internalId;
            try { internalId = InternalIdHelper.ComputeInternalId(g); }
            catch { return string.Empty; }
            if (string.IsNullOrEmpty(internalId)) return string.Empty;
            string path;
            if (_saveBkGameFolderPaths.TryGetValue(internalId, out path)) return path;
            try { path = EvmeRen.Helpers.SaveBackup.SavedGamesPaths.GetGameFolder(g); }
            catch { return string.Empty; }
            _saveBkGameFolderPaths[internalId] = path;
            return path;
        }

        /// <summary>
        /// Returns false when the game has no folder or its folder has no scan entry. This keeps
        /// "not scanned yet" apart from a scanned game with zero snapshots, which returns true with
        /// count 0.
        /// </summary>
        private bool SaveBkTryGetSnapshotCount(GameData g, out int count) {
            count = 0;
            string folder = SaveBkGameFolder(g);
            if (string.IsNullOrEmpty(folder)) return false;
            List<string> snaps;
            if (!_saveBkSnapshotFolders.TryGetValue(folder, out snaps) || snaps == null) return false;
            count = snaps.Count; return true;
        }

        /// <summary>
        /// True only when the folder was scanned and every listed snapshot has a size entry. A
        /// scanned but empty list counts as measured.
        /// </summary>
        private bool SaveBkSnapshotsMeasured(GameData g) {
            string folder = SaveBkGameFolder(g);
            if (string.IsNullOrEmpty(folder)) return false;
            List<string> snaps;
            if (!_saveBkSnapshotFolders.TryGetValue(folder, out snaps) || snaps == null) return false;
            foreach (var s in snaps) if (!_saveBkSnapshotSizes.ContainsKey(s)) return false;
            return true;
        }

        /// <summary>
        /// Swaps only this game's row and keeps its position in the panel. Every way of failing to
        /// find the old row, whether null game, bad id, no cached row or a row no longer in the
        /// panel, falls back to rebuilding the whole section.
        /// </summary>
        private void SaveBkRefreshGameRow(GameData g) {
            if (g == null || SaveBackupsBodyPanel == null) { BuildSaveBackupsSection(); return; }
            string internalId;
            try { internalId = InternalIdHelper.ComputeInternalId(g); }
            catch { BuildSaveBackupsSection(); return; }
            Border oldRow;
            if (string.IsNullOrEmpty(internalId) || !_saveBkGameRows.TryGetValue(internalId, out oldRow) || oldRow == null) { BuildSaveBackupsSection(); return; }
            // The cached row may have been detached by an earlier full rebuild, so its index is
            // checked before replacing.
            int index = SaveBackupsBodyPanel.Children.IndexOf((UIElement)oldRow);
            if (index < 0) { BuildSaveBackupsSection(); return; }
            Border newRow = BuildGameRow(g, SaveBackupStore);
            SaveBackupsBodyPanel.Children.RemoveAt(index);
            SaveBackupsBodyPanel.Children.Insert(index, (UIElement)newRow);
        }

        private void SaveBkToggleSnapshots(GameData g) {
            if (g == null) return;
            string internalId;
            try { internalId = InternalIdHelper.ComputeInternalId(g); }
            catch { return; }
            if (string.IsNullOrEmpty(internalId)) return;
            // HashSet.Add returns false when the id is already present, so this one line flips the
            // game between expanded and collapsed.
            if (!_expandedBackupGames.Add(internalId)) _expandedBackupGames.Remove(internalId);
            // Rescans only when expanding and some snapshot lacks sizes, so the labels can show
            // counts and MB. Collapsing never rescans.
            if (_expandedBackupGames.Contains(internalId) && !SaveBkSnapshotsMeasured(g)) SaveBkRescanGame(g);
            SaveBkRefreshGameRow(g);
        }

        /// <summary>
        /// Gives an empty panel when the game was never scanned and a "No saved versions yet."
        /// message when it was scanned with zero snapshots.
        /// </summary>
        private StackPanel SaveBkBuildSnapshotList(GameData g, SaveBackupSettingsStore store) {
            var panel = new StackPanel { Orientation = Orientation.Vertical, Margin = new Thickness(0, 8, 0, 0) };
            string folder = SaveBkGameFolder(g);
            List<string> snaps;
            if (string.IsNullOrEmpty(folder) || !_saveBkSnapshotFolders.TryGetValue(folder, out snaps) || snaps == null)
                return panel;
            if (snaps.Count == 0) {
                panel.Children.Add(new TextBlock { Text = LocalizationManager.Tr("No saved versions yet."), Foreground = SaveBkBrush("#9A9A9A"), FontSize = FontScaleService.Scaled(11) });
                return panel;
            }
            // Folder names are compared ordinally in descending order. This is newest first only
            // while names begin with a timestamp that sorts as text.
            foreach (var snap in snaps.OrderByDescending(d => Path.GetFileName(d), StringComparer.Ordinal)) {
                var rowGrid = SaveBkTwoColumnGrid();
                var label = new TextBlock { Text = SaveBkSnapshotLabel(snap), Foreground = SaveBkBrush("#C8C8C8"), FontSize = FontScaleService.Scaled(11), VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
                Grid.SetColumn(label, 0);
                var restore = SaveBkButton(LocalizationManager.Tr("Restore"));
                // Each loop pass gets its own snap variable, so every button restores its own
                // snapshot and disables itself while the restore runs.
                restore.Click += (s, e) => SaveBkDoRestore(g, snap, restore);
                Grid.SetColumn(restore, 1);
                rowGrid.Children.Add(label); rowGrid.Children.Add(restore);
                panel.Children.Add(new Border { Background = SaveBkBrush("#101216"), CornerRadius = new CornerRadius(4), Padding = new Thickness(8), Margin = new Thickness(0, 0, 0, 6), Child = rowGrid });
            }
            return panel;
        }

        private string SaveBkSnapshotLabel(string snapFolder) {
            string when = SaveBkFormatSnapshotTime(snapFolder);
            (int Count, long Bytes) info;
            // A snapshot with no measured size shows only its time.
            if (!_saveBkSnapshotSizes.TryGetValue(snapFolder, out info)) return when;
            // Converts bytes to binary megabytes. Example: 5,242,880 bytes shows as 5.0 MB.
            double mb = info.Bytes / (1024.0 * 1024.0);
            return string.Format(CultureInfo.CurrentCulture, LocalizationManager.Tr("{0}  -  {1} files, {2:0.0} MB"), when, info.Count, mb);
        }

        private static string SaveBkFormatSnapshotTime(string snapFolder) {
            string f = Path.GetFileName(snapFolder);
            // Only the first 19 characters are parsed, so text after the timestamp is ignored. A
            // shorter name is parsed whole.
            string stamp = f.Length >= 19 ? f.Substring(0, 19) : f;
            DateTime dt;
            // Parses with the invariant culture but displays in the user's culture. A name that
            // doesn't parse is shown with underscores turned into spaces, e.g. "abc_def" becomes
            // "abc def".
            if (DateTime.TryParseExact(stamp, SaveBkSnapshotFolderFormat, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out dt))
                return dt.ToString("g", CultureInfo.CurrentCulture);
            return f.Replace('_', ' ');
        }

        /// <summary>
        /// Runs from a button click as async void. It asks for confirmation, disables the button,
        /// runs RestoreMulti on a worker thread, then reports the outcome and rescans.
        /// </summary>
        private async void SaveBkDoRestore(GameData g, string snapshotFolder, Button restoreButton) {
            string gameName = string.IsNullOrWhiteSpace(g.Name) ? LocalizationManager.Tr("this game") : g.Name;
            MessageBoxResult confirm = DarkMessageBox.Show(string.Format(LocalizationManager.Tr("This will overwrite {0}'s current saves with this backup. Your current saves are copied to a safety folder first, so you can undo. Continue?"), gameName), LocalizationManager.Tr("Restore saved game"), MessageBoxButton.YesNo, MessageBoxImage.Warning, this);
            if (confirm != MessageBoxResult.Yes) return;
            // A non-string button content is restored as the translated "Restore" text.
            string originalText = restoreButton.Content as string ?? LocalizationManager.Tr("Restore");
            restoreButton.IsEnabled = false;
            // Progress<T> is created on the UI thread, so its callbacks run there and may set the
            // button text. Example: "2/3 – label – 10/40" means location 2 of 3, 10 of 40 files. A
            // failing update is swallowed so it can't break the restore.
            var progress = new Progress<RestoreProgress>(p => {
                try {
                    string label = SaveLocationLabeler.Friendly(p.LocationLabel);
                    restoreButton.Content = string.Format(System.Globalization.CultureInfo.CurrentCulture, "{0}/{1} – {2} – {3}/{4}", p.LocationIndex, p.LocationCount, label, p.Done, p.Total);
                } catch { }
            });
            SaveRestoreResult result;
            // Any exception from the restore becomes status "error", which falls into the generic
            // "files may be in use" message.
            try { result = await Task.Run(() => new SaveRestoreService().RestoreMulti(g, snapshotFolder, DateTime.Now, progress)); }
            catch { result = new SaveRestoreResult { Status = "error" }; }
            // An exception here would escape this async void method unhandled,
            // so restore the button and rescan inside their own guard.
            try {
                restoreButton.Content = originalText;
                restoreButton.IsEnabled = true;
                if (result.Status == "ok") {
                    DarkMessageBox.Show(string.Format(LocalizationManager.Tr("Restored {0} files. Your previous saves were kept as a safety copy."), result.FilesRestored), LocalizationManager.Tr("Restore complete"), MessageBoxButton.OK, MessageBoxImage.Information, this);
                    // Tell the user plainly in the app with a toast.
                    SaveBackupToast.Show(
                        LocalizationManager.Tr("Saves restored"),
                        string.Format(LocalizationManager.Tr("Restored {0} files"), result.FilesRestored),
                        AchievementIconMapper.FirstUsableCover(g.RowThumbnailPath, g.CoverImagePath, g.CustomCoverImagePath, g.HeaderImagePath, g.CapsuleImagePath));
                } else if (result.Status == "no_source") DarkMessageBox.Show(LocalizationManager.Tr("Couldn't find where to restore these saves (the backup is missing its source folder)."), LocalizationManager.Tr("Restore failed"), MessageBoxButton.OK, MessageBoxImage.Warning, this);
                else DarkMessageBox.Show(LocalizationManager.Tr("Restore didn't complete. The files may be in use — close the game and try again."), LocalizationManager.Tr("Restore failed"), MessageBoxButton.OK, MessageBoxImage.Warning, this);
                // Rescans after every outcome, failures included, so the list shows the folder as
                // it now is.
                SaveBkRescanGame(g);
            } catch (Exception ex) { CrashLogger.Breadcrumb("SaveBackups restore follow-up failed (suppressed): " + ex.Message); }
        }


        private void Security_Click(object sender, RoutedEventArgs e) { HighlightButton(SecurityButton); HideAllContentPanels(); SecurityContent.Visibility = Visibility.Visible; SeedSecurityControls(); }
        private void SecurityContent_Loaded(object sender, RoutedEventArgs e) => SeedSecurityControls();
        /// <summary>
        /// _securityLoading makes SecurityRow_Toggled ignore the Checked events raised while these
        /// boxes are set from code, so seeding writes nothing back. It is cleared after the
        /// try/catch, so a failure can't leave it set.
        /// </summary>
        private void SeedSecurityControls() {
            _securityLoading = true;
            try {
                PsPrivacyModeCheck.IsChecked = AccountPreferences.StreamerMode;
                PsAutoPrivacyGameCheck.IsChecked = AccountPreferences.AutoPrivacyWhileGameRunning;
                PsStartLaunchPrivateCheck.IsChecked = AccountPreferences.StartLaunchPrivate;
                // The "hide" boxes show the inverse of the stored "show" preferences.
                PsHideCreditsCheck.IsChecked = !AccountPreferences.ShowAccountBarCredits;
                PsHideGameScoreCheck.IsChecked = !AccountPreferences.ShowAccountBarGameScore;
                PsHideLevelCheck.IsChecked = !AccountPreferences.ShowAccountBarLevel;
            } catch { }
            _securityLoading = false;
        }
        /// <summary>
        /// Picks the preference by the checkbox Tag and ignores unknown tags. The Hide tags store
        /// the inverted value: ticking HideCredits sets ShowAccountBarCredits to false.
        /// </summary>
        private void SecurityRow_Toggled(object sender, RoutedEventArgs e) {
            if (_securityLoading) return;
            if (!(sender is CheckBox cb) || !(cb.Tag is string tag)) return;
            bool on = cb.IsChecked == true;
            switch (tag) {
                case "PrivacyMode": AccountPreferences.StreamerMode = on; break;
                case "AutoPrivacy": AccountPreferences.AutoPrivacyWhileGameRunning = on; break;
                case "StartLaunchPrivate": AccountPreferences.StartLaunchPrivate = on; break;
                case "HideCredits": AccountPreferences.ShowAccountBarCredits = !on; break;
                case "HideGameScore": AccountPreferences.ShowAccountBarGameScore = !on; break;
                case "HideLevel": AccountPreferences.ShowAccountBarLevel = !on; break;
            }
        }

        private void LoadSettings() {
            ShowSystemTrayIconCheckBox.IsChecked = WindowStartupPreferences.ShowSystemTrayIcon;
            LaunchWithWindowsCheckBox.IsChecked = WindowStartupPreferences.LaunchWithWindows;
            MinimizeToTaskiconOnCloseCheckBox.IsChecked = WindowStartupPreferences.MinimizeToTaskiconOnClose;
            MinimizeToTaskiconCheckBox.IsChecked = WindowStartupPreferences.MinimizeToTaskicon;
            StartMinimizedToTaskiconCheckBox.IsChecked = WindowStartupPreferences.StartMinimizedToTaskicon;
            SkipExitConfirmationCheckBox.IsChecked = EvmeRen.Services.Core.SettingsService.GetSkipExitConfirmation();

            string currentDefaultWindow = EvmeRen.Services.Core.SettingsService.GetDefaultWindow();
            // While game adding is in progress, the PC games window is shown as the default
            // whatever was saved.
            if (_vm.GameAddingInitiated) currentDefaultWindow = "PCGAMES";

            ComboBoxItem? matchingItem = null;
            foreach (ComboBoxItem item in DefaultWindowComboBox.Items)
            {
                if (item.Tag != null && string.Equals(item.Tag.ToString(), currentDefaultWindow, StringComparison.OrdinalIgnoreCase))
                {
                    matchingItem = item;
                    break;
                }
            }

            // An unknown saved value falls back to the PCGAMES item. If neither exists, the
            // selection is left unchanged.
            if (matchingItem == null)
            {
                foreach (ComboBoxItem item in DefaultWindowComboBox.Items)
                {
                    if (item.Tag != null && string.Equals(item.Tag.ToString(), "PCGAMES", StringComparison.OrdinalIgnoreCase))
                    {
                        matchingItem = item;
                        break;
                    }
                }
            }

            if (matchingItem != null)
                DefaultWindowComboBox.SelectedItem = matchingItem;

            string currentTimezone = EvmeRen.Services.Core.SettingsService.GetTimezone();
            // Selects a zone only on an exact Id match. Otherwise the combo box keeps its current
            // selection.
            foreach (var item in TimezoneComboBox.Items)
            {
                if (item is TimeZoneInfo tz && tz.Id == currentTimezone)
                {
                    TimezoneComboBox.SelectedItem = item;
                    break;
                }
            }

            // A failure here leaves the background checkboxes as they were, but colour, text-size
            // and app-size setup below still runs.
            try
            {
                var dirs = EvmeRen.Services.Core.SettingsService.GetDirectoriesFromSettings();
                ApplyDirectoriesFromSource(dirs, false);

                var (_, _, useAppBg, useSolid) = ThemeSettings.LoadBackgroundSettings();
                UseAppBackgroundCheckBox.IsChecked = useAppBg;
                UseSolidColorCheckBox.IsChecked = useSolid;
            }
            catch (Exception) { }

            InitializeColorSwatchRows();
            InitTextSizeControls();
            InitAppSizeControls();
        }

        private void InitializeCheckboxStates()
        {
            try
            {
                // Makes sure at least one background mode is checked, with solid colour as the
                // default.
                if (UseAppBackgroundCheckBox.IsChecked != true && UseSolidColorCheckBox.IsChecked != true)
                {
                    UseSolidColorCheckBox.IsChecked = true;
                }

                bool solidActive = UseSolidColorCheckBox.IsChecked == true;
                bool appBgActive = UseAppBackgroundCheckBox.IsChecked == true;
                bool hasPurchasedBg = _vm.HasAnyPurchasedBackground();
                // The background picker is enabled only when a background has been bought,
                // whichever mode is active.
                AppBackgroundComboBox.IsEnabled = hasPurchasedBg;
                AppBackgroundComboBox.Opacity = hasPurchasedBg ? 1.0 : 0.5;

                // LoadSettings sets both boxes independently, so both can be checked. Solid is
                // tested first and wins, which leaves the colour picker enabled.
                if (solidActive)
                {
                    OpenColorPickerButton.IsEnabled = true;
                    OpenColorPickerButton.Opacity = 1.0;
                }
                else if (appBgActive)
                {
                    OpenColorPickerButton.IsEnabled = false;
                    OpenColorPickerButton.Opacity = 0.5;
                }
            }
            catch (Exception) { }
        }

        private void StoreInitialValues()
        {
            _vm.InitialSkipExitConfirmation = SkipExitConfirmationCheckBox.IsChecked == true;
            // Falls back to "PCGAMES" when nothing is selected or the item has no Tag, and to the
            // local time zone when no zone is selected.
            _vm.InitialDefaultWindow = DefaultWindowComboBox.SelectedItem is ComboBoxItem item ? (item.Tag?.ToString() ?? "PCGAMES") : "PCGAMES";
            _vm.InitialTimezone = TimezoneComboBox.SelectedItem is TimeZoneInfo tz ? tz.Id : TimeZoneInfo.Local.Id;
            // An indeterminate (null) tray or launch box counts as true, while the minimize boxes
            // count null as false.
            _vm.InitialShowSystemTrayIcon = ShowSystemTrayIconCheckBox.IsChecked ?? true;
            _vm.InitialLaunchWithWindows = LaunchWithWindowsCheckBox.IsChecked ?? true;
            _vm.InitialMinimizeToTaskiconOnClose = MinimizeToTaskiconOnCloseCheckBox.IsChecked == true;
            _vm.InitialMinimizeToTaskicon = MinimizeToTaskiconCheckBox.IsChecked == true;
            _vm.InitialStartMinimizedToTaskicon = StartMinimizedToTaskiconCheckBox.IsChecked == true;
            _vm.InitialUseAppBackground = UseAppBackgroundCheckBox.IsChecked == true;
            _vm.InitialUseSolidColor = UseSolidColorCheckBox.IsChecked ?? true;
            _vm.InitialAppBackground = AppBackgroundComboBox.SelectedItem?.ToString() ?? "GEAR";
            _vm.InitialLoadingBackground = LoadingBackgroundComboBox.SelectedItem?.ToString() ?? "GEAR";

            // The main window background is recorded only if a MainWindow is open. Otherwise those
            // baseline fields keep their earlier values.
            var main = Application.Current.Windows.OfType<MainWindow>().FirstOrDefault();
            if (main != null)
            {
                _vm.InitialMainWindowBackgroundImagePath = main.ViewModel.BackgroundImagePath;
                _vm.InitialMainWindowSolidColorBackground = main.ViewModel.SolidColorBackground;
                _vm.InitialMainWindowSolidColorSet = main.ViewModel.SolidColorBackground != null;
            }
            _vm.SyncInitialDirectoriesBaseline();
        }
    }
}
