using System.IO;

namespace EvmeRen.Services.Core;

/// <summary>
/// The Visual C++ runtime check of installs that did not come through the installer: when the
/// runtime is missing and the install carries the bundled redistributable
/// (Assets\Redist\vc_redist.x64.exe), it runs it quietly once.
/// </summary>
public static class RedistributableInstaller
{
    public static void EnsureInstalled()
    {
        try
        {
            if (!OperatingSystem.IsWindows()) return;
            string system = Environment.GetFolderPath(Environment.SpecialFolder.System);
            if (File.Exists(Path.Combine(system, "vcruntime140.dll"))) return;
            string redist = Path.Combine(AppContext.BaseDirectory, "Assets", "Redist", "vc_redist.x64.exe");
            if (!File.Exists(redist)) return;
            using var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(redist, "/install /quiet /norestart") { UseShellExecute = true });
            p?.WaitForExit(120_000);
        }
        catch (Exception ex)
        {
            EvmeRen.Helpers.Log.Warning($"[Redist] install failed: {ex.Message}");
        }
    }
}
