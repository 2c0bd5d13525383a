/*
 * Drives the launcher purely through its custom URI scheme. Install and launch each build an apps
 * URI from the game's AppId, with an action query, and installation is detected only from the
 * scheme's registration under the classes root. There is no executable fallback, so a blank AppId
 * always yields false.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using EvmeRen.Models;
using Microsoft.Win32;

namespace EvmeRen.Services.Platform.Launching;

public class EpicLauncher : IPlatformLauncher
{
    public string LauncherName => "Epic Games Launcher";
    public string LauncherDownloadUrl => "https://store.epicgames.com/en-US/download";

    public bool IsLauncherInstalled()
    {
        try
        {
            // Only the protocol registration is checked; any registry exception counts as not
            // installed.
            using var key = Registry.ClassesRoot.OpenSubKey("com.epicgames.launcher");
            if (key != null) return true;
        }
        catch { }
        return false;
    }

    public Task<bool> TryInstallAsync(GameData game)
    {
        if (string.IsNullOrWhiteSpace(game.AppId)) return Task.FromResult(false);
        var uri = $"com.epicgames.launcher://apps/{game.AppId}?action=install";
        return Task.FromResult(TryStartUri(uri));
    }

    public Task<bool> TryLaunchAsync(GameData game)
    {
        if (string.IsNullOrWhiteSpace(game.AppId)) return Task.FromResult(false);
        // Unlike install, the launch URI also passes silent=true.
        var uri = $"com.epicgames.launcher://apps/{game.AppId}?action=launch&silent=true";
        return Task.FromResult(TryStartUri(uri));
    }

    public string BuildStoreFallbackUrl(GameData game)
    {
        // The name is escaped for the query string, and a null name becomes an empty search.
        var query = Uri.EscapeDataString(game.Name ?? string.Empty);
        return $"https://store.epicgames.com/browse?q={query}";
    }

    private static bool TryStartUri(string uri)
    {
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = uri,
                UseShellExecute = true
            });
            return true;
        }
        catch { return false; }
    }
}
