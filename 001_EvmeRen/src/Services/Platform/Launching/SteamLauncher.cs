using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using EvmeRen.Models;
using Microsoft.Win32;

namespace EvmeRen.Services.Platform.Launching;

/// <summary>Steam games go through the steam:// protocol: run, install and the store page.</summary>
public class SteamLauncher : IPlatformLauncher
{
    public string LauncherName => "Steam";
    public string LauncherDownloadUrl => "https://store.steampowered.com/about/";

    /// <summary>True when the Steam client is installed (its registry entry points at an existing steam.exe, or the protocol is registered).</summary>
    public static bool IsSteamInstalled()
    {
        if (!OperatingSystem.IsWindows()) return false;
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam");
            if (key?.GetValue("SteamExe") is string exe && File.Exists(exe.Replace('/', '\\'))) return true;
            using var proto = Registry.ClassesRoot.OpenSubKey("steam");
            return proto != null;
        }
        catch { return false; }
    }

    public bool IsLauncherInstalled() => IsSteamInstalled();

    public Task<bool> TryInstallAsync(GameData game)
    {
        if (game == null || string.IsNullOrWhiteSpace(game.AppId)) return Task.FromResult(false);
        return Task.FromResult(TryStartUri("steam://install/" + game.AppId.Trim()));
    }

    public Task<bool> TryLaunchAsync(GameData game)
    {
        if (game == null || string.IsNullOrWhiteSpace(game.AppId)) return Task.FromResult(false);
        return Task.FromResult(TryStartUri("steam://rungameid/" + game.AppId.Trim()));
    }

    public string? BuildStoreFallbackUrl(GameData game)
        => game == null || string.IsNullOrWhiteSpace(game.AppId)
            ? "https://store.steampowered.com/search/?term=" + Uri.EscapeDataString(game?.Name ?? string.Empty)
            : "https://store.steampowered.com/app/" + game.AppId.Trim();

    private static bool TryStartUri(string uri)
    {
        try
        {
            Process.Start(new ProcessStartInfo { FileName = uri, UseShellExecute = true });
            return true;
        }
        catch { return false; }
    }
}

/// <summary>The launcher for a game's store; null for games that start from their own executable.</summary>
public static class PlatformLauncherFactory
{
    public static IPlatformLauncher? Get(GameData game)
    {
        if (game == null) return null;
        string platform = (game.Platform ?? string.Empty).Trim();
        if (game.IsSteamGame || platform.Equals("Steam", StringComparison.OrdinalIgnoreCase)) return new SteamLauncher();
        if (game.IsXboxGame || platform.Equals("Xbox", StringComparison.OrdinalIgnoreCase)) return new XboxLauncher();
        return platform.ToLowerInvariant() switch
        {
            "epic" => new EpicLauncher(),
            "ea" => new EaLauncher(),
            "battlenet" => new BattlenetLauncher(),
            "valdemex" => new ValdemexLauncher(),
            "gog" => new GogLauncher(),
            "riot" => new RiotLauncher(),
            "itch" => new ItchLauncher(),
            "psn" => new PsnLauncher(),
            _ => null,
        };
    }
}
