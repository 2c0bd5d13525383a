/*
 * Launches Microsoft Store packaged games through explorer by package family name and opens Store
 * pages or searches for installs. IsLauncherInstalled always returns true, and start failures come
 * back as false instead of exceptions.
 */
using EvmeRen.Models;

namespace EvmeRen.Services.Platform.Launching;

public class XboxLauncher : IPlatformLauncher
{
    public string LauncherName => "Microsoft Store";
    public string LauncherDownloadUrl => "https://www.xbox.com/en-US/apps/xbox-app-for-pc";

    public bool IsLauncherInstalled() => true;

    public Task<bool> TryInstallAsync(GameData game)
    {
        // With a package family name the Store opens that product page directly. Without one it
        // falls back to a name search, with the name escaped so it fits in the query.
        var uri = !string.IsNullOrWhiteSpace(game.PackageFamilyName)
            ? $"ms-windows-store://pdp/?PFN={game.PackageFamilyName}"
            : $"ms-windows-store://search/?query={Uri.EscapeDataString(game.Name ?? string.Empty)}";
        return Task.FromResult(TryStartUri(uri));
    }

    public Task<bool> TryLaunchAsync(GameData game)
    {
        // Without a package family name there is no AppsFolder target to open.
        if (string.IsNullOrWhiteSpace(game.PackageFamilyName)) return Task.FromResult(false);

        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = $"shell:AppsFolder\\{game.PackageFamilyName}!App",
                UseShellExecute = true
            });
            // True only means explorer was started, not that the game itself came up.
            return Task.FromResult(true);
        }
        catch { return Task.FromResult(false); }
    }

    public string BuildStoreFallbackUrl(GameData game)
    {
        var q = Uri.EscapeDataString(game.Name ?? string.Empty);
        return $"https://www.xbox.com/Search?q={q}";
    }

    /// <summary>
    /// UseShellExecute lets Windows pass the ms-windows-store URI to its registered handler.
    /// </summary>
    private static bool TryStartUri(string uri)
    {
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = uri, UseShellExecute = true }); return true; }
        catch { return false; }
    }
}
