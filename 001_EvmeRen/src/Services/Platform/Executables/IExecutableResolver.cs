using System.Threading.Tasks;
using EvmeRen.Models;
using EvmeRen.Models.Platform;

namespace EvmeRen.Services.Platform.Executables;

/// <summary>
/// Resolves the launchable executables for an installed game. Each platform owns its own resolver.
/// </summary>
public interface IExecutableResolver
{
    /// <summary>"Steam" | "GOG" | "Epic".</summary>
    string Platform { get; }

    /// <summary>Resolves the game's executables.</summary>
    Task<ResolvedExecutables?> ResolveAsync(GameData game);
}
