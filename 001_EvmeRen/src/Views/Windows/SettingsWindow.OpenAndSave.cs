using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models;
using EvmeRen.Services.Core;
using EvmeRen.ViewModels.Overlay;

namespace EvmeRen.Views.Windows
{
    public partial class SettingsWindow
    {
        private readonly ObservableCollection<BasicOverlayMetricRowViewModel> _basicMetricRows = new();
        private readonly ObservableCollection<GsFocusAppRow> _gsfRows = new();
        private readonly List<(ToggleButton Header, Panel Panel)> _sidebarGroups = new();
        private readonly HashSet<string> _expandedBackupGames = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Border> _saveBkGameRows = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string?> _saveBkGameFolderPaths = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, List<string>> _saveBkSnapshotFolders = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, (int Count, long Bytes)> _saveBkSnapshotSizes = new(StringComparer.OrdinalIgnoreCase);
        private string _saveBkStatusMessage = string.Empty;
        private DevicesStatusKind _devicesStatusKind;
        private bool _gsfLoading;
        // Loading until the overlay section first seeds its controls, so values the XAML sets
        // while the window is built are never written back.
        private bool _basicOvLoading = true;
        private bool _srStreamLoading;
        private bool _ovLoading;
        private bool _srLoading;
        private bool _staffPrestigeLoading;
        // Controls are not ready until InitAppSizeControls has run.
        private bool _suppressAppSizeApply = true;
        private bool _loadingMetacriticBadgeSetting;
        private int _lastReportedAppSizePercent;
        private string _basicColorTarget = "label";
        private DateTime _aboutLastClickUtc;

        /// <summary>The settings window that is open now, or null.</summary>
        public static SettingsWindow? ActiveInstance => activeInstance;

        public SettingsWindow(bool gameAddingInitiated = false, bool openToUpdates = false, bool openToGsFocus = false)
        {
            _vm = new EvmeRen.ViewModels.SettingsWindowViewModel { GameAddingInitiated = gameAddingInitiated };
            _openToUpdatesOnLoad = openToUpdates;
            _openToGsFocusOnLoad = openToGsFocus;
            InitializeComponent();
            DataContext = _vm;
            activeInstance = this;
            Closed += (_, _) =>
            {
                if (ReferenceEquals(activeInstance, this)) activeInstance = null;
                try { UnhookHeartRate(); } catch { }
            };
            _vm.Directories.CollectionChanged += Directories_CollectionChanged;

            foreach (var tz in TimeZoneInfo.GetSystemTimeZones()) TimezoneComboBox.Items.Add(tz);
            _suppressBackgroundEvents = true;
            try
            {
                _bgDropdownsBuiltUnderPreview = _vm.IsPreviewingAccountTier();
                ThemeSettings.PopulateBackgroundDropdowns(LoadingBackgroundComboBox, AppBackgroundComboBox,
                    _vm.GetPurchasedBackgroundFeatureIds(), _vm.IsPremiumBackgroundsBundleUnlocked());
                LoadSettings();
                InitializeCheckboxStates();
            }
            catch (Exception ex) { CrashLogger.Breadcrumb("SettingsWindow load (suppressed): " + ex.Message); }
            finally { _suppressBackgroundEvents = false; }
            StoreInitialValues();
            RefreshBackgroundPreviews();
            InitAfterActionReportToggle();
            InitAfterActionChipToggle();
            try { InitStaffTools(); } catch { }
            try { InitKeyboardLock(); } catch { }
            try { InitGsFocusLock(); } catch { }

            try { UpdatesCurrentVersionText.Text = LocalizationManager.Tr("Version ") + _vm.UpdateService.GetCurrentVersion(); } catch { }
            if (_openToGsFocusOnLoad) GsFocus_Click(this, new RoutedEventArgs());
            else if (_openToUpdatesOnLoad) { NavigateToUpdates(); CheckForUpdates_Click(this, new RoutedEventArgs()); }
            else GeneralButton.Tag = "active";
        }

        // Asks the update server for its version; a newer one is installed at the next start.
        private async void CheckForUpdates_Click(object sender, RoutedEventArgs e)
        {
            UpdatesStatusText.Text = LocalizationManager.Tr("Checking for updates...");
            try
            {
                var remote = await _vm.UpdateService.FetchRemoteVersionAsync(TimeSpan.FromSeconds(10));
                _vm.LatestRemoteVersion = remote;
                UpdatesStatusText.Text = string.IsNullOrEmpty(remote) ? LocalizationManager.Tr("Couldn't reach the update server.")
                    : _vm.UpdateService.IsNewerVersion(remote)
                        ? string.Format(LocalizationManager.Tr("Version {0} is available. It is installed the next time EvmeRen starts."), remote)
                        : LocalizationManager.Tr("You're up to date.");
            }
            catch (Exception ex) { UpdatesStatusText.Text = FriendlyError.For(ex); }
        }

