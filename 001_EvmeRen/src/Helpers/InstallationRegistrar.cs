using System;
using System.IO;
using Microsoft.Win32;

namespace EvmeRen.Helpers
{
    /// <summary>
    /// Writes and checks this app's per-user Add/Remove Programs entry. All members swallow
    /// failures, so registration is best-effort and never throws to the caller.
    /// </summary>
    public static class InstallationRegistrar
    {
        /// <summary>
        /// The per-user Uninstall registry key. Per-user (<see cref="Registry.CurrentUser"/>), so no elevation is needed to
        /// read or write it and other users on the machine are unaffected.
        /// </summary>
        private const string UninstallSubkey =
            @"Software\Microsoft\Windows\CurrentVersion\Uninstall\{8F3A1C2D-9B4E-4F6A-AE21-3C7D5E9F1A40}";
        private const string UninstallerName = "Uninstall EvmeRen.exe";

        /// <summary>
        /// Where the app is actually running from — the install folder the user picked (or any folder a zip-extracted/portable
        /// run sits in). Used as the registry's InstallLocation. Derived from the app's base directory, never a hardcoded
        /// literal.
        /// </summary>
        public static string InstallDir
        {
            get
            {
                // BaseDirectory ends with a separator; trimming it keeps the stored
                // InstallLocation comparable with the value read back in IsRegistered.
                return AppContext.BaseDirectory.TrimEnd('\\');
            }
        }

        public static string ExePath
        {
            get
            {
                try
                {
                    // ProcessPath can be null for some hosts, so the fallback assumes the exe sits
                    // in the base directory.
                    var p = Environment.ProcessPath;
                    if (!string.IsNullOrEmpty(p)) return p;
                }
                catch { }
                return Path.Combine(InstallDir, "EvmeRen.exe");
            }
        }

        private static string UninstallerPath => Path.Combine(InstallDir, UninstallerName);

        private const string IconFile = "EvmeRen.ico";

        private static string IconPath
        {
            get
            {
                // Point the uninstall entry's icon at the app's .ico next to the exe.
                // Fall back to the exe if that file is absent, so the entry never gets a blank generic icon.
                try
                {
                    var ico = Path.Combine(InstallDir, IconFile);
                    if (File.Exists(ico)) return ico;
                }
                catch { }
                return ExePath;
            }
        }

        /// <summary>
        /// True when running from an actual installation (the uninstaller is sitting next to the exe — a portable/zip-extracted
        /// run carries no uninstaller).
        /// </summary>
        public static bool IsInstalled => File.Exists(UninstallerPath);

        /// <summary>The running assembly's version, e.g. "1.1.4.0". Used for the Add/Remove Programs DisplayVersion.</summary>
        public static string CurrentVersion
        {
            get
            {
                try { return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0.0.0.0"; }
                catch { return "0.0.0.0"; }
            }
        }

        public static bool IsRegistered()
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(UninstallSubkey, writable: false);
                if (key == null) return false;
                // Trailing backslashes are trimmed on both sides so "X:\App\" and "X:\App" compare
                // equal; a different folder counts as unregistered, so moving the app triggers a
                // re-register.
                var loc = (key.GetValue("InstallLocation") as string ?? string.Empty).TrimEnd('\\');
                return string.Equals(loc, InstallDir, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        public static void Register()
        {
            try
            {
                // CreateSubKey opens an existing key, so re-registering overwrites values in place
                // rather than duplicating the entry.
                using var key = Registry.CurrentUser.CreateSubKey(UninstallSubkey, writable: true);
                if (key == null) return;
                key.SetValue("DisplayName", "EvmeRen", RegistryValueKind.String);
                key.SetValue("DisplayVersion", CurrentVersion, RegistryValueKind.String);
                key.SetValue("DisplayIcon", IconPath, RegistryValueKind.String);
                key.SetValue("Publisher", "EvmeRen", RegistryValueKind.String);
                key.SetValue("InstallLocation", InstallDir, RegistryValueKind.String);
                key.SetValue("URLInfoAbout", "https://evmeren.example", RegistryValueKind.String);
                key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                key.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"), RegistryValueKind.String);
                // Size covers only the exe, in KiB as the DWORD value expects; a failure here
                // doesn't abort the rest of the registration.
                try { if (File.Exists(ExePath)) key.SetValue("EstimatedSize", (int)(new FileInfo(ExePath).Length / 1024), RegistryValueKind.DWord); } catch { }

                // UninstallString/QuietUninstallString both point at the uninstaller beside the app, when it is present.
                if (File.Exists(UninstallerPath))
                {
                    // The path is quoted because the install folder may contain spaces.
                    key.SetValue("UninstallString", "\"" + UninstallerPath + "\" --uninstall", RegistryValueKind.String);
                    key.SetValue("QuietUninstallString", "\"" + UninstallerPath + "\" --uninstall --silent", RegistryValueKind.String);
                }
            }
            catch { }
        }

        /// <summary>Registers the install if it isn't already pointing at this folder — a no-op on normal launches.</summary>
        public static void EnsureRegistered()
        {
            // Runs on each launch; the registry is written only when the entry is missing or
            // points elsewhere.
            try { if (!IsRegistered()) Register(); } catch { }
        }
    }
}
