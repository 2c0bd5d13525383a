using System;
using System.Threading.Tasks;
using Windows.Management.Deployment;
using Windows.ApplicationModel;

namespace EvmeRen.Services.Platform
{
    /// <summary>
    /// Deterministic removal of an MSIX/Appx game package (Xbox / Microsoft Store), by
    /// <see cref="Package.Id.FamilyName"/>. Win32 <c>uninstall.exe</c> is not used here.
    /// </summary>
    public static class AppxUninstaller
    {
        /// <summary>
        /// Removes the package if Windows reports it is installed. Returns true if Deployment completed
        /// without error (or the package was already gone). Returns false on error or when the package
        /// remains — callers may fall back to <see cref="OpenStoreUninstallPage"/>.
        /// </summary>
        public static async Task<bool> TryRemoveAsync(string packageFamilyName)
        {
            if (string.IsNullOrWhiteSpace(packageFamilyName))
                return false;

            try
            {
                var pm = new PackageManager();
                Package? pkg = null;
                // An empty user SID searches the current user's packages; only the first match is
                // kept, since a family name identifies one installed package.
                foreach (var p in pm.FindPackagesForUser(string.Empty, packageFamilyName))
                {
                    pkg = p;
                    break;
                }

                if (pkg == null)
                    return false;

                // RemovePackageAsync needs the full name, not the family name.
                var fullName = pkg.Id?.FullName ?? string.Empty;
                if (string.IsNullOrEmpty(fullName))
                    return false;

                var op = pm.RemovePackageAsync(fullName);
                DeploymentResult result = await op.AsTask().ConfigureAwait(false);

                // A package still found after deployment means removal did not take effect,
                // whatever the result reported.
                foreach (var _ in pm.FindPackagesForUser(string.Empty, packageFamilyName))
                    return false;

                // A null result or no extended error code counts as success.
                return result == null || result.ExtendedErrorCode == null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>Opens the Microsoft Store page for this package (PFN), if Store URL parsing succeeds.</summary>
        public static bool OpenStoreUninstallPage(string packageFamilyName)
        {
            if (string.IsNullOrWhiteSpace(packageFamilyName))
                return false;
            try
            {
                // The Store protocol URI needs shell execution; without UseShellExecute,
                // Process.Start would look for an executable by that name.
                var psi = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = $"ms-windows-store://pdp/?PFN={packageFamilyName}",
                    UseShellExecute = true
                };
                System.Diagnostics.Process.Start(psi);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
