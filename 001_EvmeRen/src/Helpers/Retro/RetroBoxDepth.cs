/*
 * Gives the depth ratio for a game's 3D box: disc-case platforms get a fixed 0.09, and any other
 * platform gets a depth that grows with the front face's aspect.
 */
using System;
using System.Linq;
using EvmeRen.Models.Retro;

namespace EvmeRen.Helpers.Retro;

public static class RetroBoxDepth
{
    private static readonly string[] DiscCasePlatformIds =
    {
        "psx", "ps2", "psp", "segacd", "saturn", "dreamcast", "tgcd", "pcfx",
        "neogeocd", "3do", "gc", "wii", "wiiu", "nds", "3ds",
    };

    private const double DiscCaseDepthRatio = 0.09;
    private const double CartridgeDepthPerAspect = 0.17;
    private const double CartridgeDepthFloor = 0.13;
    private const double CartridgeDepthCeiling = 0.30;
    private const double FallbackAspect = 0.72;

    public static double ForGame(RetroGame? game, double faceAspect) => ForPlatform(game?.PlatformId, faceAspect);

    public static double ForPlatform(string? platformId, double faceAspect)
    {
        // NaN, infinite, zero or negative aspects fall back to 0.72.
        var aspect = double.IsNaN(faceAspect) || double.IsInfinity(faceAspect) || faceAspect <= 0 ? FallbackAspect : faceAspect;

        if (!string.IsNullOrEmpty(platformId) && DiscCasePlatformIds.Any(id => string.Equals(platformId, id, StringComparison.OrdinalIgnoreCase)))
            return DiscCaseDepthRatio;

        // Example: aspect 1.4 gives 0.17 × 1.4 = 0.238; aspect 0.72 gives 0.1224, raised to the
        // 0.13 floor; aspect 2.0 gives 0.34, capped at 0.30.
        return Math.Clamp(CartridgeDepthPerAspect * aspect, CartridgeDepthFloor, CartridgeDepthCeiling);
    }
}
