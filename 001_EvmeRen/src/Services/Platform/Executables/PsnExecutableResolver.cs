using EvmeRen.Models;
using EvmeRen.Models.Platform;

namespace EvmeRen.Services.Platform.Executables;

/// <summary>
/// PSN titles launch through RemotePlay.exe from the platform default install dir, which already
/// gives the right answer. There's nothing meaningfully better to resolve, so this returns
/// not-confident and the caller leaves the stored exe untouched.
/// </summary>
public class PsnExecutableResolver : IExecutableResolver
{
    public string Platform => "PSN";

    /// <summary>
    /// Always not-confident with no candidates, so callers keep whatever exe is already stored.
    /// </summary>
    public Task<ResolvedExecutables> ResolveAsync(GameData game) => Task.FromResult(new ResolvedExecutables { Confident = false });
}
