/*
 * Removes this app's per-user traces: WipeEverything runs a fixed sequence of steps (shortcuts,
 * Run entry, uninstall registry key, then settings and data as the options decide) and records a
 * localized label for each in the report's Removed or Kept list. Every step catches its own
 * exceptions, so a label is added whether or not that step succeeded. The install directory is
 * removed last, by a detached script that waits for this process to exit, because the running
 * executable sits inside that directory.
 */
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace EvmeRenSetup.Services;

public sealed class UninstallOptions
{
    /// <summary>Keep user data. When true, the install's Data folder is copied to the legacy data directory, which is preserved.</summary>
    public bool KeepData;
    /// <summary>Keep HKCU\Software\EvmeRen settings. When true, the registry subkey is preserved.</summary>
    public bool KeepSettings;
}

public sealed class UninstallService
{
    /// <summary>Resolved at call time from the running executable's directory.</summary>
    public static string InstallDir => AppContext.BaseDirectory.TrimEnd('\\');

    public UninstallReport WipeEverything(UninstallOptions? opt = null)
    {
        // A null argument means both flags are false, so the settings key and the legacy data
        // directory are both deleted.
        opt ??= new UninstallOptions();
        UninstallReport r = new();

        RemoveShortcuts();                                                r.Removed.Add(EvmeRenSetup.Localization.InstallerLoc.T("Uninstall_Item_Shortcuts"));
        RemoveRunValue();                                                 r.Removed.Add(EvmeRenSetup.Localization.InstallerLoc.T("Uninstall_Item_RunEntry"));
        RemoveArpKey();                                                   r.Removed.Add(EvmeRenSetup.Localization.InstallerLoc.T("Uninstall_Item_ArpReg"));

        if (opt.KeepSettings)                                             r.Kept.Add(EvmeRenSetup.Localization.InstallerLoc.T("Uninstall_Item_KeptSettings"));
        else { RemoveSoftwareKey();                                       r.Removed.Add(EvmeRenSetup.Localization.InstallerLoc.T("Uninstall_Item_RemovedSettings")); }

        if (opt.KeepData)
        {
            string dest = PreserveData();
            // An empty return means no Data folder existed or the copy failed, so the plain label
            // is used; otherwise the directory path fills the format string's placeholder.
            r.Kept.Add(string.IsNullOrEmpty(dest) ? EvmeRenSetup.Localization.InstallerLoc.T("Uninstall_Item_KeptData") : string.Format(EvmeRenSetup.Localization.InstallerLoc.T("Uninstall_Item_KeptDataAt"), dest));
        }
        else { RemoveLegacyData();                                        r.Removed.Add(EvmeRenSetup.Localization.InstallerLoc.T("Uninstall_Item_RemovedData")); }

        // This must stay last: the script deletes the whole install directory, including the Data
        // folder that PreserveData reads from, once this process is gone.
        ScheduleInstallDirRemoval();                                      r.Removed.Add(EvmeRenSetup.Localization.InstallerLoc.T("Uninstall_Item_App"));

        return r;
    }

    private static void RemoveShortcuts()
    {
        try
        {
            string startMenu  = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
            string desktop    = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            Delete(Path.Combine(startMenu,  "EvmeRen.lnk"));
            Delete(Path.Combine(desktop,    "EvmeRen.lnk"));
        }
        catch { }
    }

    private static void RemoveRunValue()
    {
        try
        {
            using RegistryKey? run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true);
            // Passing false means a missing value is not an error; run is null when the Run key
            // itself is absent.
            run?.DeleteValue("EvmeRen", false);
        }
        catch { }
    }

    private static void RemoveSoftwareKey()
    {
        // Passing false makes a missing subkey a no-op instead of an exception.
        try { Registry.CurrentUser.DeleteSubKeyTree(@"Software\EvmeRen", false); }
        catch { }
    }

    private static void RemoveArpKey()
    {
        try { Registry.CurrentUser.DeleteSubKeyTree(
            @"Software\Microsoft\Windows\CurrentVersion\Uninstall\{8F3A1C2D-9B4E-4F6A-AE21-3C7D5E9F1A40}", false); }
        catch { }
    }

    private static void RemoveLegacyData()
    {
        try
        {
            string dataDir = InstallConstants.LegacyDataDir;
            if (Directory.Exists(dataDir))
                Directory.Delete(dataDir, recursive: true);
        }
        catch { }
    }

    /// <summary>Copies the install's Data\ folder into the legacy data directory so it
    /// isn't lost when KeepData is checked. Returns that directory, or empty if nothing
    /// was copied.</summary>
    private static string PreserveData()
    {
        try
        {
            string srcData = Path.Combine(InstallDir, "Data");
            if (!Directory.Exists(srcData)) return string.Empty;
            string dest = Path.Combine(InstallConstants.LegacyDataDir, "Data");
            CopyDirectory(srcData, dest);
            // Files land in LegacyDataDir\Data, but the parent LegacyDataDir is what the report
            // shows.
            return InstallConstants.LegacyDataDir;
        }
        catch { return string.Empty; }
    }

    /// <summary>
    /// Copies recursively and overwrites existing files. A file that fails to copy is skipped, but
    /// an enumeration failure propagates to PreserveData's catch, which then returns empty.
    /// </summary>
    private static void CopyDirectory(string src, string dest)
    {
        Directory.CreateDirectory(dest);
        foreach (string file in Directory.EnumerateFiles(src))
        {
            try { File.Copy(file, Path.Combine(dest, Path.GetFileName(file)), overwrite: true); }
            catch { }
        }
        foreach (string dir in Directory.EnumerateDirectories(src))
            CopyDirectory(dir, Path.Combine(dest, Path.GetFileName(dir)));
    }

    private static void Delete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch { }
    }

    /// <summary>The currently-running exe is locked by Windows, so we can't delete our
    /// own files synchronously. Spawn a hidden cmd that waits for our PID to exit, then
    /// rmdirs the whole install directory.</summary>
    private static void ScheduleInstallDirRemoval()
    {
        try
        {
            string dir = InstallDir;
            int pid = Environment.ProcessId;
            string scriptPath = Path.Combine(
                Path.GetTempPath(),
                "gs_uninstall_" + Guid.NewGuid().ToString("N") + ".cmd");

            // tasklist filtered by PID piped to find sets errorlevel 0 while the process still
            // runs; ping then waits about a second before checking again. Percent signs in the
            // path are doubled so cmd does not expand them, and del "%~f0" deletes the script
            // itself after rmdir.
            string script =
                "@echo off\r\n" +
                "chcp 65001 >NUL\r\n" +
                ":waitloop\r\n" +
                "tasklist /FI \"PID eq " + pid + "\" 2>NUL | find \"" + pid + "\" >NUL\r\n" +
                "if not errorlevel 1 (\r\n" +
                "  ping -n 2 127.0.0.1 >NUL\r\n" +
                "  goto waitloop\r\n" +
                ")\r\n" +
                "rmdir /S /Q \"" + dir.Replace("%", "%%") + "\"\r\n" +
                "del \"%~f0\"\r\n";

            File.WriteAllText(scriptPath, script);

            // The script process is started and not awaited, so it outlives this one.
            // CreateNoWindow with UseShellExecute false keeps the console hidden.
            Process.Start(new ProcessStartInfo
            {
                FileName         = "cmd.exe",
                Arguments        = "/C \"" + scriptPath + "\"",
                CreateNoWindow   = true,
                UseShellExecute  = false,
                WindowStyle      = ProcessWindowStyle.Hidden,
            });
        }
        catch { }
    }
}
