/*
 * Builds the Save Backups settings tab as WPF elements in code and refreshes it from a disk scan
 * that runs on a background thread. BuildSaveBackupsSection fills the XAML body panel with the
 * global toggles, the retention row, a status line and one card per library game, and it registers
 * each card by internal id so that a single row can be swapped later. Snapshot folders and sizes
 * come from caches that SaveBkEnsureDiskScan (for the whole library) or SaveBkRescanGame (for one
 * game) fill off the UI thread. Both hand their results to SaveBkPublishScan, which writes the
 * caches on the dispatcher and then rebuilds the tab or the one row. The shared flags
 * _saveBkDiskCacheWarm, _saveBkScanRunning and _saveBkScanToken make sure only one whole-library
 * scan is in flight and that its result is used only while it is still the newest scan.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using EvmeRen.Helpers.Localization;
using EvmeRen.Services.Core;

namespace EvmeRen.Views.Windows
{
    public partial class SettingsWindow
    {
        // The tab body lives in the XAML (SaveBackupsBodyPanel); this rebuilds it in
        // place instead of rebuilding the whole panel - mutating the XAML-declared tree.
        private void BuildSaveBackupsSection()
        {
            // Without the panel there is nothing to fill, so the row registry and the status block
            // are left as they are.
            if (SaveBackupsBodyPanel is null) return;
            SaveBackupsBodyPanel.Children.Clear();
            // Rebuilds replace every per-game row object; the registry is rebuilt
            // inside BuildGameRow, so clear it here first.
            _saveBkGameRows.Clear();
            // Both global toggles rebuild the whole section from their callbacks, so the labels
            // and retention text read from the store again after every change.
            var store = SaveBackupStore;

            SaveBackupsBodyPanel.Children.Add(BuildToggleRow(
                LocalizationManager.Tr("Automatically back up game saves"),
                store.GetGlobalEnabled(),
                on => { store.SetGlobalEnabled(on); BuildSaveBackupsSection(); }));

            SaveBackupsBodyPanel.Children.Add(BuildRetentionRuleRow());

            // Consent-gated sharing of the user-chosen folder pattern. The folder is ALWAYS
            // remembered locally on the card above; THIS toggle alone decides whether the
            // anonymous pattern leaves the machine.
            SaveBackupsBodyPanel.Children.Add(BuildToggleRow(
                LocalizationManager.Tr("Help improve auto-detection by sharing the folder you picked (no file contents are ever sent)"),
                store.GetShareSaveLocations(),
                on => { store.SetShareSaveLocations(on); BuildSaveBackupsSection(); }));

            // Manual safety net for games the library scan skips (external games, or ones
            // added by EXE).
            var openFolderBtn = SaveBkButton(LocalizationManager.Tr("Open Saved Games folder"));
            // Opening the folder clears any earlier status message when it works; when it fails,
            // the exception is only logged and a short message is shown in the amber status line
            // below.
            openFolderBtn.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            openFolderBtn.Margin = new Thickness(0, 2, 0, 6);
            openFolderBtn.Click += (s, e) =>
            {
                try
                {
                    var root = Helpers.SaveBackup.SavedGamesPaths.GetSavedGamesRoot();
                    // UseShellExecute lets the shell open a folder path in the file browser, which
                    // Process.Start cannot do otherwise.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = root, UseShellExecute = true });
                    SetSaveBackupsStatus(string.Empty);
                }
                catch (Exception ex)
                {
                    Helpers.CrashLogger.Breadcrumb("SaveBackups open Saved Games folder failed (suppressed): " + ex.Message);
                    SetSaveBackupsStatus(LocalizationManager.Tr("Couldn't open the Saved Games folder."));
                }
            };
            SaveBackupsBodyPanel.Children.Add(openFolderBtn);

            // The text comes from _saveBkStatusMessage, not from the old TextBlock, so a message
            // set while the section was being rebuilt or hidden still shows after the rebuild.
            _saveBkStatusText = new System.Windows.Controls.TextBlock
            {
                Text = _saveBkStatusMessage,
                Foreground = SaveBkBrush("#FFB300"),
                FontSize = FontScaleService.Scaled(11),
                TextWrapping = System.Windows.TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 12),
                Visibility = string.IsNullOrEmpty(_saveBkStatusMessage) ? Visibility.Collapsed : Visibility.Visible,
            };
            SaveBackupsBodyPanel.Children.Add(_saveBkStatusText);

            SaveBackupsBodyPanel.Children.Add(new TextBlock
            {
                Text = LocalizationManager.Tr("Per-game backups"),
                Foreground = SaveBkBrush("#00C853"),
                FontSize = FontScaleService.Scaled(12),
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 6, 0, 8),
            });

            // An empty list also covers the case where the main window or its view model could not
            // be read, because the snapshot falls back to a new empty list.
            List<Models.GameData> games = GetBackupLibrarySnapshot();
            if (games.Count == 0)
            {
                SaveBackupsBodyPanel.Children.Add(new TextBlock
                {
                    Text = LocalizationManager.Tr("No games in your library yet."),
                    Foreground = SaveBkBrush("#9A9A9A"),
                    FontSize = FontScaleService.Scaled(12),
                });
                // Returning here means no disk scan starts while the library is empty.
                return;
            }

            // This is started before the rows are drawn. On the first visit the caches are still
            // cold, so the rows are drawn from whatever is cached, and when the scan publishes,
            // the section is rebuilt. That nested rebuild finds the cache warm and returns at
            // once, so it cannot loop.
            SaveBkEnsureDiskScan(games);

            // Null entries are dropped, and games with no name sort as an empty string, which
            // places them first. The case-insensitive order keeps, for example, "alpha" before
            // "Beta".
            foreach (var g in games.Where(x => x != null).OrderBy(x => x?.Name ?? string.Empty, StringComparer.OrdinalIgnoreCase))
            {
                SaveBackupsBodyPanel.Children.Add(BuildGameRow(g!, store));
            }
        }

        /// <summary>
        /// The message is always stored, even when the TextBlock does not exist yet, so that the
        /// next BuildSaveBackupsSection can pick it up. A null message is treated as empty, and an
        /// empty message collapses the line.
        /// </summary>
        private void SetSaveBackupsStatus(string message)
        {
            _saveBkStatusMessage = message ?? string.Empty;
            if (_saveBkStatusText is null) return;
            _saveBkStatusText.Text = _saveBkStatusMessage;
            _saveBkStatusText.Visibility = string.IsNullOrEmpty(_saveBkStatusMessage)
                ? Visibility.Collapsed
                : Visibility.Visible;
        }

        // Single toggle row, same two-column grid every other settings row uses:
        // label in column 0, switch in column 1.
        private Border BuildToggleRow(string label, bool isOn, Action<bool> onChanged)
        {
            // The Click handler runs after the ToggleButton has flipped IsChecked, so onChanged
            // gets the new state. A null IsChecked counts as off.
            var grid = SaveBkTwoColumnGrid();

            var labelText = new TextBlock
            {
                Text = label,
                Foreground = SaveBkBrush("#FFFFFF"),
                FontSize = FontScaleService.Scaled(13),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                TextWrapping = System.Windows.TextWrapping.Wrap,
            };
            Grid.SetColumn(labelText, 0);
            var switchBtn = SaveBkSwitch(isOn);
            switchBtn.Margin = new Thickness(12, 0, 0, 0);
            switchBtn.Click += (s, e) => onChanged(switchBtn.IsChecked == true);
            Grid.SetColumn(switchBtn, 1);

            grid.Children.Add(labelText);
            grid.Children.Add(switchBtn);
            return SaveBkCard(grid);
        }

        // Switch style matches the rest of the settings window (AppToggleSwitch).
        private ToggleButton SaveBkSwitch(bool isOn)
        {
            var btn = new ToggleButton
            {
                IsChecked = isOn,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
            };
            // FindResource throws when the key cannot be found; the type test only skips a
            // resource under that key that is not a Style.
            if (FindResource("AppToggleSwitch") is Style sty) btn.Style = sty;
            return btn;
        }

        // The free-tier "latest save" rule: label on the same row as the account's
        // Pro upgrade button (far column, just like the Saved-games location rows).
        private System.Windows.Controls.Border BuildRetentionRuleRow()
        {
            // If the store throws, the value falls back to 1, which is treated as the free tier.
            int retention = 1;
            try { retention = SaveBackupStore.GetRetention(); } catch { retention = 1; }
            // Retention decides the tier. For example, a value of 1 or 2 gives the free label and
            // an Upgrade button, while 3 or more gives the Pro label and no button.
            bool proActive = retention >= 3;

            var grid = SaveBkTwoColumnGrid();
            var label = new TextBlock
            {
                Text = proActive
                    ? LocalizationManager.Tr("Keeps the latest 3 saves per game")
                    : LocalizationManager.Tr("Keeps the latest 1 save per game - upgrade to Pro to keep 3"),
                Foreground = SaveBkBrush("#FFFFFF"),
                FontSize = FontScaleService.Scaled(13),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                TextWrapping = System.Windows.TextWrapping.Wrap,
            };
            Grid.SetColumn(label, 0);
            grid.Children.Add(label);

            if (!proActive)
            {
                var upgradeBtn = SaveBkButton(LocalizationManager.Tr("Upgrade to Pro"));
                upgradeBtn.Foreground = SaveBkBrush("#00C853");
                upgradeBtn.MinWidth = 120;
                upgradeBtn.Click += (s, e) => SaveBkOpenProUpgrade();
                Grid.SetColumn(upgradeBtn, 1);
                grid.Children.Add(upgradeBtn);
            }

            return SaveBkCard(grid);
        }

        // Opens the main window's regular Pro page (same destination as the
        // titlebar PRO button) so there is a single upgrade flow to maintain.
        private void SaveBkOpenProUpgrade()
        {
            try
            {
                // The main window is found through the application's window list. If no MainWindow
                // instance is open, an inline message is shown instead.
                var main = System.Windows.Application.Current?.Windows.OfType<MainWindow>().FirstOrDefault();
                if (main is null)
                {
                    // An owner-less message box would sit behind the maximised Settings
                    // window, so report inline instead.
                    SetSaveBackupsStatus(LocalizationManager.Tr("Couldn't open the Pro page from here. Close Settings and use the PRO button at the top of the app."));
                    return;
                }
                // Pro_Click is called directly with null sender and arguments, so that handler
                // must not rely on either one.
                main.Pro_Click(null, null);
                SetSaveBackupsStatus(string.Empty);
            }
            catch (Exception ex)
            {
                Helpers.CrashLogger.Breadcrumb("SaveBackups Pro upgrade open failed (suppressed): " + ex.Message);
                SetSaveBackupsStatus(LocalizationManager.Tr("Couldn't open the Pro page from here. Close Settings and use the PRO button at the top of the app."));
            }
        }

        // One game: a header row (name column + switch column, like every settings row)
        // followed by action buttons, the status line, and the optional snapshot list.
        private System.Windows.Controls.Border BuildGameRow(Models.GameData g, Services.Data.SaveBackup.SaveBackupSettingsStore store)
        {
            // This internal id is the key used for the store, the expanded set, the folder cache
            // and the row registry. If it is empty, the row is still drawn but is never registered
            // for targeted refresh.
            string gid = Services.Economy.InternalIdHelper.ComputeInternalId(g);
            var setting = store.GetGame(gid);

            var container = new StackPanel { Orientation = Orientation.Vertical };

            var nameRow = SaveBkTwoColumnGrid();
            var nameText = new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(g.Name) ? LocalizationManager.Tr("Untitled game") : g.Name!,
                Foreground = SaveBkBrush("#FFFFFF"),
                FontSize = FontScaleService.Scaled(14),
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                TextWrapping = System.Windows.TextWrapping.Wrap,
            };
            Grid.SetColumn(nameText, 0);
            // The switch starts from the store's effective value. A click writes a per-game
            // override and redraws only this card.
            var toggle = SaveBkSwitch(store.GetEffectiveEnabled(gid));
            toggle.Margin = new Thickness(12, 0, 0, 0);
            toggle.Click += (s, e) =>
            {
                store.SetGameOverride(gid, toggle.IsChecked == true);
                SaveBkRefreshGameRow(g);
            };
            Grid.SetColumn(toggle, 1);
            nameRow.Children.Add(nameText);
            nameRow.Children.Add(toggle);
            container.Children.Add(nameRow);

            var statusLine = new TextBlock
            {
                Text = BuildStatusLine(g, setting),
                Foreground = SaveBkBrush("#9A9A9A"),
                FontSize = FontScaleService.Scaled(11),
                TextWrapping = System.Windows.TextWrapping.Wrap,
                Margin = new Thickness(0, 6, 0, 0),
            };
            container.Children.Add(statusLine);

            // Manual folders take priority over the detected path. Two chosen folders, for
            // example, are shown one per line under the plural header, and when there are none,
            // LastResolvedSourcePath is shown as the detected folder. A blank value shows no
            // folder line at all.
            var effective = setting.GetEffectiveManualPaths();
            bool hasOverrides = effective.Count > 0;
            var pathSource = hasOverrides ? string.Join(Environment.NewLine, effective) : setting.LastResolvedSourcePath;
            if (!string.IsNullOrWhiteSpace(pathSource))
            {
                string header = hasOverrides
                    ? (effective.Count > 1 ? LocalizationManager.Tr("Folders you chose: ") : LocalizationManager.Tr("Folder you chose: "))
                    : LocalizationManager.Tr("Detected folder: ");
                container.Children.Add(new TextBlock
                {
                    Text = header + pathSource,
                    Foreground = SaveBkBrush("#6E7681"),
                    FontSize = FontScaleService.Scaled(10),
                    TextWrapping = System.Windows.TextWrapping.Wrap,
                    Margin = new Thickness(0, 2, 0, 0),
                });
            }

            var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
            var manualBtn = SaveBkButton(LocalizationManager.Tr("Choose save folder..."));
            manualBtn.Click += (s, e) => SaveBkChooseFolder(g, store);
            actions.Children.Add(manualBtn);

            // The Use auto-detect button is offered only while at least one manual folder exists.
            if (hasOverrides)
            {
                var clearOverrideBtn = SaveBkButton(LocalizationManager.Tr("Use auto-detect"));
                clearOverrideBtn.Margin = new Thickness(8, 0, 0, 0);
                clearOverrideBtn.Click += (s, e) =>
                {
                    // The setting is read again when the button is clicked, not taken from the
                    // copy read when the row was built, so changes made since then are kept.
                    var current = store.GetGame(gid);
                    // The list may be null on older settings. It is created before it is cleared,
                    // and the single legacy path is cleared too, so both forms end up empty.
                    current.ManualOverridePaths ??= new();
                    current.ManualOverridePaths.Clear();
                    current.ManualOverridePath = null;
                    store.UpsertGame(current);
                    SaveBkRefreshGameRow(g);
                };
                actions.Children.Add(clearOverrideBtn);
            }

            var snapshotsBtn = SaveBkButton(LocalizationManager.Tr("Restore..."));
            snapshotsBtn.Margin = new Thickness(8, 0, 0, 0);
            snapshotsBtn.Click += (s, e) => SaveBkToggleSnapshots(g);
            actions.Children.Add(snapshotsBtn);
            container.Children.Add(actions);

            // The snapshot list is built only for games whose id is in the expanded set, which is
            // the same set the disk scan uses to decide which snapshot sizes to measure.
            if (_expandedBackupGames.Contains(gid))
            {
                container.Children.Add(SaveBkBuildSnapshotList(g, store));
            }

            var rowCard = SaveBkCard(container);
            // Registering the card lets a later single-game refresh swap just this row instead of
            // rebuilding the section.
            if (!string.IsNullOrEmpty(gid)) _saveBkGameRows[gid] = rowCard;
            return rowCard;
        }

        private string BuildStatusLine(Models.GameData g, Models.SaveBackup.EvmeRenBackupSetting setting)
        {
            string last;
            if (setting.LastBackupUtc is null)
            {
                last = LocalizationManager.Tr("Not backed up yet");
            }
            else
            {
                // The stored time is in UTC and is shown in local time with the current culture's
                // general short date and time pattern.
                var localised = setting.LastBackupUtc.Value.ToLocalTime().ToString("g", System.Globalization.CultureInfo.CurrentCulture);
                last = string.Format(LocalizationManager.Tr("Last backup: {0} ({1})"), localised, SaveBkLocalizeStatus(setting.LastStatus));
            }

            // When no count can be had, only the last-backup text is shown. Otherwise, two
            // snapshots after a successful run give "2 saved versions   -   Last backup: <time>
            // (backed up)".
            if (!SaveBkTryGetSnapshotCount(g, out int count)) return last;
            var countText = count == 1 ? LocalizationManager.Tr("1 saved version") : string.Format(LocalizationManager.Tr("{0} saved versions"), count);
            return countText + "   -   " + last;
        }

        /// <summary>
        /// Both no-save tokens map to the same wording. Null or any unlisted token falls through to
        /// "unknown".
        /// </summary>
        private static string SaveBkLocalizeStatus(string? token) => token switch
        {
            "ok" => LocalizationManager.Tr("backed up"),
            "no_local_save" or "no_saves_found" => LocalizationManager.Tr("no saves found"),
            "skipped_unchanged" => LocalizationManager.Tr("no change"),
            "error" => LocalizationManager.Tr("error"),
            "disabled" => LocalizationManager.Tr("off"),
            _ => LocalizationManager.Tr("unknown"),
        };

        private void SaveBkChooseFolder(Models.GameData g, Services.Data.SaveBackup.SaveBackupSettingsStore store)
        {
            try
            {
                string gid = Services.Economy.InternalIdHelper.ComputeInternalId(g);
                var setting = store.GetGame(gid);
                // The using statement disposes the WinForms dialog when the method ends, whether
                // the user picks a folder or not.
                using var dlg = new System.Windows.Forms.FolderBrowserDialog
                {
                    Description = LocalizationManager.Tr("Select this game's save folder"),
                    ShowNewFolderButton = false,
                };
                // The dialog opens on the first manual folder that still exists. An exception from
                // an odd path only skips that candidate.
                foreach (var currentPath in setting.GetEffectiveManualPaths())
                {
                    try { if (System.IO.Directory.Exists(currentPath)) { dlg.SelectedPath = currentPath; break; } } catch { /* ignore */ }
                }
                // The setting changes only after OK with a non-blank path. Cancel leaves the
                // stored folders and the row as they were.
                if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK && !string.IsNullOrWhiteSpace(dlg.SelectedPath))
                {
                    // Normalize any legacy values, then make the picked folder the only
                    // manual location (Use auto-detect clears it again).
                    setting.NormalizeManualPaths();
                    setting.ManualOverridePaths.Clear();
                    setting.ManualOverridePaths.Add(dlg.SelectedPath.Trim());
                    setting.ManualOverridePath = null;
                    store.UpsertGame(setting);
                    // The one-time notice is shown before the sharing toggle is checked, so it
                    // appears on the first pick even when sharing is off.
                    SaveBkShowShareConsentNoticeOnce(store);

                    // Feed the community pool - only when the user has opted in.
                    if (store.GetShareSaveLocations())
                    {
                        try
                        {
                            // The reporter comes from the service container. If none is
                            // registered, one is built around the container's auth bridge.
                            var reporter = App.Services.GetService<Services.Server.SaveLocationReporter>()
                                           ?? new Services.Server.SaveLocationReporter(App.Services.GetService<Services.Server.ServerAuthBridge>()!);
                            reporter.ReportManualFolder(g, dlg.SelectedPath);
                        }
                        catch { /* detection sharing must never affect the backup setting itself */ }
                    }
                    // The row is refreshed whether or not reporting ran, so the new folder header
                    // and the Use auto-detect button appear straight away.
                    SaveBkRefreshGameRow(g);
                }
            }
            catch (Exception ex)
            {
                Helpers.CrashLogger.Breadcrumb("SaveBackups choose folder failed (suppressed): " + ex.Message);
            }
        }

        // One-time heads-up that the folder just picked is shared with the community (consent-gated via
        // the existing toggle - nothing is SENT unless the user wants it). Shown at most once per profile.
        private void SaveBkShowShareConsentNoticeOnce(Services.Data.SaveBackup.SaveBackupSettingsStore store)
        {
            try
            {
                const string flag = "save_share_consent_notice_shown";
                // The flag is set only after the message box returns. If showing it throws, the
                // catch swallows the error and the notice will be tried again on the next pick.
                if (Helpers.MiscFlagsStore.Get(flag, false)) return;

                Views.Dialogs.DarkMessageBox.Show(
                    LocalizationManager.Tr("When you pick a save folder, EvmeRen shares only the folder pattern (never your files or username) to improve automatic detection for everyone. You can turn this off anytime in Settings."),
                    LocalizationManager.Tr("Sharing helps everyone"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information,
                    this,
                    (string?)null);

                Helpers.MiscFlagsStore.Set(flag, true);
            }
            catch { /* informational only */ }
        }

        /// <summary>
        /// The games are copied into a new list, so later changes to the main window's collection
        /// do not affect an iteration that is already under way.
        /// </summary>
        private List<Models.GameData> GetBackupLibrarySnapshot()
        {
            try
            {
                if (System.Windows.Application.Current?.MainWindow is MainWindow mw && mw.ViewModel?.Games != null)
                {
                    return new List<Models.GameData>(mw.ViewModel.LibraryGames);
                }
            }
            catch { /* ignore */ }
            return new List<Models.GameData>();
        }

        private System.Windows.Controls.Button SaveBkButton(string text)
        {
            var b = new System.Windows.Controls.Button { Content = text };
            if (FindResource("MiddleColumnButtonStyle") is Style sty) b.Style = sty;
            return b;
        }

        // Two-column grid matching the rest of the settings rows: wide label column with
        // an auto-width control column to its right.
        private static Grid SaveBkTwoColumnGrid()
        {
            var grid = new Grid();
            // The star column takes the remaining width for wrapping labels, and the auto column
            // is sized to the switch or button.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            return grid;
        }

        private static Border SaveBkCard(System.Windows.UIElement content)
        {
            return new Border
            {
                Background = SaveBkBrush("#16181C"),
                BorderBrush = SaveBkBrush("#2A2D33"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(12),
                Margin = new Thickness(0, 0, 0, 8),
                Child = content,
            };
        }

        /// <summary>
        /// Each call parses the hex string and creates a new brush. Passing a string that is not a
        /// valid colour would throw.
        /// </summary>
        private static SolidColorBrush SaveBkBrush(string hex)
            => new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));

        // Whole-library folder resolution + listing in ONE background task, publish
        // to the main thread once. Values are per-game CONSTANT during a session
        // (folder is immutable per game; snapshots only change via backups triggered
        // from the main window), so one scan before first paint replaces hundreds of
        // main-thread Directory iterations and per-save metadata reads.
        private void SaveBkEnsureDiskScan(List<Models.GameData>? games)
        {
            // A warm cache or a scan in flight means no new scan starts, so repeated rebuilds of
            // the section queue no more than one background task.
            if (_saveBkDiskCacheWarm || _saveBkScanRunning) return;
            // An empty or null list marks the cache warm without starting a task, so later calls
            // return early as well.
            if (games == null || games.Count == 0) { _saveBkDiskCacheWarm = true; return; }
            _saveBkScanRunning = true;
            // Each whole-library scan gets a new token. SaveBkPublishScan drops any result whose
            // token is no longer the current one.
            int token = ++_saveBkScanToken;
            // The list is copied so that the background loop does not iterate the caller's list.
            var work = new List<Models.GameData>(games);
            // UI-thread state must be snapshot here - the task runs off-thread and
            // must never read an observable collection or WPF descendants.
            var expanded = new HashSet<string>(_expandedBackupGames, StringComparer.OrdinalIgnoreCase);
            _ = Task.Run(delegate
            {
                var folders = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
                var newSnapshots = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
                var newSizes = new Dictionary<string, (int Count, long Bytes)>(StringComparer.OrdinalIgnoreCase);
                try
                {
                    foreach (var g in work)
                    {
                        if (g == null) continue;
                        string gid;
                        string? folder;
                        // If working out the id or the folder throws for one game, only that game
                        // is skipped and the scan carries on with the rest.
                        try { gid = Services.Economy.InternalIdHelper.ComputeInternalId(g); folder = Helpers.SaveBackup.SavedGamesPaths.GetGameFolder(g); }
                        catch { continue; }
                        if (string.IsNullOrEmpty(gid) || string.IsNullOrEmpty(folder)) continue;
                        folders[gid] = folder;
                        // Snapshot listings are keyed by folder, so games that resolve to the same
                        // folder are listed only once.
                        if (newSnapshots.ContainsKey(folder!)) continue;
                        var snapshots = SaveBkListSnapshots(folder!);
                        newSnapshots[folder!] = snapshots;
                        if (expanded.Contains(gid))
                        {
                            // Pointless folder reads are exactly the expensive part
                            // on a cold disk cache - size only its expanded rows.
                            foreach (var snap in snapshots)
                            {
                                // Each snapshot path is measured at most once per scan.
                                if (!newSizes.ContainsKey(snap)) newSizes[snap] = SaveBkMeasureSnapshot(snap);
                            }
                        }
                    }
                }
                catch { /* discovery is best-effort; lookups lazy-resolve */ }
                SaveBkPublishScan(token, folders, newSnapshots, newSizes, wholeLibrary: true, refreshGame: null);
            });
        }

        // Single-game refresh (after a folder pick / clear): lists the one folder off
        // the UI thread and publishes without touching the whole-library scan token.
        private void SaveBkRescanGame(Models.GameData? g)
        {
            if (g is null) return;
            string gid;
            try { gid = Services.Economy.InternalIdHelper.ComputeInternalId(g); }
            catch { return; }
            if (string.IsNullOrEmpty(gid)) return;
            // The expanded state is read here on the UI thread, because the task must not read
            // _expandedBackupGames.
            bool expanded = _expandedBackupGames.Contains(gid);
            var game = g;
            _ = Task.Run(delegate
            {
                string? folder;
                try { folder = Helpers.SaveBackup.SavedGamesPaths.GetGameFolder(game); } catch { return; }
                if (string.IsNullOrEmpty(folder)) return;
                var folders = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase) { [gid] = folder };
                var snapshots = SaveBkListSnapshots(folder!);
                var newSnapshots = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase) { [folder!] = snapshots };
                var newSizes = new Dictionary<string, (int Count, long Bytes)>(StringComparer.OrdinalIgnoreCase);
                if (expanded)
                {
                    foreach (var snap in snapshots)
                    {
                        // Every snapshot of an expanded game is measured again, so its sizes are
                        // up to date after a folder change.
                        newSizes[snap] = SaveBkMeasureSnapshot(snap);
                    }
                }
                // Token 0 is passed because single-game results skip the token check, and they
                // neither clear the running flag nor mark the cache warm.
                SaveBkPublishScan(0, folders, newSnapshots, newSizes, wholeLibrary: false, refreshGame: game);
            });
        }

        // Main-thread adopter for BOTH scan flavours: scanned values overwrite the
        // caches, and a whole-library scan rebuilds its tab subtree only if it is
        // still the current one and the tab is visible.
        private void SaveBkPublishScan(int token, Dictionary<string, string?> folders,
                                       Dictionary<string, List<string>> snapshots,
                                       Dictionary<string, (int Count, long Bytes)> sizes,
                                       bool wholeLibrary, Models.GameData? refreshGame)
        {
            try
            {
                // BeginInvoke moves the work onto the window's dispatcher, because both the caches
                // and the visual tree are touched only on the UI thread.
                Dispatcher.BeginInvoke((Action)(() =>
                {
                    try
                    {
                        if (wholeLibrary)
                        {
                            // The running flag is cleared before the token check, so a stale scan
                            // still lets a later scan start. A stale result then leaves the caches
                            // unchanged.
                            _saveBkScanRunning = false;
                            if (token != _saveBkScanToken) return;
                        }
                        // Scanned entries overwrite existing keys and leave other keys alone, so a
                        // single-game publish updates only that game's folder, listing and sizes.
                        foreach (var kv in folders) _saveBkGameFolderPaths[kv.Key] = kv.Value;
                        foreach (var kv in snapshots) _saveBkSnapshotFolders[kv.Key] = kv.Value;
                        foreach (var kv in sizes) _saveBkSnapshotSizes[kv.Key] = kv.Value;
                        if (wholeLibrary) _saveBkDiskCacheWarm = true;

                        // The caches are updated even while the tab is hidden. Only the redraw is
                        // skipped.
                        if (SaveBackupsContent is null || SaveBackupsContent.Visibility != Visibility.Visible) return;
                        if (wholeLibrary)
                        {
                            BuildSaveBackupsSection();
                        }
                        else if (refreshGame is not null)
                        {
                            SaveBkRefreshGameRow(refreshGame);
                        }
                    }
                    catch (Exception ex)
                    {
                        Helpers.CrashLogger.Breadcrumb("SaveBackups disk-scan publish failed (suppressed): " + ex.Message);
                    }
                }));
            }
            catch { if (wholeLibrary) _saveBkScanRunning = false; }
        }

        // Snapshot listing must match the rules used by the main window's
        // saved-games count (pre-restore_* guard copies never count as saved versions).
        private static List<string> SaveBkListSnapshots(string gameFolder)
        {
            try
            {
                // A missing or blank folder gives an empty list, which then counts as zero
                // snapshots.
                if (string.IsNullOrWhiteSpace(gameFolder) || !System.IO.Directory.Exists(gameFolder))
                    return new List<string>();
                // Each direct subfolder counts as one snapshot, and loose files are ignored. For
                // example, subfolders "a", "b" and "pre-restore_x" give two snapshots, because the
                // prefix check ignores case.
                return System.IO.Directory.GetDirectories(gameFolder)
                    .Where(d => !System.IO.Path.GetFileName(d).StartsWith("pre-restore_", StringComparison.OrdinalIgnoreCase))
                    .ToList();
            }
            catch { return new List<string>(); }
        }
    }
}
