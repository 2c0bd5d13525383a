/*
 * Carries what one uninstall route needs: its kind, plus an uninstaller path, launcher URI, game
 * folder, registry command or package family name, each defaulting to empty.
 */
namespace EvmeRen.Models.Platform
{
    public class UninstallMethod
    {
        public UninstallMethodKind Kind { get; set; }

        public string UninstallerExePath { get; set; } = string.Empty;
        // The full launcher URI for protocol-based uninstalls
        public string LauncherUri { get; set; } = string.Empty;
        public string GameFolderPath { get; set; } = string.Empty;
        public string RegistryUninstallCommand { get; set; } = string.Empty;
        public string PackageFamilyName { get; set; } = string.Empty;
    }
}
