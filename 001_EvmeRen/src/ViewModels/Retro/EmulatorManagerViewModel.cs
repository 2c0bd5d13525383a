/*
 * Backs an emulator settings screen. It keeps observable lists of saved emulator configurations,
 * detected controllers, installed cores and a per-platform core map, and keeps them in step with
 * stored configuration. Most changing actions save through the config service and then call
 * LoadAsync, which rebuilds Emulators, re-checks the managed RetroArch folder and re-detects pads.
 * Selecting an emulator rebuilds the core lists for that emulator. Install, core-download and
 * controller-profile work all report through one shared step record, which InstallStatus turns
 * into localized text on each read, so a language change only needs a change notification.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using EvmeRen.Helpers;
using EvmeRen.Models.Retro;
using EvmeRen.Services.Retro;

namespace EvmeRen.ViewModels.Retro;

public class EmulatorManagerViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Cleared and refilled by LoadAsync after every save, delete or default change.
    /// </summary>
    public ObservableCollection<EmulatorConfig> Emulators { get; } = new();
    /// <summary>
    /// Filled only for RetroArch emulators by RefreshCoresForEmulator; selecting any other type
    /// leaves this and PlatformCoreMap empty.
    /// </summary>
    public ObservableCollection<string> DiscoveredCores { get; } = new();
    /// <summary>
    /// Holds pad names from the controller service, or exactly one localized placeholder line when
    /// none were found.
    /// </summary>
    public ObservableCollection<string> DetectedControllers { get; } = new();
    public ObservableCollection<PlatformCoreMapItem> PlatformCoreMap { get; } = new();

    private readonly EmulatorConfigService _configService;
    private readonly IRetroArchInstaller _installer;
    private readonly IRetroArchConfigService _retroArchConfig;
    private readonly IControllerStatusService _controllerStatus;
    private readonly RetroPlatformCatalog _catalog;
    private EmulatorConfig? _selectedEmulator;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// The setter also raises notifications for HasSelection and IsRetroArchSelected, which have no
    /// setters of their own. A null value skips the core refresh, so the previous emulator's core
    /// lists stay in place.
    /// </summary>
    public EmulatorConfig? SelectedEmulator
    {
        get => _selectedEmulator;
        set
        {
            _selectedEmulator = value;
            OnPropertyChanged(nameof(SelectedEmulator));
            OnPropertyChanged(nameof(HasSelection));
            OnPropertyChanged(nameof(IsRetroArchSelected));
            if (value != null) RefreshCoresForEmulator(value);
        }
    }

    public bool HasSelection => _selectedEmulator != null;
    public bool IsRetroArchSelected => _selectedEmulator?.Type == EmulatorType.RetroArch;

    private bool _isInstalling;
    public bool IsInstalling
    {
        get => _isInstalling;
        private set { _isInstalling = value; OnPropertyChanged(nameof(IsInstalling)); }
    }

    private int _installProgress;
    public int InstallProgress
    {
        get => _installProgress;
        private set { _installProgress = value; OnPropertyChanged(nameof(InstallProgress)); }
    }

    /// <summary>
    /// Each value maps to one message in InstallStatus, and None maps to an empty string.
    /// </summary>
    private enum InstallStep
    {
        None,
        DownloadingRetroArch,
        Extracting,
        Configuring,
        RetroArchExeMissing,
        DownloadingCoreInfoPack,
        DownloadingControllerAutoconfig,
        SetupComplete,
        SetupFailed,
        DownloadingCore,
        CoreDownloadSucceeded,
        CoreDownloadFailed,
        UpdatingControllerProfiles,
        ControllerProfilesUpdated,
    }

    /// <summary>
    /// These four fields form one status record. SetInstallStep always writes them together, so a
    /// percent or argument from an earlier step cannot show up in the next message.
    /// </summary>
    private InstallStep _installStep = InstallStep.None;
    private int _installStepPercent;
    private string? _installStepArg;
    private Exception? _installStepException;

    /// <summary>
    /// The text is rebuilt on every read rather than stored, so it follows the current language.
    /// For DownloadingRetroArch a percent of 40 gives "Downloading RetroArch... 40%", while 0 gives
    /// the message without a number.
    /// </summary>
    public string InstallStatus
    {
        get
        {
            return _installStep switch
            {
                InstallStep.DownloadingRetroArch => _installStepPercent > 0
                    ? string.Format(EvmeRen.Helpers.Localization.LocalizationManager.Tr("Downloading RetroArch... {0}%"), _installStepPercent)
                    : EvmeRen.Helpers.Localization.LocalizationManager.Tr("Downloading RetroArch..."),
                InstallStep.Extracting => EvmeRen.Helpers.Localization.LocalizationManager.Tr("Extracting..."),
                InstallStep.Configuring => EvmeRen.Helpers.Localization.LocalizationManager.Tr("Configuring..."),
                InstallStep.RetroArchExeMissing => EvmeRen.Helpers.Localization.LocalizationManager.Tr("RetroArch installation failed - retroarch.exe not found. Please install manually."),
                InstallStep.DownloadingCoreInfoPack => EvmeRen.Helpers.Localization.LocalizationManager.Tr("Downloading core info pack..."),
                InstallStep.DownloadingControllerAutoconfig => EvmeRen.Helpers.Localization.LocalizationManager.Tr("Downloading controller autoconfig profiles..."),
                InstallStep.SetupComplete => EvmeRen.Helpers.Localization.LocalizationManager.Tr("RetroArch setup complete!"),
                InstallStep.SetupFailed => string.Format(EvmeRen.Helpers.Localization.LocalizationManager.Tr("Setup failed: {0}. You can manually point to an existing RetroArch installation."), EvmeRen.Helpers.FriendlyError.For(_installStepException, null)),
                InstallStep.DownloadingCore => string.Format(EvmeRen.Helpers.Localization.LocalizationManager.Tr("Downloading core: {0}..."), _installStepArg),
                InstallStep.CoreDownloadSucceeded => string.Format(EvmeRen.Helpers.Localization.LocalizationManager.Tr("Core {0} downloaded successfully."), _installStepArg),
                InstallStep.CoreDownloadFailed => string.Format(EvmeRen.Helpers.Localization.LocalizationManager.Tr("Failed to download core {0}. Check your internet connection."), _installStepArg),
                InstallStep.UpdatingControllerProfiles => EvmeRen.Helpers.Localization.LocalizationManager.Tr("Updating controller profiles..."),
                InstallStep.ControllerProfilesUpdated => EvmeRen.Helpers.Localization.LocalizationManager.Tr("Controller profiles updated."),
                _ => string.Empty,
            };
        }
    }

    private bool _retroArchInstalled;
    public bool RetroArchInstalled
    {
        get => _retroArchInstalled;
        private set { _retroArchInstalled = value; OnPropertyChanged(nameof(RetroArchInstalled)); }
    }

    /// <summary>
    /// Stores the services and registers RefreshLocalizedText to run on language changes; no data
    /// is loaded until LoadAsync is called.
    /// </summary>
    public EmulatorManagerViewModel(
        EmulatorConfigService configService,
        IRetroArchInstaller installer,
        IRetroArchConfigService retroArchConfig,
        IControllerStatusService controllerStatus,
        RetroPlatformCatalog catalog)
    {
        _configService = configService;
        _installer = installer;
        _retroArchConfig = retroArchConfig;
        _controllerStatus = controllerStatus;
        _catalog = catalog;

        EvmeRen.Helpers.Localization.LanguageChangeListener.Attach(this, RefreshLocalizedText);
    }

    /// <summary>
    /// InstallStatus only needs a notification, but the placeholder controller line is a stored
    /// string, so it has to be replaced with freshly translated text. Real pad names are left
    /// untouched.
    /// </summary>
    private void RefreshLocalizedText()
    {
        OnPropertyChanged(nameof(InstallStatus));

        // Refresh the placeholder entry in DetectedControllers if it's still showing
        if (_detectedControllersIsPlaceholder && DetectedControllers.Count > 0)
        {
            DetectedControllers.Clear();
            DetectedControllers.Add(EvmeRen.Helpers.Localization.LocalizationManager.Tr("No controllers detected. Plug in a controller and refresh."));
        }
    }

    /// <summary>
    /// Parameters that are left out reset to their defaults. For example,
    /// SetInstallStep(InstallStep.Extracting) clears the percent and core name left by the previous
    /// step.
    /// </summary>
    private void SetInstallStep(InstallStep step, int percent = 0, string? arg = null, Exception? ex = null)
    {
        _installStep = step;
        _installStepPercent = percent;
        _installStepArg = arg;
        _installStepException = ex;
        OnPropertyChanged(nameof(InstallStatus));
    }

    /// <summary>
    /// Reloads in this order: emulator list, then installed check, then controllers.
    /// RetroArchInstalled is taken only from the managed folder returned by GetRetroArchDir. Core
    /// lists are not rebuilt here.
    /// </summary>
    public async Task LoadAsync()
    {
        Emulators.Clear();
        var all = await _configService.GetAllAsync();
        foreach (var emu in all) Emulators.Add(emu);

        var retroArchDir = GetRetroArchDir();
        RetroArchInstalled = _installer.IsInstalled(retroArchDir);
        RefreshControllers();
    }

    /// <summary>
    /// A second call while an install runs returns at once. The finally block clears IsInstalling
    /// on every way out: success, the missing-exe early return, or an exception.
    /// </summary>
    public async Task SetupRetroArchAsync()
    {
        if (IsInstalling) return;

        IsInstalling = true;
        SetInstallStep(InstallStep.DownloadingRetroArch);
        InstallProgress = 0;

        var retroArchDir = GetRetroArchDir();

        // Maps the installer's 0–100 reports onto steps. Below 75 is downloading, with the percent
        // shown. From 75 to 89 is extracting, and 90 and above is configuring. For example, 80
        // shows "Extracting...". Progress<T> captures the synchronization context current when it
        // is created and raises its callback there.
        var progress = new Progress<int>(p =>
        {
            InstallProgress = p;
            if (p < 75)
                SetInstallStep(InstallStep.DownloadingRetroArch, p);
            else if (p < 90)
                SetInstallStep(InstallStep.Extracting);
            else
                SetInstallStep(InstallStep.Configuring);
        });

        try
        {
            // Install RetroArch via the orchestrator (download -> extract)
            await _installer.InstallPortableAsync(retroArchDir, progress, CancellationToken.None);

            var exePath = Path.Combine(retroArchDir, "retroarch.exe");
            // If the executable is absent after installing, the method stops with a message and
            // nothing is saved.
            if (!File.Exists(exePath))
            {
                SetInstallStep(InstallStep.RetroArchExeMissing);
                return;
            }

            // Uses a fixed id, so repeating the setup produces the same id each time. All
            // RetroArch folders sit under the managed install directory.
            var config = new EmulatorConfig
            {
                Id = "retroarch_managed",
                Name = "RetroArch (Managed)",
                Type = EmulatorType.RetroArch,
                ExecutablePath = exePath,
                RetroArchCoresDir = Path.Combine(retroArchDir, "cores"),
                RetroArchSystemDir = Path.Combine(retroArchDir, "system"),
                RetroArchSavesDir = Path.Combine(retroArchDir, "saves"),
                RetroArchStatesDir = Path.Combine(retroArchDir, "states"),
                RetroArchAutoconfigDir = Path.Combine(retroArchDir, "autoconfig"),
                IsPortableManaged = true,
                IsDefault = true,
                KillOnExit = true,
            };

            // Cores are filled in and RetroArch's own configuration is written before any
            // download. The emulator record itself is saved only after both downloads finish. If
            // either download throws, the catch block runs and the record is never saved.
            _configService.PopulateDefaultCores(config);
            _retroArchConfig.WritePortableConfig(config);
            _retroArchConfig.EnableControllerAutoconfig(config);

            // Download core info pack (without this, RetroArch's
            // core/controller menus are mostly empty)
            SetInstallStep(InstallStep.DownloadingCoreInfoPack);
            var infoDir = Path.Combine(retroArchDir, "info");
            await _installer.EnsureCoreInfoPackAsync(infoDir, CancellationToken.None);

            // Download controller autoconfig profiles (required for controller input)
            SetInstallStep(InstallStep.DownloadingControllerAutoconfig);
            await _installer.UpdateAutoconfigProfilesAsync(
                config.RetroArchAutoconfigDir, CancellationToken.None);

            await _configService.SaveAsync(config);
            RetroArchInstalled = true;
            SetInstallStep(InstallStep.SetupComplete);
            // Forced to 100 after the last step, whatever value was last reported.
            InstallProgress = 100;
            await LoadAsync();
        }
        catch (Exception ex)
        {
            // The exception is kept so InstallStatus can pass it to FriendlyError each time the
            // text is built. InstallProgress keeps its last value.
            SetInstallStep(InstallStep.SetupFailed, ex: ex);
        }
        finally
        {
            IsInstalling = false;
        }
    }

    /// <summary>
    /// Returns silently if the file does not exist. The folders are assumed to sit beside the
    /// executable. If there is no directory part, baseDir is empty and the paths become relative,
    /// such as "cores". The shared install status is not touched here.
    /// </summary>
    public async Task PointAtExistingRetroArchAsync(string exePath)
    {
        if (!File.Exists(exePath)) return;

        var baseDir = Path.GetDirectoryName(exePath) ?? "";
        var config = new EmulatorConfig
        {
            Id = "retroarch_manual",
            Name = "RetroArch (Manual)",
            Type = EmulatorType.RetroArch,
            ExecutablePath = exePath,
            RetroArchCoresDir = Path.Combine(baseDir, "cores"),
            RetroArchSystemDir = Path.Combine(baseDir, "system"),
            RetroArchSavesDir = Path.Combine(baseDir, "saves"),
            RetroArchStatesDir = Path.Combine(baseDir, "states"),
            RetroArchAutoconfigDir = Path.Combine(baseDir, "autoconfig"),
            IsPortableManaged = false,
            IsDefault = true,
            KillOnExit = true,
        };

        _configService.PopulateDefaultCores(config);
        await _configService.SaveAsync(config);
        RetroArchInstalled = true;
        await LoadAsync();
    }

    /// <summary>
    /// Overwrites whatever Type the caller set with Standalone before saving.
    /// </summary>
    public async Task AddStandaloneEmulatorAsync(EmulatorConfig config)
    {
        config.Type = EmulatorType.Standalone;
        await _configService.SaveAsync(config);
        await LoadAsync();
    }

    public async Task DeleteEmulatorAsync(string id)
    {
        await _configService.DeleteAsync(id);
        await LoadAsync();
    }

    /// <summary>
    /// Clears and saves every stored emulator flagged as default, one save each. The passed config
    /// is saved last, so its true flag is the final write.
    /// </summary>
    public async Task SetDefaultAsync(EmulatorConfig config)
    {
        var all = await _configService.GetAllAsync();
        foreach (var emu in all)
        {
            if (emu.IsDefault)
            {
                emu.IsDefault = false;
                await _configService.SaveAsync(emu);
            }
        }
        config.IsDefault = true;
        await _configService.SaveAsync(config);
        await LoadAsync();
    }

    /// <summary>
    /// Ensures the core for a given platform is installed. For RetroArch
    /// emulators, if the core is missing, downloads it from the libretro
    /// buildbot.
    /// </summary>
    public async Task EnsureCoreForPlatformAsync(string platformId)
    {
        // Works only on the current selection; with no selection, or a non-RetroArch emulator,
        // nothing happens.
        var emulator = SelectedEmulator;
        if (emulator == null || emulator.Type != EmulatorType.RetroArch)
            return;

        var platform = _catalog.GetById(platformId);
        // Platforms whose DefaultCore is "[STD]" are skipped here and also in
        // RefreshCoresForEmulator.
        if (platform == null || platform.DefaultCore == "[STD]")
            return;

        var coreName = platform.DefaultCore;
        if (string.IsNullOrEmpty(coreName)) return;

        // When RetroArchCoresDir is null, falls back to a "cores" folder next to the executable.
        var coresDir = emulator.RetroArchCoresDir ?? Path.Combine(
            Path.GetDirectoryName(emulator.ExecutablePath) ?? "", "cores");

        // The download and success messages show the display name, while the failure message below
        // shows the raw core name.
        SetInstallStep(InstallStep.DownloadingCore, 0, CoreBuildbotUrls.GetCoreDisplayName(coreName));
        // No progress reporter is passed, so the status shows no percent during the core download.
        var success = await _installer.EnsureCoreAsync(coreName, coresDir,
            null, CancellationToken.None);

        if (success)
        {
            SetInstallStep(InstallStep.CoreDownloadSucceeded, 0, CoreBuildbotUrls.GetCoreDisplayName(coreName));
        }
        else
        {
            SetInstallStep(InstallStep.CoreDownloadFailed, 0, coreName);
        }

        // Rebuilds the lists for the emulator captured before the await, so the IsInstalled flags
        // reflect the download.
        RefreshCoresForEmulator(emulator);
    }

    public async Task UpdateControllerProfilesAsync()
    {
        // Uses the first RetroArch entry in Emulators, not the selection, and finds nothing until
        // LoadAsync has filled the list.
        var emulator = Emulators.FirstOrDefault(e => e.Type == EmulatorType.RetroArch);
        if (emulator == null) return;

        var autoconfigDir = emulator.RetroArchAutoconfigDir ?? Path.Combine(
            Path.GetDirectoryName(emulator.ExecutablePath) ?? "", "autoconfig");

        // No exception is caught here, so a failing update propagates to the caller with the
        // status still showing the updating message.
        SetInstallStep(InstallStep.UpdatingControllerProfiles);
        await _installer.UpdateAutoconfigProfilesAsync(autoconfigDir, CancellationToken.None);
        SetInstallStep(InstallStep.ControllerProfilesUpdated);
    }

    /// <summary>
    /// True when DetectedControllers holds the placeholder line rather than pad names;
    /// RefreshLocalizedText reads it.
    /// </summary>
    private bool _detectedControllersIsPlaceholder;
    public void RefreshControllers()
    {
        DetectedControllers.Clear();
        var pads = _controllerStatus.DetectPads();
        foreach (var pad in pads)
            DetectedControllers.Add(pad);
        // Set from the pad count before the placeholder is added, so the placeholder itself is
        // never counted as a pad.
        _detectedControllersIsPlaceholder = pads.Count == 0;
        if (_detectedControllersIsPlaceholder)
            DetectedControllers.Add(EvmeRen.Helpers.Localization.LocalizationManager.Tr("No controllers detected. Plug in a controller and refresh."));
    }

    /// <summary>
    /// The launch service is looked up from App.Services at call time, and the method returns
    /// quietly if it is not registered. The core comes from ResolveCore for the game, not from the
    /// selected emulator's platform map.
    /// </summary>
    public async Task TestLaunchAsync(RetroGame game)
    {
        if (SelectedEmulator == null) return;

        var launchService = App.Services.GetService<IRetroLaunchService>();
        if (launchService == null) return;

        var core = _configService.ResolveCore(game);
        await launchService.LaunchAsync(game, SelectedEmulator, core, game.LaunchArgsOverride, false);
    }

    /// <summary>
    /// Both lists are cleared first, so for a non-RetroArch emulator they end up empty.
    /// </summary>
    private void RefreshCoresForEmulator(EmulatorConfig emulator)
    {
        DiscoveredCores.Clear();
        PlatformCoreMap.Clear();

        if (emulator.Type == EmulatorType.RetroArch)
        {
            var coresDir = emulator.RetroArchCoresDir ?? Path.Combine(
                Path.GetDirectoryName(emulator.ExecutablePath) ?? "", "cores");
            var discovered = _configService.DiscoverCores(coresDir);
            foreach (var core in discovered) DiscoveredCores.Add(core);

            foreach (var platform in _catalog.Platforms)
            {
                if (platform.DefaultCore == "[STD]") continue;
                // A per-platform entry in DefaultCoresByPlatform wins over the catalog. For
                // example, if the map holds "a" for a platform whose catalog default is "b", the
                // row shows "a".
                var assigned = emulator.DefaultCoresByPlatform.TryGetValue(platform.Id, out var core)
                    ? core : platform.DefaultCore;
                // Installed means the assigned name appears exactly in the list returned by
                // DiscoverCores.
                bool isInstalled = discovered.Contains(assigned);
                PlatformCoreMap.Add(new PlatformCoreMapItem
                {
                    PlatformId = platform.Id,
                    PlatformName = platform.Name,
                    AssignedCore = assigned,
                    CoreDisplayName = CoreBuildbotUrls.GetCoreDisplayName(assigned),
                    IsInstalled = isInstalled
                });
            }
        }
    }

    /// <summary>
    /// A fixed folder under the application's base directory, used by both the setup and the
    /// installed check in LoadAsync.
    /// </summary>
    private static string GetRetroArchDir()
    {
        return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Retro", "Emulators", "RetroArch");
    }

    /// <summary>
    /// CallerMemberName fills in the calling property's name when no name is passed; every call in
    /// this class passes one explicitly.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}

/// <summary>
/// One row of the platform-to-core table. IsInstalled is computed when the row is built and changes
/// only when RefreshCoresForEmulator rebuilds the table.
/// </summary>
public class PlatformCoreMapItem
{
    public string PlatformId { get; set; } = string.Empty;
    public string PlatformName { get; set; } = string.Empty;
    public string AssignedCore { get; set; } = string.Empty;
    public string CoreDisplayName { get; set; } = string.Empty;
    public bool IsInstalled { get; set; }
}
