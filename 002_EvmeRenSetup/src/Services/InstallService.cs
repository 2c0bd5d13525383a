using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using EvmeRenSetup.Localization;
using Microsoft.Win32;

namespace EvmeRenSetup.Services;

/// <summary>Puts the program and the uninstaller in the install folder and writes what
/// UninstallService removes: the shortcuts, the Run value, the uninstall key and the settings
/// key. Shortcuts, registry and the WebView2 runtime are Windows steps and are skipped
/// elsewhere; the files are written on every system.</summary>
public sealed class InstallService
{
    /// <summary>The bundled EvmeRen.exe, installed unless a newer one was downloaded.</summary>
    public const string PayloadResource = "EvmeRenSetup.EvmeRen.exe";

    public sealed class Options
    {
        public string InstallDir = InstallConstants.DefaultInstallDir;
        public bool CreateDesktopShortcut = true;
        public bool LaunchWithWindows = true;
        /// <summary>A downloaded EvmeRen.exe to install instead of the bundled one; null for the bundled one.</summary>
        public string? PayloadFile;
        /// <summary>The version written to the uninstall and settings keys.</summary>
        public string Version = UpdateCheckService.BundledVersion ?? "0.0.0.0";
    }

    /// <summary>Throws on failure; InstallExitCodes.FromException maps the exception to an exit code.</summary>
    public void Install(Options options, InstallProgress progress, CancellationToken token)
    {
        string dir = Path.TrimEndingDirectorySeparator(Path.GetFullPath(options.InstallDir));
        progress(0.05, InstallerLoc.T("Install_Status_Preparing"));
        Directory.CreateDirectory(dir);

        if (OperatingSystem.IsWindows())
        {
            token.ThrowIfCancellationRequested();
            progress(0.15, InstallerLoc.T("Install_Status_WebView2"));
            // The program needs the runtime, but a failed bootstrapper leaves it to the program to ask again.
            WebView2Installer.EnsureInstalled();
        }

        token.ThrowIfCancellationRequested();
        progress(0.45, InstallerLoc.T("Install_Status_Copying"));
        string exe = Path.Combine(dir, InstallConstants.MainExe);
        WritePayload(options.PayloadFile, exe);

        // The uninstaller is this setup program, started with --uninstall from the install folder.
        token.ThrowIfCancellationRequested();
        string uninstaller = Path.Combine(dir, InstallConstants.UninstallerName);
        string? self = Environment.ProcessPath;
        if (!string.IsNullOrEmpty(self) && !string.Equals(Path.GetFullPath(self), uninstaller, StringComparison.OrdinalIgnoreCase))
            File.Copy(self, uninstaller, overwrite: true);

        if (OperatingSystem.IsWindows())
        {
            token.ThrowIfCancellationRequested();
            progress(0.75, InstallerLoc.T("Install_Status_Shortcuts"));
            WriteShortcuts(exe, dir, options.CreateDesktopShortcut);
            progress(0.9, InstallerLoc.T("Install_Status_Registry"));
            WriteRegistry(options, dir, exe, uninstaller);
        }

        progress(1, InstallerLoc.T("Install_Status_Done"));
    }

    private static void WritePayload(string? payloadFile, string dest)
    {
        if (payloadFile != null)
        {
            File.Copy(payloadFile, dest, overwrite: true);
            return;
        }
        using Stream src = Assembly.GetExecutingAssembly().GetManifestResourceStream(PayloadResource)
            ?? throw new FileNotFoundException("The bundled program is missing.", PayloadResource);
        using FileStream dst = new(dest, FileMode.Create, FileAccess.Write, FileShare.None);
        src.CopyTo(dst);
    }

    /// <summary>The Start menu shortcut always; the desktop one when chosen, else an older one is removed.</summary>
    private static void WriteShortcuts(string exe, string dir, bool desktop)
    {
        string name = InstallConstants.ShortcutName + ".lnk";
        CreateShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), name), exe, dir);
        string onDesktop = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), name);
        if (desktop) CreateShortcut(onDesktop, exe, dir);
        else if (File.Exists(onDesktop)) File.Delete(onDesktop);
    }

    private static void CreateShortcut(string lnkPath, string target, string workingDir)
    {
        Type shellType = Type.GetTypeFromProgID("WScript.Shell")
            ?? throw new InvalidOperationException("WScript.Shell is not available.");
        dynamic shell = Activator.CreateInstance(shellType)!;
        try
        {
            dynamic s = shell.CreateShortcut(lnkPath);
            s.TargetPath = target;
            s.WorkingDirectory = workingDir;
            s.IconLocation = target + ",0";
            s.Save();
        }
        finally
        {
            Marshal.FinalReleaseComObject(shell);
        }
    }

    /// <summary>Per-user keys only, so installing needs no elevation.</summary>
    private static void WriteRegistry(Options options, string dir, string exe, string uninstaller)
    {
        using (RegistryKey run = Registry.CurrentUser.CreateSubKey(InstallConstants.RunSubkey, true))
        {
            if (options.LaunchWithWindows) run.SetValue(InstallConstants.RunValueName, "\"" + exe + "\"");
            else run.DeleteValue(InstallConstants.RunValueName, false);
        }

        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(InstallConstants.UninstallSubkey, true))
        {
            key.SetValue("DisplayName", InstallConstants.AppName, RegistryValueKind.String);
            key.SetValue("DisplayVersion", options.Version, RegistryValueKind.String);
            key.SetValue("DisplayIcon", exe, RegistryValueKind.String);
            key.SetValue("Publisher", InstallConstants.Publisher, RegistryValueKind.String);
            key.SetValue("InstallLocation", dir, RegistryValueKind.String);
            key.SetValue("URLInfoAbout", InstallConstants.AboutUrl, RegistryValueKind.String);
            key.SetValue("NoModify", 1, RegistryValueKind.DWord);
            key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            key.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"), RegistryValueKind.String);
            key.SetValue("EstimatedSize", (int)(new FileInfo(exe).Length / 1024), RegistryValueKind.DWord);
            key.SetValue("UninstallString", "\"" + uninstaller + "\" " + InstallConstants.UninstallSwitch, RegistryValueKind.String);
            key.SetValue("QuietUninstallString",
                "\"" + uninstaller + "\" " + InstallConstants.UninstallSwitch + " " + InstallConstants.SilentSwitch, RegistryValueKind.String);
        }

        using (RegistryKey settings = Registry.CurrentUser.CreateSubKey(InstallConstants.SoftwareSubkey, true))
        {
            settings.SetValue("InstallDir", dir, RegistryValueKind.String);
            settings.SetValue("Version", options.Version, RegistryValueKind.String);
        }
    }
}
