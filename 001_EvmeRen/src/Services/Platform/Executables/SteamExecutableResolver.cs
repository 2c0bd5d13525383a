using System.IO;
using EvmeRen.Models;
using EvmeRen.Models.Platform;

namespace EvmeRen.Services.Platform.Executables;

/// <summary>
/// Steam titles launch by appid (steam://rungameid/{appid}), so the install folder's exe is only
/// discovered — there's no key to derive a path from. When game.Path is not an existing folder,
/// resolution reads the installed folder from appmanifest_{appid}.acf next to the steamapps
/// folder, and otherwise falls back to game.Path. The heuristic scan then runs inside that folder.
/// </summary>
public class SteamExecutableResolver : IExecutableResolver
{
    public string Platform => "Steam";

    public Task<ResolvedExecutables> ResolveAsync(GameData game) => Task.Run(() => Resolve(game));

    private ResolvedExecutables Resolve(GameData game)
    {
        var result = new ResolvedExecutables();
        if (game == null) return result;

        // The scan runs on the resolved folder even when it is empty or missing; an empty
        // candidate list gives an empty result.
        string dir = ResolveInstallDir(game);
        var candidates = ExecutableScanHeuristics.EnumerateCandidates(dir);
        if (candidates.Count == 0) return result;

        result.CandidatePaths = candidates;
        result.PrimaryPath = ExecutableScanHeuristics.PickBest(candidates, game.Name) ?? string.Empty;
        result.Confident = ExecutableScanHeuristics.IsConfident(candidates, result.PrimaryPath, game.Name);
        return result;
    }

    private string ResolveInstallDir(GameData game)
    {
        if (!string.IsNullOrWhiteSpace(game.Path) && Directory.Exists(game.Path)) return game.Path;
        // The stored path does not exist: read the install folder name from the Steam manifest
        // and rebuild the path under steamapps/common.
        try
        {
            if (!string.IsNullOrWhiteSpace(game.AppId) && !string.IsNullOrWhiteSpace(game.Path))
            {
                // The index must be above zero: "steamapps" at the very start leaves no library
                // root to rebuild from.
                int steamappsIdx = game.Path.IndexOf("steamapps", StringComparison.OrdinalIgnoreCase);
                if (steamappsIdx > 0)
                {
                    // Keeps everything up to and including "steamapps", e.g.
                    // "D:\Lib\steamapps\common\X" gives "D:\Lib\steamapps".
                    var steamappsDir = game.Path.Substring(0, steamappsIdx + "steamapps".Length);
                    var manifest = Path.Combine(steamappsDir, "appmanifest_" + game.AppId + ".acf");
                    if (File.Exists(manifest))
                    {
                        foreach (var line in File.ReadAllLines(manifest))
                        {
                            var t = line.Trim();
                            if (t.StartsWith("\"installdir\"", StringComparison.OrdinalIgnoreCase))
                            {
                                // For a line like "installdir" "Foo" the split gives ["",
                                // "installdir", "\t", "Foo", ""], so index 3 holds the folder
                                // name.
                                var parts = t.Split('"');
                                if (parts.Length >= 4)
                                {
                                    var candidate = Path.Combine(steamappsDir, "common", parts[3]);
                                    // The rebuilt folder is used only if it exists; otherwise the
                                    // search goes on and finally falls back to the stored path.
                                    if (Directory.Exists(candidate)) return candidate;
                                }
                            }
                        }
                    }
                }
            }
        }
        catch (Exception) { /* unresolvable — fall through to the enclosing dir */ }
        return game.Path ?? string.Empty;
    }
}
