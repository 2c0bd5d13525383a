/*
 * Runs the settings window's device list, game-folder list, about-logo click counter and friends
 * preferences panel. Device rows are rebuilt from the cached (device, is-this-device) pairs.
 * Removing a device asks for confirmation, calls the devices client, then reloads the list. Folder
 * edits go through the view model's Directories collection and most are written to settings at
 * once; full replacements go through ApplyDirectoriesFromSource, which mutes the collection
 * handler and redraws once. Friends controls are filled from local preferences under a loading
 * flag, and an edit counter makes a late server response yield to newer user edits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;
using EvmeRen.Services.Core;
using EvmeRen.Services.Platform;
using EvmeRen.Services.Server;

namespace EvmeRen.Views.Windows
{
    public partial class SettingsWindow
    {
        /// <summary>
        /// Re-localizes the devices section after a language change, but only while the security
        /// panel is showing. Rows are rebuilt from _devicesCache, so no request is made.
        /// </summary>
        private void RebuildDevicesLocalizedText()
        {
            if (SecurityContent == null || SecurityContent.Visibility != Visibility.Visible) return;
            if (DevicesHeaderText != null) DevicesHeaderText.Text = LocalizationManager.Tr("Your devices");
            // The device limit shown to the user comes from the literal 3 passed into the format
            // string, not from the server.
            if (DevicesExplainerText != null) DevicesExplainerText.Text = string.Format(LocalizationManager.Tr("You can stay signed in on up to {0} devices at once — for example your PC and a handheld. Remove one to free up a slot."), 3);
            // Setting the last status again redraws its message in the new language; None means no
            // status line has been shown.
            if (_devicesStatusKind != DevicesStatusKind.None) SetDevicesStatus(_devicesStatusKind);
            if (_devicesCache != null && DevicesListPanel != null)
            {
                // The old rows hold text in the previous language, so they are cleared and every
                // row is rebuilt rather than edited in place.
                DevicesListPanel.Children.Clear();
                foreach (var tuple in _devicesCache)
                {
                    // Item1 is the device record and Item2 says whether it is the machine running
                    // this app; BuildDeviceRow uses the flag to choose between a label and a
                    // Remove button.
                    var d = tuple.Item1;
                    var isThisDevice = tuple.Item2;
                    DevicesListPanel.Children.Add(BuildDeviceRow(d, isThisDevice));
                }
            }
        }

        /// <summary>
        /// Builds one row as a two-column grid. The star-width left column holds the name line and
        /// a details line. The auto-width right column holds either a plain "This device" label or
        /// a Remove button.
        /// </summary>
        private Border BuildDeviceRow(EvmeRen.Services.Server.DevicesClient.Device d, bool isThisDevice)
        {
            var row = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(0x16, 0x18, 0x1C)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(0x1E, 0x1E, 0x1E)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12),
                Margin = new Thickness(0, 6, 0, 0),
            };

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var leftPanel = new StackPanel { Orientation = Orientation.Vertical, VerticalAlignment = VerticalAlignment.Center };
            var nameRow = new StackPanel { Orientation = Orientation.Horizontal };
            var nameText = new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(d.OsHint) ? LocalizationManager.Tr("Unknown device") : d.OsHint,
                Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0xFF, 0xFF)),
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = FontScaleService.Scaled(13),
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            nameRow.Children.Add(nameText);
            // The current device gets a second "This device" badge beside its name, in addition to
            // the label placed in the right column below.
            if (isThisDevice)
            {
                nameRow.Children.Add(new TextBlock
                {
                    Text = LocalizationManager.Tr("This device"),
                    Foreground = new SolidColorBrush(Color.FromRgb(0x00, 0xC8, 0x53)),
                    FontFamily = new FontFamily("Segoe UI"),
                    FontSize = FontScaleService.Scaled(11),
                    FontWeight = FontWeights.SemiBold,
                    Margin = new Thickness(8, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center
                });
            }
            leftPanel.Children.Add(nameRow);

            // Both timestamps are converted with ToLocalTime before formatting. Segments are
            // joined by three spaces, e.g. "Last seen <date>   Added <date>   <ip>".
            var detailsText = string.Format(LocalizationManager.Tr("Last seen {0}"), DateDisplayHelper.Date(d.LastSeenUtc.ToLocalTime())) +
                              "   " + string.Format(LocalizationManager.Tr("Added {0}"), DateDisplayHelper.Date(d.ActivatedUtc.ToLocalTime()));
            // The IP segment and its separator are left out entirely when Ip is blank.
            if (!string.IsNullOrWhiteSpace(d.Ip)) detailsText += "   " + d.Ip;
            leftPanel.Children.Add(new TextBlock
            {
                Text = detailsText,
                Foreground = new SolidColorBrush(Color.FromRgb(0x9A, 0xA0, 0xA6)),
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = FontScaleService.Scaled(11),
                Margin = new Thickness(0, 4, 0, 0),
                TextWrapping = TextWrapping.Wrap
            });
            Grid.SetColumn(leftPanel, 0);
            grid.Children.Add(leftPanel);

            // The current device never gets a Remove button, so this UI cannot remove its own
            // slot.
            if (isThisDevice)
            {
                var thisText = new TextBlock
                {
                    Text = LocalizationManager.Tr("This device"),
                    Foreground = new SolidColorBrush(Color.FromRgb(0x5A, 0x5A, 0x5A)),
                    FontFamily = new FontFamily("Segoe UI"),
                    FontSize = FontScaleService.Scaled(11),
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(12, 0, 4, 0)
                };
                Grid.SetColumn(thisText, 1);
                grid.Children.Add(thisText);
            }
            else
            {
                var remove = new Button
                {
                    Content = LocalizationManager.Tr("Remove"),
                    Style = (Style)FindResource("CancelButtonStyle"),
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(12, 0, 0, 0)
                };
                // The async lambda awaits RemoveDeviceAsync, which catches its own exceptions, so
                // nothing escapes into the click event.
                remove.Click += async (_, __) => await RemoveDeviceAsync(d);
                Grid.SetColumn(remove, 1);
                grid.Children.Add(remove);
            }

            row.Child = grid;
            return row;
        }

        /// <summary>
        /// Removes a device after confirmation, then refreshes the list through LoadDevicesAsync. A
        /// missing client, a false result and a thrown call all show the same retry message.
        /// </summary>
        private async System.Threading.Tasks.Task RemoveDeviceAsync(EvmeRen.Services.Server.DevicesClient.Device d)
        {
            try
            {
                var confirm = EvmeRen.Views.Dialogs.DarkMessageBox.Show(
                    LocalizationManager.Tr("This frees up a device slot. That device will be signed out the next time it checks in. You can add it again any time by signing in on it."),
                    LocalizationManager.Tr("Remove this device?"),
                    MessageBoxButton.YesNo, MessageBoxImage.None);
                // Closing the box or answering No both count as cancel, because anything other
                // than Yes returns.
                if (confirm != MessageBoxResult.Yes) return;

                var client = App.Services.GetService<DevicesClient>();
                if (client == null)
                {
                    EvmeRen.Views.Dialogs.DarkMessageBox.Show(
                        LocalizationManager.Tr("Couldn't remove that device. Please try again."),
                        LocalizationManager.Tr("Remove this device?"), MessageBoxButton.OK, MessageBoxImage.None);
                    return;
                }
                bool ok;
                // A thrown RemoveAsync is treated like a false result, so the retry message below
                // covers both.
                try { ok = await client.RemoveAsync(d.Id); }
                catch { ok = false; }
                if (!ok)
                {
                    EvmeRen.Views.Dialogs.DarkMessageBox.Show(
                        LocalizationManager.Tr("Couldn't remove that device. Please try again."),
                        LocalizationManager.Tr("Remove this device?"), MessageBoxButton.OK, MessageBoxImage.None);
                    return;
                }

                // The Removed status is set before reloading, so the confirmation stays visible
                // while the fresh list loads.
                SetDevicesStatus(DevicesStatusKind.Removed);
                await LoadDevicesAsync();
            }
            catch
            {
                // The fallback message box sits in its own try, so a failure while showing it
                // cannot throw out of the async handler.
                try
                {
                    EvmeRen.Views.Dialogs.DarkMessageBox.Show(
                        LocalizationManager.Tr("Couldn't remove that device. Please try again."),
                        LocalizationManager.Tr("Remove this device?"), MessageBoxButton.OK, MessageBoxImage.None);
                }
                catch { }
            }
        }

        /// <summary>
        /// Registers the language-change callback only once, even though the directories panel can
        /// raise Loaded several times.
        /// </summary>
        private void EnsureDirectoriesLanguageHook()
        {
            if (_directoriesLanguageHooked) return;
            _directoriesLanguageHooked = true;
            LocalizationRefresh.OnLanguageChanged(this, UpdateDirectoryCountText);
        }

        /// <summary>
        /// Has two modes. A non-blank typed path is added directly. An empty box opens a folder
        /// picker instead.
        /// </summary>
        private void AddDirectory_Click(object sender, RoutedEventArgs e)
        {
            var path = DirectoryPathTextBox.Text.Trim();
            if (!string.IsNullOrWhiteSpace(path))
            {
                // The duplicate check ignores case, so "d:\games" is rejected when "D:\Games" is
                // already listed.
                if (_vm.Directories.Contains(path, StringComparer.OrdinalIgnoreCase))
                {
                    SettingsTooltipPresenter.ShowDuplicatePathTooltip(DuplicatePathTooltip);
                    return;
                }

                _vm.Directories.Add(path);
                DirectoryPathTextBox.Clear();
                // Saves the whole list at once and then makes it the new baseline, so this add is
                // not later seen as an unsaved change.
                SettingsService.SetDirectories(_vm.Directories.ToList());
                _vm.SyncInitialDirectoriesBaseline();
                _vm.DirectoriesChanged = true;
                SettingsTooltipPresenter.ShowSuccessTooltip(SuccessPathTooltip, SuccessPathTooltipText, path);
            }
            else
            {
                using (var dialog = new System.Windows.Forms.FolderBrowserDialog())
                {
                    dialog.Description = LocalizationManager.Tr("Select a folder");
                    dialog.ShowNewFolderButton = true;
                    // The WinForms dialog needs an IWin32Window owner. Wrapping this WPF window's
                    // handle in a NativeWindow makes the picker modal to the settings window.
                    var nativeWindow = new System.Windows.Forms.NativeWindow();
                    try
                    {
                        nativeWindow.AssignHandle(new System.Windows.Interop.WindowInteropHelper(this).Handle);
                        var result = dialog.ShowDialog(nativeWindow);
                        if (result == System.Windows.Forms.DialogResult.OK && !string.IsNullOrWhiteSpace(dialog.SelectedPath))
                        {
                            if (_vm.Directories.Contains(dialog.SelectedPath, StringComparer.OrdinalIgnoreCase))
                            {
                                SettingsTooltipPresenter.ShowDuplicatePathTooltip(DuplicatePathTooltip);
                            }
                            else
                            {
                                _vm.Directories.Add(dialog.SelectedPath);
                                SettingsService.SetDirectories(_vm.Directories.ToList());
                                _vm.SyncInitialDirectoriesBaseline();
                                _vm.DirectoriesChanged = true;
                                SettingsTooltipPresenter.ShowSuccessTooltip(SuccessPathTooltip, SuccessPathTooltipText, dialog.SelectedPath);
                            }
                        }
                    }
                    finally
                    {
                        // ReleaseHandle detaches the wrapper without destroying the WPF window. It
                        // runs even if the dialog throws.
                        nativeWindow.ReleaseHandle();
                    }
                }
            }
        }
        
        /// <summary>
        /// The view model's suppress flag is raised while ApplyDirectoriesFromSource rebuilds the
        /// collection, so this handler does not redraw once per added item.
        /// </summary>
        private void Directories_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (_vm.SuppressDirectoryEvents)
                return;
            UpdateDirectoriesListUI();
            UpdateDirectoryCountText();
        }

        private void UpdateDirectoryCountText()
        {
            var count = _vm.Directories.Count;
            // Only a count of exactly 1 uses the singular text; 0 gives "0 paths added".
            var text = count == 1 
                ? LocalizationManager.Tr("1 path added")
                : string.Format(LocalizationManager.Tr("{0} paths added"), count);
            DirectoryCountText.Text = text;
        }

        private void UpdateDirectoriesListUI()
        {
            // Passes the current selection so the matching row can be drawn as selected. Row and
            // remove-button clicks come back through the two handlers given here.
            SettingsDirectoryRowBuilder.Populate(
                DirectoriesList,
                _vm.Directories,
                _vm.SelectedDirectory,
                RemoveDirectory_Click,
                DirectoryRow_Click);
        }
        
        private void DirectoryRow_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // The clicked row's Border carries its path in Tag. The whole list is redrawn so the
            // selection highlight moves to the new row.
            if (sender is Border border && border.Tag is string dir)
            {
                _vm.SelectedDirectory = dir;
                UpdateDirectoriesListUI();
                UpdateRemoveButtonState();
            }
        }
        
        private void UpdateRemoveButtonState()
        {
            // The toolbar Remove button is enabled only while a non-blank path is selected.
            RemoveDirectoryButton.IsEnabled = !string.IsNullOrWhiteSpace(_vm.SelectedDirectory);
        }
        
        private void RemoveDirectory_Click(object sender, RoutedEventArgs e)
        {
            // Each row's own remove button carries its path in Tag. Only the selection and button
            // state are updated here; the list and count redraw in Directories_CollectionChanged
            // if the collection raises its change event.
            if (sender is Button btn && btn.Tag is string dir)
            {
                _vm.Directories.Remove(dir);
                if (_vm.SelectedDirectory == dir)
                {
                    _vm.SelectedDirectory = null;
                }
                UpdateRemoveButtonState();
            }
        }
        
        private void RemoveDirectoryButton_Click(object sender, RoutedEventArgs e)
        {
            // Contains uses the collection's default string comparison, so the selected value must
            // match an entry exactly.
            if (!string.IsNullOrWhiteSpace(_vm.SelectedDirectory) && _vm.Directories.Contains(_vm.SelectedDirectory))
            {
                _vm.Directories.Remove(_vm.SelectedDirectory);
                _vm.SelectedDirectory = null;
                UpdateRemoveButtonState();
            }
        }

        /// <summary>
        /// Enter adds the typed path the same way AddDirectory_Click does. A blank box does nothing
        /// here instead of opening the picker.
        /// </summary>
        private void DirectoryPathTextBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                var path = DirectoryPathTextBox.Text.Trim();
                if (!string.IsNullOrWhiteSpace(path))
                {
                    if (_vm.Directories.Contains(path, StringComparer.OrdinalIgnoreCase))
                    {
                        SettingsTooltipPresenter.ShowDuplicatePathTooltip(DuplicatePathTooltip);
                        e.Handled = true;
                        return;
                    }

                    _vm.Directories.Add(path);
                    DirectoryPathTextBox.Clear();
                    // Focus is kept in the box so several paths can be typed and entered one after
                    // another.
                    DirectoryPathTextBox.Focus();
                    SettingsService.SetDirectories(_vm.Directories.ToList());
                    _vm.SyncInitialDirectoriesBaseline();
                    _vm.DirectoriesChanged = true;
                    SettingsTooltipPresenter.ShowSuccessTooltip(SuccessPathTooltip, SuccessPathTooltipText, path);
                }
                // Enter is marked handled even when the box is blank, so the key does not reach
                // other handlers in the window.
                e.Handled = true;
            }
        }
        
        /// <summary>
        /// Collects candidate game folders and appends only new ones to the saved list. New means
        /// not already saved, compared without case.
        /// </summary>
        private void RescanForGameDirectories_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Compares against the list stored in settings, not against the in-memory
                // collection.
                var existingDirectories = new List<string>(SettingsService.GetDirectoriesFromSettings());
                var detectedDirectories = new List<string>();

                try
                {
                    // Each detection source has its own try with an empty catch, so a failure in
                    // one still lets the other sources add folders.
                    foreach (var scanned in InstalledGamesDriveScanner.GetAllowlistedGameFolders())
                        AddDetectedDirectoryRespectingExistingNested(scanned, detectedDirectories);
                }
                catch (Exception)
                {
                }

                try
                {
                    foreach (var steamLib in SteamLibraryLocator.GetLibraryRoots())
                        AddDetectedDirectoryRespectingExistingNested(steamLib, detectedDirectories);
                }
                catch (Exception)
                {
                }

                // Three fixed install folders are added when they exist and are not already
                // detected, compared without case.
                var steamPath = @"C:\Program Files (x86)\Steam";
                if (Directory.Exists(steamPath) && !detectedDirectories.Contains(steamPath, StringComparer.OrdinalIgnoreCase))
                {
                    detectedDirectories.Add(steamPath);
                }
                
                var gogPath = @"C:\Program Files (x86)\GOG Galaxy";
                if (Directory.Exists(gogPath) && !detectedDirectories.Contains(gogPath, StringComparer.OrdinalIgnoreCase))
                {
                    detectedDirectories.Add(gogPath);
                }
                
                var epicPath = @"C:\Program Files\Epic Games";
                if (Directory.Exists(epicPath) && !detectedDirectories.Contains(epicPath, StringComparer.OrdinalIgnoreCase))
                {
                    detectedDirectories.Add(epicPath);
                }
                
                var newDirectories = new List<string>();
                foreach (var dir in detectedDirectories)
                {
                    // Example: saved ["C:\Games"] and detected ["c:\games", "D:\SteamLibrary"]
                    // give new ["D:\SteamLibrary"].
                    if (!existingDirectories.Contains(dir, StringComparer.OrdinalIgnoreCase))
                    {
                        newDirectories.Add(dir);
                    }
                }
                
                if (newDirectories.Count > 0)
                {
                    // New folders are appended after the saved ones in the order they were
                    // detected. Continuing the example, merged is ["C:\Games", "D:\SteamLibrary"].
                    var merged = existingDirectories.Concat(newDirectories).ToList();
                    SettingsService.SaveDirectoriesToScanForGames(merged);
                    // Rebuilds the UI from the merged list and resets the baseline, since it was
                    // just saved.
                    ApplyDirectoriesFromSource(merged, updateInitialDirectories: true);
                    _vm.DirectoriesChanged = true;

                    var directoryList = string.Join("\n", newDirectories);
                    // A single folder uses the singular text, e.g. "Added 1 new folder:" followed
                    // by one path per line.
                    var successMessage = newDirectories.Count == 1
                        ? string.Format(LocalizationManager.Tr("Added {0} new folder:"), newDirectories.Count)
                        : string.Format(LocalizationManager.Tr("Added {0} new folders:"), newDirectories.Count);
                    var message = successMessage + "\n" + directoryList;
                    SettingsTooltipPresenter.ShowTransientNotice(RescanNoticeText, message, 5.0);
                }
                else
                {
                    SettingsTooltipPresenter.ShowTransientNotice(
                        RescanNoticeText,
                        LocalizationManager.Tr("No new game directories were found on your system."),
                        5.0);
                }
            }
            catch (Exception ex)
            {
                // Any unexpected failure is shown in the same notice area, using FriendlyError's
                // wording for the exception.
                SettingsTooltipPresenter.ShowTransientNotice(
                    RescanNoticeText,
                    string.Format(LocalizationManager.Tr("Failed to scan for game directories. {0}"), EvmeRen.Helpers.FriendlyError.For(ex)),
                    5.0);
            }
        }
        
        /// <summary>
        /// Can be called from any thread. Returns quietly when no settings window is active.
        /// Dispatcher.Invoke is synchronous, so the caller waits until the UI thread has reloaded
        /// the list.
        /// </summary>
        internal static void NotifyDirectoriesUpdatedFromSettings()
        {
            var inst = activeInstance;
            if (inst == null) return;
            inst.Dispatcher.Invoke(() => { inst.ReloadDirectoriesFromSettingsFile(); });
        }

        /// <summary>
        /// Replaces the on-screen list with the saved one and makes it the baseline. Read or apply
        /// errors are swallowed and the current list stays.
        /// </summary>
        private void ReloadDirectoriesFromSettingsFile()
        {
            try
            {
                var list = new List<string>(SettingsService.GetDirectoriesFromSettings());
                ApplyDirectoriesFromSource(list, updateInitialDirectories: true);
            }
            catch (Exception)
            {
            }
        }
        
        /// <summary>
        /// Clears and refills Directories while the collection handler is muted, then redraws the
        /// list, count and remove button once. Blank entries are dropped, and duplicates are
        /// dropped without regard to case, keeping the first one.
        /// </summary>
        private void ApplyDirectoriesFromSource(IEnumerable<string> newDirectories, bool updateInitialDirectories)
        {
            _vm.SuppressDirectoryEvents = true;
            _vm.Directories.Clear();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Example: ["C:\Games", "c:\games", " ", "D:\X"] becomes ["C:\Games", "D:\X"].
            foreach (var dir in newDirectories)
            {
                if (string.IsNullOrWhiteSpace(dir))
                    continue;
                if (!seen.Add(dir))
                    continue;
                _vm.Directories.Add(dir);
            }
            _vm.SuppressDirectoryEvents = false;
            
            UpdateDirectoriesListUI();
            UpdateDirectoryCountText();
            UpdateRemoveButtonState();
            
            // Callers pass true when the list came from or was just written to settings, so it
            // counts as the saved state.
            if (updateInitialDirectories)
            {
                _vm.SyncInitialDirectoriesBaseline();
            }
        }

        /// <summary>
        /// Shows the saved auto-add setting in the checkbox. The suppress flag stops
        /// DirDetectNewGames_Toggled from writing back the value that was just read.
        /// </summary>
        private void DirectoriesContent_Loaded(object sender, RoutedEventArgs e)
        {
            EnsureDirectoriesLanguageHook();
            try
            {
                try
                {
                    // The early return is inside the outer try, so the finally still clears the
                    // suppress flag.
                    if (DirDetectNewGamesCheck == null) return;
                    _suppressDetectNewGamesToggle = true;
                    DirDetectNewGamesCheck.IsChecked = SettingsService.GetLocalGamesAutoAddEnabled();
                }
                catch
                {
                }
            }
            finally
            {
                _suppressDetectNewGamesToggle = false;
            }
        }

        private void DirDetectNewGames_Toggled(object sender, RoutedEventArgs e)
        {
            if (_suppressDetectNewGamesToggle) return;
            try
            {
                // A null checkbox or an indeterminate state is stored as false.
                var on = DirDetectNewGamesCheck?.IsChecked == true;
                SettingsService.SetLocalGamesAutoAddEnabled(on);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Opens the retro about window when the logo is clicked three times with no gap over two
        /// seconds. Example: clicks at 0s, 1.5s and 3s open it; clicks at 0s and 2.5s restart the
        /// count at 1.
        /// </summary>
        private void AboutLogo_SecretClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            var now = DateTime.UtcNow;
            if ((now - _aboutLastClickUtc).TotalSeconds > 2)
            {
                _aboutSecretClicks = 0;
            }
            _aboutLastClickUtc = now;
            _aboutSecretClicks++;

            if (_aboutSecretClicks < 3)
            {
                return;
            }

            // The count is reset before opening, so the next three clicks are needed to open it
            // again.
            _aboutSecretClicks = 0;
            var win = new RetroAboutWindow();
            try
            {
                // WPF throws when Owner is a window that has not been shown, so Owner is set only
                // when this window is loaded and visible. The try guards the rest.
                if (IsLoaded && IsVisible)
                {
                    win.Owner = this;
                }
            }
            catch
            {
            }

            // ShowDialog blocks this handler until the about window closes.
            win.ShowDialog();
        }

        /// <summary>
        /// Switches the settings navigation to the friends panel by highlighting its button and
        /// hiding every other panel.
        /// </summary>
        private void Friends_Click(object sender, RoutedEventArgs e)
        {
            HighlightButton(FriendsButton);
            HideAllContentPanels();
            FriendsContent.Visibility = Visibility.Visible;
        }

        private void FriendsContent_Loaded(object sender, RoutedEventArgs e)
        {
            // Local values are shown first so the panel fills at once; the server copy is then
            // fetched without awaiting and may overwrite them.
            SeedFriendsControls();
            _ = LoadFriendsServerSettingsAsync();
        }

        // Mirrors local preferences into the panel; guarded so the seeding does not save back.
        private void SeedFriendsControls()
        {
            _friendsLoading = true;
            try
            {
                FrMessageToastCheck.IsChecked = SocialPreferences.MessageToastsEnabled;
                FrRequestToastCheck.IsChecked = SocialPreferences.RequestToastsEnabled;
                FrDockCheck.IsChecked = SocialPreferences.DockEnabled;
                FrReadReceiptsCheck.IsChecked = SocialPreferences.ReadReceiptsEnabled;
                FrDeliveryReceiptsCheck.IsChecked = SocialPreferences.DeliveryReceiptsEnabled;
                FrOpenLinksInBrowserCheck.IsChecked = SocialPreferences.OpenDmLinksInSystemBrowser;
                FrEmailSentCheck.IsChecked = SocialPreferences.EmailOnRequestSent;
                FrEmailReceivedCheck.IsChecked = SocialPreferences.EmailOnRequestReceived;
                // The three combo boxes are matched by the Tag of their items rather than by
                // display text.
                SelectComboByTag(FrProfileVisibilityCombo, SocialPreferences.ProfileVisibility);
                SelectComboByTag(FrDefaultPresenceCombo, SocialPreferences.DefaultPresence);
                SelectComboByTag(FrAllowFromCombo, SocialPreferences.AllowRequestsFrom);
            }
            catch
            {
            }
            _friendsLoading = false;
        }

        // Pulls the server copy of the presence/profile settings. Skipped when the user
        // edited a setting while the request was in flight.
        private async Task LoadFriendsServerSettingsAsync()
        {
            try
            {
                var api = App.Services?.GetService<EvmeRen.Services.Social.ISocialApiClient>();
                if (api == null) return;
                // Takes the edit stamp before the await and compares it after. Example: stamp 4
                // before the request and a toggle during it makes it 5, so the server copy is
                // discarded.
                var stampBefore = _friendsEditStamp;
                var s = await api.GetSettingsAsync();
                if (s == null) return;
                // The user moved on while we waited; their value wins.
                if (stampBefore != _friendsEditStamp) return;
                // Only these six preferences are taken from the server; the other local-only ones
                // keep their values.
                SocialPreferences.EmailOnRequestSent = s.EmailOnRequestSent;
                SocialPreferences.EmailOnRequestReceived = s.EmailOnRequestReceived;
                SocialPreferences.DefaultPresence = s.DefaultPresence;
                SocialPreferences.AllowRequestsFrom = s.AllowRequestsFrom;
                SocialPreferences.ProfileVisibility = s.ProfileVisibility;
                SocialPreferences.MessageToastsEnabled = s.MessageToastsEnabled;
                // Redraws the controls on the UI thread. SeedFriendsControls raises the loading
                // flag, so the change handlers do not send these values back.
                Dispatcher.Invoke(SeedFriendsControls);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Every user toggle bumps the edit stamp so any server load still in flight is discarded.
        /// Only message toasts and the two email options are synced to the server; the rest stay
        /// local.
        /// </summary>
        private void FriendsToggle_Changed(object sender, RoutedEventArgs e)
        {
            if (_friendsLoading) return;
            if (!(sender is System.Windows.Controls.CheckBox cb)) return;
            // The stamp is bumped before the name switch, so a checkbox with an unlisted name
            // still cancels a pending server load.
            _friendsEditStamp++;
            var on = cb.IsChecked == true;
            bool serverSetting = false;
            // Matching is by the control's XAML Name, so renaming a checkbox stops its setting
            // from being stored.
            switch (cb.Name)
            {
                case "FrMessageToastCheck":      SocialPreferences.MessageToastsEnabled = on;     serverSetting = true; break;
                case "FrRequestToastCheck":      SocialPreferences.RequestToastsEnabled = on; break;
                case "FrDockCheck":              SocialPreferences.DockEnabled = on; break;
                case "FrReadReceiptsCheck":      SocialPreferences.ReadReceiptsEnabled = on; break;
                case "FrDeliveryReceiptsCheck":  SocialPreferences.DeliveryReceiptsEnabled = on; break;
                case "FrOpenLinksInBrowserCheck":SocialPreferences.OpenDmLinksInSystemBrowser = on; break;
                case "FrEmailSentCheck":         SocialPreferences.EmailOnRequestSent = on;     serverSetting = true; break;
                case "FrEmailReceivedCheck":     SocialPreferences.EmailOnRequestReceived = on; serverSetting = true; break;
            }
            if (serverSetting) _ = SyncFriendsServerAsync();
        }

        private void FriendsPresence_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (_friendsLoading) return;
            // The stored value is the selected item's Tag. An empty or missing tag returns before
            // the stamp is bumped, so a pending server load is not cancelled.
            var tag = (FrDefaultPresenceCombo.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString();
            if (string.IsNullOrEmpty(tag)) return;
            _friendsEditStamp++;
            SocialPreferences.DefaultPresence = tag;
            _ = SyncFriendsServerAsync();
        }

        /// <summary>
        /// Works like FriendsPresence_Changed but for who may send requests; the value is stored
        /// locally and then sent to the server.
        /// </summary>
        private void FriendsAllowFrom_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (_friendsLoading) return;
            var tag = (FrAllowFromCombo.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString();
            if (string.IsNullOrEmpty(tag)) return;
            _friendsEditStamp++;
            SocialPreferences.AllowRequestsFrom = tag;
            _ = SyncFriendsServerAsync();
        }
    }
}
