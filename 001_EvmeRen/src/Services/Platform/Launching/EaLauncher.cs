/*
 * Starts games through the desktop client's deep links, with an executable fallback, and detects
 * the client from registry entries. Detection first looks for a registered install path that
 * points at an existing file, checking the current client and then the legacy one. Failing that,
 * it accepts any of three protocol registrations. Launch tries two URI forms with the AppId used
 * as an offer id, then falls back to ExecutablePath; install only opens the client's library view.
 * The start helpers, the file check and detection all catch exceptions and return false.
 */
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using EvmeRen.Models;
using Microsoft.Win32;

namespace EvmeRen.Services.Platform.Launching;

public class EaLauncher : IPlatformLauncher
{
    public string LauncherName => "EA app";
    public string LauncherDownloadUrl => "https://www.ea.com/ea-app";

    public bool IsLauncherInstalled() => IsEaAppInstalled();

    public Task<bool> TryInstallAsync(GameData game)
    {
        if (game == null) return Task.FromResult(false);
        // Beyond the null check the game is not read; the same library URI opens for every title.
        if (!IsEaAppInstalled()) return Task.FromResult(false);
        // Opens the EA app at the library screen so the user can start the install there.
        return Task.FromResult(TryStartUri("origin2://library/open/"));
    }

    public Task<bool> TryLaunchAsync(GameData game)
    {
        if (game == null) return Task.FromResult(false);

        // The URI route is skipped when AppId is blank or no client is detected, and if both URI
        // starts throw, control falls through to the executable.
        if (!string.IsNullOrWhiteSpace(game.AppId) && IsEaAppInstalled())
        {
            if (TryStartEaUri(game.AppId)) return Task.FromResult(true);
        }

        if (!string.IsNullOrWhiteSpace(game.ExecutablePath))
            return Task.FromResult(TryStartExecutable(game.ExecutablePath));

        return Task.FromResult(false);
    }

    /// <summary>
    /// Every game gets the same library page; the game argument is not read.
    /// </summary>
    public string BuildStoreFallbackUrl(GameData game) => "https://www.ea.com/games/library";

    public static bool IsEaAppInstalled()
    {
        try
        {
            // The EA app registers under WOW6432Node on 64-bit Windows.
            string[] modernPaths = new[]
            {
                @"SOFTWARE\WOW6432Node\Electronic Arts\EA Desktop",
                @"SOFTWARE\Electronic Arts\EA Desktop"
            };
            // A key alone does not count here: one of its path values must name a file that
            // exists, so a key whose paths point nowhere is passed over.
            foreach (var path in modernPaths)
            {
                using var key = Registry.LocalMachine.OpenSubKey(path);
                if (key == null) continue;
                // The as-cast yields null for a missing or non-string value, and SafeFileExists
                // turns that into false.
                if (SafeFileExists(key.GetValue("DesktopAppPath") as string)) return true;
                if (SafeFileExists(key.GetValue("ClientPath") as string)) return true;
                if (SafeFileExists(key.GetValue("LauncherAppPath") as string)) return true;
            }

            // Legacy Origin client.
            string[] legacyPaths = new[]
            {
                @"SOFTWARE\WOW6432Node\Origin",
                @"SOFTWARE\Origin"
            };
            // The legacy keys are consulted only after neither current-client key produced an
            // existing file.
            foreach (var path in legacyPaths)
            {
                using var key = Registry.LocalMachine.OpenSubKey(path);
                if (key == null) continue;
                if (SafeFileExists(key.GetValue("ClientPath") as string)) return true;
                if (SafeFileExists(key.GetValue("OriginPath") as string)) return true;
            }

            // Protocol registrations are accepted without any file check, as the last resort after
            // every path-based check.
            using var keyOrigin = Registry.ClassesRoot.OpenSubKey("origin2");
            if (keyOrigin != null) return true;

            using var keyLink = Registry.ClassesRoot.OpenSubKey("link2ea");
            if (keyLink != null) return true;

            using var keyOriginLegacy = Registry.ClassesRoot.OpenSubKey("origin");
            if (keyOriginLegacy != null) return true;
        }
        catch { }

        return false;
    }

    private static bool TryStartEaUri(string offerId)
    {
        // A blank offer id fails before any URI is built.
        if (string.IsNullOrWhiteSpace(offerId)) return false;

        // Tries the origin2 deep link first, then the link2ea scheme.
        if (TryStartUri($"origin2://game/launch?offerIds={offerId}")) return true;
        // Reached only when the shell start of the first URI throws, for example when no handler
        // is registered for that scheme.
        return TryStartUri($"link2ea://launchgame/{offerId}?platform=pc");
    }

    private static bool TryStartUri(string uri)
    {
        try
        {
            // True means only that the shell accepted the start request without throwing.
            Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });
            return true;
        }
        catch { return false; }
    }

    private static bool TryStartExecutable(string exePath)
    {
        try
        {
            // A missing file returns false before starting; the working directory becomes the
            // executable's folder.
            if (string.IsNullOrWhiteSpace(exePath) || !File.Exists(exePath)) return false;
            var psi = new ProcessStartInfo(exePath)
            {
                UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(exePath) ?? string.Empty
            };
            Process.Start(psi);
            return true;
        }
        catch { return false; }
    }

    private static bool SafeFileExists(string path)
    {
        // Null, blank or nonexistent paths give false, and so does any exception raised while
        // checking.
        try { return !string.IsNullOrWhiteSpace(path) && File.Exists(path); }
        catch { return false; }
    }
}
