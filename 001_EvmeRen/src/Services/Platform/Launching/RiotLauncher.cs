using System;
using System.Threading.Tasks;
using EvmeRen.Models;
using EvmeRen.Services.Platform.Riot;

namespace EvmeRen.Services.Platform.Launching;

/// <summary>
/// Riot games go through the Riot Client, which starts a product on a patchline and offers the
/// install of one that is missing; without the client the game's own executable runs.
/// </summary>
public class RiotLauncher : IPlatformLauncher
{
    public string LauncherName => "Riot Client";
    public string LauncherDownloadUrl => "https://www.riotgames.com/en/games";

    public bool IsLauncherInstalled() => RiotLocalLibraryReader.IsRiotClientInstalled();

    public Task<bool> TryInstallAsync(GameData game)
    {
        if (game == null) return Task.FromResult(false);
        return Task.FromResult(TryStartClient(game));
    }

    public Task<bool> TryLaunchAsync(GameData game)
    {
        if (game == null) return Task.FromResult(false);
        if (TryStartClient(game)) return Task.FromResult(true);

        if (!string.IsNullOrWhiteSpace(game.ExecutablePath))
            return Task.FromResult(LauncherProcess.TryStartExecutable(game.ExecutablePath));

        return Task.FromResult(false);
    }

    /// <summary>Riot sells no games, so its games page stands in for a store page.</summary>
    public string BuildStoreFallbackUrl(GameData game) => "https://www.riotgames.com/en/games";

    /// <summary>
    /// The product is the game's RiotProductId (else its AppId), on its patchline or "live".
    /// </summary>
    private static bool TryStartClient(GameData game)
    {
        string product = string.IsNullOrWhiteSpace(game.RiotProductId) ? game.AppId : game.RiotProductId;
        if (string.IsNullOrWhiteSpace(product) || !RiotLocalLibraryReader.IsRiotClientInstalled()) return false;
        string patchline = string.IsNullOrWhiteSpace(game.RiotPatchline) ? "live" : game.RiotPatchline;
        return LauncherProcess.TryStart(RiotLocalLibraryReader.GetRiotClientPath()!,
            $"--launch-product={product.Trim()} --launch-patchline={patchline.Trim()}");
    }
}
