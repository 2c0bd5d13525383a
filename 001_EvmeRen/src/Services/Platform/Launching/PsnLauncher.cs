using System;
using System.IO;
using System.Threading.Tasks;
using EvmeRen.Models;

namespace EvmeRen.Services.Platform.Launching;

/// <summary>
/// PSN games run on the console: a launch opens PS Remote Play to connect to it, and an install
/// opens the game's PlayStation Store page in the browser. The store page needs no client, so
/// IsLauncherInstalled always reports true.
/// </summary>
public class PsnLauncher : IPlatformLauncher
{
    public string LauncherName => "PS Remote Play";
    public string LauncherDownloadUrl => "https://remoteplay.dl.playstation.net/remoteplay/";

    public bool IsLauncherInstalled() => true;

    public Task<bool> TryInstallAsync(GameData game)
        => Task.FromResult(LauncherProcess.TryStart(BuildStoreFallbackUrl(game)));

    public Task<bool> TryLaunchAsync(GameData game)
    {
        var exe = GetRemotePlayPath();
        return Task.FromResult(exe != null && LauncherProcess.TryStartExecutable(exe));
    }

    public string BuildStoreFallbackUrl(GameData game)
        => string.IsNullOrWhiteSpace(game?.Name)
            ? "https://store.playstation.com/en-us/"
            : "https://store.playstation.com/en-us/search/" + Uri.EscapeDataString(game.Name);

    /// <summary>RemotePlay.exe in its default install folder; null when it is not there.</summary>
    public static string? GetRemotePlayPath()
    {
        foreach (var root in new[] { Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.ProgramFiles })
        {
            var dir = Environment.GetFolderPath(root);
            if (string.IsNullOrEmpty(dir)) continue;
            var exe = Path.Combine(dir, "Sony", "PS Remote Play", "RemotePlay.exe");
            if (File.Exists(exe)) return exe;
        }
        return null;
    }
}
