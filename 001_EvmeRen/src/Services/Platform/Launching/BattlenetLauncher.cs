/*
 * Starts games through a launcher's custom URI scheme, falls back to a game's own executable, and
 * decides whether the launcher is installed by probing the Windows registry. Install and launch
 * both build the same URI from the game's AppId and hand it to the shell. Launch alone also tries
 * ExecutablePath when there is no AppId, the launcher looks absent, or the shell start throws. The
 * start helpers catch every exception and report false instead.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using EvmeRen.Models;
using Microsoft.Win32;

namespace EvmeRen.Services.Platform.Launching;

public class BattlenetLauncher : IPlatformLauncher
{
    public string LauncherName => "Battle.net";
    public string LauncherDownloadUrl => "https://battle.net/download";

    public bool IsLauncherInstalled() => IsBattlenetInstalled();

    /// <summary>
    /// Requires a non-null game, a detected launcher and an AppId, and then opens exactly the URI
    /// that launch uses.
    /// </summary>
    public Task<bool> TryInstallAsync(GameData game)
    {
        if (game == null) return Task.FromResult(false);
        if (!IsBattlenetInstalled()) return Task.FromResult(false);
        if (string.IsNullOrWhiteSpace(game.AppId)) return Task.FromResult(false);

        var uri = $"battlenet://{game.AppId}";
        return Task.FromResult(TryStartUri(uri));
    }

    public Task<bool> TryLaunchAsync(GameData game)
    {
        if (game == null) return Task.FromResult(false);

        // Skipped when AppId is blank or no launcher is detected; if the shell start throws,
        // control falls through to the executable check below.
        if (!string.IsNullOrWhiteSpace(game.AppId) && IsBattlenetInstalled())
        {
            var uri = $"battlenet://{game.AppId}";
            if (TryStartUri(uri)) return Task.FromResult(true);
        }

        // Direct .exe fallback for games without AppId or when the URI launch fails.
        if (!string.IsNullOrWhiteSpace(game.ExecutablePath))
            return Task.FromResult(TryStartExecutable(game.ExecutablePath));

        return Task.FromResult(false);
    }

    public string BuildStoreFallbackUrl(GameData game)
    {
        // A null game or null name gives an empty search; escaping turns, for example, a space
        // into %20.
        var query = Uri.EscapeDataString(game?.Name ?? string.Empty);
        return $"https://us.shop.battle.net/en-us/search?q={query}";
    }

    /// <summary>
    /// Tries the 32-bit registry view key, then the native key, then a bare protocol registration;
    /// any registry exception counts as not installed.
    /// </summary>
    public static bool IsBattlenetInstalled()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Blizzard Entertainment\Battle.net");
            if (key != null) return true;

            using var key2 = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Blizzard Entertainment\Battle.net");
            if (key2 != null) return true;

            // Some installs only register the protocol.
            using var key3 = Registry.ClassesRoot.OpenSubKey("battlenet");
            if (key3 != null) return true;
        }
        catch { }

        return false;
    }

    private static bool TryStartUri(string uri)
    {
        try
        {
            // Shell execution lets Windows resolve the scheme; true only means the start call did
            // not throw, not that a game actually ran.
            Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static bool TryStartExecutable(string exePath)
    {
        try
        {
            // A blank or missing path returns false before any start attempt.
            if (string.IsNullOrWhiteSpace(exePath) || !File.Exists(exePath)) return false;
            // The working directory is the executable's own folder, or empty when the path has no
            // directory part.
            var psi = new ProcessStartInfo(exePath)
            {
                UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(exePath) ?? string.Empty
            };
            Process.Start(psi);
            return true;
        }
        catch
        {
            return false;
        }
    }
}