        /// <summary>Opens the speedrun section and scrolls its streaming block into view once shown.</summary>
        public void NavigateToSpeedrunStreaming()
        {
            _pendingScrollToStreaming = true;
            SpeedrunSettings_Click(this, new RoutedEventArgs());
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!_pendingScrollToStreaming) return;
                _pendingScrollToStreaming = false;
                try { SrStreamingBlock.BringIntoView(); } catch { }
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        private void SpeedrunSettings_Click(object sender, RoutedEventArgs e)
        {
            HighlightButton(SpeedrunSettingsButton);
            HideAllContentPanels();
            SpeedrunContent.Visibility = Visibility.Visible;
            _srLoading = true;
            try
            {
                SpeedrunAffordancesCheck.IsChecked = SpeedrunPreferences.ShowSpeedrunAffordances;
                SpeedrunAutoOverlayCheck.IsChecked = SpeedrunPreferences.AutoStartOverlay;
            }
            catch { }
            finally { _srLoading = false; }
            RefreshSpeedrunHotkeyTexts();
            RefreshRecordHotkeyRow();
            RefreshSubmitStatusLabels();
            _ = SeedStreamingAsync();
            _ = SeedHeartRateAsync();
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            _vm.OkWasClicked = true;
            SaveSettings();
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e) => Close();

