/*
 * Builds the executable list for a Store/Xbox install folder from the Executable attribute of each
 * Application element in AppxManifest.xml, in document order. Entries that are not .exe files, are
 * excluded by the shared heuristics, or repeat an earlier path are skipped. When the manifest is
 * missing, cannot be read or declares nothing usable, the generic heuristic scan of the same
 * folder fills the result instead.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using EvmeRen.Models;
using EvmeRen.Models.Platform;

namespace EvmeRen.Services.Platform.Executables;

/// <summary>
/// Microsoft Store / Xbox apps are the best legitimate case for manifest parsing: AppxManifest.xml
/// -> Package/Applications/Application/@Executable lists the shipping entrypoints explicitly, so
/// resolution starts from those declared entrypoints. Multiple declared exes => low confidence.
/// </summary>
public class XboxExecutableResolver : IExecutableResolver
{
    public string Platform => "Xbox";

    public Task<ResolvedExecutables> ResolveAsync(GameData game) => Task.Run(() => Resolve(game));

    private ResolvedExecutables Resolve(GameData game)
    {
        var result = new ResolvedExecutables();
        // A null game, blank Path or missing folder returns an empty, not-confident result with no
        // scan at all.
        if (game == null || string.IsNullOrWhiteSpace(game.Path) || !Directory.Exists(game.Path))
            return result;

        try
        {
            string manifestPath = Path.Combine(game.Path, "AppxManifest.xml");
            if (File.Exists(manifestPath))
            {
                var doc = XDocument.Load(manifestPath);
                // Manifest elements sit in the root's default namespace, so the lookup must carry
                // it; a missing root falls back to no namespace.
                XNamespace ns = doc.Root?.GetDefaultNamespace() ?? XNamespace.None;
                var nodes = doc.Descendants(ns + "Application");

                foreach (var node in nodes)
                {
                    string? exe = node.Attribute("Executable")?.Value;
                    if (string.IsNullOrWhiteSpace(exe) || !exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                        continue;
                    // Normalising makes "Game.exe" and ".\Game.exe" both become "<Path>\Game.exe",
                    // so the duplicate check below keeps only the first.
                    string full = Path.GetFullPath(Path.Combine(game.Path, exe));
                    if (ExecutableScanHeuristics.IsExcluded(full)) continue;
                    if (result.CandidatePaths.Any(c => string.Equals(c, full, StringComparison.OrdinalIgnoreCase))) continue;
                    result.CandidatePaths.Add(full);
                }

                if (result.CandidatePaths.Count > 0)
                {
                    result.PrimaryPath = result.CandidatePaths[0];
                    // Two distinct declared exes give the first as primary, with confidence false.
                    result.Confident = result.CandidatePaths.Count == 1;
                }
            }
        }
        catch (Exception) { }

        // Nothing declared / unparseable manifest: fall back to the plain heuristic scan.
        if (result.CandidatePaths.Count == 0)
        {
            // Any manifest error is swallowed above, so this scan also covers parse failures.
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
