/*
 * Starts the game behind a speedrun target after clearing any copy that is already running.
 * LaunchAsync branches on the target's Source: a PC GameData is started either through its
 * storefront path or through GameService, and a RetroGame goes through the platform's emulator
 * from the ROM library and the retro launch service in overlay mode. Failures return false, and
 * many of them also raise LaunchFailed with a resource key or the launcher's own error text.
 */
using EvmeRen.Helpers.Localization;
using EvmeRen.Models;
using EvmeRen.Models.Retro;
using EvmeRen.Models.Speedrun;
using EvmeRen.Services.Data;
using EvmeRen.Services.Retro;

namespace EvmeRen.Services.Speedrun;

public sealed class SpeedrunLaunchService
{
    private readonly IRomLibraryService _romLibrary;
    private readonly IRetroLaunchService _retroLaunch;

    /// <summary>
    /// Carries either a resource key such as Speedrun_LaunchFailedGeneric or raw error text from
    /// the underlying launcher.
    /// </summary>
    public event Action<string>? LaunchFailed;

    public SpeedrunLaunchService(IRomLibraryService romLibrary, IRetroLaunchService retroLaunch)
    {
        _romLibrary = romLibrary ?? throw new ArgumentNullException(nameof(romLibrary));
        _retroLaunch = retroLaunch ?? throw new ArgumentNullException(nameof(retroLaunch));
    }

    public async Task<bool> LaunchAsync(SpeedrunTarget target)
    {
        // A null target, a null Source or an unknown Source type returns false without raising
        // LaunchFailed.
        if (target?.Source == null) return false;
        switch (target.Source)
        {
            case GameData game:
                // The PC branch needs the WPF dispatcher; with no running Application it returns
                // false without raising LaunchFailed, even for storefront games.
                var dispatcher = System.Windows.Application.Current?.Dispatcher;
                if (dispatcher == null) return false;
                try
                {
                    // Collects the primary path and every other non-blank executable path, so that
                    // any running instance is killed before the new launch; kill errors are
                    // ignored.
                    var pcNames = new List<string>();
                    if (!string.IsNullOrWhiteSpace(game.PrimaryExecutablePath)) pcNames.Add(game.PrimaryExecutablePath);
                    if (game.ExecutablePaths != null)
                        foreach (var p in game.ExecutablePaths) if (!string.IsNullOrWhiteSpace(p)) pcNames.Add(p);
                    if (pcNames.Count > 0)
                        GameProcessKiller.KillGame(0, pcNames);
                }
                catch { }

                // Storefront platforms skip GameService, and their failures report only the
                // generic key.
                if (IsStorefrontLaunchGame(game))
                {
                    bool storefrontOk = await LaunchStorefrontGameAsync(game).ConfigureAwait(false);
                    if (!storefrontOk)
                        LaunchFailed?.Invoke("Speedrun_LaunchFailedGeneric");
                    return storefrontOk;
                }

                string? launchError = null;
                // Only the error callback is used; every other callback is a no-op and the final
                // predicate always returns false. A non-empty error message means failure even
                // though the call completed.
                await GameService.LaunchGameAsync(
                    game, dispatcher,
                    msg => { launchError = msg; },
                    _ => { }, () => { }, _ => { }, _ => { }, _ => { }, _ => { }, _ => { }, () => { }, () => false).ConfigureAwait(false);
                if (!string.IsNullOrEmpty(launchError)) { LaunchFailed?.Invoke(launchError!); return false; }
                return true;
            case RetroGame rom:
                // A platform with no configured emulator is reported with its own key.
                var emulator = _romLibrary.GetEmulatorForPlatform(rom.PlatformId);
                if (emulator == null) { LaunchFailed?.Invoke("Speedrun_LaunchNoEmulator"); return false; }
                // Clear any existing instance of this emulator before starting;
                // a second concurrent emulator instance is never what's wanted.
                await KillExistingRetroBeforeLaunchAsync(rom.Id, emulator.ExecutablePath).ConfigureAwait(false);
                var ok = await _retroLaunch.LaunchAsync(rom, emulator, forceOverlayMode: true).ConfigureAwait(false);
                if (!ok)
                {
                    // Uses the retro service's last error when there is one, and the generic key
                    // otherwise.
                    var reason = _retroLaunch.LastLaunchError ?? string.Empty;
                    LaunchFailed?.Invoke(string.IsNullOrEmpty(reason) ? "Speedrun_LaunchFailedGeneric" : reason);
                }
                return ok;
            default:
                return false;
        }
    }

    /// <summary>
    /// Matches exact, case-sensitive Platform strings, plus the IsXboxGame flag.
    /// </summary>
    private static bool IsStorefrontLaunchGame(GameData game)
        => game.Platform == "Epic" || game.Platform == "GOG" || game.IsXboxGame
           || game.Platform == "Xbox" || game.Platform == "Valdemex" || game.Platform == "Battlenet"
           || game.Platform == "Riot" || game.Platform == "EA" || game.Platform == "PSN";

    /// Prefer the game's already-resolved owned executable. Fall back to the
    /// platform launcher when no owned exe is found or it fails to start.
    private static async Task<bool> LaunchStorefrontGameAsync(GameData game)
    {
        // Starts the executable directly through the shell, with its own folder as the working
        // directory, and RunAsAdmin adds the runas verb. A null Process or any exception falls
        // through to the platform launcher.
        if (!string.IsNullOrWhiteSpace(game.ExecutablePath) &&
            System.IO.File.Exists(game.ExecutablePath))
        {
            try
            {
                var psi = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = game.ExecutablePath,
                    UseShellExecute = true,
                    WorkingDirectory = System.IO.Path.GetDirectoryName(game.ExecutablePath) ?? string.Empty,
                };
                if (game.RunAsAdmin) psi.Verb = "runas";
                if (System.Diagnostics.Process.Start(psi) != null) return true;
            }
            catch { }
        }

        // A game with no platform launcher, or a launcher that throws, yields false.
        var launcher = Services.Platform.Launching.PlatformLauncherFactory.Get(game);
        if (launcher == null) return false;
        try { return await launcher.TryLaunchAsync(game).ConfigureAwait(false); }
        catch { return false; }
    }

    /// Retro equivalent of GameProcessKiller: ask the active session to stop and
    /// kill by emulator exe, so only one emulator instance of this title is alive.
    private async Task KillExistingRetroBeforeLaunchAsync(string gameId, string? emulatorExePath)
    {
        try
        {
            _retroLaunch.RequestStop(gameId);
            if (!string.IsNullOrWhiteSpace(emulatorExePath))
                GameProcessKiller.KillGame(0, new[] { emulatorExePath });
            // Polls up to 30 times at 100 ms, about 3 seconds in all, for the session to report
            // stopped; the launch goes ahead afterwards either way.
            for (int i = 0; i < 30 && _retroLaunch.IsRunning(gameId); i++) await Task.Delay(100).ConfigureAwait(false);
        }
        catch { }
    }
}
