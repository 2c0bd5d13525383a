/*
 * Hosts the retro settings panel as a WPF user control. On Loaded it resolves services from
 * App.Services, builds a RetroSettingsViewModel, calls Load, and copies the loaded values into the
 * controls. After that, each change handler pushes one control value back into the view model.
 * Maintenance buttons either call async view-model methods or open modal dialogs built from
 * freshly resolved services, and every async handler swallows exceptions into a crash-log
 * breadcrumb. The view model's StatusText is mirrored into the panel through PropertyChanged, and
 * the RetroAchievements and ScreenScraper status rows are rebuilt on load, after their dialogs
 * close, and on language change.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using EvmeRen.Helpers.Localization;
using EvmeRen.Views.Dialogs;
using EvmeRen.ViewModels.Retro;

namespace EvmeRen.Views.Retro;

public partial class RetroSettingsView : UserControl
{
    /// <summary>
    /// Stays null until OnLoaded runs, so every preference handler returns early while it is null.
    /// That also drops any SelectionChanged or ValueChanged events raised while InitializeComponent
    /// builds the controls.
    /// </summary>
    private RetroSettingsViewModel? _viewModel;

    public RetroSettingsView()
    {
        InitializeComponent();
        // WPF can raise Loaded again if the control is removed from the visual tree and re-added;
        // each time, OnLoaded builds a new view model.
        Loaded += OnLoaded;
        // The status rows get their text from code through LocalizationManager.Tr, so they must be
        // rebuilt on a language change. Hidden panels are skipped and pick up the new language the
        // next time a status update runs.
        EvmeRen.Helpers.Localization.LocalizationRefresh.OnLanguageChanged(this, () =>
        {
            if (Visibility != Visibility.Visible) return;
            UpdateRaStatus();
            UpdateScreenScraperStatus();
        });
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // GetService may return null for any of these, and the results are passed to the view
        // model unchecked.
        var library = App.Services.GetService<EvmeRen.Services.Retro.IRomLibraryService>();
        var backup  = App.Services.GetService<EvmeRen.Services.Retro.IRetroBackupService>();
        var catalog = App.Services.GetService<EvmeRen.Services.Retro.RetroPlatformCatalog>();
        _viewModel = new RetroSettingsViewModel(library, backup, catalog);
        // Subscribed before Load so that status messages raised during loading already reach the
        // panel. Dispatcher.Invoke runs the text assignment on the UI thread even if the event is
        // raised from another thread.
        _viewModel.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName == nameof(RetroSettingsViewModel.StatusText))
                Dispatcher.Invoke(() => StatusText.Text = _viewModel.StatusText);
        };
        _viewModel.Load();

        // _viewModel is already set here, so each SelectedIndex, IsChecked or Value assignment
        // below can fire its change handler, which writes the same value straight back into the
        // view model.
        BasePathBox.Text               = _viewModel.RetroBasePath;
        ViewModeCombo.ItemsSource      = _viewModel.ViewModeOptions;
        // The enum value is used directly as a combo index, so the option lists must follow the
        // enum's numeric order; for example, a view mode with value 2 selects the third option.
        ViewModeCombo.SelectedIndex    = (int)_viewModel.ViewMode;
        SortFieldCombo.ItemsSource     = _viewModel.SortFieldOptions;
        SortFieldCombo.SelectedIndex   = (int)_viewModel.DefaultSortField;
        FileHandlingCombo.ItemsSource  = _viewModel.FileHandlingOptions;
        FileHandlingCombo.SelectedIndex = (int)_viewModel.DefaultFileHandling;
        FanartCheck.IsChecked          = _viewModel.Settings.FanartBackgroundEnabled;
        FanartOpacitySlider.Value      = _viewModel.Settings.FanartOpacity;
        AutoplayVideoCheck.IsChecked   = _viewModel.Settings.AutoplayVideoOnHover;
        ThumbnailQualitySlider.Value   = _viewModel.Settings.ThumbnailQuality;
        ScrapeOnImportCheck.IsChecked  = _viewModel.Settings.ScrapeOnImport;
        CombineMultiDiscCheck.IsChecked = _viewModel.Settings.CombineMultiDisc;
        // Maps the stored driver string to a fixed item position: "sdl2" selects 1, "dinput"
        // selects 2, and anything else (null or unknown text) selects 0. JoypadDriver_Changed
        // reads each item's Tag back, so each position needs the matching Tag.
        JoypadDriverCombo.SelectedIndex = _viewModel.Settings.JoypadDriver switch
        {
            "sdl2" => 1,
            "dinput" => 2,
            _ => 0,
        };
        UpdateRaStatus();
        UpdateScreenScraperStatus();
    }

    // ── Folder/log actions ────────────────────────────────────────────────────

    private void Close_Click(object sender, RoutedEventArgs e)
        => Visibility = Visibility.Collapsed;

    /// <summary>
    /// The null-conditional makes the click a no-op if it arrives before OnLoaded has created the
    /// view model.
    /// </summary>
    private void OpenRetroFolder_Click(object sender, RoutedEventArgs e)
        => _viewModel?.OpenRetroFolder();

    private void OpenLogFolder_Click(object sender, RoutedEventArgs e)
        => _viewModel?.OpenLogFolder();

    // ── Preferences ──────────────────────────────────────────────────────────

    private void ViewMode_Changed(object sender, SelectionChangedEventArgs e)
    {
        // SelectedIndex is -1 when nothing is selected, and returning here avoids casting -1 into
        // the enum.
        if (_viewModel == null || ViewModeCombo.SelectedIndex < 0) return;
        _viewModel.ViewMode = (EvmeRen.Models.Retro.RetroViewMode)ViewModeCombo.SelectedIndex;
    }

    private void SortField_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_viewModel == null || SortFieldCombo.SelectedIndex < 0) return;
        _viewModel.DefaultSortField = (EvmeRen.Models.Retro.SortField)SortFieldCombo.SelectedIndex;
    }

    private void FileHandling_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_viewModel == null || FileHandlingCombo.SelectedIndex < 0) return;
        _viewModel.DefaultFileHandling = (EvmeRen.Models.Retro.FileHandling)FileHandlingCombo.SelectedIndex;
    }

    private void FanartToggled(object sender, RoutedEventArgs e)
    {
        if (_viewModel == null) return;
        // IsChecked is a nullable bool, so comparing with true turns the indeterminate (null)
        // state into false.
        _viewModel.FanartBackgroundEnabled = FanartCheck.IsChecked == true;
    }

    private void FanartOpacity_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_viewModel == null) return;
        // ValueChanged fires on every step of a drag, and each intermediate value is forwarded.
        _viewModel.FanartOpacity = FanartOpacitySlider.Value;
    }

    private void AutoplayVideoToggled(object sender, RoutedEventArgs e)
    {
        if (_viewModel == null) return;
        _viewModel.AutoplayVideoOnHover = AutoplayVideoCheck.IsChecked == true;
    }

    private void ThumbnailQuality_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_viewModel == null) return;
        // The int cast truncates toward zero, so a slider value of 72.9 stores 72.
        _viewModel.ThumbnailQuality = (int)ThumbnailQualitySlider.Value;
    }

    private void ScrapeOnImportToggled(object sender, RoutedEventArgs e)
    {
        if (_viewModel == null) return;
        _viewModel.ScrapeOnImport = ScrapeOnImportCheck.IsChecked == true;
    }

    private void CombineMultiDiscToggled(object sender, RoutedEventArgs e)
    {
        if (_viewModel == null) return;
        _viewModel.CombineMultiDisc = CombineMultiDiscCheck.IsChecked == true;
    }

    private void JoypadDriver_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_viewModel == null || JoypadDriverCombo.SelectedItem is not ComboBoxItem item) return;
        // Anything other than a ComboBoxItem is ignored, and an item without a Tag stores
        // "xinput".
        _viewModel.JoypadDriver = item.Tag?.ToString() ?? "xinput";
    }

    // ── Maintenance actions ───────────────────────────────────────────────────

    private async void SetupRetroArch_Click(object sender, RoutedEventArgs e)
    {
        // As an async void handler, an escaping exception would reach the dispatcher. The catch
        // instead records only the message as a breadcrumb and shows the user nothing.
        try
        {
        // The as-cast yields null if the registered IEmulatorConfigService is a different
        // implementation, and that null is passed on to the view model.
        var configService  = App.Services.GetService<EvmeRen.Services.Retro.IEmulatorConfigService>()
                             as EvmeRen.Services.Retro.EmulatorConfigService;
        var installer      = App.Services.GetService<EvmeRen.Services.Retro.IRetroArchInstaller>();
        var retroArchConfig = App.Services.GetService<EvmeRen.Services.Retro.IRetroArchConfigService>();
        var controllerStatus = App.Services.GetService<EvmeRen.Services.Retro.IControllerStatusService>();
        var catalog        = App.Services.GetService<EvmeRen.Services.Retro.RetroPlatformCatalog>();

        // A short-lived EmulatorManagerViewModel is built only to run setup; once setup finishes,
        // its InstallStatus text is copied into the panel's status line.
        var vm = new EmulatorManagerViewModel(configService, installer, retroArchConfig, controllerStatus, catalog);
        await vm.SetupRetroArchAsync();
        StatusText.Text = vm.InstallStatus;
        }
        catch (Exception ex)
        {
            EvmeRen.Helpers.CrashLogger.Breadcrumb(
                $"RetroSettingsView.SetupRetroArch_Click (suppressed): {ex.Message}");
        }
    }

    private void OpenEmulatorManager_Click(object sender, RoutedEventArgs e)
    {
        // Owner keeps the manager window above the settings window. ShowDialog blocks until it
        // closes.
        var window = new EvmeRen.Views.Windows.EmulatorManagerWindow
        {
            Owner = Window.GetWindow(this),
        };
        window.ShowDialog();
    }

    private async void BackupLibrary_Click(object sender, RoutedEventArgs e)
    {
        try
        {
        // Progress and results are reported through the view model's StatusText, which the
        // PropertyChanged subscription mirrors into the panel.
        if (_viewModel != null) await _viewModel.BackupLibraryAsync();
        }
        catch (Exception ex)
        {
            EvmeRen.Helpers.CrashLogger.Breadcrumb(
                $"BackupLibrary_Click (suppressed): {ex.Message}");
        }
    }

    private async void RestoreLibrary_Click(object sender, RoutedEventArgs e)
    {
        try
        {
        if (_viewModel == null) return;
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = LocalizationManager.Tr("Select Backup File"),
            Filter = "Backup files (*.zip)|*.zip|All files (*.*)|*.*",
        };
        // ShowDialog returns a nullable bool, and only true means a file was chosen; a cancel or
        // close does nothing.
        if (dialog.ShowDialog() == true)
        {
            var result = DarkMessageBox.Show(
                LocalizationManager.Tr("Restore will merge the backup with your current library. Continue?"),
                LocalizationManager.Tr("Restore Library"),
                MessageBoxButton.YesNo, MessageBoxImage.Warning);
            // The restore starts only after the user answers Yes in the warning box, and any other
            // answer leaves the library untouched.
            if (result == MessageBoxResult.Yes)
                await _viewModel.RestoreLibraryAsync(dialog.FileName);
        }
        }
        catch (Exception ex)
        {
            EvmeRen.Helpers.CrashLogger.Breadcrumb(
                $"RestoreLibrary_Click (suppressed): {ex.Message}");
        }
    }

    private async void ImportLpl_Click(object sender, RoutedEventArgs e)
    {
        try
        {
        if (_viewModel == null) return;
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = LocalizationManager.Tr("Select RetroArch Playlist"),
            Filter = "RetroArch Playlist (*.lpl)|*.lpl|All files (*.*)|*.*",
        };
        // The chosen path is handed to the view model as is, with no extension check, since the
        // "All files" filter allows any file.
        if (dialog.ShowDialog() == true)
            await _viewModel.ImportRetroArchPlaylistAsync(dialog.FileName);
        }
        catch (Exception ex)
        {
            EvmeRen.Helpers.CrashLogger.Breadcrumb(
                $"ImportLpl_Click (suppressed): {ex.Message}");
        }
    }

    private async void ImportGamelist_Click(object sender, RoutedEventArgs e)
    {
        try
        {
        if (_viewModel == null) return;
        // The first filter entry matches only files named exactly gamelist.xml, and the other
        // entries widen this to any XML file or any file.
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = LocalizationManager.Tr("Select EmulationStation Gamelist"),
            Filter = "Gamelist (gamelist.xml)|gamelist.xml|XML files (*.xml)|*.xml|All files (*.*)|*.*",
        };
        if (dialog.ShowDialog() == true)
            await _viewModel.ImportEmulationStationGamelistAsync(dialog.FileName);
        }
        catch (Exception ex)
        {
            EvmeRen.Helpers.CrashLogger.Breadcrumb(
                $"ImportGamelist_Click (suppressed): {ex.Message}");
        }
    }

    private async void VerifyRomHealth_Click(object sender, RoutedEventArgs e)
    {
        try
        {
        // Runs only once the view model exists; failures end in the shared breadcrumb catch.
        if (_viewModel != null) await _viewModel.VerifyRomHealthAsync();
        }
        catch (Exception ex)
        {
            EvmeRen.Helpers.CrashLogger.Breadcrumb(
                $"VerifyRomHealth_Click (suppressed): {ex.Message}");
        }
    }

    private async void RebuildThumbnails_Click(object sender, RoutedEventArgs e)
    {
        try
        {
        // Same pattern as the other maintenance actions: skipped before load, with exceptions
        // swallowed.
        if (_viewModel != null) await _viewModel.RebuildThumbnailsAsync();
        }
        catch (Exception ex)
        {
            EvmeRen.Helpers.CrashLogger.Breadcrumb(
                $"RebuildThumbnails_Click (suppressed): {ex.Message}");
        }
    }

    private async void ReverifyCovers_Click(object sender, RoutedEventArgs e)
    {
        try
        {
        // Delegates the hash-based cover re-check entirely to the view model.
        if (_viewModel != null) await _viewModel.ReverifyCoversByHashAsync();
        }
        catch (Exception ex)
        {
            EvmeRen.Helpers.CrashLogger.Breadcrumb(
                $"ReverifyCovers_Click (suppressed): {ex.Message}");
        }
    }

    private void RaSignIn_Click(object sender, RoutedEventArgs e)
    {

        // If any of the three services cannot be resolved, the click does nothing.
        var svc = App.Services.GetService<EvmeRen.Services.Retro.IRetroAchievementsService>();
        var lib = App.Services.GetService<EvmeRen.Services.Retro.IRomLibraryService>();
        var cat = App.Services.GetService<EvmeRen.Services.Retro.RetroPlatformCatalog>();
        if (svc == null || lib == null || cat == null) return;
        var vm = new EvmeRen.ViewModels.Retro.RetroAchievementsViewModel(svc, lib, cat);
        var dlg = new RetroAchievementsSignInDialog(vm) { Owner = Window.GetWindow(this) };
        // The same dialog opens whether the button currently reads sign in or sign out; that label
        // is set by UpdateRaStatus.
        dlg.ShowDialog();
        // Runs after the dialog closes whatever the outcome, so the dot, text and button label
        // reflect the service's current IsSignedIn.
        UpdateRaStatus();
    }

    private async void CreateSmartPlaylist_Click(object sender, RoutedEventArgs e)
    {
        try
        {
        var engine = App.Services.GetService<EvmeRen.Services.Retro.ISmartPlaylistEngine>();
        var lib = App.Services.GetService<EvmeRen.Services.Retro.IRomLibraryService>();
        if (engine == null || lib == null) return;
        // The third argument is null here.
        var vm = new EvmeRen.ViewModels.Retro.SmartPlaylistEditorViewModel(engine, lib, null);
        var dlg = new SmartPlaylistEditDialog(vm) { Owner = Window.GetWindow(this) };
        // Saved like the sidebar's "+"; the sidebar is the hosting RetroPage's, whose view model
        // this view inherits as its DataContext.
        if (dlg.ShowDialog() == true && dlg.ResultPlaylist != null)
        {
            // The playlist is saved only when the dialog returned true and produced a result. If
            // DataContext is not a RetroPageViewModel, the sidebar is not reloaded.
            await lib.AddOrUpdatePlaylistAsync(dlg.ResultPlaylist);
            (DataContext as RetroPageViewModel)?.Sidebar.ReloadPlaylists();
        }
        }
        catch (Exception ex)
        {
            EvmeRen.Helpers.CrashLogger.Breadcrumb(
                $"CreateSmartPlaylist_Click (suppressed): {ex.Message}");
        }
    }

    private void DownloadBezels_Click(object sender, RoutedEventArgs e)
    {

        var svc = App.Services.GetService<EvmeRen.Services.Retro.IBezelService>();
        var catalog = App.Services.GetService<EvmeRen.Services.Retro.RetroPlatformCatalog>();
        if (svc == null || catalog == null) return;
        var platforms = catalog.Platforms;
        if (platforms.Count == 0) return;
        // The first catalog platform is the initial selection and the full list is passed
        // alongside it; an empty catalog returned above, so no dialog opens.
        var dlg = new BezelDownloadDialog(svc, platforms[0], null, platforms) { Owner = Window.GetWindow(this) };
        dlg.ShowDialog();
    }

    private void ScreenScraperSettings_Click(object sender, RoutedEventArgs e)
    {
        var svc = App.Services.GetService<EvmeRen.Services.Retro.IScreenScraperAuthService>();
        if (svc == null) return;

        var dlg = new ScreenScraperSignInDialog(svc) { Owner = Window.GetWindow(this) };
        dlg.ShowDialog();
        // Refreshes the row after the dialog closes, regardless of whether sign-in succeeded.
        UpdateScreenScraperStatus();
    }

    private void UpdateRaStatus()
    {

        var svc = App.Services.GetService<EvmeRen.Services.Retro.IRetroAchievementsService>();
        // A missing service is shown the same way as being signed out.
        if (svc != null && svc.IsSignedIn)
        {
            RaStatusDot.Fill = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0, 200, 83));
            // Falls back to the translated word "user" when Current or its Username is null.
            RaStatusText.Text = string.Format(LocalizationManager.Tr("Signed in as {0}"), svc.Current?.Username ?? LocalizationManager.Tr("user"));
            RaSignInBtn.Content = LocalizationManager.Tr("Sign Out of RetroAchievements");
        }
        else
        {
            // The grey dot marks the not-connected state, as opposed to the green used when signed
            // in.
            RaStatusDot.Fill = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0x55, 0x55, 0x55));
            RaStatusText.Text = LocalizationManager.Tr("Not connected");
            RaSignInBtn.Content = LocalizationManager.Tr("Sign In to RetroAchievements");
        }
    }

    private void UpdateScreenScraperStatus()
    {
        var svc = App.Services.GetService<EvmeRen.Services.Retro.IScreenScraperAuthService>();
        // Follows the same two-state pattern as UpdateRaStatus, with green for signed in and grey
        // otherwise, but shows no user name.
        if (svc != null && svc.IsSignedIn)
        {
            ScreenScraperSettingsDot.Fill = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0, 200, 83));
            ScreenScraperSettingsStatus.Text = LocalizationManager.Tr("Signed in");
            ScreenScraperSignInBtn.Content = LocalizationManager.Tr("ScreenScraper Account");
        }
        else
        {
            ScreenScraperSettingsDot.Fill = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0x55, 0x55, 0x55));
            ScreenScraperSettingsStatus.Text = LocalizationManager.Tr("Not connected");
            ScreenScraperSignInBtn.Content = LocalizationManager.Tr("Connect ScreenScraper");
        }
    }
}
