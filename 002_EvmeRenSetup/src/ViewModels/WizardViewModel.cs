using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using EvmeRenSetup.Localization;
using EvmeRenSetup.Services;

namespace EvmeRenSetup.ViewModels;

/// <summary>
/// State of the install wizard: which step shows, what may move it, the licence, the options
/// and the install's progress. Holds no WPF types; MainWindow turns StepChanged into pages and
/// the pages bind to these properties.
/// </summary>
public sealed class WizardViewModel : INotifyPropertyChanged
{
    private readonly UpdateCheckService _updates = new();
    private Task? _updateCheck;
    private WizardStep _step = WizardStep.Welcome;
    private bool _licenseAccepted;
    private TosRegion _region = TosRegion.Us;
    private string _installDir = InstallConstants.DefaultInstallDir;
    private bool _createDesktopShortcut = true;
    private bool _launchWithWindows = true;
    private bool _launchOnFinish = true;
    private double _progress;
    private string _status = string.Empty;
    private bool _installFailed;
    private string? _updateVersion;

    public WizardViewModel()
    {
        // The licence text follows the language switch.
        InstallerLoc.Instance.PropertyChanged += (_, _) => Raise(nameof(LicenseText));
    }

    public event EventHandler<WizardStep>? StepChanged;
    public event PropertyChangedEventHandler? PropertyChanged;

    public WizardStep Step => _step;

    public bool CanGoBack => _step is WizardStep.License or WizardStep.Options;
    public bool ShowNext => _step is WizardStep.Welcome or WizardStep.License;
    public bool CanGoNext => _step == WizardStep.Welcome || (_step == WizardStep.License && _licenseAccepted);
    public bool ShowAccept => _step == WizardStep.License;
    public bool ShowInstall => _step == WizardStep.Options;
    public bool ShowFinish => _step == WizardStep.Finish;
    public bool ShowProgress => _step == WizardStep.Progress;

    /// <summary>The licence must be accepted before the options step.</summary>
    public bool LicenseAccepted
    {
        get => _licenseAccepted;
        set { _licenseAccepted = value; Raise(nameof(LicenseAccepted), nameof(CanGoNext)); }
    }

    public TosRegion Region
    {
        get => _region;
        set { _region = value; Raise(nameof(Region), nameof(IsRegionUs), nameof(IsRegionUk), nameof(IsRegionEu), nameof(LicenseText)); }
    }

    public bool IsRegionUs { get => _region == TosRegion.Us; set { if (value) Region = TosRegion.Us; } }
    public bool IsRegionUk { get => _region == TosRegion.Uk; set { if (value) Region = TosRegion.Uk; } }
    public bool IsRegionEu { get => _region == TosRegion.Eu; set { if (value) Region = TosRegion.Eu; } }

    public string LicenseText => TextResources.TermsOfService(_region);

    public string InstallDir { get => _installDir; set { _installDir = value; Raise(nameof(InstallDir)); } }
    public bool CreateDesktopShortcut { get => _createDesktopShortcut; set { _createDesktopShortcut = value; Raise(nameof(CreateDesktopShortcut)); } }
    public bool LaunchWithWindows { get => _launchWithWindows; set { _launchWithWindows = value; Raise(nameof(LaunchWithWindows)); } }
    public bool LaunchOnFinish { get => _launchOnFinish; set { _launchOnFinish = value; Raise(nameof(LaunchOnFinish)); } }

    /// <summary>Overall install progress, 0 to 1.</summary>
    public double Progress { get => _progress; private set { _progress = value; Raise(nameof(Progress)); } }
    public string Status { get => _status; private set { _status = value; Raise(nameof(Status)); } }
    public bool InstallFailed { get => _installFailed; private set { _installFailed = value; Raise(nameof(InstallFailed)); } }

    /// <summary>The server's version when it is newer than the bundled one; that one is downloaded and installed.</summary>
    public string? UpdateVersion { get => _updateVersion; private set { _updateVersion = value; Raise(nameof(UpdateVersion)); } }

    public void Next()
    {
        if (!CanGoNext) return;
        GoTo(_step + 1);
    }

    /// <summary>Back stops at the welcome page and is closed once the install has begun.</summary>
    public void Back()
    {
        if (!CanGoBack) return;
        GoTo(_step - 1);
    }

    /// <summary>Asks the server for its version in the background; a failed check changes nothing.</summary>
    public void BeginUpdateCheck() => _updateCheck ??= CheckForUpdateAsync();

    private async Task CheckForUpdateAsync()
    {
        string? latest = await _updates.GetLatestVersionAsync(CancellationToken.None);
        if (UpdateCheckService.IsNewer(latest, UpdateCheckService.BundledVersion))
            UpdateVersion = latest;
    }

    /// <summary>Runs from the options step: downloads a newer program when the update check found
    /// one (the bundled one when that fails), installs, then moves to Finish. A failure stays on
    /// the progress step with InstallFailed set.</summary>
    public async Task RunInstallAsync()
    {
        if (_step != WizardStep.Options) return;
        GoTo(WizardStep.Progress);
        InstallService.Options options = new()
        {
            InstallDir = _installDir,
            CreateDesktopShortcut = _createDesktopShortcut,
            LaunchWithWindows = _launchWithWindows,
        };
        string? downloaded = null;
        try
        {
            if (_updateCheck != null) await _updateCheck;
            if (_updateVersion != null && (downloaded = await TryDownloadAsync()) != null)
            {
                options.PayloadFile = downloaded;
                options.Version = _updateVersion;
            }
            double start = downloaded != null ? 0.5 : 0;
            await Task.Run(() => new InstallService().Install(options,
                (fraction, status) => { Progress = start + fraction * (1 - start); Status = status; },
                CancellationToken.None));
            GoTo(WizardStep.Finish);
        }
        catch (Exception ex)
        {
            InstallFailed = true;
            Status = string.Format(InstallerLoc.T("Install_Failed"), ex.Message);
        }
        finally
        {
            if (downloaded != null) try { File.Delete(downloaded); } catch { }
        }
    }

    /// <summary>Returns the downloaded file, or null when the download failed.</summary>
    private async Task<string?> TryDownloadAsync()
    {
        string path = Path.Combine(Path.GetTempPath(), "EvmeRen_" + Guid.NewGuid().ToString("N") + ".exe");
        try
        {
            Status = string.Format(InstallerLoc.T("Install_Status_Downloading"), _updateVersion);
            await _updates.DownloadLatestExeAsync(path, new Progress<double>(p => Progress = p * 0.5), CancellationToken.None);
            return path;
        }
        catch
        {
            try { File.Delete(path); } catch { }
            return null;
        }
    }

    public void LaunchInstalledApp()
    {
        try
        {
            string dir = Path.GetFullPath(_installDir);
            Process.Start(new ProcessStartInfo { FileName = Path.Combine(dir, InstallConstants.MainExe), WorkingDirectory = dir, UseShellExecute = true });
        }
        catch { }
    }

    private void GoTo(WizardStep step)
    {
        _step = step;
        Raise(nameof(Step), nameof(CanGoBack), nameof(ShowNext), nameof(CanGoNext), nameof(ShowAccept),
            nameof(ShowInstall), nameof(ShowFinish), nameof(ShowProgress));
        StepChanged?.Invoke(this, step);
    }

    private void Raise(params string[] names)
    {
        foreach (string n in names) PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }
}
