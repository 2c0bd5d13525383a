using System.IO;
using EvmeRen.Models;
using EvmeRen.Models.Platform;

namespace EvmeRen.Services.Platform.Executables;

/// <summary>
/// Non-store (manually added / portable) games: the user, or the add flow's .exe picker picking
/// the primary exe outright. Nothing to discover beyond that — surface the existing primary exe
/// if there is one, otherwise let the heuristic fill a low-confidence list for "confirm later".
/// </summary>
public class ManualExecutableResolver : IExecutableResolver
{
    public string Platform => "Manual";

    public Task<ResolvedExecutables> ResolveAsync(GameData game)
    {
        var result = new ResolvedExecutables();
        // Without a path there is nothing to scan, so an empty, not-confident result is returned.
        if (game == null || string.IsNullOrWhiteSpace(game.Path)) return Task.FromResult(result);

        // A direct .exe row: the primary exe already is the answer.
        if (game.Path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && File.Exists(game.Path))
        {
            // A row whose path is itself an existing .exe is taken as the confident answer with no
            // scan.
            result.CandidatePaths.Add(game.Path);
            result.PrimaryPath = game.Path;
            result.Confident = true;
            return Task.FromResult(result);
        }

        // Folder row: offer the heuristic list.
        if (Directory.Exists(game.Path))
        {
            var candidates = ExecutableScanHeuristics.EnumerateCandidates(game.Path);
            if (candidates.Count > 0)
            {
                result.CandidatePaths = candidates;
                // PickBest may return null; the primary path then stays empty while the candidate
                // list is kept.
                result.PrimaryPath = ExecutableScanHeuristics.PickBest(candidates, game.Name) ?? string.Empty;
                result.Confident = ExecutableScanHeuristics.IsConfident(candidates, result.PrimaryPath, game.Name);
            }
        }

        return Task.FromResult(result);
    }
}