        /// <summary>
        /// Keeps the edits made in this window: saves what the window holds and reports the
        /// settings that changed since it opened.
        /// </summary>
        private void SaveSettings()
        {
            try
            {
                SettingsService.SetSkipExitConfirmation(SkipExitConfirmationCheckBox.IsChecked == true);
                SettingsService.SetDefaultWindow((DefaultWindowComboBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "PCGAMES");
                SettingsService.SetTimezone(TimezoneComboBox.SelectedItem is TimeZoneInfo tz ? tz.Id : TimeZoneInfo.Local.Id);
                WindowStartupPreferences.ShowSystemTrayIcon = ShowSystemTrayIconCheckBox.IsChecked ?? true;
                WindowStartupPreferences.LaunchWithWindows = LaunchWithWindowsCheckBox.IsChecked ?? true;
                WindowStartupPreferences.MinimizeToTaskiconOnClose = MinimizeToTaskiconOnCloseCheckBox.IsChecked == true;
                WindowStartupPreferences.MinimizeToTaskicon = MinimizeToTaskiconCheckBox.IsChecked == true;
                WindowStartupPreferences.StartMinimizedToTaskicon = StartMinimizedToTaskiconCheckBox.IsChecked == true;
                ThemeSettings.SaveBackgroundSelections(
                    LoadingBackgroundComboBox.SelectedItem?.ToString() ?? "GEAR",
                    AppBackgroundComboBox.SelectedItem?.ToString() ?? "GEAR",
                    UseAppBackgroundCheckBox.IsChecked == true,
                    UseSolidColorCheckBox.IsChecked ?? true);
                if (_vm.AreDirectoriesDifferentFromInitial()) SettingsService.SetDirectories(_vm.Directories.ToList());
                ReportChangedSettings();
                StoreInitialValues();
            }
            catch (Exception ex) { CrashLogger.Breadcrumb("SettingsWindow SaveSettings (suppressed): " + ex.Message); }
        }

        // Opens the sidebar group holding the button, if it sits in one.
        private void ExpandGroupForButton(Button? button)
        {
            if (button == null || _suppressGroupAccordion) return;
            foreach (var (header, panel) in _sidebarGroups)
            {
                if (!panel.Children.Contains(button)) continue;
                header.IsChecked = true;
                panel.Visibility = Visibility.Visible;
            }
        }

        // Fired by the view-as service, possibly off the UI thread.
        private void OnViewAsChanged()
        {
            try
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    RefreshStaffToolsVisibility();
                    if (StaffToolsContent.Visibility != Visibility.Visible || _viewAsService == null) return;
                    HighlightStaffViewAs(_viewAsService.Mode);
                    InitStaffPrestigePreviewCombo();
                    BuildStaffDiagnostics();
                }));
            }
            catch { }
        }

        private void InitStaffPrestigePreviewCombo()
        {
            if (StaffPrestigePreviewCombo == null) return;
            _staffPrestigeLoading = true;
            try
            {
                StaffPrestigePreviewCombo.Items.Clear();
                StaffPrestigePreviewCombo.Items.Add(LocalizationManager.Tr("Off"));
                for (int tier = 1; tier <= 11; tier++)
                    StaffPrestigePreviewCombo.Items.Add(string.Format(LocalizationManager.Tr("Prestige {0}"), tier));
                StaffPrestigePreviewCombo.SelectedIndex = Math.Clamp(_viewAsService?.PrestigePreview ?? 0, 0, 11);
            }
            finally { _staffPrestigeLoading = false; }
        }

        private void StaffPrestigePreview_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (_staffPrestigeLoading || _viewAsService == null || StaffPrestigePreviewCombo.SelectedIndex < 0) return;
            _viewAsService.SetPrestigePreview(StaffPrestigePreviewCombo.SelectedIndex);
            BuildStaffDiagnostics();
        }

        private void BuildStaffDiagnostics()
        {
            if (StaffDiagnosticsPanel == null) return;
            StaffDiagnosticsPanel.Children.Clear();
            void Line(string label, string? value) => StaffDiagnosticsPanel.Children.Add(new TextBlock
            {
                Text = label + ": " + (string.IsNullOrEmpty(value) ? "—" : value),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 1, 0, 1)
            });
            try { Line(LocalizationManager.Tr("Version"), _vm.UpdateService.GetCurrentVersion()); } catch { }
            Line(LocalizationManager.Tr("View as"), _viewAsService?.Mode.ToString());
            Line(LocalizationManager.Tr("Prestige preview"), (_viewAsService?.PrestigePreview ?? 0).ToString());
            Line(LocalizationManager.Tr("Data folder"), SafeDataFolder());
            Line(LocalizationManager.Tr("Settings file"), _vm.GetSettingsFilePath());
            Line(LocalizationManager.Tr("Windows"), Environment.OSVersion.VersionString);
        }

        // Adds a detected folder unless it, a folder above it or a folder inside it is already listed.
        private static void AddDetectedDirectoryRespectingExistingNested(string dir, List<string> detected)
        {
            if (string.IsNullOrWhiteSpace(dir)) return;
            string full;
            try { full = Path.GetFullPath(dir).TrimEnd('\\', '/'); }
            catch { return; }
            if (!Directory.Exists(full)) return;
            foreach (var existing in detected)
            {
                var other = existing.TrimEnd('\\', '/');
                if (IsSameOrInside(full, other) || IsSameOrInside(other, full)) return;
            }
            detected.Add(full);
        }

        private static bool IsSameOrInside(string path, string root) =>
            string.Equals(path, root, StringComparison.OrdinalIgnoreCase)
            || path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

        // Best-effort challenge notice that a setting was customized; never throws.
        private static void TryNotifyEvent(Services.Career.ActivityTracker tracker, string eventKey)
        {
            try { tracker?.TrackChallengeOnly(ActivityType.SettingChanged, eventKey); } catch { }
        }

        private void ShowMembershipHistory(List<MembershipHistoryRow>? rows)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                MembershipHistoryList.ItemsSource = rows;
                MembershipHistoryEmptyText.Text = rows == null
                    ? LocalizationManager.Tr("Couldn't load your membership history.")
                    : LocalizationManager.Tr("No purchases yet.");
                MembershipHistoryEmptyText.Visibility = rows == null || rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            }));
        }

        private void InitTextSizeControls()
        {
            if (TextSizeSlider == null) return;
            _textSizeApplyTimer = null;
            TextSizeSlider.Minimum = FontScaleService.MinTextSize;
            TextSizeSlider.Maximum = FontScaleService.MaxTextSize;
            _pendingTextSize = FontScaleService.SizeForScale(FontScaleService.Instance.Scale);
            TextSizeSlider.Value = _pendingTextSize;
            UpdateTextSizePreview(_pendingTextSize);
            _textSizeApplyTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
            _textSizeApplyTimer.Tick += (_, _) =>
            {
                _textSizeApplyTimer.Stop();
                FontScaleService.Instance.SetScale(FontScaleService.ScaleForSize(_pendingTextSize));
            };
        }

        private void TextSizeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            int size = (int)Math.Round(e.NewValue);
            UpdateTextSizePreview(size);
            // Null until InitTextSizeControls has seeded the slider.
            if (_textSizeApplyTimer == null || size == _pendingTextSize) return;
            _pendingTextSize = size;
            _textSizeApplyTimer.Stop();
            _textSizeApplyTimer.Start();
        }

        private void UpdateTextSizePreview(int size)
        {
            if (TextSizeValueLabel != null) TextSizeValueLabel.Text = size.ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (TextSizePreviewText != null) TextSizePreviewText.FontSize = TextSizePreviewBaseSize * FontScaleService.ScaleForSize(size);
        }

        private sealed class MembershipHistoryRow
        {
            public string PlanText { get; set; } = string.Empty;
            public string AmountText { get; set; } = string.Empty;
            public string StatusText { get; set; } = string.Empty;
            public string StatusKind { get; set; } = string.Empty;
            public string PurchasedText { get; set; } = string.Empty;
            public string EndedText { get; set; } = string.Empty;
            public bool IsAltRow { get; set; }
        }
    }
}
