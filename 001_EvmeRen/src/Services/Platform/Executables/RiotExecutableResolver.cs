using System.IO;
using EvmeRen.Models;
using EvmeRen.Models.Platform;

namespace EvmeRen.Services.Platform.Executables;

/// <summary>
/// Riot titles launch through the launcher (RiotClientServices.exe). Resolution has these steps:
///
/// 1. For known titles (Valorant: ShooterGame/Binaries/Win64/VALORANT-Win64-Shipping.exe),
///    check the well-known install path first — that's the direct game exe.
/// 2. Otherwise keep the already-stored exe when it is not a known non-game executable.
/// 3. Otherwise fall back to the generic heuristic scan under game.Path.
/// </summary>
public class RiotExecutableResolver : IExecutableResolver
{
    public string Platform => "Riot";

    /// <summary>
    /// Per-game relative game-exe paths, keyed by RiotProductId (or GameData.AppId as a
    /// fallback). Add new titles here as they're discovered.
    /// </summary>
    // The comparer is pinned to OrdinalIgnoreCase so the lookup stays case-insensitive.
    private static readonly Dictionary<string, string[]> KnownGameExes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["league_of_legends"] = [Path.Combine("Game", "League of Legends.exe")],
        ["valorant"] = [Path.Combine("ShooterGame", "Binaries", "Win64", "VALORANT-Win64-Shipping.exe")],
        ["teamfighttactics"] = [Path.Combine("Game", "League of Legends.exe")],
    };

    /// <summary>
    /// Riot launcher / tool exe names the stored-exe check must never accept.
    /// </summary>
    private static readonly HashSet<string> NonGameExeNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "VALORANT.exe",            // the launcher shim — do NOT resolve to this
        "RiotClientServices.exe",
        "Riot Client.exe",
        "RiotClientCrashHandler.exe",
        "RiotClientUx.exe",
        "RiotClientUxRender.exe",
        "LeagueClient.exe",
        "LeagueClientUx.exe",
        "LeagueClientUxRender.exe",
        "LeagueCrashHandler64.exe",
        "CrashReportClient.exe",
        "EpicWebHelper.exe",
    };

    public Task<ResolvedExecutables> ResolveAsync(GameData game) => Task.Run(() => Resolve(game));

    private ResolvedExecutables Resolve(GameData game)
    {
        var result = new ResolvedExecutables();
        if (game == null) return result;

        try
        {
            // Step 1: known-title direct-path lookup.
            string riotId = game.RiotProductId ?? string.Empty;
            // The Riot product id wins; AppId is used only when it is blank, and the key is
            // trimmed before lookup.
            if (string.IsNullOrWhiteSpace(riotId)) riotId = game.AppId ?? string.Empty;

            if (!string.IsNullOrWhiteSpace(riotId)
                && !string.IsNullOrWhiteSpace(game.Path)
                && KnownGameExes.TryGetValue(riotId.Trim(), out var relativeGameExes))
            {
                // Entries are tried in order and the first file that exists is returned as
                // confident.
                foreach (var relative in relativeGameExes)
                {
                    try
                    {
                        string candidate = Path.Combine(game.Path, relative);
                        if (File.Exists(candidate))
                        {
                            result.CandidatePaths.Add(candidate);
                            result.PrimaryPath = candidate;
                            result.Confident = true;
                            return result;
                        }
                    }
                    catch { /* bad relative path — try the next */ }
                }
            }

            // Step 1.5: the already-stored exe (a discovery refresh must not revert it to the
            // launcher) — accepted only when it is not a known non-game Riot/launcher exe.
            string stored = game.ExecutablePath;
            // Only an existing .exe whose file name is not in the launcher list is kept, so a
            // refresh does not swap a learned game exe back to the launcher.
            if (!string.IsNullOrWhiteSpace(stored)
                && stored.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                && File.Exists(stored)
                && !IsKnownNonGameExe(stored))
            {
                result.CandidatePaths.Add(stored);
                result.PrimaryPath = stored;
                result.Confident = true;
                return result;
            }

            // Step 2: generic fallback.
            if (!string.IsNullOrWhiteSpace(game.Path) && Directory.Exists(game.Path))
            {
                // The scan runs only when nothing above matched; any exception leaves the result
                // as it stood when thrown.
                var candidates = ExecutableScanHeuristics.EnumerateCandidates(game.Path);
                if (candidates.Count > 0)
                {
                    result.CandidatePaths = candidates;
                    result.PrimaryPath = ExecutableScanHeuristics.PickBest(candidates, game.Name) ?? string.Empty;
                    result.Confident = ExecutableScanHeuristics.IsConfident(candidates, result.PrimaryPath, game.Name);
                }
            }
        }
        catch { }

        return result;
    }

    private static bool IsKnownNonGameExe(string fullPath)
    {
        // Matches on the file name alone, so a listed name is rejected in any folder.
        try { return NonGameExeNames.Contains(Path.GetFileName(fullPath)); }
        catch { return false; }
    }
}
