/*
 * Holds part of the settings window's state: flags for its sections, cached services, layout
 * constants, the after-action report switches and helpers for the app size setting. Each
 * after-action toggle is filled from AfterActionReportService under its own boolean guard. Its
 * Changed method returns early while that guard is set, so a value being loaded is not written
 * straight back. Once the guard is clear, a change is saved through the matching setter on the
 * same service. Exceptions in these paths are recorded as CrashLogger breadcrumbs and go no
 * further. The app size helpers read the main window and ResolutionScalingService to give the
 * highest allowed percent and the percent now applied.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;
using System.Text.Json;
using System.Windows.Media.Effects;
using System.Windows.Controls.Primitives;
using EvmeRen.Services;
using EvmeRen.Services.Core;
using EvmeRen.Services.Data;
using EvmeRen.Services.Server;
using EvmeRen.Helpers;
using EvmeRen.Models;

namespace EvmeRen.Views.Windows
{
    public partial class SettingsWindow : Window
    {
        private System.Windows.Threading.DispatcherTimer _appSizeApplyTimer;
        private int _pendingAppSizePercent;
        private bool _suppressBackgroundEvents;
        private Action _backupStatusRebuild;
        private bool _backupLanguageHooked;
        private bool _basicOvListening;
        private bool _basicWheelHooked;
        private Point _basicDragStart;
        private EvmeRen.ViewModels.Overlay.BasicOverlayMetricRowViewModel _basicDragItem;
        private bool _basicDragging;
        private Action _basicOvShortcutStateRebuild;
        private bool _basicOverlayLanguageHooked;
        private List<SettingsWindow.ColorSwatchRow> _colorSwatchRows;
        private bool _colorSwatchLanguageHooked;
        private const double SwatchSize = 34d;
        private const double SwatchMargin = 6d;
        private const double CustomButtonWidth = 80d;
        private bool _connectionsLoading;
        private bool _connectionsSubscribed;
        private bool _connectionsLanguageHooked;
        private EvmeRen.Services.Server.PlatformLinkClient.Connection _lastDiscordConnection;
        private bool _lastDiscordConnectionKnown;
        private bool _devicesLoading;
        private bool _devicesLanguageHooked;
        private List<(EvmeRen.Services.Server.DevicesClient.Device, bool)> _devicesCache;
        private bool _directoriesLanguageHooked;
        private bool _suppressDetectNewGamesToggle;
        private int _aboutSecretClicks;
        private bool _friendsLoading;
        private int _friendsEditStamp;
        private EvmeRen.Services.Server.L6DB2Cache _gsFocusCache;
        private bool _gsFocusLockWired;
        private bool _gslLoading;
        private bool _gslListening;
        private bool _gslLanguageHooked;
        private Action _gslShortcutStateRebuild;
        private bool _hrLoading;
        private bool _hrSubscribed;
        private EvmeRen.Services.Speedrun.HeartRateService _hrService;
        private EvmeRen.Services.Speedrun.HeartRateStore _hrStore;
        private EvmeRen.Services.Speedrun.HeartRateBleService _hrBle;
        private EvmeRen.Services.Speedrun.PulsoidHeartRateService _hrPulsoid;
        private string _hrStatusKey;
        private int? _hrStatusBpm;
        private EvmeRen.Services.Economy.PowerUserGate _powerUserGate;
        private bool _keyboardLockWired;
        private bool _keyboardUnlocked;
        private bool _loadingKeyboardToggle;
        private static ControlTemplate _languagePillTemplate;
        private bool _membershipLiveHooked;
        private bool _notAGameLanguageHooked;
        private bool _ovListening;
        private Action _ovShortcutStateRebuild;
        private bool _ovLanguageHooked;
        private bool _performanceLoading;
        private EvmeRen.Services.Data.SaveBackup.SaveBackupSettingsStore _saveBackupStore;
        private TextBlock _saveBkStatusText;
        private bool _saveBackupsLanguageHooked;
        /// <summary>
        /// Fixed-width fields from year down to second, so snapshot folder names sort by time as
        /// plain strings. Dashes and an underscore stand in for the colons that Windows does not
        /// allow in folder names.
        /// </summary>
        private const string SaveBkSnapshotFolderFormat = "yyyy-MM-dd_HH-mm-ss";
        private bool _saveBkDiskCacheWarm;
        private bool _saveBkScanRunning;
        private int _saveBkScanToken;
        private bool _securityLoading;
        private bool _sidebarGroupsBuilt;
        private bool _suppressGroupAccordion;
        private bool _soundsSubscribed;
        private EvmeRen.Services.Speedrun.SpeedrunRecordingStore _recStore;
        private bool _speedrunLanguageHooked;
        private bool _pendingScrollToStreaming;
        private EvmeRen.Services.Speedrun.SpeedrunStreamStore _streamStore;
        private EvmeRen.Services.Speedrun.SpeedrunSubmissionService _submissionService;
        private const string ActReplayWhatsNew = "replay-whatsnew";
        private const string ActRefreshServer = "refresh-server";
        private const string ActPreviewToast = "preview-toast";
        private const string ActCopyAccount = "copy-account";
        private const string ActCopyReport = "copy-report";
        private const string ActOpenDataFolder = "open-data";
        private const string ActOpenLogFolder = "open-logs";
        private EvmeRen.Services.Economy.ViewAsService _viewAsService;
        private const double TextSizePreviewBaseSize = 26d;
        private System.Windows.Threading.DispatcherTimer _textSizeApplyTimer;
        private int _pendingTextSize;
        private bool _toastsLoading;
        private bool _toastsSubscribed;
        private Dictionary<ToggleButton, string> _toastSwitchMap;

        /// <summary>
        /// Readonly, so the view model reference cannot change after the constructor sets it.
        /// </summary>
        private readonly EvmeRen.ViewModels.SettingsWindowViewModel _vm;
        // The currently-open settings window.
        private static SettingsWindow activeInstance;

        // True when this Settings window was opened to surface the update section.
        private readonly bool _openToUpdatesOnLoad;

        // True when this Settings window was opened to surface EvmeRen Focus.
        private readonly bool _openToGsFocusOnLoad;

        private bool _bgDropdownsBuiltUnderPreview;

        /// <summary>Guards the General after-action report toggle while it is populated from the setting.</summary>
        private bool _syncingAarToggle;

        /// <summary>Separate guard for the chip toggle.</summary>
        private bool _syncingAarChipToggle;

        /// <summary>Populate the toggle from the persisted setting.</summary>
        private void InitAfterActionReportToggle()
        {
            try
            {
                // Returning here still runs the finally block, so the guard ends cleared and a
                // missing control simply skips the load.
                if (AfterActionReportToggle == null) return;
                // Set before IsChecked is assigned, because that assignment raises the toggle's
                // Checked or Unchecked event. AfterActionReportToggle_Changed checks this flag so
                // it does not save the value it was just given.
                _syncingAarToggle = true;
                AfterActionReportToggle.IsChecked = EvmeRen.Services.Career.AfterActionReportService.ShowOnSessionEnd;
            }
            catch (Exception ex)
            {
                // A failed read leaves the toggle in whatever state it already had; only a
                // breadcrumb is written.
                CrashLogger.Breadcrumb($"Settings after action toggle init (suppressed): {ex.Message}");
            }
            finally
            {
                // Cleared in finally so a throw from the service read cannot leave the flag stuck
                // on. A stuck flag would make every later user change be ignored.
                _syncingAarToggle = false;
            }
        }

        /// <summary>Persists whether the after-action report is shown when a session ends.</summary>
        private void AfterActionReportToggle_Changed(object sender, RoutedEventArgs e)
        {
            // Skips the event raised while InitAfterActionReportToggle assigns the stored value.
            if (_syncingAarToggle) return;
            try
            {
                // Compares with true, so an unchecked toggle, an indeterminate (null) IsChecked or
                // a missing control are all saved as false.
                EvmeRen.Services.Career.AfterActionReportService.SetShowOnSessionEnd(AfterActionReportToggle?.IsChecked == true);
            }
            catch (Exception ex)
            {
                CrashLogger.Breadcrumb($"Settings after action toggle (suppressed): {ex.Message}");
            }
        }

        /// <summary>Initialise the chip toggle from the persisted setting, under its own guard.</summary>
        private void InitAfterActionChipToggle()
        {
            try
            {
                if (AfterActionChipToggle == null) return;
                // A flag separate from _syncingAarToggle, because AfterActionChipToggle_Changed
                // checks only this one. Loading the chip therefore never silences the report
                // toggle's method, or the reverse.
                _syncingAarChipToggle = true;
                AfterActionChipToggle.IsChecked = EvmeRen.Services.Career.AfterActionReportService.ShowChip;
            }
            catch (Exception ex)
            {
                CrashLogger.Breadcrumb($"Settings after action chip toggle init (suppressed): {ex.Message}");
            }
            finally
            {
                // Reset even on a throw or an early return, for the same reason as in
                // InitAfterActionReportToggle.
                _syncingAarChipToggle = false;
            }
        }

        /// <summary>Persists whether the after-action chip is shown.</summary>
        private void AfterActionChipToggle_Changed(object sender, RoutedEventArgs e)
        {
            // Ignores the event caused by InitAfterActionChipToggle filling the control.
            if (_syncingAarChipToggle) return;
            try
            {
                // As with the report toggle, anything other than IsChecked == true, null included,
                // is saved as false.
                EvmeRen.Services.Career.AfterActionReportService.SetShowChip(AfterActionChipToggle?.IsChecked == true);
            }
            catch (Exception ex)
            {
                CrashLogger.Breadcrumb($"Settings after action chip toggle (suppressed): {ex.Message}");
            }
        }

        // The window the app size is measured against: the application's main window.
        private static System.Windows.Window AppSizeReferenceWindow =>
            Application.Current?.MainWindow;

        /// <summary>
        /// Gives the largest app size percent that ResolutionScalingService allows for the main
        /// window. With no current Application or no MainWindow, it falls back to 100.
        /// </summary>
        private static int AppSizeCeiling()
        {
            var a = AppSizeReferenceWindow;
            return a != null ? ResolutionScalingService.MaxSafePercentForScreen(a) : 100;
        }

        /// <summary>
        /// Converts the live scale factor to a whole percent. For example, 1.25 gives 125.
        /// Math.Round uses banker's rounding by default, so 1.125 gives 112.5, which rounds to the
        /// even 112 rather than 113.
        /// </summary>
        private static int AppSizeCurrentApplied() => (int)Math.Round(ResolutionScalingService.CurrentScaleFactor * 100);
    }
}
