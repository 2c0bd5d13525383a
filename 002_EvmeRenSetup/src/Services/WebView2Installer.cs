using System.Diagnostics;
using System.IO;
using System.Reflection;
using Microsoft.Win32;

namespace EvmeRenSetup.Services;

/// <summary>
/// Ensures the Microsoft WebView2 Runtime is present. The installer carries the
/// Evergreen bootstrapper (MicrosoftEdgeWebview2Setup.exe) as an embedded resource,
/// extracts it to the temp folder and runs it silently (/silent /install). The step is
/// skipped when the runtime's documented client key already reports a version.
/// </summary>
public static class WebView2Installer
{
    public const string BootstrapperResource = "EvmeRenSetup.MicrosoftEdgeWebview2Setup.exe";

    /// <summary>Microsoft's documented WebView2 Runtime client id.</summary>
    private const string RuntimeClientId = "{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";

    public static bool IsRuntimeInstalled()
    {
        return HasVersion(Registry.LocalMachine, @"SOFTWARE\WOW6432Node\Microsoft\EdgeUpdate\Clients\" + RuntimeClientId)
            || HasVersion(Registry.LocalMachine, @"SOFTWARE\Microsoft\EdgeUpdate\Clients\" + RuntimeClientId)
            || HasVersion(Registry.CurrentUser,  @"SOFTWARE\Microsoft\EdgeUpdate\Clients\" + RuntimeClientId);
    }

    private static bool HasVersion(RegistryKey root, string subkey)
    {
        try
        {
            using RegistryKey? k = root.OpenSubKey(subkey);
            string? pv = k?.GetValue("pv") as string;
            return !string.IsNullOrWhiteSpace(pv) && pv != "0.0.0.0";
        }
        catch { return false; }
    }

    /// <returns>True when the runtime is present afterwards (already there, or just installed).</returns>
    public static bool EnsureInstalled()
    {
        try
        {
            if (IsRuntimeInstalled()) return true;

            string? bootstrapper = ExtractBootstrapper();
            if (bootstrapper == null) return false;

            try
            {
                ProcessStartInfo psi = new()
                {
                    FileName = bootstrapper,
                    Arguments = "/silent /install",
                    UseShellExecute = false,
                    CreateNoWindow = true,
                };
                using Process? p = Process.Start(psi);
                if (p != null && !p.WaitForExit(5 * 60 * 1000))
                {
                    try { p.Kill(entireProcessTree: true); } catch { }
                }
            }
            finally
            {
                try { File.Delete(bootstrapper); } catch { }
            }

            return IsRuntimeInstalled();
        }
        catch { return false; }
    }

    private static string? ExtractBootstrapper()
    {
        try
        {
            using Stream? src = Assembly.GetExecutingAssembly().GetManifestResourceStream(BootstrapperResource);
            if (src == null) return null;

            string path = Path.Combine(Path.GetTempPath(),
                "EvmeRen_WebView2Setup_" + Guid.NewGuid().ToString("N") + ".exe");
            using FileStream dst = new(path, FileMode.Create, FileAccess.Write, FileShare.None);
            src.CopyTo(dst);
            return path;
        }
        catch { return null; }
    }
}
