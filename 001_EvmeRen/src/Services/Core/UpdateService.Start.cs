using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace EvmeRen.Services.Core;

/// <summary>How launching an installer-managed (Velopack layout) update went.</summary>
public enum VelopackUpdateResult
{
    LaunchOk,
    LaunchFailed,
    UserCancelledElevation,
    ElevationFailed,
    Deferred,
}

/// <summary>Whether the installer that was launched in place applied the update.</summary>
public enum VelopackPostRelaunchResult
{
    Applied,
    NotApplied,
    Unknown,
}

/// <summary>
/// The start-up side of the update flow: install the newer release while the splash shows,
/// tell how this copy was installed, and hand over the one-shot flags an earlier process left
/// for this start.
/// </summary>
public partial class UpdateService
{
    // A Velopack-managed install runs from "<root>\current\" with the updater at "<root>\Update.exe".
    private const string VelopackUpdaterName = "Update.exe";
    // Left while an update is pending and no installer has applied it yet.
    private const string UpdateAvailableMarker = "update_available.flag";
    // Asks the next start to apply the update before anything else.
    private const string UpdateDeferMarker = "update_defer.flag";
    // Records what started the UI before an update relaunch.
    private const string UiRelaunchSourceFile = "relaunch_ui_source.flag";
    // Why the previous process shut itself down, with the time it was written.
    private const string EmergencyShutdownReasonFile = "emergency_shutdown_reason.flag";
    // A reason older than this belongs to an earlier session and is dropped.
    private static readonly TimeSpan EmergencyReasonMaxAge = TimeSpan.FromMinutes(10);

    // The installer started by LaunchVelopackSetupElevated, until it is classified or cleared.
    private Process? _pendingSetup;

    private static string FlagPath(string name) => Path.Combine(SettingsService.GetGlobalDataFolderPath(), name);

    /// <summary>The running build's version.</summary>
    public static string GetAppVersion() =>
        Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0.1";

    public string GetLocalVersion() => GetCurrentVersion();

    /// <summary>
    /// Downloads the newer release and starts the swap that replaces this executable and
    /// relaunches it. True when the swap is under way and this process should exit; false when
    /// there is nothing newer or the download or the swap could not start.
    /// </summary>
    public bool CheckSuccess(Action<double>? progress = null)
    {
        try
        {
            string? remote = Task.Run(() => FetchRemoteVersionAsync(TimeSpan.FromSeconds(10))).GetAwaiter().GetResult();
            if (remote == null || !IsNewerVersion(remote)) return false;
            var reporter = progress == null ? null : new Progress<double>(progress);
            string? downloaded = Task.Run(() => DownloadUpdateAsync(reporter)).GetAwaiter().GetResult();
            if (string.IsNullOrEmpty(downloaded)) return false;
            return UpdateInstaller.StartUpdateScript(downloaded);
        }
        catch { return false; }
    }

    /// <summary>Asks for the update now; when the swap starts, the program closes for it.</summary>
    public async Task CheckForUpdatesManually()
    {
        bool started = await Task.Run(() => CheckSuccess());
        if (!started) return;
        try { System.Windows.Application.Current?.Dispatcher.Invoke(() => System.Windows.Application.Current.Shutdown()); }
        catch { }
    }

    /// <summary>"Velopack" for an installer-managed layout, "Direct" for a copy the program updates itself.</summary>
    public string GetInstallationMethod() => FindVelopackUpdater() != null ? "Velopack" : "Direct";

    private static string? FindVelopackUpdater()
    {
        try
        {
            string? exeDir = Path.GetDirectoryName(Environment.ProcessPath ?? string.Empty);
            if (string.IsNullOrEmpty(exeDir)) return null;
            if (!string.Equals(Path.GetFileName(exeDir), "current", StringComparison.OrdinalIgnoreCase)) return null;
            string updater = Path.Combine(Path.GetDirectoryName(exeDir) ?? string.Empty, VelopackUpdaterName);
            return File.Exists(updater) ? updater : null;
        }
        catch { return null; }
    }

    /// <summary>Starts the installer-managed updater with elevation so it can apply the update in place.</summary>
    public VelopackUpdateResult LaunchVelopackSetupElevated(string localVersion)
    {
        string? updater = FindVelopackUpdater();
        if (updater == null) return VelopackUpdateResult.LaunchFailed;
        try
        {
            _pendingSetup = Process.Start(new ProcessStartInfo(updater)
            {
                UseShellExecute = true,
                Verb = "runas",
                WorkingDirectory = Path.GetDirectoryName(updater) ?? string.Empty,
            });
            return _pendingSetup != null ? VelopackUpdateResult.LaunchOk : VelopackUpdateResult.LaunchFailed;
        }
        // 1223 = ERROR_CANCELLED: the user said no to the elevation prompt.
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223) { return VelopackUpdateResult.UserCancelledElevation; }
        catch { return VelopackUpdateResult.ElevationFailed; }
    }

    /// <summary>Waits for the launched updater and tells whether it applied the update.</summary>
    public VelopackPostRelaunchResult ClassifyVelopackRelaunchResult()
    {
        var setup = _pendingSetup;
        if (setup == null) return VelopackPostRelaunchResult.Unknown;
        try
        {
            if (!setup.WaitForExit((int)TimeSpan.FromMinutes(10).TotalMilliseconds)) return VelopackPostRelaunchResult.Unknown;
            return setup.ExitCode == 0 ? VelopackPostRelaunchResult.Applied : VelopackPostRelaunchResult.NotApplied;
        }
        catch { return VelopackPostRelaunchResult.Unknown; }
    }

    public void ClearPendingSetupClaim()
    {
        try { _pendingSetup?.Dispose(); } catch { }
        _pendingSetup = null;
        ClearVelopackUpdateAvailableMarker();
    }

    /// <summary>True when an earlier process asked this start to apply a deferred update first.</summary>
    public bool IsUpdateDeferRequested() => ConsumeRelaunchFlag(UpdateDeferMarker);

    public void ClearVelopackUpdateAvailableMarker()
    {
        try { File.Delete(FlagPath(UpdateAvailableMarker)); } catch { }
    }

    /// <summary>Reads and removes a one-shot flag an earlier process left; true when it was there.</summary>
    public static bool ConsumeRelaunchFlag(string flagName)
    {
        try
        {
            string path = FlagPath(flagName);
            if (!File.Exists(path)) return false;
            File.Delete(path);
            return true;
        }
        catch { return false; }
    }

    /// <summary>What started the UI before an update relaunch, read once; null when none was left.</summary>
    public static string? ConsumeUiRelaunchSource() => ConsumeFlagText(UiRelaunchSourceFile);

    /// <summary>
    /// The reason the previous process shut itself down, read once; null when none was left or
    /// it is older than the start it was meant for.
    /// </summary>
    public static string? ConsumeEmergencyShutdownReasonIfValid()
    {
        try
        {
            string path = FlagPath(EmergencyShutdownReasonFile);
            if (!File.Exists(path)) return null;
            bool fresh = DateTime.UtcNow - File.GetLastWriteTimeUtc(path) <= EmergencyReasonMaxAge;
            string? reason = ConsumeFlagText(EmergencyShutdownReasonFile);
            return fresh ? reason : null;
        }
        catch { return null; }
    }

    private static string? ConsumeFlagText(string name)
    {
        try
        {
            string path = FlagPath(name);
            if (!File.Exists(path)) return null;
            string text = File.ReadAllText(path).Trim();
            File.Delete(path);
            return text.Length == 0 ? null : text;
        }
        catch { return null; }
    }
}
