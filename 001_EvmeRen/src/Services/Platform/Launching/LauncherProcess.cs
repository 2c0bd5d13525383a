using System.Diagnostics;
using System.IO;

namespace EvmeRen.Services.Platform.Launching;

/// <summary>
/// Starts what the GOG, Riot, itch and PSN launchers hand over: a client, URI or page through the
/// shell, or a game's own executable from its folder. Each reports false instead of throwing.
/// </summary>
internal static class LauncherProcess
{
    public static bool TryStart(string fileName, string arguments = "")
    {
        try
        {
            Process.Start(new ProcessStartInfo(fileName, arguments) { UseShellExecute = true });
            return true;
        }
        catch { return false; }
    }

    public static bool TryStartExecutable(string exePath)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(exePath) || !File.Exists(exePath)) return false;
            Process.Start(new ProcessStartInfo(exePath)
            {
                UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(exePath) ?? string.Empty
            });
            return true;
        }
        catch { return false; }
    }
}
