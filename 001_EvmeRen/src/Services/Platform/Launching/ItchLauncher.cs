using System;
using System.IO;
using System.Threading.Tasks;
using EvmeRen.Models;
using Microsoft.Win32;

namespace EvmeRen.Services.Platform.Launching;

/// <summary>
/// The itch app opens a game's page for its install; it has no link that starts a game, so a
/// launch runs the game's own executable.
/// </summary>
public class ItchLauncher : IPlatformLauncher
{
    public string LauncherName => "itch";
    public string LauncherDownloadUrl => "https://itch.io/app";

    public bool IsLauncherInstalled() => IsItchAppInstalled();

    public Task<bool> TryInstallAsync(GameData game)
    {
        if (game == null || string.IsNullOrWhiteSpace(game.AppId)) return Task.FromResult(false);
        if (!IsItchAppInstalled()) return Task.FromResult(false);
        return Task.FromResult(LauncherProcess.TryStart($"itch://games/{game.AppId.Trim()}"));
    }

    public Task<bool> TryLaunchAsync(GameData game)
    {
        if (game == null || string.IsNullOrWhiteSpace(game.ExecutablePath)) return Task.FromResult(false);
        return Task.FromResult(LauncherProcess.TryStartExecutable(game.ExecutablePath));
    }

    /// <summary>The game's own itch.io page when it is known, else a search for its name.</summary>
    public string BuildStoreFallbackUrl(GameData game)
        => !string.IsNullOrWhiteSpace(game?.ItchGamePageUrl)
            ? game.ItchGamePageUrl
            : "https://itch.io/search?q=" + Uri.EscapeDataString(game?.Name ?? string.Empty);

    /// <summary>The app installs per user under LocalAppData and registers the itch protocol.</summary>
    public static bool IsItchAppInstalled()
    {
        try
        {
            if (File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "itch", "itch.exe"))) return true;
            using var key = Registry.ClassesRoot.OpenSubKey("itch");
            if (key != null) return true;
        }
        catch { }
        return false;
    }
}
