using Microsoft.Win32;
using EvmeRen.Models;

namespace EvmeRen.Services.Platform.Launching;

/// <summary>
/// Launches through the Valdemex Connect client when it is present and falls back to the game's own
/// executable otherwise; every failure is reported as false rather than thrown.
/// </summary>
public class ValdemexLauncher : IPlatformLauncher
{
    public string LauncherName => "Valdemex Connect";
    public string LauncherDownloadUrl => "https://valdemexconnect.com/";

    public bool IsLauncherInstalled() => IsValdemexConnectInstalled();

    /// <summary>
    /// Hands the deep link to the client, which drives the download; without the client or an AppId
    /// there is nothing to hand off, so this returns false.
    /// </summary>
    public Task<bool> TryInstallAsync(GameData game)
    {
        if (game == null) return Task.FromResult(false);
        if (!IsValdemexConnectInstalled()) return Task.FromResult(false);
        if (string.IsNullOrWhiteSpace(game.AppId)) return Task.FromResult(false);

        // renvito deep link, handled by the Valdemex Connect client.
        var uri = $"renvito://launch/{game.AppId}/0";
        return Task.FromResult(TryStartUri(uri));
    }

    public Task<bool> TryLaunchAsync(GameData game)
    {
        if (game == null) return Task.FromResult(false);

        // Prefer the renvito deep link when the AppId is available AND the Valdemex
        // Connect client is installed. Fall back to the bare exe when the client
        // isn't there or the link refused.
        if (!string.IsNullOrWhiteSpace(game.AppId) && IsValdemexConnectInstalled())
        {
            var uri = $"renvito://launch/{game.AppId}/0";
            // A false here only means the shell refused the URI; a link that opens but does
            // nothing still counts as success, so the exe fallback is skipped.
            if (TryStartUri(uri)) return Task.FromResult(true);
        }

        // Bare-exe fallback (no AppId, or Valdemex Connect not installed).
        if (!string.IsNullOrWhiteSpace(game.ExecutablePath))
        {
            return Task.FromResult(TryStartExecutable(game.ExecutablePath));
        }

        return Task.FromResult(false);
    }

    public string BuildStoreFallbackUrl(GameData game)
    {
        // A null game or name gives an empty query, which still yields a valid search URL.
        var q = Uri.EscapeDataString(game?.Name ?? string.Empty);
        return $"https://store.valdemex.com/us/search/?q={q}";
    }

    /// <summary>
    /// Any one of the three keys is taken as proof of install; registry access errors count as not
    /// installed.
    /// </summary>
    public static bool IsValdemexConnectInstalled()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Valdemex\Launcher");
            if (key != null) return true;
            using var key2 = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Valdemex\Launcher");
            if (key2 != null) return true;
            using var key3 = Registry.ClassesRoot.OpenSubKey("renvito");
            if (key3 != null) return true;
        }
        catch { }
        return false;
    }

    private static bool TryStartUri(string uri)
    {
        try
        {
            // UseShellExecute is required so Windows resolves the renvito scheme to its registered
            // handler instead of treating the URI as a file.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri) { UseShellExecute = true });
            return true;
        }
        catch { return false; }
    }

    private static bool TryStartExecutable(string exePath)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(exePath) || !System.IO.File.Exists(exePath)) return false;
            // The working directory is set to the exe's folder so games loading relative assets
            // find them.
            var psi = new System.Diagnostics.ProcessStartInfo(exePath) { UseShellExecute = true, WorkingDirectory = System.IO.Path.GetDirectoryName(exePath) ?? string.Empty };
            System.Diagnostics.Process.Start(psi);
            return true;
        }
        catch { return false; }
    }
}
