using System;
using System.IO;
using System.Threading.Tasks;
using EvmeRen.Models;
using Microsoft.Win32;

namespace EvmeRen.Services.Platform.Launching;

/// <summary>
/// GOG games go through GOG Galaxy: the client runs a game by its product id and opens its page
/// for an install. GOG games need no client, so without it the game's own executable runs.
/// </summary>
public class GogLauncher : IPlatformLauncher
{
    public string LauncherName => "GOG Galaxy";
    public string LauncherDownloadUrl => "https://www.gog.com/galaxy";

    public bool IsLauncherInstalled() => GetGalaxyClientPath() != null;

    public Task<bool> TryInstallAsync(GameData game)
    {
        if (game == null || string.IsNullOrWhiteSpace(game.AppId)) return Task.FromResult(false);
        if (!IsLauncherInstalled()) return Task.FromResult(false);
        // Galaxy opens the game's page; the install itself is started there.
        return Task.FromResult(LauncherProcess.TryStart($"goggalaxy://openGameView/{game.AppId.Trim()}"));
    }

    public Task<bool> TryLaunchAsync(GameData game)
    {
        if (game == null) return Task.FromResult(false);

        var client = GetGalaxyClientPath();
        if (client != null && !string.IsNullOrWhiteSpace(game.AppId))
        {
            var args = $"/command=runGame /gameId={game.AppId.Trim()}";
            if (!string.IsNullOrWhiteSpace(game.Path)) args += $" /path=\"{game.Path}\"";
            if (LauncherProcess.TryStart(client, args)) return Task.FromResult(true);
        }

        if (!string.IsNullOrWhiteSpace(game.ExecutablePath))
            return Task.FromResult(LauncherProcess.TryStartExecutable(game.ExecutablePath));

        return Task.FromResult(false);
    }

    public string BuildStoreFallbackUrl(GameData game)
        => "https://www.gog.com/en/games?query=" + Uri.EscapeDataString(game?.Name ?? string.Empty);

    /// <summary>GalaxyClient.exe in the folder Galaxy registers; null when it is not installed.</summary>
    public static string? GetGalaxyClientPath()
    {
        try
        {
            foreach (var path in new[] { @"SOFTWARE\WOW6432Node\GOG.com\GalaxyClient\paths", @"SOFTWARE\GOG.com\GalaxyClient\paths" })
            {
                using var key = Registry.LocalMachine.OpenSubKey(path);
                if (key?.GetValue("client") is not string dir) continue;
                var exe = Path.Combine(dir, "GalaxyClient.exe");
                if (File.Exists(exe)) return exe;
            }
        }
        catch { }
        return null;
    }
}
