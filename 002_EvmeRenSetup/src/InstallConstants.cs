/*
 * Collects the fixed identifiers, registry subkeys, file names, folders and command-line switches
 * the setup program refers to.
 */
using System;
using System.IO;

namespace EvmeRenSetup;

public static class InstallConstants
{
    public const string AppId = "{8F3A1C2D-9B4E-4F6A-AE21-3C7D5E9F1A40}";
    public const string AppName = "EvmeRen";
    public const string Publisher = "EvmeRen";
    public const string AboutUrl = "https://savetool.example";
    public const string MainExe = "EvmeRen.exe";
    public const string IconFile = "EvmeRen.ico";
    public const string UninstallerName = "Uninstall EvmeRen.exe";
    /// <summary>
    /// The uninstall entry's subkey ends in AppId, so changing AppId moves where that entry is
    /// written and looked up.
    /// </summary>
    public const string UninstallSubkey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + AppId;
    public const string RunSubkey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    public const string RunValueName = "EvmeRen";
    public const string SoftwareSubkey = @"Software\EvmeRen";
    public const string ShortcutName = "EvmeRen";

    /// <summary>
    /// Recomputed on every read from the current user's local application data folder, giving a
    /// per-user path; LegacyDataDir uses the same base without Programs.
    /// </summary>
    public static string DefaultInstallDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "EvmeRen");

    public static string LegacyDataDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvmeRen");

    public const string UninstallSwitch = "--uninstall";
    public const string SilentSwitch = "--silent";
}
