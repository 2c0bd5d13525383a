using System.IO;
using EvmeRen.Models;
using EvmeRen.Models.Platform;

namespace EvmeRen.Services.Platform.Executables;

/// <summary>
/// Valdemex Connect titles launch via ValdemexConnect.exe's goToGame/{numericGameId} path, so the
/// enclosing game.Path folder is the game's own folder and a plain heuristic scan is reliable.
/// An existing stored ExecutablePath is treated as authoritative and skips the scan.
/// </summary>
public class ValdemexExecutableResolver : IExecutableResolver
{
    public string Platform => "Valdemex";

    public Task<ResolvedExecutables> ResolveAsync(GameData game) => Task.Run(() => Resolve(game));

    private ResolvedExecutables Resolve(GameData game)
    {
        var result = new ResolvedExecutables();
        if (game == null) return result;

        // Stored path wins outright.
        string reg = game.ExecutablePath;
        // An existing stored .exe is returned as confident before any scan, whatever folder it
        // lives in.
        if (!string.IsNullOrWhiteSpace(reg) && reg.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && File.Exists(reg))
        {
            result.CandidatePaths.Add(reg);
            result.PrimaryPath = reg;
            result.Confident = true;
            return result;
        }

        // Reached only when the stored exe is unusable; with no existing folder the result stays
        // empty.
        if (!string.IsNullOrWhiteSpace(game.Path) && Directory.Exists(game.Path))
        {
            var candidates = ExecutableScanHeuristics.EnumerateCandidates(game.Path);
            if (candidates.Count > 0)
            {
                result.CandidatePaths = candidates;
                result.PrimaryPath = ExecutableScanHeuristics.PickBest(candidates, game.Name) ?? string.Empty;
                result.Confident = ExecutableScanHeuristics.IsConfident(candidates, result.PrimaryPath, game.Name);
            }
        }

        return result;
    }
}
