namespace EvmeRen.Models.Platform
{
    /// <summary>
    /// Choice made in the uninstall prompt.
    /// </summary>
    public enum UninstallChoice { Cancel, DeleteFiles, JustUninstall }

    /// <summary>How a game is removed from the system.</summary>
    public enum UninstallMethodKind
    {
        /// <summary>The game's files are already gone; just drop it from the library.</summary>
        AlreadyNotInstalled,
        /// <summary>Run an uninstaller .exe left in the install folder.</summary>
        LocalUninstallerExe,
        /// <summary>Hand off to a store launcher URI.</summary>
        StoreLauncherUri,
        /// <summary>Install folder exists, but no uninstaller is available to drive it.</summary>
        LocalNoUninstaller,
        /// <summary>Registry Uninstall entry's own uninstall command string.</summary>
        RegistryUninstallString,
        /// <summary>MSIX/UWP package.</summary>
        AppxPackage,
        /// <summary>Deleting the install folder is the only remaining option.</summary>
        DeleteGameFolder,
    }
}
