using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using EvmeRen.Services.Core;
using EvmeRen.Services.Career;
using EvmeRen.Services.Data;
using EvmeRen.Models;
using EvmeRen.Models.Overlay;
using System.Linq;
using EvmeRen.ViewModels;
using EvmeRen.ViewModels.Overlay;
using EvmeRen.Views.Dialogs;
using System.Windows.Media.Animation;
using System.Windows.Input;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Win32;
using System.Text.Json;
using System.Net.Http;
using System.Windows.Media.Effects;
using LiveChartsCore.SkiaSharpView.WPF;
using SkiaSharp;
using LiveChartsCore.SkiaSharpView;
using EvmeRen.Helpers.Localization;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Imaging;

namespace EvmeRen.Views.Windows
{
    public partial class SettingsWindow
    {
        /// <summary>
        /// Slider moved: reflect % and apply after a brief idle (140 ms) so the
        /// window resizes once.
        /// </summary>
        private void AppSizeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Round rather than truncate so 99.6 shows and applies as 100.
            int percent = (int)Math.Round(e.NewValue);
            UpdateAppSizeValueLabel(percent);

            // Skip applying before controls are ready, or when InitAppSizeControls set the slider programmatically.
            if (_suppressAppSizeApply) return;

            _pendingAppSizePercent = percent;
            if (_appSizeApplyTimer == null)
            {
                // Background priority lets input and rendering run before the resize is applied.
                _appSizeApplyTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background)
                {
                    // Wait 140 milliseconds after the last slider move so a long drag applies once.
                    Interval = TimeSpan.FromMilliseconds(140)
                };
                // The timer and its handler are created once and reused for every later drag.
                _appSizeApplyTimer.Tick += AppSizeApplyTimer_Tick;
            }
            // Restarting on every move is the debounce: only a pause of 140 ms lets Tick fire.
            _appSizeApplyTimer.Stop();
            _appSizeApplyTimer.Start();
        }

        private void AppSizeApplyTimer_Tick(object? sender, EventArgs e)
        {
            // Stop first so one pause applies exactly once and the timer does not keep ticking.
            _appSizeApplyTimer?.Stop();
            // Apply the user's chosen app size
            UiScaleService.Instance.SetUserPercent(_pendingAppSizePercent);

            // Report only when the applied percent differs from the last reported one, so repeated
            // drags back to the same value send nothing.
            if (_pendingAppSizePercent != _lastReportedAppSizePercent)
            {
                SettingsChangeReporter.Report("AppSize");
                _lastReportedAppSizePercent = _pendingAppSizePercent;
            }

            UpdateAppSizeHint();
        }

        private void AppSizeResetButton_Click(object sender, RoutedEventArgs e)
        {
            UiScaleService.Instance.ResetToAutomatic();
            int applied = AppSizeCurrentApplied();
            // Suppress so that moving the slider to the automatic size does not schedule
            // SetUserPercent, which would apply it as a user-chosen size.
            _suppressAppSizeApply = true;
            if (AppSizeSlider != null)
            {
                // Clamp because the automatic size can fall outside the bounds set in
                // InitAppSizeControls.
                AppSizeSlider.Value = Math.Max(AppSizeSlider.Minimum, Math.Min(AppSizeSlider.Maximum, applied));
            }
            _suppressAppSizeApply = false;
            // Label the slider's clamped value, which may differ from the applied size, so the
            // label matches the thumb.
            UpdateAppSizeValueLabel(AppSizeSlider != null ? (int)Math.Round(AppSizeSlider.Value) : applied);
            UpdateAppSizeHint();
        }

        private void UpdateAppSizeValueLabel(int percent)
        {
            if (AppSizeValueLabel != null)
                AppSizeValueLabel.Text = percent.ToString(System.Globalization.CultureInfo.InvariantCulture) + "%";
        }

        /// <summary>
        /// Hint below the slider: automatic mode explains that the app size only grows up to this screen's suggested ceiling;
        /// manual mode acknowledges that the user's request is limited to what the screen can adequately display.
        /// </summary>
        private void UpdateAppSizeHint()
        {
            if (AppSizeHint == null) return;
            string ceiling = AppSizeCeiling().ToString(System.Globalization.CultureInfo.InvariantCulture);
            AppSizeHint.Text = UiScaleService.Instance.IsAutomatic
                ? string.Format(Tr("Automatic - fits the app to your window. This screen supports up to {0}%."), ceiling)
                : string.Format(Tr("Your chosen size. This screen supports up to {0}%."), ceiling);
        }

        /// <summary>
        /// Setup of slider values (minimum, maximum, and current applied percentage).
        /// </summary>
        private void InitAppSizeControls()
        {
            int ceiling = AppSizeCeiling();
            int applied = AppSizeCurrentApplied();
            // The slider's lower bound is 70%, lowered to the applied size if that is smaller, and
            // never below 5%. For example, applied 60 gives a minimum of 60, and applied 120 gives
            // a minimum of 70.
            int minimum = Math.Min(70, applied);
            minimum = Math.Max(5, minimum);
            // The maximum is the screen ceiling, but always at least 5 above the minimum so the
            // slider keeps a usable range. For example, ceiling 150 and minimum 70 give 150, while
            // ceiling 50 and minimum 70 give 75.
            int maximum = Math.Max(ceiling, minimum + 5);

            int displayed = UiScaleService.Instance.IsAutomatic
                ? applied
                : UiScaleService.Instance.UserPercent;
            // Clamp into the range so Value is never set outside Minimum/Maximum. For example, a
            // stored user percent of 200 with a maximum of 150 shows 150.
            displayed = Math.Max(minimum, Math.Min(maximum, displayed));

            // Suppress while setting Minimum, Maximum and Value, because each can raise
            // ValueChanged and would otherwise schedule a SetUserPercent.
            _suppressAppSizeApply = true;
            if (AppSizeSlider != null)
            {
                AppSizeSlider.Minimum = minimum;
                AppSizeSlider.Maximum = maximum;
                AppSizeSlider.Value = displayed;
            }
            _suppressAppSizeApply = false;
            // Use the displayed value as the reporting baseline so a tick that lands on the same
            // percent does not report an "AppSize" change.
            _lastReportedAppSizePercent = displayed;

            if (AppSizeMinLabel != null)
                AppSizeMinLabel.Text = minimum.ToString(System.Globalization.CultureInfo.InvariantCulture) + "%";
            if (AppSizeMaxLabel != null)
                AppSizeMaxLabel.Text = maximum.ToString(System.Globalization.CultureInfo.InvariantCulture) + "%";

            UpdateAppSizeValueLabel(displayed);
            UpdateAppSizeHint();
        }

        private void LoadingBackground_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Programmatic rebuilds set the flag, so they do not apply backgrounds or mark
            // settings changed.
            if (_suppressBackgroundEvents) return; // skip re-entrancy during programmatic UI rebuild
            // update live (in memory) LoadingWindow preview
            if (LoadingBackgroundComboBox.SelectedItem != null)
            {
                // A null ToString falls back to "GEAR".
                string selectedBackgroundName = LoadingBackgroundComboBox.SelectedItem.ToString() ?? "GEAR";
                string? backgroundPath = ThemeSettings.ResolveBackgroundImagePath(selectedBackgroundName);
                var loadingWindows = Application.Current.Windows.OfType<LoadingWindow>();
                // Only the first open LoadingWindow is updated.
                var loadingWindow = loadingWindows.FirstOrDefault(); // No filter
                // The preview and thumbnail change only when the name resolves. Otherwise the
                // previous thumbnail stays visible.
                if (loadingWindow != null && backgroundPath != null)
                {
                    loadingWindow.BackgroundImagePath = backgroundPath;
                }

                // Update thumbnail preview
                try
                {
                    if (backgroundPath != null)
                    {
                        var bitmap = GatedBitmap.FromUri(backgroundPath, 0, 0);
                        if (bitmap != null)
                        {
                            LoadingBackgroundThumbnail.Source = bitmap;
                            LoadingBackgroundPreviewBorder.Visibility = Visibility.Visible;
                        }
                    }
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine($"Error loading preview thumbnail: {ex.Message}");
                }
            }

            // Raised even when nothing is selected.
            Settings_Changed(sender, e);
        }

        private void AppBackground_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressBackgroundEvents) return; // skip re-entrancy during programmatic UI rebuild
            // update live (in memory) MainWindow ViewModel if checkbox checked
            // MUTUAL EXCLUSIVITY: A theme is applied, so make sure solid color is off.
            if (AppBackgroundComboBox.SelectedItem != null)
            {
                string appBackground = AppBackgroundComboBox.SelectedItem.ToString() ?? "";
                string? backgroundPath = ThemeSettings.ResolveBackgroundImagePath(appBackground);

                // If it resolves to a valid background image path (theme or custom user background)
                if (backgroundPath != null)
                {
                    // 1. Clear solid color if currently selected
                    if (UseSolidColorCheckBox.IsChecked == true)
                    {
                        // Suppress so the solid-colour Unchecked handler does not run its own
                        // default-background logic mid-switch.
                        _suppressBackgroundEvents = true;
                        try
                        {
                            UseSolidColorCheckBox.IsChecked = false;
                        }
                        finally
                        {
                            _suppressBackgroundEvents = false;
                        }
                    }

                    // 2. Clear active gradient themes and restore the theme image
                    ThemeSettings.ClearSelectedGradient();

                    // 3. Enable background checkbox to apply theme immediately
                    if (UseAppBackgroundCheckBox.IsChecked != true)
                    {
                        // Setting IsChecked raises Checked, which applies the background, so
                        // nothing else is applied here.
                        UseAppBackgroundCheckBox.IsChecked = true; // triggers Checked -> ApplyBackgroundToWindow
                    }
                    else
                    {
                        // Background checkbox is already checked, so apply directly
                        var appWindows = Application.Current.Windows.OfType<MainWindow>();
                        var appWindow = appWindows.FirstOrDefault(); // No filter
                        if (appWindow != null)
                        {
                            appWindow.ViewModel.BackgroundImagePath = backgroundPath;
                            // The solid colour is cleared so it does not override the newly set
                            // image.
                            appWindow.ViewModel.SolidColorBackground = null; // PURGE cached color
                            appWindow.UpdateBackgroundImage();
                        }
                    }
                }

                // Update thumbnail preview
                try
                {
                    if (backgroundPath != null)
                    {
                        var bitmap = GatedBitmap.FromUri(backgroundPath, 0, 0);
                        if (bitmap != null)
                        {
                            AppBackgroundThumbnail.Source = bitmap;
                            AppBackgroundPreviewBorder.Visibility = Visibility.Visible;
                        }
                    }
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine($"Error loading preview thumbnail: {ex.Message}");
                }

                // Track Background Change micro-achievement
                var tracker = App.Services.GetService<ActivityTracker>();
                var onceGate = App.Services.GetService<OneTimeToastGate>();
                if (tracker != null)
                {
                    // Run the tracking off the UI thread. A missing gate means every change is
                    // tracked; otherwise only the first claim of "bgchange:once" is tracked.
                    _ = System.Threading.Tasks.Task.Run(async () =>
                    {
                        bool shouldTrack = onceGate == null;
                        if (!shouldTrack) shouldTrack = await onceGate.TryClaimFirstAsync("bgchange:once");
                        if (shouldTrack)
                            await tracker.Track(ActivityType.BackgroundChanged, appBackground, 0);
                    });
                }
                // Unlike the tracker, this is recorded only when the name resolves to an image
                // path.
                if (backgroundPath != null)
                    EvmeRen.Services.Server.ActivityEvents.RecordBackgroundApplied(appBackground);
            }

            // Raised even when nothing is selected, so the change state is always re-evaluated.
            Settings_Changed(sender, e);
        }

        /// <summary>
        /// Refresh the background preview thumbnails
        /// </summary>
        public void RefreshBackgroundPreviews()
        {
            try
            {
                // Load loading background preview
                var loadingBackgroundName = LoadingBackgroundComboBox.SelectedItem?.ToString();
                string? loadingBackgroundPath = ThemeSettings.ResolveBackgroundImagePath(loadingBackgroundName);
                if (loadingBackgroundPath != null)
                {
                    var loadingBitmap = GatedBitmap.FromUri(loadingBackgroundPath, 0, 0);
                    if (loadingBitmap != null)
                    {
                        LoadingBackgroundThumbnail.Source = loadingBitmap;
                        LoadingBackgroundPreviewBorder.Visibility = Visibility.Visible;
                    }
                }

                // Load app background preview
                var appBackgroundName = AppBackgroundComboBox.SelectedItem?.ToString();
                string? appBackgroundPath = ThemeSettings.ResolveBackgroundImagePath(appBackgroundName);
                if (appBackgroundPath != null)
                {
                    var appBitmap = GatedBitmap.FromUri(appBackgroundPath, 0, 0);
                    if (appBitmap != null)
                    {
                        AppBackgroundThumbnail.Source = appBitmap;
                        AppBackgroundPreviewBorder.Visibility = Visibility.Visible;
                    }
                }
            }
            catch
            {
                // Silently fail if previews can't be loaded
            }
        }

        private void UseAppBackgroundCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            if (_suppressBackgroundEvents) return; // skip re-entrancy during programmatic UI rebuild
            try
            {
                // Suppress so unchecking solid colour does not run its handler, which would
                // re-evaluate the dropdown state and the default background.
                _suppressBackgroundEvents = true;
                try
                {
                    UseSolidColorCheckBox.IsChecked = false;
                }
                finally
                {
                    _suppressBackgroundEvents = false;
                }

                ThemeSettings.ClearSelectedGradient();

                // Enable theme dropdown
                AppBackgroundComboBox.IsEnabled = true;
                AppBackgroundComboBox.Opacity = 1.0;

                // Apply theme wallpaper immediately
                if (AppBackgroundComboBox.SelectedItem != null)
                {
                    var selectedThemeName = AppBackgroundComboBox.SelectedItem.ToString() ?? "GEAR";
                    var mainWindows = Application.Current.Windows.OfType<MainWindow>();
                    var mainWindow = mainWindows.FirstOrDefault(); // No filter
                    if (mainWindow != null)
                    {
                        // Clear the cached colour before applying the theme, so the image is not
                        // hidden behind it.
                        mainWindow.ViewModel.SolidColorBackground = null;
                        ThemeSettings.ApplyBackgroundToWindow(mainWindow, selectedThemeName);
                    }
                }

                Settings_Changed(sender, e);
            }
            catch (Exception)
            {
                // Silent fail
            }
        }

        private void UseAppBackgroundCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            if (_suppressBackgroundEvents) return; // skip re-entrancy during programmatic UI rebuild
            try
            {
                // If solid color is not active, restore default image
                if (UseSolidColorCheckBox.IsChecked != true)
                {
                    var mainWindows = Application.Current.Windows.OfType<MainWindow>();
                    var mainWindow = mainWindows.FirstOrDefault(); // No filter
                    mainWindow?.ViewModel.ApplyDefaultBackground();
                }

                Settings_Changed(sender, e);
            }
            catch (Exception)
            {
                // Silent fail
            }
        }

        private void UseSolidColorCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            if (_suppressBackgroundEvents) return; // skip re-entrancy during programmatic UI rebuild
            try
            {
                // PAYWALL INTERCEPT!
                if (!_vm.IsCustomColorsUnlocked())
                {
                    // Revert the check under suppression so the Unchecked handler does not run for
                    // a change the user never got.
                    _suppressBackgroundEvents = true;
                    try
                    {
                        UseSolidColorCheckBox.IsChecked = false;
                    }
                    finally
                    {
                        _suppressBackgroundEvents = false;
                    }
                    // Return after the paywall, so nothing is applied and Settings_Changed is not
                    // raised.
                    ShowCustomColorsPaywall();
                    return;
                }

                ThemeSettings.ClearSelectedGradient();

                // Uncheck App Background background checkbox to prevent background overlap duplicate!
                _suppressBackgroundEvents = true;
                try
                {
                    UseAppBackgroundCheckBox.IsChecked = false;
                }
                finally
                {
                    _suppressBackgroundEvents = false;
                }

                // Disable theme dropdown when solid color is active UNLESS the user has at least one purchased background
                bool hasPurchasedBackgroundThemes = _vm.HasAnyPurchasedBackground();
                // The dropdown stays usable alongside solid colour only when at least one
                // background is purchased, and the dimmed opacity mirrors that.
                AppBackgroundComboBox.IsEnabled = hasPurchasedBackgroundThemes;
                AppBackgroundComboBox.Opacity = hasPurchasedBackgroundThemes ? 1.0 : 0.5;

                // Apply solid color immediately
                var solidColor = ThemeSettings.LoadSelectedSolidColor();
                var mainWindows2 = Application.Current.Windows.OfType<MainWindow>();
                var mainWindow2 = mainWindows2.FirstOrDefault(); // No filter
                if (mainWindow2 != null)
                {
                    mainWindow2.ViewModel.SolidColorBackground = new SolidColorBrush(solidColor);
                    // The image path is cleared so UpdateBackgroundImage shows only the colour.
                    mainWindow2.ViewModel.BackgroundImagePath = null;
                    mainWindow2.UpdateBackgroundImage();
                }
                // Failures while recording the event are swallowed so the colour still counts as
                // applied.
                try { EvmeRen.Services.Server.ActivityEvents.RecordBackgroundApplied("color:" + solidColor.ToString()); } catch (Exception) { }

                Settings_Changed(sender, e);
            }
            catch (Exception)
            {
                // Silent fail
            }
        }

        private void UseSolidColorCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            if (_suppressBackgroundEvents) return; // skip re-entrancy during programmatic UI rebuild
            try
            {
                // Re-enable theme dropdown when solid color is off UNLESS the user has no purchased background themes
                bool hasPurchasedBackgroundThemes = _vm.HasAnyPurchasedBackground();
                AppBackgroundComboBox.IsEnabled = hasPurchasedBackgroundThemes;
                AppBackgroundComboBox.Opacity = hasPurchasedBackgroundThemes ? 1.0 : 0.5;

                // Restore default background if the background checkbox is off
                if (UseAppBackgroundCheckBox.IsChecked != true)
                {
                    var mainWindows = Application.Current.Windows.OfType<MainWindow>();
                    var mainWindow = mainWindows.FirstOrDefault(); // No filter
                    mainWindow?.ViewModel.ApplyDefaultBackground();
                }

                Settings_Changed(sender, e);
            }
            catch (Exception)
            {
                // Silent fail
            }
        }

        private void ThemeUpgradeStoreButton_Click(object sender, RoutedEventArgs e)
        {
            // The window is closed before navigation, so the store page opens without Settings on
            // top.
            Close(); // Close SettingsWindow
            var mainWindow = Application.Current.Windows.OfType<MainWindow>().FirstOrDefault();
            mainWindow?.NavigateToStorePage("theme_upgrade"); // Navigate to StorePage and pass category target
        }

        private void OpenColorPickerWindow_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // A missing feature gate is treated as enabled.
                if (App.FeatureGate != null && !App.FeatureGate.IsEnabled("feature.color_picker"))
                {
                    DarkMessageBox.Show(LocalizationManager.Tr("The color picker is currently unavailable."), LocalizationManager.Tr("Unavailable"),
                        MessageBoxButton.OK, MessageBoxImage.None);
                    return;
                }
                if (!_vm.IsCustomColorsUnlocked())
                {
                    ShowCustomColorsPaywall();
                    return;
                }
                var colorPickerWindow = new ColorPickerWindow
                {
                    Owner = this
                };

                colorPickerWindow.ShowDialog();

                // Apply selected solid color immediately if modified
                SyncBackgroundModeFromDisk();
            }
            catch (Exception)
            {
                // Silent fail
            }
        }

        private void SyncBackgroundModeFromDisk()
        {
            try
            {
                // Only the two mode flags are used here.
                var (_, _, isBackgroundActive, isSolidActive) = ThemeSettings.LoadBackgroundSettings();

                // Both checkboxes are set under suppression, so neither handler applies a
                // background or clears the other box.
                _suppressBackgroundEvents = true;
                try
                {
                    UseSolidColorCheckBox.IsChecked = isSolidActive;
                    UseAppBackgroundCheckBox.IsChecked = isBackgroundActive;
                }
                finally
                {
                    _suppressBackgroundEvents = false;
                }

                // Update theme dropdown state based on solid color, unless the user has no purchased background themes
                bool hasPurchasedBackgroundThemes = _vm.HasAnyPurchasedBackground();
                AppBackgroundComboBox.IsEnabled = hasPurchasedBackgroundThemes;
                AppBackgroundComboBox.Opacity = hasPurchasedBackgroundThemes ? 1.0 : 0.5;

                // Records the synced state as the window's initial values.
                StoreInitialValues();
            }
            catch (Exception)
            {
                // Silent fail
            }
        }

        private void EnsureBackupLanguageHook()
        {
            // Hook the language change only once. SetBackupStatus calls this on every message, and
            // a second hook would repaint twice.
            if (_backupLanguageHooked) return;
            _backupLanguageHooked = true;
            LocalizationRefresh.OnLanguageChanged(this, () => { _backupStatusRebuild?.Invoke(); });
        }

        /// <summary>Shows a backup/restore status message and keeps it live-translating.</summary>
        private void SetBackupStatus(Action paint)
        {
            EnsureBackupLanguageHook();
            // Only the most recent status is kept. A language change re-runs it, so text built
            // with Tr inside the action is retranslated.
            _backupStatusRebuild = paint;
            paint();
        }

        // ==================== BACKUP & HISTORY FEATURE ====================
        
        /// <summary>
        /// Loads the backup history from the JSON file and displays it in the UI.
        /// </summary>
        private async Task LoadBackupHistoryAsync()
        {
            try
            {
                var history = await BackupHistoryService.LoadHistoryAsync();
                // A successful load replaces the list. A failed load empties it, so stale entries
                // never show beside the error.
                BackupHistoryList.ItemsSource = history;
            }
            catch (Exception ex)
            {
                BackupHistoryList.ItemsSource = null;
                SetBackupStatus(() =>
                {
                    BackupStatusText.Text = LocalizationManager.Tr("Failed to load history") + ": " + FriendlyError.For(ex);
                    // Fixed red used for every backup error message.
                    BackupStatusText.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(200, 58, 58));
                });
            }
        }

        /// <summary>
        /// Handles Restore Data button click. Opens a file picker and runs restore.
        /// </summary>
        private async void RestoreData_Click(object sender, RoutedEventArgs e)
        {
            Controls.RestoreProgressOverlay? restoreCard = null;
            try
            {
                var openFileDialog = new OpenFileDialog
                {
                    Filter = "EvmeRen Backup (*.evmeren)|*.evmeren",
                    Title = LocalizationManager.Tr("EVMEREN — RESTORE FROM BACKUP"),
                    DefaultExt = "evmeren"
                };

                if (openFileDialog.ShowDialog(this) == true)
                {
                    string filePath = openFileDialog.FileName;

                    // Open the preview and summary window first
                    var previewWindow = new BackupPreviewWindow(filePath, this);
                    previewWindow.ShowDialog();

                    // Only continue if the user confirmed the restore
                    if (!previewWindow.UserConfirmedRestore) return;

                    // Hide the Settings window so the MainWindow is visible
                    this.Hide();

                    // Get main window so we can present the overlay on the main window
                    var mainWindow = Application.Current.Windows.OfType<MainWindow>().FirstOrDefault();
                    if (mainWindow == null) return;

                    // Present the smooth progress card inside the main window
                    var card = Controls.RestoreProgressOverlay.Present(mainWindow);
                    // Kept outside the try scope so the catch can dismiss the card if the restore
                    // throws.
                    restoreCard = card;

                    bool success = await BackupService.RestoreFromBackupAsync(
                        filePath,
                        (status, percent) =>
                        {
                            // The progress callback forwards the status and percent to the card as
                            // the restore runs.
                            card.UpdateProgress(status, percent);
                        });

                    if (success)
                    {
                        // On success the Settings window stays hidden.
                        card.MarkComplete();
                    }
                    else
                    {
                        string failure = LocalizationManager.Tr("Restore failed. File may be corrupted or tampered with.");
                        await card.MarkFailed(failure);

                        // Bring back the settings window on failure
                        this.Show();

                        // The failure message is localized inside the action, so it changes
                        // language with the UI.
                        SetBackupStatus(() =>
                        {
                            BackupStatusText.Text = LocalizationManager.Tr("Restore failed. File may be corrupted or tampered with.");
                            BackupStatusText.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(200, 58, 58));
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                // Dismiss is guarded so a failure there still lets the window reappear and the
                // error be shown.
                try { restoreCard?.Dismiss(); } catch { }

                // Bring back the settings window on error
                this.Show();

                SetBackupStatus(() =>
                {
                    BackupStatusText.Text = LocalizationManager.Tr("Restore failed") + ": " + FriendlyError.For(ex);
                    BackupStatusText.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(200, 58, 58));
                });
            }
        }

        /// <summary>
        /// Handles clicking an item in the Backup History list (selecting it to restore).
        /// </summary>
        private async void BackupHistoryItem_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            Controls.RestoreProgressOverlay? restoreCard = null;
            try
            {
                // Clicks on anything not bound to a history entry are ignored.
                if (sender is not FrameworkElement element || element.DataContext is not BackupHistoryEntry entry) return;

                string? restorePath = entry.FilePath;

                // If the file is not at its original location, offer the user to browse for it manually
                if (!entry.IsAvailable)
                {
                    var browseResult = EvmeRen.Views.Dialogs.DarkMessageBox.Show(
                        LocalizationManager.Tr("The backup file is no longer at its original location:") + "\n\n" + entry.FilePath + "\n\n" +
                        LocalizationManager.Tr("The file may have been moved or deleted.") + "\n" +
                        LocalizationManager.Tr("Would you like to browse for it?"),
                        LocalizationManager.Tr("Backup File Moved"),
                        MessageBoxButton.YesNo,
                        owner: this);

                    if (browseResult == MessageBoxResult.Yes)
                    {
                        var openFileDialog = new OpenFileDialog
                        {
                            Filter = "EvmeRen Backup (*.evmeren)|*.evmeren",
                            Title = LocalizationManager.Tr("EVMEREN — LOCATE BACKUP FILE"),
                            DefaultExt = "evmeren"
                        };

                        if (openFileDialog.ShowDialog(this) == true)
                        {
                            // The located path is used for this restore only; the history entry is
                            // left as it is.
                            restorePath = openFileDialog.FileName;
                        }
                        else
                        {
                            // Cancelling the browse aborts without a preview or restore.
                            return; // User cancelled
                        }
                    }
                    else
                    {
                        return; // User chose not to search
                    }
                }

                // Open the preview and summary window first
                var previewWindow = new BackupPreviewWindow(restorePath, this);
                previewWindow.ShowDialog();

                // Only continue if the user confirmed the restore
                if (!previewWindow.UserConfirmedRestore) return;

                // Hide the Settings window so the MainWindow is visible
                this.Hide();

                // Get main window so we can present the overlay on the main window
                var mainWindow = Application.Current.Windows.OfType<MainWindow>().FirstOrDefault();
                if (mainWindow == null) return;

                // Present the smooth progress card inside the main window
                var card = Controls.RestoreProgressOverlay.Present(mainWindow);
                // Track for cleanup in case the restore throws.
                restoreCard = card;

                bool success = await BackupService.RestoreFromBackupAsync(
                    restorePath,
                    (status, percent) =>
                    {
                        card.UpdateProgress(status, percent);
                    });

                if (success)
                {
                    card.MarkComplete();
                }
                else
                {
                    string failure = LocalizationManager.Tr("Restore failed. File may be corrupted or tampered with.");
                    await card.MarkFailed(failure);

                    // Bring back the settings window on failure
                    this.Show();

                    SetBackupStatus(() =>
                    {
                        BackupStatusText.Text = LocalizationManager.Tr("Restore failed. File may be corrupted or tampered with.");
                        BackupStatusText.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(200, 58, 58));
                    });
                }
            }
            catch (Exception ex)
            {
                // Dismiss is guarded so the window is always shown again and the error status
                // still runs.
                try { restoreCard?.Dismiss(); } catch { }

                // Bring back the settings window on error
                this.Show();

                SetBackupStatus(() =>
                {
                    BackupStatusText.Text = LocalizationManager.Tr("Restore failed") + ": " + FriendlyError.For(ex);
                    BackupStatusText.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(200, 58, 58));
                });
            }
        }

        private void EnsureBasicOverlayLanguageHook()
        {
            // Subscribe only once. Later calls just swap the rebuild action, so one language
            // change repaints one time.
            if (_basicOverlayLanguageHooked) return;
            _basicOverlayLanguageHooked = true;
            LocalizationRefresh.OnLanguageChanged(this, () =>
            {
                _basicOvShortcutStateRebuild?.Invoke();

                // Rebuild the metric rows so their names follow the new language
                var translatedRows = new List<BasicOverlayMetricRowViewModel>(_basicMetricRows.Count);
                foreach (var row in _basicMetricRows)
                {
                    var metricDef = BasicOverlayCatalog.ByKey(row.Key);
                    // An unknown key keeps the row's current name instead of dropping the row.
                    string name = metricDef != null ? LocalizationManager.Tr(metricDef.FriendlyName) : row.Name;
                    // Rows are recreated rather than renamed, keeping each row's key and enabled
                    // state.
                    translatedRows.Add(new BasicOverlayMetricRowViewModel(row.Key, name, row.IsEnabled));
                }

                // Clear-then-add keeps the same collection instance, so anything bound to it sees
                // the change through collection notifications.
                _basicMetricRows.Clear();
                foreach (var row in translatedRows)
                {
                    _basicMetricRows.Add(row);
                }

                // The preview is refreshed after the rows are rebuilt, so it uses the new names.
                RefreshBasicPreview();
            });
        }

        /// <summary>Shows the basic overlay shortcut state and keeps it live-translating.</summary>
        private void SetBasicOverlayShortcutState(Action paint)
        {
            EnsureBasicOverlayLanguageHook();
            // Store the action before painting so a language change redraws the latest state, not
            // an earlier one.
            _basicOvShortcutStateRebuild = paint;
            paint();
        }
    }
}
