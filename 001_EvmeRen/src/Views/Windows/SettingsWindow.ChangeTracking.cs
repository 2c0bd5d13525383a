/*
 * Compares the settings window's controls against the values the view model captured as Initial*
 * properties, and enforces unlock gates on two combo boxes. Settings_Changed reverts a locked
 * startup page or loading background choice and shows a paywall. CheckForChanges,
 * BuildChangedSettingsLabel and ReportChangedSettings each re-read the controls with the same
 * fallback defaults and compare them to the initial values. RevertAllChanges writes those initial
 * values back to the controls, the directory list and the main window. While controls are changed
 * from code, _suppressBackgroundEvents and _vm.SuppressDirectoryEvents are raised.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using EvmeRen.Helpers.Localization;
using EvmeRen.ViewModels;
using EvmeRen.Services.Core;

namespace EvmeRen.Views.Windows;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// Shared handler for several controls; it acts only when the sender is DefaultWindowComboBox
    /// or LoadingBackgroundComboBox.
    /// </summary>
    private void Settings_Changed(object sender, RoutedEventArgs e)
    {
        // Only PCGames/Home are available without the custom startup page unlock
        string selectedTag = (DefaultWindowComboBox.SelectedItem as ComboBoxItem)?.Tag?.ToString();
        // The tag match ignores case, so "Home" also counts. A null tag (no selection) is not
        // always available, so while locked it is also reset to PCGAMES.
        bool isAlwaysAvailable = string.Equals(selectedTag, "PCGAMES", StringComparison.OrdinalIgnoreCase) || 
                                string.Equals(selectedTag, "HOME", StringComparison.OrdinalIgnoreCase);
                                
        // Other startup pages require the custom startup page unlock
        if (sender == DefaultWindowComboBox && !isAlwaysAvailable && !_vm.IsCustomStartupPageUnlocked())
        {
            // Revert to PC Games
            DefaultWindowComboBox.SelectionChanged -= Settings_Changed;
            // The handler is detached first so that setting SelectedItem here does not raise
            // SelectionChanged and re-enter this method. If no item is tagged PCGAMES, the
            // selection stays as it is.
            foreach(ComboBoxItem item in DefaultWindowComboBox.Items)
            {
                if (item.Tag != null && string.Equals(item.Tag.ToString(), "PCGAMES", StringComparison.OrdinalIgnoreCase))
                {
                    DefaultWindowComboBox.SelectedItem = item;
                    break;
                }
            }
            // Reattached before the paywall opens, so later user selections are handled again.
            DefaultWindowComboBox.SelectionChanged += Settings_Changed;
            // The paywall may unlock the feature, so the unlock state is checked again afterwards.
            ShowCustomStartupPagePaywall();
            
            // Restore the original selection if it has been unlocked in the meantime
            if (!string.IsNullOrEmpty(selectedTag) && _vm.IsCustomStartupPageUnlocked())
            {
                // Detached again so that restoring the user's original choice does not raise the
                // event and repeat the check.
                DefaultWindowComboBox.SelectionChanged -= Settings_Changed;
                foreach(ComboBoxItem item in DefaultWindowComboBox.Items)
                {
                    if (item.Tag != null && string.Equals(item.Tag.ToString(), selectedTag, StringComparison.OrdinalIgnoreCase))
                    {
                        DefaultWindowComboBox.SelectedItem = item;
                        break;
                    }
                }
                DefaultWindowComboBox.SelectionChanged += Settings_Changed;
            }
        }

        // Check if loading window background is enabled
        else if (sender == LoadingBackgroundComboBox && !_vm.IsLoadingWindowBackgroundUnlocked())
        {
            // Revert to the saved background, or GEAR
            _suppressBackgroundEvents = true;
            // The finally block clears the suppression flag even if loading the saved settings
            // throws.
            try
            {
                var backgroundSettings = ThemeSettings.LoadBackgroundSettings();
                // Item1 is the saved loading background name. If it is null, GEAR is selected,
                // matched by the item's text.
                SelectComboBoxItemByText(LoadingBackgroundComboBox, backgroundSettings.Item1 ?? "GEAR");
            }
            finally
            {
                _suppressBackgroundEvents = false;
            }
            // The paywall opens only after the combo box has been reverted.
            ShowLoadingWindowBackgroundPaywall();
        }
    }

    /// <summary>
    /// Only four settings are compared here: exit confirmation, default window, timezone and the
    /// directory list. The checkbox and background settings are not part of this result.
    /// </summary>
    private bool CheckForChanges()
    {
        bool currentSkipExitConfirmation = SkipExitConfirmationCheckBox.IsChecked ?? false;
        // An empty selection is read as PCGAMES. A timezone item that is not a TimeZoneInfo falls
        // back to the local zone's Id.
        string currentDefaultWindow = (DefaultWindowComboBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "PCGAMES";
        string currentTimezone = TimezoneComboBox.SelectedItem is TimeZoneInfo tzi ? tzi.Id : TimeZoneInfo.Local.Id;
        
        return (currentSkipExitConfirmation != _vm.InitialSkipExitConfirmation ||
                currentDefaultWindow != _vm.InitialDefaultWindow ||
                currentTimezone != _vm.InitialTimezone || 
                _vm.AreDirectoriesDifferentFromInitial());
    }

    /// <summary>
    /// Builds a short status text from localized names of the changed settings, in a fixed order.
    /// </summary>
    private string BuildChangedSettingsLabel()
    {
        var changedSettings = new List<string>();

        if ((SkipExitConfirmationCheckBox.IsChecked ?? false) != _vm.InitialSkipExitConfirmation) 
            changedSettings.Add(LocalizationManager.Tr("Skip Exit Confirmation"));

        string currentDefaultWindow = (DefaultWindowComboBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "PCGAMES";
        if (!string.Equals(currentDefaultWindow, _vm.InitialDefaultWindow, StringComparison.OrdinalIgnoreCase))
            changedSettings.Add(LocalizationManager.Tr("Default Launch Page"));

        string currentTimezone = TimezoneComboBox.SelectedItem is TimeZoneInfo tzi ? tzi.Id : TimeZoneInfo.Local.Id;
        if (!string.Equals(currentTimezone, _vm.InitialTimezone, StringComparison.Ordinal)) 
            changedSettings.Add(LocalizationManager.Tr("Timezone"));

        // The null fallbacks are not all the same. Tray icon, launch with Windows and solid color
        // read true when IsChecked is null; the other checkboxes read false. ReportChangedSettings
        // uses the same defaults, so both always agree.
        if ((ShowSystemTrayIconCheckBox.IsChecked ?? true) != _vm.InitialShowSystemTrayIcon) 
            changedSettings.Add(LocalizationManager.Tr("Tray Icon"));
        if ((LaunchWithWindowsCheckBox.IsChecked ?? true) != _vm.InitialLaunchWithWindows) 
            changedSettings.Add(LocalizationManager.Tr("Launch With Windows"));
        if ((MinimizeToTaskiconOnCloseCheckBox.IsChecked ?? false) != _vm.InitialMinimizeToTaskiconOnClose) 
            changedSettings.Add(LocalizationManager.Tr("Minimize On Close"));
        if ((MinimizeToTaskiconCheckBox.IsChecked ?? false) != _vm.InitialMinimizeToTaskicon) 
            changedSettings.Add(LocalizationManager.Tr("Minimize To Tray"));
        if ((StartMinimizedToTaskiconCheckBox.IsChecked ?? false) != _vm.InitialStartMinimizedToTaskicon) 
            changedSettings.Add(LocalizationManager.Tr("Start Minimized To Tray"));
        if ((UseAppBackgroundCheckBox.IsChecked ?? false) != _vm.InitialUseAppBackground) 
            changedSettings.Add(LocalizationManager.Tr("App Background"));
        if ((UseSolidColorCheckBox.IsChecked ?? true) != _vm.InitialUseSolidColor) 
            changedSettings.Add(LocalizationManager.Tr("Solid Color Background"));

        // Background choices are compared by the item's ToString text. With no selection the value
        // is GEAR.
        var currentAppBackground = AppBackgroundComboBox.SelectedItem?.ToString() ?? "GEAR";
        if (!string.Equals(currentAppBackground, _vm.InitialAppBackground, StringComparison.Ordinal)) 
            changedSettings.Add(LocalizationManager.Tr("Background Image"));

        var currentLoadingBackground = LoadingBackgroundComboBox.SelectedItem?.ToString() ?? "GEAR";
        if (!string.Equals(currentLoadingBackground, _vm.InitialLoadingBackground, StringComparison.Ordinal)) 
            changedSettings.Add(LocalizationManager.Tr("Loading Screen"));

        // Directory changes are decided by the view model, not by a control.
        if (_vm.AreDirectoriesDifferentFromInitial()) 
            changedSettings.Add(LocalizationManager.Tr("Game Folders"));

        // With no changes, a neutral "Settings saved" text is returned instead of an empty string.
        if (changedSettings.Count == 0) 
            return LocalizationManager.Tr("Settings saved");
        if (changedSettings.Count <= 2)
            return string.Join(", ", changedSettings);
        // With three or more changes, only the first two are named. For example, five changes give
        // "Timezone, Tray Icon +3 more".
        return $"{changedSettings[0]}, {changedSettings[1]} +{changedSettings.Count - 2} more";
    }

    /// <summary>
    /// Sends one ReportSettingChange call per setting, with a changed flag and a fixed key name. It
    /// uses the same comparisons and defaults as BuildChangedSettingsLabel.
    /// </summary>
    private void ReportChangedSettings()
    {
        // The empty catch stops at the first exception: the remaining settings are not reported,
        // and the caller sees no error.
        try
        {
            ReportSettingChange((SkipExitConfirmationCheckBox.IsChecked ?? false) != _vm.InitialSkipExitConfirmation, "SkipExitConfirmation");
            
            string currentDefaultWindow = (DefaultWindowComboBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "PCGAMES";
            ReportSettingChange(!string.Equals(currentDefaultWindow, _vm.InitialDefaultWindow, StringComparison.OrdinalIgnoreCase), "DefaultWindow");
            
            var currentTimezone = TimezoneComboBox.SelectedItem is TimeZoneInfo tzi ? tzi.Id : TimeZoneInfo.Local.Id;
            ReportSettingChange(!string.Equals(currentTimezone, _vm.InitialTimezone, StringComparison.Ordinal), "Timezone");
            
            ReportSettingChange((ShowSystemTrayIconCheckBox.IsChecked ?? true) != _vm.InitialShowSystemTrayIcon, "ShowSystemTrayIcon");
            ReportSettingChange((LaunchWithWindowsCheckBox.IsChecked ?? true) != _vm.InitialLaunchWithWindows, "LaunchWithWindows");
            ReportSettingChange((MinimizeToTaskiconOnCloseCheckBox.IsChecked ?? false) != _vm.InitialMinimizeToTaskiconOnClose, "MinimizeToTaskiconOnClose");
            ReportSettingChange((MinimizeToTaskiconCheckBox.IsChecked ?? false) != _vm.InitialMinimizeToTaskicon, "MinimizeToTaskicon");
            ReportSettingChange((StartMinimizedToTaskiconCheckBox.IsChecked ?? false) != _vm.InitialStartMinimizedToTaskicon, "StartMinimizedToTaskicon");
            ReportSettingChange((UseAppBackgroundCheckBox.IsChecked ?? false) != _vm.InitialUseAppBackground, "UseAppBackground");
            ReportSettingChange((UseSolidColorCheckBox.IsChecked ?? true) != _vm.InitialUseSolidColor, "UseSolidColor");
            
            var currentAppBackground = AppBackgroundComboBox.SelectedItem?.ToString() ?? "GEAR";
            ReportSettingChange(!string.Equals(currentAppBackground, _vm.InitialAppBackground, StringComparison.Ordinal), "AppBackground");
            
            var currentLoadingBackground = LoadingBackgroundComboBox.SelectedItem?.ToString() ?? "GEAR";
            ReportSettingChange(!string.Equals(currentLoadingBackground, _vm.InitialLoadingBackground, StringComparison.Ordinal), "LoadingBackground");
            
            ReportSettingChange(_vm.AreDirectoriesDifferentFromInitial(), "Directories");
        }
        catch { }
    }

    /// <summary>
    /// Both suppression flags are raised before any control is set and cleared only at the end.
    /// This way, the programmatic changes below are marked as coming from code.
    /// </summary>
    private void RevertAllChanges()
    {
        _vm.SuppressDirectoryEvents = true;
        _suppressBackgroundEvents = true;

        SkipExitConfirmationCheckBox.IsChecked = _vm.InitialSkipExitConfirmation;
        
        // Revert DefaultWindow selection
        foreach (ComboBoxItem item in DefaultWindowComboBox.Items)
        {
            // This match is exact and case-sensitive. If no tag equals the initial value, the
            // current selection stays.
            if (item.Tag != null && item.Tag.ToString() == _vm.InitialDefaultWindow)
            {
                DefaultWindowComboBox.SelectedItem = item;
                break;
            }
        }
        
        // The timezone is matched by TimeZoneInfo.Id. If the initial Id is not in the list, the
        // selection does not change.
        foreach (var obj in TimezoneComboBox.Items)
        {
            if (obj is TimeZoneInfo tzi && tzi.Id == _vm.InitialTimezone) 
            { 
                TimezoneComboBox.SelectedItem = obj; 
                break; 
            }
        }
        
        ShowSystemTrayIconCheckBox.IsChecked = _vm.InitialShowSystemTrayIcon;
        LaunchWithWindowsCheckBox.IsChecked = _vm.InitialLaunchWithWindows;
        MinimizeToTaskiconOnCloseCheckBox.IsChecked = _vm.InitialMinimizeToTaskiconOnClose;
        MinimizeToTaskiconCheckBox.IsChecked = _vm.InitialMinimizeToTaskicon;
        StartMinimizedToTaskiconCheckBox.IsChecked = _vm.InitialStartMinimizedToTaskicon;
        UseAppBackgroundCheckBox.IsChecked = _vm.InitialUseAppBackground;
        UseSolidColorCheckBox.IsChecked = _vm.InitialUseSolidColor;
        
        // Both background combo boxes are restored by their item text. See
        // SelectComboBoxItemByText for what happens when nothing matches.
        SelectComboBoxItemByText(AppBackgroundComboBox, _vm.InitialAppBackground);
        SelectComboBoxItemByText(LoadingBackgroundComboBox, _vm.InitialLoadingBackground);
        
        // The collection is cleared and refilled in place, not replaced, so anything bound to
        // Directories sees the reverted items.
        _vm.Directories.Clear();
        foreach (var dir in _vm.InitialDirectories) _vm.Directories.Add(dir);
        
        // Background previews may have changed the main window, so its view model is reset to the
        // initial image path and solid color, and the image is reapplied. If no MainWindow is
        // open, this step is skipped.
        var mainWindow = Application.Current.Windows.OfType<MainWindow>().FirstOrDefault();
        if (mainWindow != null)
        {
            mainWindow.ViewModel.BackgroundImagePath = _vm.InitialMainWindowBackgroundImagePath;
            mainWindow.ViewModel.SolidColorBackground = _vm.InitialMainWindowSolidColorBackground;
            mainWindow.UpdateBackgroundImage();
        }
        
        _suppressBackgroundEvents = false;
        _vm.SuppressDirectoryEvents = false;
    }

    /// <summary>
    /// Selects the first item whose ToString equals the text exactly, with case sensitivity. If
    /// nothing matches, the selection stays as it is.
    /// </summary>
    private void SelectComboBoxItemByText(ComboBox comboBox, string text)
    {
        foreach (var item in comboBox.Items)
        {
            if (item.ToString() == text)
            {
                comboBox.SelectedItem = item;
                break;
            }
        }
    }
}
