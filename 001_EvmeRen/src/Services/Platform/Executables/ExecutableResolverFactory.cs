using System;
using EvmeRen.Models;

namespace EvmeRen.Services.Platform.Executables;

/// <summary>Picks the executable resolver for a game's platform; games of other stores and custom games get the folder scan.</summary>
public static class ExecutableResolverFactory
{
    public static IExecutableResolver For(GameData game)
    {
        string platform = (game?.Platform ?? string.Empty).Trim();
        if (game != null && (game.IsSteamGame || platform.Equals("Steam", StringComparison.OrdinalIgnoreCase))) return new SteamExecutableResolver();
        if (game != null && (game.IsXboxGame || platform.Equals("Xbox", StringComparison.OrdinalIgnoreCase))) return new XboxExecutableResolver();
        if (platform.Equals("Riot", StringComparison.OrdinalIgnoreCase)) return new RiotExecutableResolver();
        if (platform.Equals("Valdemex", StringComparison.OrdinalIgnoreCase)) return new ValdemexExecutableResolver();
        if (platform.Equals("PSN", StringComparison.OrdinalIgnoreCase)) return new PsnExecutableResolver();
        return new ManualExecutableResolver();
    }
}
